/*
 * Abstract base for items in a folder tree; subclasses supply attributes, times, size, existence,
 * blacklist status and moving. It derives Root from Parent and compares items by full name.
 */
using System;
using System.Runtime.InteropServices;

namespace ValteFen.Functions
{
    public abstract class BaseItem: IItem
    {
        private IFolder _parent;

        public virtual byte[] AccessControl
        {
            get;
            set;
        }

        public abstract ItemAttributes Attributes
        {
            get;
            set;
        }

        public abstract DateTime CreationTimeUTC
        {
            get;
            set;
        }

        public abstract DateTime LastAccessTimeUTC
        {
            get;
            set;
        }

        public abstract DateTime LastWriteTimeUTC
        {
            get;
            set;
        }

        public abstract ulong Size
        {
            get;
            set;
        }

        public virtual Factories.ISession Session
        {
            get;
            protected set;
        }

        public virtual string TransportPath
        {
            get;
            protected set;
        }

        public virtual string FullName
        {
            get;
            protected set;
        }

        public virtual string Name
        {
            get;
            protected set;
        }

        public virtual IFolder Root
        {
            get;
            protected set;
        }

        public virtual IFolder Parent
        {
            get
            {
                return _parent;
            }
            // Root comes from the parent's Root. When the parent has no Root, the parent is the
            // root itself: an item placed in root folder R gets Root R, and its children inherit R
            // as well.
            protected set
            {
                _parent = value;
                Root = _parent != null ? _parent.Root : null;
                if ((_parent != null) && (_parent.Root == null))
                {
                    Root = _parent;
                }
            }
        }

        public abstract bool Exists
        {
            get;
        }

        public abstract bool IsBlacklisted
        {
            get;
        }

        public virtual void Dispose()
        {
            
        }

        /// <summary>
        /// Case-insensitive, culture-aware comparison of FullName; a null other throws when its
        /// FullName is read.
        /// </summary>
        public virtual bool Equals(IItem other)
        {
            return string.Equals(FullName, other.FullName, StringComparison.CurrentCultureIgnoreCase);
        }

        public abstract void Move(string path, bool overwrite);

        /// <summary>
        /// 0x800700B7 does not fit in int, so it is held as uint and cast for
        /// Marshal.ThrowExceptionForHR, which throws the managed exception mapped to that HRESULT.
        /// </summary>
        protected void ThrowAlreadyExistsException()
        {
            uint ERROR_ALREADY_EXISTS = 0x800700B7;
            Marshal.ThrowExceptionForHR((int)ERROR_ALREADY_EXISTS);
        }
    }
}
