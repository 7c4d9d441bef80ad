/*
 * Describes a change-list reply: DiffInformation takes the entries, has_more, reset and cursor
 * keys from JSON, while DiffEntry, with no Name on its members, reads keys spelled Path and
 * MetaData.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElsaVio.DataContracts
{
    [DataContract]
    public class DiffEntry
    {
        [DataMember]
        public string Path
        {
            get;
            set;
        }
        [DataMember]
        public MetaData MetaData
        {
            get;
            set;
        }
    }

    [DataContract]
    public class DiffInformation
    {
        /// <summary>
        /// Each element deserializes as a MetaData, keyed by path, ctime, mtime, size and isdir.
        /// </summary>
        [DataMember(Name = "entries")]
        public List<MetaData> Entries
        {
            get;
            set;
        }
        [DataMember(Name = "has_more")]
        public bool HasMore
        {
            get;
            set;
        }
        [DataMember(Name = "reset")]
        public bool Reset
        {
            get;
            set;
        }
        [DataMember(Name = "cursor")]
        public string Cursor
        {
            get;
            set;
        }
    }
}
