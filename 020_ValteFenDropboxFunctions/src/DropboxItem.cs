/*
 * Shared state for remote files and folders: a lazily filled cache of size, attributes, timestamps
 * and a blacklist flag. The size and timestamp getters call the subclass's GetMetadata when their
 * field is unset, then read whatever that call stored. Existence is never cached and always asks
 * the server.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.IO.Compression;
using System.Web;
using DALMEVIA;
using ValteFen.Functions;
using System.Runtime.Serialization.Json;

namespace ValteFenDropbox.Functions
{
  public abstract class DropboxItem : BaseItem
  {
    #region Variables
    private bool? _isBlacklisted = null;
    private ulong? _size = null;
    private ItemAttributes? _attributes = null;
    private DateTime? _creationTimeUTC = null;
    private DateTime? _lastAccessTimeUTC = null;
    private DateTime? _lastWriteTimeUTC = null;
    #endregion

    #region Properties
    #region IItem Members
    public override bool Exists { get { return DropboxAPI.Exists(Session, FullName); } }
    /// <summary>
    /// Computed once and cached; it calls Attributes, which defaults to Normal. A null session
    /// counts as not blacklisted.
    /// </summary>
    public override bool IsBlacklisted
    {
      get
      {
        if(_isBlacklisted == null)
        {
          if(Session != null)
            _isBlacklisted = Session.Blacklist.IsBlacklisted(FullName, Attributes);
          else
            _isBlacklisted = false;
        }
        return (bool)_isBlacklisted;
      }
    }

    public override ulong Size
    {
      get
      {
        if(_size == null)
          GetMetadata();
        // If GetMetadata stored nothing, Size reads as 0 and the next read queries again.
        return _size == null ? (ulong)0 : (ulong)_size;
      }
      set { _size = value; }
    }

    public override ItemAttributes Attributes
    {
      get
      {
        if(_attributes == null)
        {
          // Default when nothing was set: Normal, plus Directory for a DropboxFolder.
          _attributes = ItemAttributes.Normal;
          if(this is DropboxFolder)
            _attributes |= ItemAttributes.Directory;
        }
        return (ItemAttributes)_attributes;
      }
      set { _attributes = value; }
    }

    public override DateTime CreationTimeUTC
    {
      get
      {
        // MinValue counts as unset too, so a stored MinValue causes a fresh query on each read.
        if(_creationTimeUTC == null || _creationTimeUTC == DateTime.MinValue)
          GetMetadata();
        return _creationTimeUTC == null ? DateTime.MinValue : (DateTime)_creationTimeUTC;
      }
      set { _creationTimeUTC = value; }
    }

    public override DateTime LastAccessTimeUTC
    {
      get
      {
        if(_lastAccessTimeUTC == null || _lastAccessTimeUTC == DateTime.MinValue)
          GetMetadata();
        return _lastAccessTimeUTC == null ? DateTime.MinValue : (DateTime)_lastAccessTimeUTC;
      }
      set { _lastAccessTimeUTC = value; }
    }

    public override DateTime LastWriteTimeUTC
    {
      get
      {
        if(_lastWriteTimeUTC == null || _lastWriteTimeUTC == DateTime.MinValue)
          GetMetadata();
        return _lastWriteTimeUTC == null ? DateTime.MinValue : (DateTime)_lastWriteTimeUTC;
      }
      set { _lastWriteTimeUTC = value; }
    }
    #endregion
    #endregion

    #region Methods
    #region Protected Helpers
    /// <summary>
    /// Subclasses fill the cached fields through the property setters; leaving them unset makes the
    /// getters return 0 or MinValue.
    /// </summary>
    protected abstract void GetMetadata();
    #endregion
    #endregion
  }
}
