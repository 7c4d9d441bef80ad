using System;
using System.Linq;
using ElsaVio;
using ElsaVio.DataContracts;
using ValteFen.Functions;

namespace ValteFenBaidu.Functions
{
    /// <summary>
    /// Base for the account's files and folders. FullName and TransportPath are the session's
    /// form ("baidu:{id}\a\b.txt"); the metadata comes from the listing that found the item, or
    /// is read when first asked. Setting a time or the attributes changes only this object.
    /// </summary>
    public abstract class BaiduItem : BaseItem
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private MetaData _metaData;
        private ItemAttributes? _attributes;
        private DateTime? _creationTimeUTC;
        private DateTime? _lastAccessTimeUTC;
        private DateTime? _lastWriteTimeUTC;
        private ulong? _size;

        protected BaiduItem(string fullName, BaiduSession session, MetaData metaData)
        {
            BaiduSession = session;
            Session = session;
            FullName = TransportPath = fullName;
            _metaData = metaData;
            var tokens = session.Tokenize(fullName);
            Name = tokens.Last();
            if (tokens.Length > 1)
            {
                Parent = new BaiduFolder(string.Join("\\", tokens.Take(tokens.Length - 1)), session);
            }
        }

        internal BaiduSession BaiduSession { get; private set; }

        internal string RemotePath
        {
            get { return BaiduSession.RemotePath(FullName); }
        }

        /// <summary>
        /// Empty (no size, the epoch's times) while the item is not there.
        /// </summary>
        private MetaData MetaData
        {
            get { return _metaData ?? (_metaData = new Item(BaiduSession.Api).GetMetaData(RemotePath)) ?? new MetaData(); }
        }

        public override bool Exists
        {
            get { return BaiduSession.Exists(FullName); }
        }

        public override bool IsBlacklisted
        {
            get { return Session.Blacklist.IsBlacklisted(FullName, Attributes); }
        }

        public override ulong Size
        {
            get { return _size ?? MetaData.Size; }
            set { _size = value; }
        }

        public override ItemAttributes Attributes
        {
            get { return _attributes ?? (this is BaiduFolder ? ItemAttributes.Directory | ItemAttributes.Normal : ItemAttributes.Normal); }
            set { _attributes = value; }
        }

        public override DateTime CreationTimeUTC
        {
            get { return _creationTimeUTC ?? Epoch.AddSeconds(MetaData.CreationTime); }
            set { _creationTimeUTC = value; }
        }

        public override DateTime LastAccessTimeUTC
        {
            get { return _lastAccessTimeUTC ?? LastWriteTimeUTC; }
            set { _lastAccessTimeUTC = value; }
        }

        public override DateTime LastWriteTimeUTC
        {
            get { return _lastWriteTimeUTC ?? Epoch.AddSeconds(MetaData.ModifiedTime); }
            set { _lastWriteTimeUTC = value; }
        }

        /// <summary>
        /// An item already at path is replaced only with overwrite.
        /// </summary>
        public override void Move(string path, bool overwrite)
        {
            var item = new Item(BaiduSession.Api);
            var target = BaiduSession.RemotePath(path);
            if (BaiduSession.Exists(path))
            {
                if (!overwrite)
                {
                    ThrowAlreadyExistsException();
                }
                item.Delete(target);
            }
            item.Move(RemotePath, target);
        }
    }
}
