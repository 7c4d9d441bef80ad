/*
 * Holds one backup category's byte and file counts and row-visibility flags for a WPF view, and
 * raises PropertyChanged so bound controls refresh. The tally getters choose between two sets of
 * counters based on CanTally and IsInitialBackupCompleted. The visibility getters collapse a row
 * when the byte count they depend on is zero. Each setter also announces every computed property
 * that reads the changed field, so derived values stay current. The constructor builds one-way
 * Binding objects whose Source is this instance, and ordering and equality use Category alone.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using WDBackupService;


namespace QuateLix.Statistics
{
   /// <summary>
   /// Defines the view properties for the backup categories
   /// </summary>
   public class Statistic : IComparable<Statistic>, IEquatable<Statistic>, INotifyPropertyChanged
   {
      // Implements the interface. Throws an event whenever one of the properties change value
      public event PropertyChangedEventHandler PropertyChanged;

      protected void OnPropertyChanged(string name)
      {
         // The handler is copied to a local first so that a subscriber detaching between the null
         // check and the call cannot cause a null invocation.
         PropertyChangedEventHandler handler = PropertyChanged;
         if (handler != null)
         {
            handler(this, new PropertyChangedEventArgs(name));
         }
      }

      public int CompareTo(Statistic other)  // for ICompareable, which I think is used by the List.Sort method
      {
         // Sort order follows the underlying values of the Category enum, and other must be
         // non-null because its Category is read directly.
         return this.Category.CompareTo(other.Category);
      }

      // define how the Category is compared to another Category object - used in some of the list operations
      public bool Equals(Statistic other)
      {
         // Only Category is compared, so two instances with different counts or visibility still
         // count as equal.
         return this.Category.Equals(other.Category);
      }

      // public accessible properties of this class
      protected bool _isExcluded;
      protected bool _isActive;
      protected Visibility _visibilitySource;
      protected Visibility _visibilityDestination;
      protected Visibility _visibilityDestinationHome;
      /// <summary>
      /// The _bytesTally and _filesTally fields are written by the BytesTally and FilesTally
      /// setters, while the _bytesBackupTally and _filesBackupTally fields are written by
      /// BytesBackupTally and FilesBackupTally; the public tally getters decide which pair is
      /// shown.
      /// </summary>
      protected UInt64 _bytesTally;
      protected UInt64 _filesTally;
      protected UInt64 _bytesBackupTally;
      protected UInt64 _filesBackupTally;
      protected UInt64 _bytesBackup;
      protected UInt64 _filesBackup;
      protected bool _isInitialBackupCompleted;

      public bool IsInitialBackupCompleted
      {
         get
         {
            return this._isInitialBackupCompleted;
         }
         set
         {
            // No event is raised for this property's own name; instead it announces the tallies
            // whose getters branch on it, and the visibility properties that read BytesTally.
            if (value != this._isInitialBackupCompleted)
            {
               this._isInitialBackupCompleted = value;
               this.OnPropertyChanged("BytesTally");
               this.OnPropertyChanged("FilesTally");
               this.OnPropertyChanged("VisibilityDestination");
               this.OnPropertyChanged("VisibilityDestinationHome");
               this.OnPropertyChanged("VisibilitySource");
            }
         }
      }

      public bool IsActive
      {
         get
         {
            return this._isActive;
         }
         set
         {
            if (value != this._isActive)
            {
               this._isActive = value;
               this.OnPropertyChanged("IsActive");
            }
         }
      }

      public bool IsExcluded
      {
         get
         {
            return this._isExcluded;
         }
         set
         {
            if (value != this._isExcluded)
            {
               this._isExcluded = value;
               this.OnPropertyChanged("IsExcluded");
            }
         }
      }

      public Visibility VisibilitySource 
      {
         get
         {
            // Because the count is unsigned, the <= 0 test only catches zero. For example, with
            // CanTally true and a BytesTally of 0 the result is Collapsed whatever was stored;
            // with 500 bytes the stored value is returned, which the constructor sets to
            // Collapsed.
            if (this.CanTally)
            {
               if (this.BytesTally <= 0)
               {
                  return Visibility.Collapsed;
               }
               else
               {
                  return this._visibilitySource;
               }
            }
            else
            {
               if (this.BytesBackup <= 0)
               {
                  return Visibility.Collapsed;
               }
               else
               {
                  return this._visibilitySource;
               }
            }
         }
         set
         {
            if (value != this._visibilitySource)
            {
               this._visibilitySource = value;
               this.OnPropertyChanged("VisibilitySource");
            }
         }
      }

      public Visibility VisibilityDestination
      {
         get
         {
            // This uses the same rule as VisibilitySource, so a non-tally category is hidden until
            // BytesBackup becomes non-zero.
            if (this.CanTally) 
            {
               if (this.BytesTally <= 0)
               {
                  return Visibility.Collapsed;
               }
               else
               {
                  return this._visibilityDestination;
               }
            }
            else
            {
               if (this.BytesBackup <= 0)
               {
                  return Visibility.Collapsed;
               }
               else
               {
                  return this._visibilityDestination;
               }
            }
         }
         set
         {
            if (value != this._visibilityDestination)
            {
               this._visibilityDestination = value;
               this.OnPropertyChanged("VisibilityDestination");
            }
         }
      }

      public Visibility VisibilityDestinationHome
      {
         get
         {
            // Unlike the other two visibility properties, this one ignores CanTally and depends
            // only on BytesBackup.
            if (this.BytesBackup <= 0)
            {
               return Visibility.Collapsed;
            }
            else
            {
               return this._visibilityDestinationHome;
            }
         }
         set
         {
            if (value != this._visibilityDestinationHome)
            {
               this._visibilityDestinationHome = value;
               this.OnPropertyChanged("VisibilityDestinationHome");
            }
         }
      }

      public ulong BytesTally
      {
         get {
            // Worked cases: with CanTally true and no initial backup yet, the result is
            // _bytesTally. After the initial backup, a _bytesTally of 1000 and a _bytesBackupTally
            // of 200 give 200, while a _bytesBackupTally of 0 falls back to 1000. With CanTally
            // false, the result is always _bytesBackupTally.
            if (this.CanTally)
            {
               if (!this.IsInitialBackupCompleted) {
                  return this._bytesTally;
               } else {
                  if (this._bytesBackupTally > 0) {
                     return this._bytesBackupTally;
                  } else {
                     return this._bytesTally;
                  }
               }
            }
            else
            {
               return this._bytesBackupTally;
            }
         }
         set
         {
            // The comparison uses the raw field rather than the getter, so an assignment can raise
            // events even when the getter's result does not change. The visibility properties are
            // announced because their getters read BytesTally.
            if (value != this._bytesTally)
            {
               this._bytesTally = value;
               this.OnPropertyChanged("BytesTally");
               this.OnPropertyChanged("VisibilityDestination");
               this.OnPropertyChanged("VisibilityDestinationHome");
               this.OnPropertyChanged("VisibilitySource");
            }
         }
      }
      
      public ulong FilesTally
      {
         get
         {
            // This follows the same selection rule as BytesTally, applied to the file counters.
            if (this.CanTally)
            {
               if (!this.IsInitialBackupCompleted) {
                  return this._filesTally;
               } else {
                  if (this._filesBackupTally > 0) {
                     return this._filesBackupTally;
                  } else {
                     return this._filesTally;
                  }
               }
            }
            else
            {
               return this._filesBackupTally;
            }
         }
         set
         {
            // Only FilesTally is announced, because no visibility getter reads a file count.
            if (value != this._filesTally)
            {
               this._filesTally = value;
               this.OnPropertyChanged("FilesTally");
            }
         }
      }

      public ulong BytesBackup
      {
         get
         {
            return this._bytesBackup;
         }
         set
         {
            if (value != this._bytesBackup)
            {
               this._bytesBackup = value;
               // BytesBackup controls visibility for non-tally categories and for the home
               // destination, so all three visibility properties are announced.
               this.OnPropertyChanged("BytesBackup");
               this.OnPropertyChanged("VisibilitySource");
               this.OnPropertyChanged("VisibilityDestination");
               this.OnPropertyChanged("VisibilityDestinationHome");
            }
         }
      }
      
      public ulong FilesBackup
      {
         get
         {
            return this._filesBackup;
         }
         set
         {
            if (value != this._filesBackup) 
            {
               this._filesBackup = value;
               this.OnPropertyChanged("FilesBackup");
            }
         }
      }

      public ulong BytesBackupTally
      {
         get
         {
            return this._bytesBackupTally;
         }
         set
         {
            if (value != this._bytesBackupTally)
            {
               this._bytesBackupTally = value;
               // Only BytesTally is announced, because its getter may return this field; no
               // binding is created for BytesBackupTally itself.
               this.OnPropertyChanged("BytesTally");
            }
         }
      }
      
      public ulong FilesBackupTally
      {
         get
         {
            return this._filesBackupTally;
         }
         set
         {
            if (value != this._filesBackupTally) 
            {
               this._filesBackupTally = value;
               // FilesTally is announced because its getter returns this field after the initial
               // backup, or whenever CanTally is false.
               this.OnPropertyChanged("FilesTally");
            }
         }
      }

      public WDBackupService.CategoryFlags Category { get; private set; }
      public Binding BytesTallyBinding { get; private set; }
      public Binding FilesTallyBinding { get; private set; }
      public Binding BytesBackupBinding { get; private set; }
      public Binding FilesBackupBinding { get; private set; }
      public Binding VisibilitySourceBinding { get; private set; }
      public Binding VisibilityDestinationBinding { get; private set; }
      public Binding VisibilityDestinationHomeBinding { get; private set; }
      public Binding IsActiveBinding { get; private set; }
      public Binding IsExcludedBinding { get; private set; }
      /// <summary>
      /// CanTally is set only in the constructor, so a category's choice of counters is fixed for
      /// the life of the instance.
      /// </summary>
      public bool CanTally { get; private set; }

      /// <summary>
      /// Class constructor
      /// </summary>
      public Statistic(WDBackupService.CategoryFlags category, bool canTally)
      {
         // Starting state: inactive, excluded, source row collapsed, destination visible, and home
         // destination collapsed.
         this.CanTally = canTally;
         this._isActive = false;
         this._isExcluded = true;
         this._visibilitySource = Visibility.Collapsed;
         this._visibilityDestination = Visibility.Visible;
         this._visibilityDestinationHome = Visibility.Collapsed;
         this.Category = category;
         // The field already defaults to false, so this assignment passes through the setter's
         // equality check without raising any events.
         this.IsInitialBackupCompleted = false;
         // Each binding's path is the property name as a string, so it must match the property
         // exactly, and Source ties the binding to this instance rather than to a DataContext.
         // OneWay means the UI only reads the value.
         this.BytesTallyBinding = new Binding("BytesTally");
         this.BytesTallyBinding.Mode = BindingMode.OneWay;
         this.BytesTallyBinding.Source = this;
         this.FilesTallyBinding = new Binding("FilesTally");
         this.FilesTallyBinding.Mode = BindingMode.OneWay;
         this.FilesTallyBinding.Source = this;
         this.BytesBackupBinding = new Binding("BytesBackup");
         this.BytesBackupBinding.Mode = BindingMode.OneWay;
         this.BytesBackupBinding.Source = this;
         this.FilesBackupBinding = new Binding("FilesBackup");
         this.FilesBackupBinding.Mode = BindingMode.OneWay;
         this.FilesBackupBinding.Source = this;
         this.VisibilitySourceBinding = new Binding("VisibilitySource");
         this.VisibilitySourceBinding.Mode = BindingMode.OneWay;
         this.VisibilitySourceBinding.Source = this;
         this.VisibilityDestinationBinding = new Binding("VisibilityDestination");
         this.VisibilityDestinationBinding.Mode = BindingMode.OneWay;
         this.VisibilityDestinationBinding.Source = this;
         this.VisibilityDestinationHomeBinding = new Binding("VisibilityDestinationHome");
         this.VisibilityDestinationHomeBinding.Mode = BindingMode.OneWay;
         this.VisibilityDestinationHomeBinding.Source = this;
         // IsActive and IsExcluded are bound the same way, so changing them through their setters
         // updates any control these bindings are attached to.
         this.IsActiveBinding = new Binding("IsActive");
         this.IsActiveBinding.Mode = BindingMode.OneWay;
         this.IsActiveBinding.Source = this;
         this.IsExcludedBinding = new Binding("IsExcluded");
         this.IsExcludedBinding.Mode = BindingMode.OneWay;
         this.IsExcludedBinding.Source = this;
      }
   }
}
