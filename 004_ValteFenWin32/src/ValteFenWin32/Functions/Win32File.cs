/*
 * Represents one file at an absolute path built from its parent folder's path by the session's
 * CombinePath. Reads and writes go through Win32FileStream wrapped around a FileStream. The
 * synchronous Copy overloads block on CopyAsync. Copying from another IFile opens that file for
 * reading and hands its stream to the stream overload, so both paths share one write-and-clean-up
 * step.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ValteFen.Functions;

namespace ValteFenWin32.Functions
{
    /// <summary>
    /// A file on a local disk or share; FullName and TransportPath are its absolute path.
    /// </summary>
    public class Win32File : Win32Item, IFile
    {
        public Win32File(string name, IFolder parent)
        {
            Parent = parent;
            Session = parent.Session;
            Name = Normalize(name);
            FullName = Session.CombinePath(parent.FullName, Name);
            TransportPath = FullName;
        }

        public Win32File(string name, IFolder parent, ulong size)
            : this(name, parent)
        {
            // The Size getter reads the length from disk while the file exists, so this listed
            // size is only seen once the file is gone.
            Size = size;
        }

        public string Extension
        {
            // The result includes the dot ("a.txt" gives ".txt"), or is empty when the name has no
            // extension.
            get { return System.IO.Path.GetExtension(Name); }
        }

        public override bool Exists
        {
            get { return System.IO.File.Exists(FullName); }
        }

        public void Delete()
        {
            System.IO.File.Delete(FullName);
        }

        /// <summary>
        /// With overwrite, a file already at path is replaced; without it, that file makes the
        /// move throw.
        /// </summary>
        public override void Move(string path, bool overwrite)
        {
            path = Normalize(path);
            if (System.IO.File.Exists(path))
            {
                if (!overwrite) ThrowAlreadyExistsException();
                // File.Move with two arguments throws when the target exists, so the old file is
                // removed first.
                System.IO.File.Delete(path);
            }
            System.IO.File.Move(FullName, path);
        }

        public virtual IStream OpenRead()
        {
            // FileShare.Read lets other readers open the file meanwhile; the returned stream owns
            // the FileStream and closes it.
            return new Win32FileStream(new FileStream(FullName, FileMode.Open, FileAccess.Read, FileShare.Read));
        }

        public virtual IStream OpenWrite(bool overwrite = false)
        {
            // FileMode.Create truncates an existing file, so this check is what keeps it when
            // overwrite is false.
            if (!overwrite && Exists) ThrowAlreadyExistsException();
            return new Win32FileStream(new FileStream(FullName, FileMode.Create, FileAccess.Write, FileShare.None));
        }

        public void Copy(IStream source, bool overwrite = false)
        {
            // Wait rethrows a failure of the task wrapped in an AggregateException.
            CopyAsync(source, CancellationToken.None, overwrite).Wait();
        }

        public void Copy(IFile source, bool overwrite = false)
        {
            CopyAsync(source, CancellationToken.None, overwrite).Wait();
        }

        /// <summary>
        /// A copy that fails after the file was opened leaves no partial file behind.
        /// </summary>
        public Task CopyAsync(IStream source, CancellationToken cancellationToken, bool overwrite = false)
        {
            return Task.Factory.StartNew(() =>
            {
                using (var output = OpenWrite(overwrite))
                {
                    try
                    {
                        output.Write(source, cancellationToken);
                    }
                    catch
                    {
                        // The handle is opened with FileShare.None, so it must be closed before
                        // Delete can remove the file; the using block's later Dispose then does
                        // nothing.
                        output.Dispose();
                        Delete();
                        throw;
                    }
                }
            }, cancellationToken);
        }

        public Task CopyAsync(IFile source, CancellationToken cancellationToken, bool overwrite = false)
        {
            return Task.Factory.StartNew(() =>
            {
                using (var input = source.OpenRead())
                {
                    // The inner copy is awaited here so the source stays open until it ends, and
                    // using closes it on failure too.
                    CopyAsync(input, cancellationToken, overwrite).Wait();
                }
            }, cancellationToken);
        }
    }
}
