/*
 * Static pass-throughs to System.IO.File for existence checks, deletion and moves.
 */
namespace MIVIRIO
{
    public static class File
    {
        public static bool Exists(string path) {
            return System.IO.File.Exists(path);
        }

        public static void Delete(string path) {
            System.IO.File.Delete(path);
        }

        public static void Move(string source, string destination) {
            System.IO.File.Move(source, destination);
        }
    }
}
