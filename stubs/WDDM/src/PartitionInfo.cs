// Stand-in for the drive manager's partition description (WDDM.PartitionInfo): one volume or
// share of a drive, as shown in a gauge and used as a backup source or destination.
using System;

namespace WDDM
{
    /// <summary>
    /// Ordered by URI (its Volume, ignoring case), so sorted lists of partitions can be searched
    /// with BinarySearch and hold each volume once.
    /// </summary>
    public class PartitionInfo : IComparable<PartitionInfo>
    {
        /// <summary>Days of a weekly schedule, as task scheduler bit flags.</summary>
        [Flags]
        public enum Weekday : ushort
        {
            Sunday = 0x01,
            Monday = 0x02,
            Tuesday = 0x04,
            Wednesday = 0x08,
            Thursday = 0x10,
            Friday = 0x20,
            Saturday = 0x40,
        }

        /// <summary>Weeks of a monthly schedule, as task scheduler bit flags.</summary>
        [Flags]
        public enum WeekOfMonth : ushort
        {
            First = 0x01,
            Second = 0x02,
            Third = 0x04,
            Fourth = 0x08,
            Last = 0x10,
        }

        public string Name { get; set; }
        public string Label { get; set; }
        /// <summary>The path of the volume or share, for example "E:\" or "NAS1\Public\".</summary>
        public string Volume { get; set; }

        public string URI
        {
            get { return Volume; }
        }

        /// <summary>The share as a UNC path: Volume "NAS1\Public\" gives "\\NAS1\Public\".</summary>
        public string NetShareName
        {
            get { return String.IsNullOrEmpty(Volume) ? Volume : @"\\" + Volume.TrimStart('\\'); }
        }

        public int CompareTo(PartitionInfo other)
        {
            if (other == null)
                return 1;
            return String.Compare(URI, other.URI, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            return Label ?? Name ?? Volume ?? String.Empty;
        }
    }
}
