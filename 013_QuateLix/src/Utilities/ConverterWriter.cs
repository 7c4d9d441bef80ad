using System;
using System.IO;
using System.Text;

namespace QuateLix.Utilities
{
    /// <summary>
    /// Converts a data type such as string,char,etc into a
    /// series bytes and writes it out to the stm stream
    /// </summary>
    public static class ConverterWriter {
        /// <summary>
        /// Convert the specified data to bytes and write to stm stream.  If you need this
        /// as a method, copy this code into your own class or use the ConverterWriter class.
        /// </summary>
        public static void Write(Stream stm, byte data) {
            stm.WriteByte(data);
        }

        /// <summary>
        /// Convert the specified data to bytes and write to stm stream.  If you need this
        /// as a method, copy this code into your own class or use the ConverterWriter class.
        /// </summary>
        public static void Write(Stream stm, bool data) {
            // A bool is written as one byte, 1 or 0, matching the one-byte bool read in
            // ConverterReader.
            stm.WriteByte((data == true) ? (byte)1 : (byte)0);
        }

        /// <summary>
        /// Convert the specified data to bytes and write to stm stream.  If you need this
        /// as a method, copy this code into your own class or use the ConverterWriter class.
        /// </summary>
        public static void Write(Stream stm, char data) {
            // BitConverter uses the machine's byte order, which is the same order ConverterReader
            // expects.
            byte[] buf = BitConverter.GetBytes(data);
            stm.Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Convert the specified data to bytes and write to stm stream.  If you need this
        /// as a method, copy this code into your own class or use the ConverterWriter class.
        /// http://stackoverflow.com/questions/4170483/is-there-no-encoding-unicode-getbytestring-overload
        /// </summary>
        public static void Write(Stream stm, char[] data) {
            // Encoding.Unicode writes UTF-16 little-endian with two bytes per char and no byte
            // order mark. This matches ConverterReader.Read(char[]).
            byte[] buf = Encoding.Unicode.GetBytes(data);
            stm.Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Convert the specified data to bytes and write to stm stream.  If you need this
        /// as a method, copy this code into your own class or use the ConverterWriter class.
        /// </summary>
        public static void Write(Stream stm, double data) {
            byte[] buf = BitConverter.GetBytes(data);
            stm.Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Convert the specified data to bytes and write to stm stream.  If you need this
        /// as a method, copy this code into your own class or use the ConverterWriter class.
        /// </summary>
        public static void Write(Stream stm, short data) {
            byte[] buf = BitConverter.GetBytes(data);
            stm.Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Convert the specified data to bytes and write to stm stream.  If you need this
        /// as a method, copy this code into your own class or use the ConverterWriter class.
        /// </summary>
        public static void Write(Stream stm, int data) {
            byte[] buf = BitConverter.GetBytes(data);
            stm.Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Convert the specified data to bytes and write to stm stream.  If you need this
        /// as a method, copy this code into your own class or use the ConverterWriter class.
        /// </summary>
        public static void Write(Stream stm, long data) {
            byte[] buf = BitConverter.GetBytes(data);
            stm.Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Convert the specified data to bytes and write to stm stream.  If you need this
        /// as a method, copy this code into your own class or use the ConverterWriter class.
        /// </summary>
        public static void Write(Stream stm, ushort data) {
            byte[] buf = BitConverter.GetBytes(data);
            stm.Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Convert the specified data to bytes and write to stm stream.  If you need this
        /// as a method, copy this code into your own class or use the ConverterWriter class.
        /// </summary>
        public static void Write(Stream stm, uint data) {
            byte[] buf = BitConverter.GetBytes(data);
            stm.Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Convert the specified data to bytes and write to stm stream.  If you need this
        /// as a method, copy this code into your own class or use the ConverterWriter class.
        /// </summary>
        public static void Write(Stream stm, ulong data) {
            byte[] buf = BitConverter.GetBytes(data);
            stm.Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Convert the specified data to bytes and write to stm stream.  If you need this
        /// as a method, copy this code into your own class or use the ConverterWriter class.
        /// </summary>
        public static void Write(Stream stm, float data) {
            byte[] buf = BitConverter.GetBytes(data);
            stm.Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Convert the specified data to bytes and write it to stm stream. This method does
        /// not write out the string prefix (strings are typically prefixed with an int and stop
        /// byte, character count).
        /// 
        /// If you need this as a method, copy this code into your own class or use the ConverterWriter class.
        /// </summary>
        public static void Write(Stream stm, string data, int count) {
            // The string is padded with '\0' up to count characters so the field width stays
            // fixed. For example, "ab" with count 4 writes 8 bytes, and 4 of them are zero. Data
            // longer than count throws IndexOutOfRangeException, and null data throws
            // NullReferenceException.
            char[] chararray = new char[count];
            int counter = 0;
            foreach (char chr in data.ToCharArray()) {
                chararray[counter] = chr;
                counter++;
            }
            // ConverterReader trims trailing NULs, so the padding does not come back on read.
            Write(stm, chararray);
        }
    }
}
