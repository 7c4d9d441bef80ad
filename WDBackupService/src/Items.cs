using System;
using ValteFen.Functions;

namespace WDBackupService
{
    /// <summary>
    /// One file or folder of a backup store.
    /// </summary>
    public interface IItem
    {
        string Name { get; }

        string FullName { get; }

        ulong bytes { get; }

        uint Attributes { get; }

        /// <summary>
        /// Creation time, as a FILETIME.
        /// </summary>
        ulong Created { get; }

        /// <summary>
        /// Last write time, as a FILETIME.
        /// </summary>
        ulong Modified { get; }
    }

    /// <summary>
    /// The items of a folder in a backup store, walked with MoveNext and Current.
    /// </summary>
    public interface IItems
    {
        bool MoveNext();

        IItem Current { get; }
    }

    internal class Item : IItem
    {
        private readonly ValteFen.Functions.IItem _item;

        internal Item(ValteFen.Functions.IItem item)
        {
            _item = item;
        }

        public string Name { get { return _item.Name; } }

        public string FullName { get { return _item.FullName; } }

        public ulong bytes { get { return _item.Size; } }

        public uint Attributes { get { return (uint)_item.Attributes; } }

        public ulong Created { get { return (ulong)_item.CreationTimeUTC.ToFileTime(); } }

        public ulong Modified { get { return (ulong)_item.LastWriteTimeUTC.ToFileTime(); } }
    }

    internal class Items : IItems
    {
        private readonly IItems<ValteFen.Functions.IItem> _items;

        internal Items(IItems<ValteFen.Functions.IItem> items)
        {
            _items = items;
        }

        public bool MoveNext()
        {
            return _items.MoveNext();
        }

        public IItem Current
        {
            get { return new Item(_items.Current); }
        }
    }
}
