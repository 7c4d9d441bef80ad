/*
 * Declares a plain record of file attributes, times and size, and a string-typed enumerator whose
 * construction and enumeration are left to its generic base; this class only exposes the current
 * string value and clears it on disposal.
 */
namespace MIVIRIO
{
	using System.IO;

    public struct FileAttributes
    {
        public System.IO.FileAttributes Attributes;
        
        public ulong CreationTime;
        
        public ulong LastAccessTime;
        
        public ulong LastWriteTime;
        
        public ulong Size;
    }
}
namespace MIVIRIO
{
    using System.IO;

    public class FileSystemEnumerator : FileSystemEnumeratorBase<string>
    {
        public FileSystemEnumerator(string path, string searchPattern, MIVIRIO.FileSystemEnumeratorBase<string>.FilterType filter) : 
                base(path, searchPattern, filter) {
        }
        
        private void ClearCurrent() {
            this._current = null;
        }
        
        [System.Runtime.CompilerServices.SpecialName]
        public override string get_Current() {
            return this._current;
        }
        
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions()]
        protected override void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing) {
            if (disposing) {
                // The finally block makes sure the base is still disposed even if clearing the
                // field throws.
                try {
                    this._current = null;
                }
                finally {
                    base.Dispose(true);
                }
            }
            else {
                // On the non-disposing path the field is left as it is and only the base is
                // called.
                base.Dispose(false);
            }
        }
    }
}
