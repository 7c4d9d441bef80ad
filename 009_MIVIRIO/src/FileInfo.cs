/*
 * A file entry that keeps only its path, as given, and can delete the file at that path; its
 * interface has no members.
 */
namespace MIVIRIO
{
    /// <summary>
    /// An entry that Directory.Files returns.
    /// </summary>
    public interface IFileSystemInfo
    {
    }

    public class FileInfo : IFileSystemInfo
    {
        private readonly string _path;

        public FileInfo(string path) {
            _path = path;
        }

        public void Delete() {
            System.IO.File.Delete(_path);
        }
    }
}
