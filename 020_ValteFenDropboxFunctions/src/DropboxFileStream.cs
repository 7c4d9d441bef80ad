/*
 * Wraps either a download or an upload as an IStream. The WebResponse constructor gives a reader
 * over the response body. The IFile constructor gives a chunked writer that starts at offset 0.
 * Each chunk upload returns a ChunkedUploadResponse, and the next chunk uses its upload ID and
 * offset, so chunks must be sent one after another. Write(array, count) uploads one chunk and
 * commits it to the file's FullName at once; WriteAsync does not commit.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.IO.Compression;
using System.Web;
using DALMEVIA;
using ValteFen.Functions;
using System.Threading.Tasks;
using System.Threading;
using System.Runtime.Serialization.Json;

namespace ValteFenDropbox.Functions
{
  public class DropboxFileStream : BaseFileStream
  {
    #region Variables
    /// <summary>
    /// Reads at most count bytes into the start of buffer. It can return fewer, and returns 0 at
    /// the end of the body.
    /// </summary>
    private Func<Stream, byte[], int, int> asyncRead = delegate(Stream stream, byte[] buffer, int count)
    {
      return stream.Read(buffer, 0, count);
    };

    /// <summary>
    /// Blocks until the chunk is uploaded, then stores the response so the next chunk continues
    /// from its ID and offset.
    /// </summary>
    private Action<DropboxFileStream, byte[], int> asyncWrite = delegate(DropboxFileStream stream, byte[] buffer, int count)
    {
      var result = stream.ChunkWriteAsync(buffer, count);
      result.Wait();
      stream.UploadResponse = result.Result;
    };

    protected WebResponse Response { get; set; }
    protected Stream ResponseStream { get; set; }
    protected ChunkedUploadResponse UploadResponse { get; set; }
    protected IFile File { get; set; }
    #endregion

    #region Constructors
    public DropboxFileStream(WebResponse response)
      : base()
    {
      Response = response;
      ResponseStream = Response.GetResponseStream();
    }

    /// <summary>
    /// Write mode has no ResponseStream, so ReadAsync fails on a stream built this way.
    /// </summary>
    public DropboxFileStream(IFile file)
      : base()
    {
      File = file;
      UploadResponse = new ChunkedUploadResponse();
      UploadResponse.Offset = 0;
    }
    #endregion

    #region Destructor
    ~DropboxFileStream()
    {
      Dispose(false);
    }

    /// <summary>
    /// Only ResponseStream is released; a write-mode stream holds nothing to close here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if(!Disposed)
      {
        if(ResponseStream != null)
        {
          ResponseStream.Close();
          ResponseStream = null;
        }
      }
      Disposed = true;
    }
    #endregion

    #region Readers
    public override Task<int> ReadAsync(byte[] buffer, int count, CancellationToken cancellationToken)
    {
      return Task.Factory.StartNew<int>(() => asyncRead(ResponseStream, buffer, count), cancellationToken);
    }
    #endregion

    #region Writers
    public override Task WriteAsync(byte[] buffer, int count, CancellationToken cancellationToken)
    {
      // The task ends only after the chunk upload finishes and UploadResponse is updated.
      return Task.Factory.StartNew(() => asyncWrite(this, buffer, count), cancellationToken);
    }

    public Task<ChunkedUploadResponse> ChunkWriteAsync(byte[] buffer, int count)
    {
      return ChunkWriteAsync(buffer, count, CancellationToken.None);
    }

    public Task<ChunkedUploadResponse> ChunkWriteAsync(byte[] buffer, int count, CancellationToken cancelToken)
    {
      // Uses the current upload ID and offset. The first call uses offset 0 and whatever ID the
      // new ChunkedUploadResponse holds.
      return DropboxAPI.UploadFileTask(File.Session, UploadResponse.UploadID, UploadResponse.Offset, buffer, count, cancelToken);
    }

    /// <summary>
    /// The upload and the commit happen in one call, so the whole file must be passed at once.
    /// </summary>
    public override void Write(byte[] array, int count)
    {
      UploadResponse = DropboxAPI.UploadFile(File.Session, UploadResponse.UploadID, UploadResponse.Offset, array, count, CancellationToken.None);
      FinishWrite();
    }

    protected override void FinishWrite()
    {
      CommitChunkedUpload(UploadResponse.UploadID);
    }

    public void CommitChunkedUpload(string uploadID)
    {
      DropboxAPI.CommitChunkedUpload(File.Session, File.FullName, uploadID);
    }
    #endregion
  }
}
