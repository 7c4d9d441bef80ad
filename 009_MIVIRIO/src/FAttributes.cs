namespace MIVIRIO
{
    public static class FAttributes
    {
        /// <summary>
        /// The attribute bits of a file or folder (FILE_ATTRIBUTE_*, e.g. 16 for a folder).
        /// </summary>
        public static uint GetAttributes(string path) {
            return (uint)System.IO.File.GetAttributes(path);
        }
    }
}
