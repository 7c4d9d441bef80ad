/*
 * Backup category that keeps a pending IsSelected flag beside a committed copy, so a selection can
 * be edited and then either committed or rolled back. IsSelectedChanged reports whether the two
 * differ. Each setter raises a notification only when its value really changes.
 */
using QuateLix.Controls;
using QuateLix.Utilities;
using WDDM;

namespace QuateLix.Backup
{
  public class BackupCategory : ContentCategory
  {
    #region properties

    /// <summary>
    /// True while an edit is pending, for example when IsSelected is true and IsSelectedCommitted
    /// is false.
    /// </summary>
    public bool IsSelectedChanged
    {
      get
      {
        return !(IsSelected == IsSelectedCommitted);
      }
    }

    public bool IsActive
    {
      get
      {
        return _isActive;
      }
      set
      {
        if (value != _isActive)
        {
          _isActive = value;
          OnPropertyChanged("IsActive");
        }
      }
    }

    public bool IsSelected
    {
      get
      {
        return _isSelected;
      }
      set
      {
        if (value != _isSelected)
        {
          _isSelected = value;
          OnPropertyChanged("IsSelected");
        }
      }
    }

    public bool IsSelectedCommitted
    {
      get
      {
        return _isSelectedCommitted;
      }
      set
      {
        if (value != _isSelectedCommitted)
        {
          _isSelectedCommitted = value;
          OnPropertyChanged("IsSelectedCommitted");
        }
      }
    }

    public string Description { get; set; }
    public string CategoryID { get; set; }

    public int AutomationId { get; set; }
    public string AutomationName { get; set; }

    #endregion

    bool _isActive;
    bool _isSelected;
    bool _isSelectedCommitted;

    #region methods

    public void CommitSelected()
    {
      IsSelectedCommitted = IsSelected;
    }

    public void RollbackSelected()
    {      
      // Writes back through the setter, so a notification fires only if the pending value differed
      // from the committed one.
      IsSelected = IsSelectedCommitted;
    }

    #endregion
  }
}
