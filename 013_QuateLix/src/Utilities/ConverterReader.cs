/*
 * Reads primitive values back from a stream in the layout ConverterWriter produces: BitConverter
 * decodes each fixed-size buffer in the machine's byte order, and chars take two bytes each. Each
 * overload fills its ref argument and returns the bytes actually delivered. Apart from the byte
 * overload, each makes a single Stream.Read call that can come back short. Callers must compare
 * the return with the expected size, because a short read leaves the missing buffer bytes zero and
 * still stores a value.
 */
using System;
using System.IO;

namespace QuateLix.Utilities
{
    public static class ConverterReader {
        public static int Read(Stream stm, ref byte storage) {
            // ReadByte returns -1 at end of stream; the value is then zero and 0 bytes are
            // reported.
            int b = stm.ReadByte();
            storage = (byte)(b < 0 ? 0 : b);
            return b < 0 ? 0 : 1;
        }

        /// <summary>
        /// Any nonzero byte decodes as true; when nothing is read the buffer stays zero, giving
        /// false and a return of 0.
        /// </summary>
        public static int Read(Stream stm, ref bool storage) {
            int bytesToRead = 1;
            byte[] buf = new byte[bytesToRead];
            int actualBytes = stm.Read(buf, 0, bytesToRead);
            storage = BitConverter.ToBoolean(buf, 0);
            return actualBytes;
        }

        public static int Read(Stream stm, ref char storage) {
            int bytesToRead = 2;
            byte[] buf = new byte[bytesToRead];  // actuall 2byte
            int actualBytes = stm.Read(buf, 0, bytesToRead);
            storage = BitConverter.ToChar(buf, 0);
            return actualBytes;
        }

        /// <summary>
        /// storage.Length decides how much is read: three chars request six bytes, decoded from
        /// offsets 0, 2 and 4; an empty array reads nothing.
        /// </summary>
        public static int Read(Stream stm, ref char[] storage) {
            int bytesToRead = 2 * storage.Length;
            byte[] buf = new byte[bytesToRead];  
            int actualBytes = stm.Read(buf, 0, bytesToRead);

            for (int i = 0; i < storage.Length; i++) {
                storage[i] = BitConverter.ToChar(buf, i * 2);
            }
            return actualBytes;
        }

        /// <summary>
        /// Short and ushort read the same two bytes and differ only in decoding, so 0xFFFF gives -1
        /// here and 65535 in the ushort overload.
        /// </summary>
        public static int Read(Stream stm, ref short storage) {
            int bytesToRead = 2;
            byte[] buf = new byte[bytesToRead]; 
            int actualBytes = stm.Read(buf, 0, bytesToRead);
            storage = BitConverter.ToInt16(buf, 0);
            return actualBytes;
        }

        public static int Read(Stream stm, ref int storage) {
            int bytesToRead = 4;
            byte[] buf = new byte[bytesToRead]; 
            int actualBytes = stm.Read(buf, 0, bytesToRead);
            storage = BitConverter.ToInt32(buf, 0);
            return actualBytes;
        }

        public static int Read(Stream stm, ref long storage) {
            int bytesToRead = 8;
            byte[] buf = new byte[bytesToRead]; 
            int actualBytes = stm.Read(buf, 0, bytesToRead);
            storage = BitConverter.ToInt64(buf, 0);
            return actualBytes;
        }

        /// <summary>
        /// Returns bytes, not characters: length 4 requests up to 8 bytes. TrimEnd strips the null
        /// padding ConverterWriter adds to short strings, so "AB\0\0" becomes "AB", and it also
        /// strips spaces that ended the written text.
        /// </summary>
        public static int Read(Stream stm, ref string storage, int length) {
            char[] buf = new char[length];
            int actualBytes = Read(stm, ref buf);
            storage = new string(buf);
            storage = storage.TrimEnd( ' ', '\0' );
            return actualBytes;
        }

        public static int Read(Stream stm, ref ushort storage) {
            int bytesToRead = 2;
            byte[] buf = new byte[bytesToRead]; 
            int actualBytes = stm.Read(buf, 0, bytesToRead);
            storage = BitConverter.ToUInt16(buf, 0);
            return actualBytes;
        }

        public static int Read(Stream stm, ref uint storage) {
            int bytesToRead = 4;
            byte[] buf = new byte[bytesToRead];  
            int actualBytes = stm.Read(buf, 0, bytesToRead);
            storage = BitConverter.ToUInt32(buf, 0);
            return actualBytes;
        }

        public static int Read(Stream stm, ref ulong storage) {
            int bytesToRead = 8;
            byte[] buf = new byte[bytesToRead];  
            int actualBytes = stm.Read(buf, 0, bytesToRead);
            storage = BitConverter.ToUInt64(buf, 0);
            return actualBytes;
        }
    }
}
