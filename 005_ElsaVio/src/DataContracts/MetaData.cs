/*
 * Maps one file or folder record from JSON to MetaData, and a reply's list array to MetaDataList;
 * Item.GetMetaData and Folder.List read these.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElsaVio.DataContracts
{
    [DataContract]
    public class MetaData
    {
        [DataMember(Name = "path")]
        public string Path
        {
            get;
            set;
        }
        [DataMember(Name = "ctime")]
        public uint CreationTime
        {
            get;
            set;
        }
        [DataMember(Name = "mtime")]
        public uint ModifiedTime
        {
            get;
            set;
        }
        /// <summary>
        /// Unsigned 64-bit, so sizes past the uint limit of about 4 GB fit.
        /// </summary>
        [DataMember(Name = "size")]
        public ulong Size
        {
            get;
            set;
        }
        [DataMember(Name = "isdir")]
        public bool IsDirectory
        {
            get;
            set;
        }
        /// <summary>
        /// Without DataMember the serializer neither reads nor writes this, so after
        /// deserialization it stays false until code sets it.
        /// </summary>
        public bool IsDeleted
        {
            get;
            set;
        }
    }

    [DataContract]
    public class MetaDataList
    {
        [DataMember(Name = "list")]
        public MetaData[] List
        {
            get;
            set;
        }
    }

}
