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

        /// <summary>
        /// Puts source in destination's place: an existing destination is deleted first, and
        /// source is gone afterwards.
        /// </summary>
        public static void Replace(string source, string destination) {
            if (System.IO.File.Exists(destination)) {
                System.IO.File.Delete(destination);
            }
            System.IO.File.Move(source, destination);
        }
    }
}
