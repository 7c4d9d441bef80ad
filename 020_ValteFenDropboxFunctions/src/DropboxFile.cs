/*
 * Represents one remote file in a session: its paths, metadata loading, deletion, moving, and
 * opening of read and write streams through DropboxAPI. Copying runs on a task. A delegate opens
 * the destination for writing, which first checks for or removes an existing file. It then passes
 * the source to the write stream, and deletes the destination if anything throws after it was
 * opened. The synchronous Copy overloads wait on those same tasks.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.IO.Compression;
using System.Web;
using DALMEVIA;
using ValteFen.Functions;
using System.Threading.Tasks;
using System.Threading;
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;

namespace ValteFenDropbox.Functions
{
  public class DropboxFile : DropboxItem, IFile
  {
    /// <summary>
    /// Copies from an open stream. IsCopied turns true only once OpenWrite succeeds, so a failed
    /// overwrite check never deletes a file that already existed.
    /// </summary>
    private Action<IStream, DropboxFile, CancellationToken, bool> asyncCopyStream = delegate(IStream source, DropboxFile destination, CancellationToken token, bool overwrite)
    {
      var IsCopied = false;
      try {
        using(var output = destination.OpenWrite(overwrite)) {
          IsCopied = true;
          asyncCopy(source, output, token);
        }
      } catch(Exception) {
        // Removes the destination left by a failed copy, then rethrows the original exception
        // unchanged.
        if(IsCopied)
          destination.Delete();
        throw;
      }
    };

    /// <summary>
    /// Same as the stream copy, but it opens the source file itself; both streams are disposed
    /// before the catch runs.
    /// </summary>
    private Action<IFile, DropboxFile, CancellationToken, bool> asyncCopyFile = delegate(IFile source, DropboxFile destination, CancellationToken token, bool overwrite)
    {
      var IsCopied = false;
      try {
        using(var input = source.OpenRead()) {

          using(var output = destination.OpenWrite(overwrite)) {
            IsCopied = true;
            asyncCopy(input, output, token);
          }
        }
      } catch {
        if(IsCopied)
          destination.Delete();
        throw;
      }
    };

    #region Constructors

    public DropboxFile(string name, IFolder parent)
      : base()
    {
      Parent = parent;
      Session = parent.Session;
      FullName = System.IO.Path.Combine(Parent.FullName, name);
      Name = name;
      // Strips the "\dropbox" segment plus the platform separator from the session base path, then
      // appends FullName without adding a separator.
      TransportPath = Session.BasePath.Replace(@"\dropbox" + System.IO.Path.DirectorySeparatorChar, string.Empty) + FullName;
    }

    public DropboxFile(string name, IFolder parent, ulong size)
      : this(name, parent)
    {
      this.Size = size;
    }
    #endregion

    #region IFile Members
    public string Extension { get { return System.IO.Path.GetExtension(Name); } }
    #endregion

    #region IItem Members
    protected override void GetMetadata()
    {
      try
      {
        FileInfoItem file = DropboxAPI.GetMetadata(Session, FullName);
        if (file != null)
        {
          // Parsing and then round-tripping through file time yields DateTime values of kind Utc.
          // Creation comes from ClientMTime, while access and write both come from Modified.
          CreationTimeUTC = DateTime.FromFileTimeUtc(DateTime.Parse(file.ClientMTime).ToFileTimeUtc());
          LastAccessTimeUTC = LastWriteTimeUTC = DateTime.FromFileTimeUtc(DateTime.Parse(file.Modified).ToFileTimeUtc());
          Attributes = ItemAttributes.Normal;
          Size = Convert.ToUInt64(file.Bytes);
        }
      }
      catch (Exception)
      {
      }
    }
    #endregion

    #region Copy Helper
    private static void asyncCopy(IStream source, IStream destination, CancellationToken token)
    {
      // Writing requires a DropboxFileStream, which is what OpenWrite returns.
      var dropboxStream = destination as DropboxFileStream;
      dropboxStream.Write(source, token);
    }
    #endregion

    #region Methods
    public void Delete()
    {
      DropboxAPI.Delete(Session, FullName, true);
    }

    /// <summary>
    /// Throws if the file exists and overwrite is false. If overwrite is true, it deletes the
    /// existing file first.
    /// </summary>
    void CheckOverwrite(bool overwrite)
    {
      if(Exists)
      {
        if(!overwrite)
        {
          const int FACILITY_WIN32 = 7;
          const int ERROR_ALREADY_EXISTS = 183;
          // 7 << 16 is 0x70000 and 183 is 0xB7, so this builds the HRESULT 0x800700B7. Marshal
          // turns that into a managed exception.
          uint HR_FROM_WIN32_ERROR_ALREADY_EXISTS = (0x80000000 |
            ((FACILITY_WIN32) << 16) | (ERROR_ALREADY_EXISTS));
          Marshal.ThrowExceptionForHR((int)HR_FROM_WIN32_ERROR_ALREADY_EXISTS);
        }
        Delete();
      }
    }

    public override void Move(string path, bool overwrite)
    {
      DropboxAPI.Move(Session, FullName, path, overwrite);
    }

    /// <summary>
    /// Must run before any chunk is written, because it may delete the current remote file.
    /// </summary>
    public virtual IStream OpenWrite(bool overwrite = false)
    {
      CheckOverwrite(overwrite);
      return new DropboxFileStream(this);
    }

    public virtual IStream OpenRead()
    {
      return DropboxAPI.OpenRead(Session, FullName);
    }
    #endregion

    #region Copy Execution
    public void Copy(IStream source, bool overwrite = false)
    {
      // CancellationToken.None is passed, so this copy cannot be cancelled; Wait blocks the caller
      // until the copy task ends.
      var task = CopyAsync(source, CancellationToken.None, overwrite);
      task.Wait();
      if(task.Exception != null)
        throw task.Exception;
    }

    public Task CopyAsync(IStream source, CancellationToken cancellationToken, bool overwrite = false)
    {
      // If the token is already cancelled, the task never starts the copy.
      return Task.Factory.StartNew(() => asyncCopyStream(source, this, cancellationToken, overwrite), cancellationToken);
    }

    public void Copy(IFile source, bool overwrite = false)
    {
      var task = CopyAsync(source, CancellationToken.None, overwrite);
      task.Wait();
      if(task.Exception != null)
        throw task.Exception;
    }

    public Task CopyAsync(IFile source, CancellationToken cancellationToken, bool overwrite = false)
    {
      return Task.Factory.StartNew(() => asyncCopyFile(source, this, cancellationToken, overwrite), cancellationToken);
    }
    #endregion
  }
}
