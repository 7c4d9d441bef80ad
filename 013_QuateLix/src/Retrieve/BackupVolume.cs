/*
 * Turns one backup store into a plain record of machine, store path, volume and drive name;
 * ToString builds a short label from the machine and drive name that keeps only letters and
 * digits.
 */
using System;
using System.Text;
using WDBackupService;

namespace QuateLix.Retrieve
{
    public class BackupVolume
    {
        public string Machine { get; set; }
        public string StorePath { get; set; }
        public string Volume { get; set; }
        public string DriveName { get; set; }

        /// <summary>
        /// Drops every character that is not a letter or digit and joins the two parts with an
        /// underscore, so Machine "PC-01" with DriveName "C:" gives "PC01_C".
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            foreach (var c in Machine)
            {
                if (Char.IsLetterOrDigit(c))
                {
                   sb.Append(c);
                }
            }

            sb.Append('_');

            foreach (var c in DriveName)
            {
                if (Char.IsLetterOrDigit(c))
                {
                    sb.Append(c);
                }
            }
            
           return sb.ToString();

        }
    }
}
