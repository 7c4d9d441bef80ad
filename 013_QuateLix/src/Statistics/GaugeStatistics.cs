/*
 * Keeps byte and file counts for backup categories, one entry per source and destination pair, and
 * exposes them to WPF gauge controls through bindings. A static list, sorted by the
 * "Source+Destination" key, holds the entries. SetBindings finds or creates an entry on a worker
 * task, applies the visibility rules in SetVisibility, and then queues the Bind calls on the UI
 * dispatcher. Service callbacks subscribed in Initialize look entries up by the same key and write
 * counts into the child Statistic objects, whose PropertyChanged events are relayed as aggregate
 * change notifications. Static getters read the aggregates by key, and a per-user registry key
 * stores the view preferences and last selections.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Microsoft.Win32;

using QuateLix.Controls;
using QuateLix.Converters;
using QuateLix.Extensions;
using QuateLix.Properties;

using ValteFen;
using WDUtilities;
using MIVIRIO;
using WDDM;

namespace QuateLix.Statistics
{
	/// <summary>
	/// A definition of data associated with backup categories.
	/// </summary>
	public partial class GaugeStatistics : IComparable<GaugeStatistics>, IEquatable<GaugeStatistics>, System.ComponentModel.INotifyPropertyChanged
	{
		#region Instance Properties/Members

		/// <summary>
		/// Raised for the instance's derived totals, error values and flags; the Binding objects
		/// built in the constructor point at this instance and listen through it.
		/// </summary>
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Copies the delegate into a local before the null check, so a handler removed on another
		/// thread between the check and the call cannot cause a null invocation.
		/// </summary>
		protected void OnPropertyChanged(string name)
		{
			System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new System.ComponentModel.PropertyChangedEventArgs(name));
			}
		}

		/// <summary>
		/// Orders entries by the composite "Source+Destination" string using culture-aware string
		/// comparison. List.BinarySearch in setBindingsAsync relies on this order to keep
		/// _statistics sorted. For example "C:+" sorts before "C:+E:" because it is a prefix of it.
		/// </summary>
		public int CompareTo(GaugeStatistics other)
		{
			string comparingFrom = string.Format("{0}+{1}", this.Source, this.Destination);
			string compareTo = string.Format("{0}+{1}", other.Source, other.Destination);
			return comparingFrom.CompareTo(compareTo);
		}

		/// <summary>
		/// Equal when the composite keys match exactly, whatever the counts held; this is the same
		/// key the static lookups build by hand.
		/// </summary>
		public bool Equals(GaugeStatistics other)
		{
			string comparingFrom = string.Format("{0}+{1}", this.Source, this.Destination);
			string compareTo = string.Format("{0}+{1}", other.Source, other.Destination);
			return comparingFrom.Equals(compareTo);
		}

		/// <summary>
		/// Set only by the constructor; an empty string stands for no source drive, and the lookups
		/// use such entries as source-only records.
		/// </summary>
		public string Source { get; private set; }

		/// <summary>
		/// Set only by the constructor; empty when the gauge has no destination, which skips the
		/// other-backups query and the statistics subscription.
		/// </summary>
		public string Destination { get; private set; }

		/// <summary>
		/// Holds the six categories (Documents, Mail, Movies, Music, Other, Pictures) that are
		/// summed in category mode; each is filled by OnTally on the source side and by
		/// OnStatistics on the destination side.
		/// </summary>
		public Statistic Documents { get; private set; }

		public Statistic Mail { get; private set; }

		public Statistic Movies { get; private set; }

		public Statistic Music { get; private set; }

		public Statistic Other { get; private set; }

		public Statistic Pictures { get; private set; }

		// Option: File/Folder
		public Statistic FileFolder { get; private set; }

		// Option: System
		public Statistic Excluded { get; private set; }

		// Synthetic.
		public Statistic Additional { get; private set; }

		// Synthetic.
		public Statistic OtherBackups { get; private set; }

		/// <summary>
		/// FilesTally, BytesTally and the other totals have no setters and are computed on every
		/// read, so this raises their names explicitly to make bindings re-read them after the mode
		/// or category state changes. FilesError and BytesError are raised here as well, along with
		/// VisibilityError.
		/// </summary>
		public void Notify()
		{
			OnPropertyChanged("ExcludedText");

			OnPropertyChanged("BytesTally");
			OnPropertyChanged("FilesTally");

			OnPropertyChanged("BytesBackup");
			OnPropertyChanged("FilesBackup");

			OnPropertyChanged("BytesError");
			OnPropertyChanged("FilesError");
			OnPropertyChanged("VisibilityError");
		}

        /// <summary>
        /// Chooses how the totals are computed: true reads only FileFolder, false sums the included
        /// categories.
        /// </summary>
        protected bool _isFileFolder = false;
        /// <summary>
        /// The setter raises its notifications even when the value is unchanged, and Notify also
        /// refreshes ExcludedText, whose key string depends on this flag.
        /// </summary>
        public bool IsFileFolder
        {
            get { return _isFileFolder; }
            set
            {
                _isFileFolder = value;

                OnPropertyChanged("IsFileFolder");

                Notify();
            }
        }

		/// <summary>
		/// In file/folder mode this is FileFolder's count alone. Otherwise it is the sum over the
		/// six categories that are not excluded; Excluded, Additional and OtherBackups never count.
		/// Example: Documents 10, Mail 5 but excluded, Music 3, all others 0 gives 13.
		/// </summary>
		public long FilesTally
		{
			get
			{
				long tally = 0L;

				if (IsFileFolder == true)
				{
                    tally = (long)FileFolder.FilesTally;
				}
				else
				{
					if (Documents.IsExcluded == false)
					{
                        tally += (long)Documents.FilesTally;
					}
					if (Mail.IsExcluded == false)
					{
                        tally += (long)Mail.FilesTally;
					}
					if (Movies.IsExcluded == false)
					{
                        tally += (long)Movies.FilesTally;
					}
					if (Music.IsExcluded == false)
					{
                        tally += (long)Music.FilesTally;
					}
					if (Other.IsExcluded == false)
					{
                        tally += (long)Other.FilesTally;
					}
					if (Pictures.IsExcluded == false)
					{
                        tally += (long)Pictures.FilesTally;
					}
				}

				return tally;
			}
		}

		/// <summary>
		/// Same selection rule as FilesTally, applied to the source byte tallies. Example: with
		/// Pictures at 2,000 bytes and Movies excluded at 9,000, only the 2,000 counts.
		/// </summary>
		public long BytesTally
		{
			get
			{
				long tally = 0L;

				if (IsFileFolder == true)
				{
                    tally = (long)FileFolder.BytesTally;
				}
				else
				{
					if (Documents.IsExcluded == false)
					{
                        tally += (long)Documents.BytesTally;
					}
					if (Mail.IsExcluded == false)
					{
                        tally += (long)Mail.BytesTally;
					}
					if (Movies.IsExcluded == false)
					{
                        tally += (long)Movies.BytesTally;
					}
					if (Music.IsExcluded == false)
					{
                        tally += (long)Music.BytesTally;
					}
					if (Other.IsExcluded == false)
					{
                        tally += (long)Other.BytesTally;
					}
					if (Pictures.IsExcluded == false)
					{
                        tally += (long)Pictures.BytesTally;
					}
				}

				return tally;
			}
		}

		/// <summary>
		/// Same selection rule, applied to each category's FilesBackup, which OnStatistics fills
		/// from the destination-side file counts.
		/// </summary>
		public long FilesBackup
		{
			get
			{
				long count = 0L;

				if (IsFileFolder == true)
				{
                    count = (long)FileFolder.FilesBackup;
				}
				else
				{
					if (Documents.IsExcluded == false)
					{
                        count += (long)Documents.FilesBackup;
					}
					if (Mail.IsExcluded == false)
					{
                        count += (long)Mail.FilesBackup;
					}
					if (Movies.IsExcluded == false)
					{
                        count += (long)Movies.FilesBackup;
					}
					if (Music.IsExcluded == false)
					{
                        count += (long)Music.FilesBackup;
					}
					if (Other.IsExcluded == false)
					{
                        count += (long)Other.FilesBackup;
					}
					if (Pictures.IsExcluded == false)
					{
                        count += (long)Pictures.FilesBackup;
					}
				}

				return count;
			}
		}

		/// <summary>
		/// Same selection rule, applied to each category's BytesBackup, which OnStatistics fills
		/// from the destination-side byte counts; SetDestinationUsedCapacity subtracts this total
		/// from the used capacity.
		/// </summary>
		public long BytesBackup
		{
			get
			{
				long count = 0L;

				if (IsFileFolder == true)
				{
                    count = (long)FileFolder.BytesBackup;
				}
				else
				{
					if (Documents.IsExcluded == false)
					{
                        count += (long)Documents.BytesBackup;
					}
					if (Mail.IsExcluded == false)
					{
                        count += (long)Mail.BytesBackup;
					}
					if (Movies.IsExcluded == false)
					{
                        count += (long)Movies.BytesBackup;
					}
					if (Music.IsExcluded == false)
					{
                        count += (long)Music.BytesBackup;
					}
					if (Other.IsExcluded == false)
					{
                        count += (long)Other.BytesBackup;
					}
					if (Pictures.IsExcluded == false)
					{
                        count += (long)Pictures.BytesBackup;
					}
				}

				return count;
			}
		}

		#region Error Properties/Members

		/// <summary>
		/// Backing field for FilesError, written from OnStatistics's destination error file count;
		/// VisibilityError reads it directly.
		/// </summary>
		protected long _filesError = 0L;
		public long FilesError
		{
			get
			{
				return _filesError;
			}

			set
			{
				// Equal values raise nothing. A change also raises VisibilityError, because that
				// property is derived from this field.
				if (value != _filesError)
				{
					_filesError = value;

					OnPropertyChanged("FilesError");
					OnPropertyChanged("VisibilityError");
				}
			}
		}

		protected long _bytesError = 0L;
		public long BytesError
		{
			get
			{
				return _bytesError;
			}

			set
			{
				// Only the byte value is announced here; error visibility depends on the file
				// count alone.
				if (value != _bytesError)
				{
					_bytesError = value;

					OnPropertyChanged("BytesError");
				}
			}
		}

		/// <summary>
		/// Collapsed for zero or a negative count, Visible otherwise. Example: 0 gives Collapsed, 3
		/// gives Visible. Both error text elements bind their Visibility to this property.
		/// </summary>
		public Visibility VisibilityError
		{
			get
			{
				if (_filesError <= 0L)
				{
					return Visibility.Collapsed;
				}
				else
				{
					return Visibility.Visible;
				}
			}
		}

		/// <summary>
		/// Backing field written by OnVolumeTallyActive for source-only entries and read by the
		/// static TallyActive.
		/// </summary>
		protected bool _isTallyActive = false;
		public bool IsTallyActive
		{
			get
			{
				return _isTallyActive;
			}
			set
			{
				_isTallyActive = value;

				OnPropertyChanged("IsTallyActive");
			}
		}

		#endregion

		/// <summary>
		/// Returns one of two fixed key strings, chosen by IsFileFolder; CategoryTextBinding
		/// carries it to the gauge segment bound for the Excluded statistic.
		/// </summary>
		public string ExcludedText
		{
			get
			{
				if (IsFileFolder == false)
				{
					return "BACKUP_CATEGORY_SYSTEM";
				}
				else
				{
					return "BACKUP_CATEGORY_EXCLUDED";
				}
			}
		}

        /// <summary>
        /// Built once in the constructor with this instance as Source and reused by every Bind
        /// call, so several elements can share the same binding definitions.
        /// </summary>
        public Binding CategoryTextBinding { get; private set; }
        public Binding BytesTallyBinding { get; private set; }
        public Binding FilesTallyBinding { get; private set; }
        public Binding BytesBackupBinding { get; private set; }
        public Binding FilesBackupBinding { get; private set; }
        public Binding BytesErrorBinding { get; private set; }
        public Binding FilesErrorBinding { get; private set; }
        public Binding VisibilityErrorBinding { get; private set; }

        /// <summary>
        /// Subscribed to the child statistics. Count changes are forwarded under the same name.
        /// IsActive or IsExcluded changes raise all four totals, because those flags decide which
        /// categories the sums include. A change on OtherBackups is relayed too, even though the
        /// totals leave that statistic out.
        /// </summary>
        protected void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "BytesTally":
                    OnPropertyChanged(e.PropertyName);
                    break;
                case "FilesTally":
                    OnPropertyChanged(e.PropertyName);
                    break;
                case "BytesBackup":
                    OnPropertyChanged(e.PropertyName);
                    break;
                case "FilesBackup":
                    OnPropertyChanged(e.PropertyName);
                    break;
                case "IsActive":
                case "IsExcluded":
                    OnPropertyChanged("BytesTally");
                    OnPropertyChanged("FilesTally");
                    OnPropertyChanged("BytesBackup");
                    OnPropertyChanged("FilesBackup");
                    break;
                default:
                    break;
            }// switch (e.PropertyName)
        }

        public bool? WantFileFolder { get; set; }

		/// <summary>
		/// Runs on a worker task that the constructor starts. It asks the backup service for the
		/// file and byte totals of other backups on the destination and writes each total into the
		/// tally, backup tally and backup fields of the given Statistic. If the service call
		/// throws, x is left untouched and the message goes to the console.
		/// </summary>
		private Action<string, string, Statistic> actionCollectBackupStats = new Action<string, string, Statistic>(delegate(string s, string d, Statistic x)
		{
			try
			{
				long bytes = 0L;
				long files = 0L;

				WDBackupService.Retrieve retrieve = new WDBackupService.Retrieve();
				try
				{
					// Files and bytes come back through the out parameters; the configuration path
					// is the application's own.
					retrieve.OtherBackups(s, d, App.ConfigPath, out files, out bytes);
				}
				finally
				{
					// Drop the reference even when OtherBackups throws.
					retrieve = null;
				}

				x.BytesTally = (ulong)bytes;
				x.BytesBackupTally = (ulong)bytes;
				x.BytesBackup = (ulong)bytes;
				x.FilesTally = (ulong)files;
				x.FilesBackupTally = (ulong)files;
				x.FilesBackup = (ulong)files;
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}
		});

		/// <summary>
		/// Builds one entry. It sets the key, creates the category and synthetic statistics, wires
		/// their relays, and builds the shared bindings. It then makes sure tally rules exist,
		/// starts a source tally, and starts a destination query. The tally uses the static
		/// QuickTally, so Initialize must have run first; the static entry points do that before
		/// they construct an instance.
		/// </summary>
		public GaugeStatistics(string source, string destination, bool canTally)
		{
			// These converters are shared by all file and byte bindings of this instance.
			Int64ToFormatedStringConverter filesConverter = new Int64ToFormatedStringConverter();
			BytesToFormattedStringConverter bytesConverter = new BytesToFormattedStringConverter();

			Source = source;
			Destination = destination;

			// Runs before the statistics exist. The setter's Notify only raises events, and with
			// no subscribers yet nothing reads the null categories.
			IsFileFolder = false;

			// canTally is passed only to the six source categories; FileFolder and the synthetic
			// statistics are always created with true.
			Documents = new Statistic(WDBackupService.CategoryFlags.Documents, canTally);
			Mail = new Statistic(WDBackupService.CategoryFlags.Mail, canTally);
			Movies = new Statistic(WDBackupService.CategoryFlags.Movies, canTally);
			Music = new Statistic(WDBackupService.CategoryFlags.Music, canTally);
			Other = new Statistic(WDBackupService.CategoryFlags.Other, canTally);
			Pictures = new Statistic(WDBackupService.CategoryFlags.Pictures, canTally);
			// Created with CategoryFlags.All, which the flag-based Bind overload maps back to this
			// statistic.
			FileFolder = new Statistic(WDBackupService.CategoryFlags.All, true);

			// Excluded is shown on the source side; SetSourceUsedCapacity fills its bytes with the
			// used space that the tallies do not cover.
			Excluded = new Statistic(WDBackupService.CategoryFlags.None, true);
			Excluded.VisibilitySource = Visibility.Visible;

			// Additional is shown on the destination side; SetDestinationUsedCapacity fills it
			// with used space that neither the backups nor the other backups account for.
			Additional = new Statistic(WDBackupService.CategoryFlags.None, true);
			Additional.VisibilityDestination = Visibility.Visible;

			// OtherBackups starts inactive and not excluded; actionCollectBackupStats fills its
			// counts in the background.
			OtherBackups = new Statistic(WDBackupService.CategoryFlags.None, true);
			OtherBackups.VisibilityDestination = Visibility.Visible;
			OtherBackups.IsActive = false;
			OtherBackups.IsExcluded = false;

			// Excluded and Additional are not subscribed, so their changes raise nothing on this
			// instance; they reach the UI only through their own bindings.
			Documents.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnPropertyChanged);
			Mail.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnPropertyChanged);
			Movies.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnPropertyChanged);
			Music.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnPropertyChanged);
			Other.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnPropertyChanged);
			Pictures.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnPropertyChanged);
			FileFolder.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnPropertyChanged);
			OtherBackups.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnPropertyChanged);

			CategoryTextBinding = new Binding("ExcludedText");
			CategoryTextBinding.Mode = BindingMode.OneWay;
			CategoryTextBinding.Source = this;

			FilesTallyBinding = new Binding("FilesTally");
			FilesTallyBinding.Mode = BindingMode.OneWay;
			FilesTallyBinding.Converter = filesConverter;
			// The parameter is the .NET custom numeric format for grouped integers; as a format it
			// renders 1234567 as "1,234,567" in an en-US culture.
			FilesTallyBinding.ConverterParameter = "#,0";
			FilesTallyBinding.Source = this;

			BytesTallyBinding = new Binding("BytesTally");
			BytesTallyBinding.Mode = BindingMode.OneWay;
			BytesTallyBinding.Converter = bytesConverter;
			BytesTallyBinding.Source = this;

			FilesBackupBinding = new Binding("FilesBackup");
			FilesBackupBinding.Mode = BindingMode.OneWay;
			FilesBackupBinding.Converter = filesConverter;
			FilesBackupBinding.ConverterParameter = "#,0";
			FilesBackupBinding.Source = this;

			BytesBackupBinding = new Binding("BytesBackup");
			BytesBackupBinding.Mode = BindingMode.OneWay;
			BytesBackupBinding.Converter = bytesConverter;
			BytesBackupBinding.Source = this;

			FilesErrorBinding = new Binding("FilesError");
			FilesErrorBinding.Mode = BindingMode.OneWay;
			FilesErrorBinding.Converter = filesConverter;
			FilesErrorBinding.ConverterParameter = "#,0";
			FilesErrorBinding.Source = this;

			BytesErrorBinding = new Binding("BytesError");
			BytesErrorBinding.Mode = BindingMode.OneWay;
			BytesErrorBinding.Converter = bytesConverter;
			BytesErrorBinding.Source = this;

			VisibilityErrorBinding = new Binding("VisibilityError");
			VisibilityErrorBinding.Mode = BindingMode.OneWay;
			VisibilityErrorBinding.Source = this;

			// The category tally rules for the current user and this source are set only when
			// missing, before any tally is started.
			RulesEngineProxy engine = new RulesEngineProxy();
			if (engine.HasCategoryTallyRules(System.Environment.UserName, source) == false)
			{
				engine.SetCategoryTallyRules(System.Environment.UserName, source);
			}

			// A tally runs only when there is a source and the drive allows tallying; its results
			// arrive later through OnTally.
			if (string.IsNullOrEmpty(Source) == false)
			{
				if (canTally == true)
				{
					QuickTally.DoTally(System.Environment.UserName, Source);
				}
			}

			// The constructor does not wait for this query. OtherBackups stays at its initial
			// values until the task writes them, and PreferFairness only asks the scheduler for
			// roughly first-in order.
			if (string.IsNullOrEmpty(Destination) == false)
			{
				Task.Factory.StartNew(() => actionCollectBackupStats(Source, Destination, OtherBackups), TaskCreationOptions.PreferFairness);
			}
		}

		/// <summary>
		/// Binds plain text elements. On the destination side the files and bytes elements get the
		/// backup totals, and the error elements get the error values plus the shared error
		/// visibility. On the source side they get the tallies, and the error elements are left
		/// alone. Each element's bindings are cleared first, so an element reused for another entry
		/// drops its old source. Null elements are skipped. setBindingsAsync calls this through the
		/// dispatcher, which keeps it on the UI thread.
		/// </summary>
		protected void Bind(FrameworkElement files, FrameworkElement bytes, FrameworkElement filesError, FrameworkElement bytesError, bool IsDestination)
		{
			if (IsDestination == true)
			{
				if (files != null)
				{
					BindingOperations.ClearAllBindings(files);
					files.SetBinding(TextBlock.TextProperty, FilesBackupBinding);
				}
				if (bytes != null)
				{
					BindingOperations.ClearAllBindings(bytes);
					bytes.SetBinding(TextBlock.TextProperty, BytesBackupBinding);
				}
				if (filesError != null)
				{
					BindingOperations.ClearAllBindings(filesError);
					filesError.SetBinding(TextBlock.TextProperty, FilesErrorBinding);
					filesError.SetBinding(UIElement.VisibilityProperty, VisibilityErrorBinding);
				}
				if (bytesError != null)
				{
					BindingOperations.ClearAllBindings(bytesError);
					bytesError.SetBinding(TextBlock.TextProperty, BytesErrorBinding);
					bytesError.SetBinding(UIElement.VisibilityProperty, VisibilityErrorBinding);
				}
			}
			else
			{
				if (files != null)
				{
					BindingOperations.ClearAllBindings(files);
					files.SetBinding(TextBlock.TextProperty, FilesTallyBinding);
				}
				if (bytes != null)
				{
					BindingOperations.ClearAllBindings(bytes);
					bytes.SetBinding(TextBlock.TextProperty, BytesTallyBinding);
				}
			}
		}

		/// <summary>
		/// Handles the three synthetic segment IDs: Excluded with its source visibility and the
		/// category text, Additional with its destination visibility, and OtherBackups with no
		/// visibility binding. The segment's bindings are cleared before the switch, so an ID that
		/// matches no case leaves the segment with no bindings at all.
		/// </summary>
		protected void Bind(DiskGaugeContent category, string ID)
		{
			Statistic statistic = null;

			BindingOperations.ClearAllBindings(category);

			switch (ID)
			{
				case "0CDC103E-20E6-4708-A44C-240DF68A0C71":
					category.SetBinding(UIElement.VisibilityProperty, Excluded.VisibilitySourceBinding);
					category.SetBinding(DiskGaugeContent.CategoryProperty, CategoryTextBinding);
					statistic = Excluded;
					break;
				case "3231EBCA-AF6D-49DB-A66E-8A065EB7AAD2":
					category.SetBinding(UIElement.VisibilityProperty, Additional.VisibilityDestinationBinding);
					statistic = Additional;
					break;
				case "EC86D9F4-5A10-493F-B6B0-B7128E46A5CC":
					statistic = OtherBackups;
					break;
				default:
					break;
			}// switch (ID)

			if (statistic != null)
			{
				// The same six count and flag bindings are attached for every synthetic statistic
				// that was matched.
				category.SetBinding(DiskGaugeContent.FilesProperty, statistic.FilesTallyBinding);
				category.SetBinding(DiskGaugeContent.UsedCapacityProperty, statistic.BytesTallyBinding);
				category.SetBinding(DiskGaugeContent.BytesBackedUpProperty, statistic.BytesBackupBinding);
				category.SetBinding(DiskGaugeContent.FilesBackedUpProperty, statistic.FilesBackupBinding);
				category.SetBinding(DiskGaugeContent.IsActiveProperty, statistic.IsActiveBinding);
				category.SetBinding(DiskGaugeContent.IsExcludedProperty, statistic.IsExcludedBinding);
			}
		}

		/// <summary>
		/// Maps a category flag to its statistic and binds counts, flags and visibility. Flags
		/// outside these seven cases leave the control's existing bindings in place, because the
		/// clearing happens only after a match. On the destination side the home tab uses its own
		/// visibility slot, which SetVisibility sets separately.
		/// </summary>
		protected void Bind(DiskGaugeContent category, WDBackupService.CategoryFlags type, bool IsDestination, bool IsHomeTab)
		{
			Statistic statistic = null;

			switch (type)
			{
				case WDBackupService.CategoryFlags.All:
					statistic = FileFolder;
					break;
				case WDBackupService.CategoryFlags.Documents:
					statistic = Documents;
					break;
				case WDBackupService.CategoryFlags.Mail:
					statistic = Mail;
					break;
				case WDBackupService.CategoryFlags.Movies:
					statistic = Movies;
					break;
				case WDBackupService.CategoryFlags.Music:
					statistic = Music;
					break;
				case WDBackupService.CategoryFlags.Other:
					statistic = Other;
					break;
				case WDBackupService.CategoryFlags.Pictures:
					statistic = Pictures;
					break;
			}// switch (type)

			if (statistic != null)
			{
				BindingOperations.ClearAllBindings(category);
				category.SetBinding(DiskGaugeContent.FilesProperty, statistic.FilesTallyBinding);
				category.SetBinding(DiskGaugeContent.UsedCapacityProperty, statistic.BytesTallyBinding);
				category.SetBinding(DiskGaugeContent.BytesBackedUpProperty, statistic.BytesBackupBinding);
				category.SetBinding(DiskGaugeContent.FilesBackedUpProperty, statistic.FilesBackupBinding);
				category.SetBinding(DiskGaugeContent.IsActiveProperty, statistic.IsActiveBinding);
				category.SetBinding(DiskGaugeContent.IsExcludedProperty, statistic.IsExcludedBinding);

				if (IsDestination == true)
				{
					category.SetBinding(UIElement.VisibilityProperty, IsHomeTab ? statistic.VisibilityDestinationHomeBinding : statistic.VisibilityDestinationBinding);
				}
				else
				{
					category.SetBinding(UIElement.VisibilityProperty, statistic.VisibilitySourceBinding);
				}
			}
		}

#endregion

		#region Static Properties/Members

        /// <summary>
        /// Raised with a null sender when the count of open volume tallies reaches 1 (started) or 0
        /// (completed).
        /// </summary>
        public static event EventHandler<EventArgs> OnTallyStarted;
        public static event EventHandler<EventArgs> OnTallyCompleted;

		/// <summary>
		/// Forwarded from the backup manager's static status event; setBindingsAsync also raises it
		/// with a freshly queried status.
		/// </summary>
		public delegate void BackupStatusHandler(string destination, bool isActive);
		public static event BackupStatusHandler BackupStatus;

		/// <summary>
		/// Guards iteration over _statistics and insertion into it; creation of the list uses the
		/// type lock instead.
		/// </summary>
		private static object syncRoot = new object();

		/// <summary>
		/// Null until Initialize runs; kept in CompareTo order so that BinarySearch returns a valid
		/// insertion point.
		/// </summary>
		private static List<GaugeStatistics> _statistics = null;

		/// <summary>
		/// These service objects are created in Initialize; QuickTally is also used by the
		/// constructor and by StopTallies, and BackupStatistics by setBindingsAsync.
		/// </summary>
		private static WDBackupService.QuickTally QuickTally = null;
		private static WDBackupService.BackupStatistics BackupStatistics = null;
		private static WDBackupService.WDBackupManager BackupManager = null;

		/// <summary>
		/// Creates the entry list and subscribes to the service's tally, statistics and backup
		/// status events. Callers hold the GaugeStatistics type lock and call it once.
		/// </summary>
		private static void Initialize()
		{
			// Setting the list first makes the null checks in the callers see initialization as
			// done once this method has been entered.
			_statistics = new List<GaugeStatistics>();

			QuickTally = new WDBackupService.QuickTally();
			QuickTally.OpenTally += OnVolumeTallyActive;
			QuickTally.AddTally += OnTally;

			BackupStatistics = new WDBackupService.BackupStatistics();
			BackupStatistics.Statistics += OnStatistics;

			BackupManager = new WDBackupService.WDBackupManager();
			// The status event is static on the manager type, so it is subscribed once here; the
			// instance is kept for GetBackupStatus queries.
			WDBackupService.WDBackupManager.BackupStatus += OnBackupStatus;
		}

		/// <summary>
		/// Reports whether a tally is running for a volume. Only the source-only entry matches,
		/// because the key is built with an empty destination. Example: "D:" becomes "D:+", which
		/// matches Source "D:" with Destination "" and no entry that has a destination. With no
		/// match, or on an exception, it returns false.
		/// </summary>
		public static bool TallyActive(string bstrVolume)
		{
			try
			{
				// The null check and Initialize run under the type lock, so concurrent first
				// callers cannot create the list twice.
				lock (typeof(GaugeStatistics))
				{
					if (_statistics == null)
					{
						Initialize();
					}
				}

				lock (syncRoot)
				{
					string comparingFrom = string.Format("{0}+{1}", bstrVolume, string.Empty);

					foreach (GaugeStatistics stats in _statistics)
					{
						string compareTo = string.Format("{0}+{1}", stats.Source, stats.Destination);
						if (comparingFrom.Equals(compareTo))
						{
							return stats.IsTallyActive;
						}
					}// foreach (GaugeStatistics x in _statistics)
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}

			return false;
		}

        /// <summary>
        /// A single counter of open tally sessions over all volumes for the current user; only the
        /// transitions to 1 and to 0 raise events.
        /// </summary>
        private static int _activeVolumeTallies = 0;
		/// <summary>
		/// Called by the service when a tally opens or closes. It ignores events for other users,
		/// adjusts the session count, raises the started or completed event, and marks the matching
		/// source-only entry.
		/// </summary>
		private static void OnVolumeTallyActive(string bstrUser, string bstrVolume, bool isActive)
		{
			try
			{
				lock (typeof(GaugeStatistics))
				{
					if (_statistics == null)
					{
						Initialize();
					}
				}

				if (System.Environment.UserName.Equals(bstrUser))
				{
					// Tally sessions increment/decrement.
					_activeVolumeTallies = _activeVolumeTallies + (isActive ? 1 : -1);
					// When our count transitions 1 -> 0 or
					// 0 -> 1, we are done or starting tallies.
					switch (_activeVolumeTallies)
					{
						case 0:
							if (OnTallyCompleted != null)
							{
								OnTallyCompleted(null, EventArgs.Empty);
							}
							break;
						case 1:
							if (OnTallyStarted != null)
							{
								OnTallyStarted(null, EventArgs.Empty);
							}
							break;
					}

					lock (syncRoot)
					{
						// The destination part is empty, so only the source-only entry for this
						// volume is updated, and the loop stops at the first match.
						string comparingFrom = string.Format("{0}+{1}", bstrVolume, string.Empty);

						foreach (GaugeStatistics stats in _statistics)
						{
							string compareTo = string.Format("{0}+{1}", stats.Source, stats.Destination);
							if (comparingFrom.Equals(compareTo))
							{
								stats.IsTallyActive = isActive;
								break;
							}
						}// foreach (GaugeStatistics x in _statistics)
					}
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}

		}// static void OnVolumeTallyActive(string bstrUser, string bstrVolume, bool isActive)

		/// <summary>
		/// Receives one category count from a running tally. Matching uses Source alone, so every
		/// entry for that volume receives the counts, whatever its destination, and the loop does
		/// not stop at the first match. Flag values other than the six categories, including All,
		/// leave the entries unchanged.
		/// </summary>
		private static void OnTally(string bstrUser, string bstrVolume, short dwFlags, long files, long bytes)
		{
			try
			{
				if (System.Environment.UserName.Equals(bstrUser))
				{
					lock (syncRoot)
					{
						string comparingFrom = string.Format("{0}+{1}", bstrVolume, string.Empty);

						foreach (GaugeStatistics stats in _statistics)
						{
							// Both sides of the comparison use an empty destination, which reduces
							// the match to the source volume alone.
							string compareTo = string.Format("{0}+{1}", stats.Source, string.Empty);
							if (comparingFrom.Equals(compareTo))
							{
								Statistic category = null;
								switch ((WDBackupService.CategoryFlags)dwFlags)
								{
									case WDBackupService.CategoryFlags.Documents:
										category = stats.Documents;
										break;
									case WDBackupService.CategoryFlags.Mail:
										category = stats.Mail;
										break;
									case WDBackupService.CategoryFlags.Movies:
										category = stats.Movies;
										break;
									case WDBackupService.CategoryFlags.Music:
										category = stats.Music;
										break;
									case WDBackupService.CategoryFlags.Other:
										category = stats.Other;
										break;
									case WDBackupService.CategoryFlags.Pictures:
										category = stats.Pictures;
										break;
								}
								if (category != null)
								{
                                    // The service's long values are cast to the unsigned fields
                                    // that Statistic uses.
                                    category.FilesTally = (ulong)files;
                                    category.BytesTally = (ulong)bytes;
								}
							}
						}// foreach (GaugeStatistics x in _statistics)
					}
				}
			}
			catch (Exception e)
			{
                Console.WriteLine(e.Message);
			}
		}// static void OnTally(string bstrUser, string bstrVolume, short dwFlags, long files, long bytes)

		/// <summary>
		/// Only forwards the service status to this class's own static event; it does nothing when
		/// no one is subscribed.
		/// </summary>
		private static void OnBackupStatus(string destination, bool active)
		{
			if (BackupStatus != null)
			{
				BackupStatus(destination, active);
			}
		}// static void OnBackupStatus(string destination, bool active)

		/// <summary>
		/// Receives backup statistics for one exact source and destination pair. It finds the entry
		/// under the lock, then writes outside the lock: error values, then per category the
		/// source-side counts into the backup tallies and the destination-side counts into the
		/// backup fields. InitialCategories is a bit mask: 1 Documents, 2 Mail, 4 Movies, 8 Music,
		/// 16 Other, 32 Pictures. Example: 5 marks Documents and Movies as initially backed up and
		/// clears the other four.
		/// </summary>
		private static void OnStatistics(
			string bstrUser, string bstrSource, string bstrDestination, uint InitialCategories,
			long FileFolderBytes_S, long FileFolderFiles_S,
			long FileFolderBytes_D, long FileFolderFiles_D,
			long DocumentBytes_S, long DocumentFiles_S,
			long DocumentBytes_D, long DocumentFiles_D,
			long MailBytes_S, long MailFiles_S,
			long MailBytes_D, long MailFiles_D,
			long MovieBytes_S, long MovieFiles_S,
			long MovieBytes_D, long MovieFiles_D,
			long MusicBytes_S, long MusicFiles_S,
			long MusicBytes_D, long MusicFiles_D,
			long OtherBytes_S, long OtherFiles_S,
			long OtherBytes_D, long OtherFiles_D,
			long PictureBytes_S, long PictureFiles_S,
			long PictureBytes_D, long PictureFiles_D,
			long ErrorBytes_D, long ErrorFiles_D
		)
		{
			try
			{
				if (System.Environment.UserName.Equals(bstrUser))
				{
					// Unlike OnTally, this key includes the destination, so only the one entry
					// subscribed for that pair is updated.
					string comparingFrom = string.Format("{0}+{1}", bstrSource, bstrDestination);

					GaugeStatistics stats = null;

					lock (syncRoot)
					{
						foreach (GaugeStatistics x in _statistics)
						{
							string compareTo = string.Format("{0}+{1}", x.Source, x.Destination);
							if (comparingFrom.Equals(compareTo))
							{
								stats = x;
								break;
							}
						}
					}

					if (stats != null)
					{
						// These setters raise their own notifications only when the value actually
						// changes.
						stats.BytesError = ErrorBytes_D;
						stats.FilesError = ErrorFiles_D;

						// FileFolder
						stats.FileFolder.IsInitialBackupCompleted = true;
						stats.FileFolder.BytesBackupTally = (ulong)FileFolderBytes_S;
						stats.FileFolder.FilesBackupTally = (ulong)FileFolderFiles_S;
						stats.FileFolder.BytesBackup = (ulong)FileFolderBytes_D;
						stats.FileFolder.FilesBackup = (ulong)FileFolderFiles_D;

						// Documents
						stats.Documents.IsInitialBackupCompleted = (0 != (InitialCategories & 1u));
						stats.Documents.BytesBackupTally = (ulong)DocumentBytes_S;
						stats.Documents.FilesBackupTally = (ulong)DocumentFiles_S;
						stats.Documents.BytesBackup = (ulong)DocumentBytes_D;
						stats.Documents.FilesBackup = (ulong)DocumentFiles_D;

						// Mail
						stats.Mail.IsInitialBackupCompleted = (0 != (InitialCategories & 2u));
						stats.Mail.BytesBackupTally = (ulong)MailBytes_S;
						stats.Mail.FilesBackupTally = (ulong)MailFiles_S;
						stats.Mail.BytesBackup = (ulong)MailBytes_D;
						stats.Mail.FilesBackup = (ulong)MailFiles_D;

						// Movies
						stats.Movies.IsInitialBackupCompleted = (0 != (InitialCategories & 4u));
						stats.Movies.BytesBackupTally = (ulong)MovieBytes_S;
						stats.Movies.FilesBackupTally = (ulong)MovieFiles_S;
						stats.Movies.BytesBackup = (ulong)MovieBytes_D;
						stats.Movies.FilesBackup = (ulong)MovieFiles_D;

						// Music
						stats.Music.IsInitialBackupCompleted = (0 != (InitialCategories & 8u));
						stats.Music.BytesBackupTally = (ulong)MusicBytes_S;
						stats.Music.FilesBackupTally = (ulong)MusicFiles_S;
						stats.Music.BytesBackup = (ulong)MusicBytes_D;
						stats.Music.FilesBackup = (ulong)MusicFiles_D;

						// Other 
						stats.Other.IsInitialBackupCompleted = (0 != (InitialCategories & 16u));
						stats.Other.BytesBackupTally = (ulong)OtherBytes_S;
						stats.Other.FilesBackupTally = (ulong)OtherFiles_S;
						stats.Other.BytesBackup = (ulong)OtherBytes_D;
						stats.Other.FilesBackup = (ulong)OtherFiles_D;

						// Pictures
						stats.Pictures.IsInitialBackupCompleted = (0 != (InitialCategories & 32u));
						stats.Pictures.BytesBackupTally = (ulong)PictureBytes_S;
						stats.Pictures.FilesBackupTally = (ulong)PictureFiles_S;
						stats.Pictures.BytesBackup = (ulong)PictureBytes_D;
						stats.Pictures.FilesBackup = (ulong)PictureFiles_D;
					}// if (stats != null)
				}
			}
			catch (Exception e)
			{
                Console.WriteLine(e.Message);
			}
		}// static void OnStatistics(...)

		/// <summary>
		/// Does nothing before Initialize has created QuickTally.
		/// </summary>
		public static void StopTallies()
		{
			if (QuickTally != null)
			{
				QuickTally.StopTallies();
			}
		}

		/// <summary>
		/// Looks up the entry with the exact key and returns its error file count, or 0 when there
		/// is none. An empty destination selects the source-only entry.
		/// </summary>
		public static long GetFilesError(string SourceVolume, string DestinationVolume)
		{
			long count = 0L;

			lock (typeof(GaugeStatistics))
			{
				if (_statistics == null)
				{
					Initialize();
				}
			}

			GaugeStatistics stats = null;

			lock (syncRoot)
			{
				string comparingFrom = string.Format("{0}+{1}", SourceVolume, DestinationVolume);

				foreach (GaugeStatistics x in _statistics)
				{
					string compareTo = string.Format("{0}+{1}", x.Source, x.Destination);
					if (comparingFrom.Equals(compareTo))
					{
						stats = x;
						break;
					}
				}
			}

			if (stats != null)
			{
				count = stats.FilesError;
			}

			return count;
		}

		/// <summary>
		/// Returns the computed BytesTally of the exact entry, so the result follows that entry's
		/// current mode and exclusions; 0 when there is no entry.
		/// </summary>
		public static long GetBytesTally(string SourceVolume, string DestinationVolume)
		{
			long count = 0L;

			lock (typeof(GaugeStatistics))
			{
				if (_statistics == null)
				{
					Initialize();
				}
			}

			GaugeStatistics stats = null;

			lock (syncRoot)
			{
				string comparingFrom = string.Format("{0}+{1}", SourceVolume, DestinationVolume);

				foreach (GaugeStatistics x in _statistics)
				{
					string compareTo = string.Format("{0}+{1}", x.Source, x.Destination);
					if (comparingFrom.Equals(compareTo))
					{
						stats = x;
						break;
					}
				}
			}

			if (stats != null)
			{
				count = stats.BytesTally;
			}

			return count;
		}

		/// <summary>
		/// Same lookup as GetBytesTally, returning the computed file tally.
		/// </summary>
		public static long GetFilesTally(string SourceVolume, string DestinationVolume)
		{
			long count = 0L;

			lock (typeof(GaugeStatistics))
			{
				if (_statistics == null)
				{
					Initialize();
				}
			}

			GaugeStatistics stats = null;

			lock (syncRoot)
			{
				string comparingFrom = string.Format("{0}+{1}", SourceVolume, DestinationVolume);

				foreach (GaugeStatistics x in _statistics)
				{
					string compareTo = string.Format("{0}+{1}", x.Source, x.Destination);
					if (comparingFrom.Equals(compareTo))
					{
						stats = x;
						break;
					}
				}
			}

			if (stats != null)
			{
				count = stats.FilesTally;
			}

			return count;
		}

		/// <summary>
		/// Same lookup, returning the destination-side byte total over the included categories, or
		/// FileFolder's total in file/folder mode.
		/// </summary>
		public static long GetBytesBackup(string SourceVolume, string DestinationVolume)
		{
			long count = 0L;

			lock (typeof(GaugeStatistics))
			{
				if (_statistics == null)
				{
					Initialize();
				}
			}

			GaugeStatistics stats = null;

			lock (syncRoot)
			{
				string comparingFrom = string.Format("{0}+{1}", SourceVolume, DestinationVolume);

				foreach (GaugeStatistics x in _statistics)
				{
					string compareTo = string.Format("{0}+{1}", x.Source, x.Destination);
					if (comparingFrom.Equals(compareTo))
					{
						stats = x;
						break;
					}
				}
			}

			if (stats != null)
			{
				count = stats.BytesBackup;
			}

			return count;
		}

		/// <summary>
		/// Same lookup, returning the destination-side file total chosen by the same mode rule.
		/// </summary>
		public static long GetFilesBackup(string SourceVolume, string DestinationVolume)
		{
			long count = 0L;

			lock (typeof(GaugeStatistics))
			{
				if (_statistics == null)
				{
					Initialize();
				}
			}

			GaugeStatistics stats = null;

			lock (syncRoot)
			{
				string comparingFrom = string.Format("{0}+{1}", SourceVolume, DestinationVolume);

				foreach (GaugeStatistics x in _statistics)
				{
					string compareTo = string.Format("{0}+{1}", x.Source, x.Destination);
					if (comparingFrom.Equals(compareTo))
					{
						stats = x;
						break;
					}
				}
			}

			if (stats != null)
			{
				count = stats.FilesBackup;
			}

			return count;
		}

        /// <summary>
        /// Applies the display mode to an existing entry and does nothing if there is none. With a
        /// destination it chooses between file/folder mode and category mode and sets visibility
        /// and inclusion per category. Without one it shows and includes every category on the
        /// source side. It ends with Notify, so the totals are re-read under the new rules.
        /// </summary>
        public static void SetVisibility(string SourceVolume, string DestinationVolume, bool? ShowFileFolder)
        {
            lock (typeof(GaugeStatistics))
            {
                if (_statistics == null)
                {
                    Initialize();
                }
            }

            GaugeStatistics stats = null;

            lock (syncRoot)
            {
                string comparingFrom = string.Format("{0}+{1}", SourceVolume, DestinationVolume);

                foreach (GaugeStatistics x in _statistics)
                {
                    string compareTo = string.Format("{0}+{1}", x.Source, x.Destination);
                    if (comparingFrom.Equals(compareTo))
                    {
                        stats = x;
                        break;
                    }
                }
            }

            if (stats == null)
            {
                return;
            }

            bool enableCategoryTallies = false;
            // isActive here means file/folder mode. An explicit argument wins; otherwise it is the
            // inverse of the stored preference. Example: null with a category preference of true
            // gives false, so the category branch runs.
            bool isActive = ShowFileFolder.HasValue ? ShowFileFolder.Value : !GetPreferenceIsCategoryBackup(SourceVolume, DestinationVolume);

            // Category tallies count as enabled only when the rules engine reports backup enabled
            // for this pair; without a destination the flag stays false.
            if (string.IsNullOrEmpty(DestinationVolume) == false)
            {
                RulesEngineProxy engine = new RulesEngineProxy();
                enableCategoryTallies = engine.IsBackupEnabled(System.Environment.UserName, SourceVolume, DestinationVolume, true);
            }

            if (string.IsNullOrEmpty(DestinationVolume) == false)
            {
                if (isActive == true)
                {
                    stats.IsFileFolder = true;
                    // Each chained assignment sets all three visibility slots; FileFolder is the
                    // only one left visible.
                    stats.FileFolder.VisibilitySource = stats.FileFolder.VisibilityDestination = stats.FileFolder.VisibilityDestinationHome = Visibility.Visible;
                    stats.Documents.VisibilitySource = stats.Documents.VisibilityDestination = stats.Documents.VisibilityDestinationHome = Visibility.Collapsed;
                    stats.Mail.VisibilitySource = stats.Mail.VisibilityDestination = stats.Mail.VisibilityDestinationHome = Visibility.Collapsed;
                    stats.Movies.VisibilitySource = stats.Movies.VisibilityDestination = stats.Movies.VisibilityDestinationHome = Visibility.Collapsed;
                    stats.Music.VisibilitySource = stats.Music.VisibilityDestination = stats.Music.VisibilityDestinationHome = Visibility.Collapsed;
                    stats.Other.VisibilitySource = stats.Other.VisibilityDestination = stats.Other.VisibilityDestinationHome = Visibility.Collapsed;
                    stats.Pictures.VisibilitySource = stats.Pictures.VisibilityDestination = stats.Pictures.VisibilityDestinationHome = Visibility.Collapsed;
                    // isActive is always true in this branch, so FileFolder becomes active and
                    // included.
                    stats.FileFolder.IsActive = isActive;
                    stats.FileFolder.IsExcluded = !isActive;
                }
                else
                {
                    // Category mode hides FileFolder and takes each category's state from the
                    // rules engine's selection map. Categories missing from the map keep their
                    // previous values, and keys matching no case are ignored.
                    RulesEngineProxy engine = new RulesEngineProxy();

                    stats.IsFileFolder = false;
                    stats.FileFolder.VisibilitySource = stats.FileFolder.VisibilityDestination = stats.FileFolder.VisibilityDestinationHome = Visibility.Collapsed;

                    Dictionary<string, bool> selections = engine.GetSelectedCategories(System.Environment.UserName, SourceVolume, DestinationVolume);

                    foreach (KeyValuePair<string, bool> selection in selections)
                    {
                        switch (selection.Key)
                        {
                            case "f3bc90b5-6f14-41d3-abab-35bd837b3b6b":
                                // The source side always shows the category; the destination side
                                // and its home variant show it only when it is selected.
                                stats.Documents.VisibilitySource = Visibility.Visible;
                                stats.Documents.VisibilityDestination = selection.Value ? Visibility.Visible : Visibility.Collapsed;
                                stats.Documents.VisibilityDestinationHome = selection.Value ? Visibility.Visible : Visibility.Collapsed;
                                // A selected category is active only when backup is enabled. An
                                // unselected one is inactive and excluded, which drops it from the
                                // totals and makes the relay raise the four total notifications.
                                stats.Documents.IsActive = selection.Value ? enableCategoryTallies : false;
                                stats.Documents.IsExcluded = !selection.Value;
                                break;
                            case "64922e64-4c9a-45bc-bc84-b889fc50553c":
                                stats.Mail.VisibilitySource = Visibility.Visible;
                                stats.Mail.VisibilityDestination = selection.Value ? Visibility.Visible : Visibility.Collapsed;
                                stats.Mail.VisibilityDestinationHome = selection.Value ? Visibility.Visible : Visibility.Collapsed;
                                stats.Mail.IsActive = selection.Value ? enableCategoryTallies : false;
                                stats.Mail.IsExcluded = !selection.Value;
                                break;
                            case "631e23d7-b381-44d5-8201-4204fe508cf3":
                                stats.Movies.VisibilitySource = Visibility.Visible;
                                stats.Movies.VisibilityDestination = selection.Value ? Visibility.Visible : Visibility.Collapsed;
                                stats.Movies.VisibilityDestinationHome = selection.Value ? Visibility.Visible : Visibility.Collapsed;
                                stats.Movies.IsActive = selection.Value ? enableCategoryTallies : false;
                                stats.Movies.IsExcluded = !selection.Value;
                                break;
                            case "891fd160-92b3-4c13-bcdb-6688053906ff":
                                stats.Music.VisibilitySource = Visibility.Visible;
                                stats.Music.VisibilityDestination = selection.Value ? Visibility.Visible : Visibility.Collapsed;
                                stats.Music.VisibilityDestinationHome = selection.Value ? Visibility.Visible : Visibility.Collapsed;
                                stats.Music.IsActive = selection.Value ? enableCategoryTallies : false;
                                stats.Music.IsExcluded = !selection.Value;
                                break;
                            case "31e2b3f1-ce1b-47a5-a8ff-48d48b6eb3f6":
                                stats.Other.VisibilitySource = Visibility.Visible;
                                stats.Other.VisibilityDestination = selection.Value ? Visibility.Visible : Visibility.Collapsed;
                                stats.Other.VisibilityDestinationHome = selection.Value ? Visibility.Visible : Visibility.Collapsed;
                                stats.Other.IsActive = selection.Value ? enableCategoryTallies : false;
                                stats.Other.IsExcluded = !selection.Value;
                                break;
                            case "5de283e7-7e31-4c19-800a-0edf9cee3664":
                                stats.Pictures.VisibilitySource = Visibility.Visible;
                                stats.Pictures.VisibilityDestination = selection.Value ? Visibility.Visible : Visibility.Collapsed;
                                stats.Pictures.VisibilityDestinationHome = selection.Value ? Visibility.Visible : Visibility.Collapsed;
                                stats.Pictures.IsActive = selection.Value ? enableCategoryTallies : false;
                                stats.Pictures.IsExcluded = !selection.Value;
                                break;
                            default:
                                break;
                        }// switch (selection.Key)
                    }
                }
            }
            else
            {
                // The source-only view includes every category and makes it visible on the source
                // side. IsFileFolder and the destination visibility slots keep whatever values
                // they had.
                stats.FileFolder.VisibilitySource = Visibility.Visible;
                stats.Documents.VisibilitySource = Visibility.Visible;
                stats.Documents.IsExcluded = false;
                stats.Mail.VisibilitySource = Visibility.Visible;
                stats.Mail.IsExcluded = false;
                stats.Movies.VisibilitySource = Visibility.Visible;
                stats.Movies.IsExcluded = false;
                stats.Music.VisibilitySource = Visibility.Visible;
                stats.Music.IsExcluded = false;
                stats.Other.VisibilitySource = Visibility.Visible;
                stats.Other.IsExcluded = false;
                stats.Pictures.VisibilitySource = Visibility.Visible;
                stats.Pictures.IsExcluded = false;
            }

            // Refreshes the totals and ExcludedText after the flags above have changed.
            stats.Notify();

        }// public static void SetVisibility(string SourceVolume, string DestinationVolume, bool? ShowFileFolder)

		/// <summary>
		/// For every entry with this destination, whatever its source, stores in Additional the
		/// used capacity that the tracked backups do not explain, floored at zero. Example: used
		/// 500, BytesBackup 300 and other backups 50 give 150; used 200 gives 0.
		/// </summary>
		public static void SetDestinationUsedCapacity(string DestinationVolume, long used)
		{
			lock (typeof(GaugeStatistics))
			{
				if (_statistics == null)
				{
					Initialize();
				}
			}

			lock (syncRoot)
			{
				// The source part is blanked on both sides, so the match depends on the
				// destination alone.
				string comparingFrom = string.Format("{0}+{1}", string.Empty, DestinationVolume);

				foreach (GaugeStatistics stats in _statistics)
				{
					string compareTo = string.Format("{0}+{1}", string.Empty, stats.Destination);
					if (comparingFrom.Equals(compareTo))
					{
						// Allow for the possibility of backup data not currently
						// in our tally.
						ulong additional = (ulong)Math.Max(used - (stats.BytesBackup + (long)stats.OtherBackups.BytesBackup), 0L);

						stats.Additional.BytesTally = additional;
					}
				}// foreach (GaugeStatistics x in _statistics)
			}
		}// public static void SetDestinationUsedCapacity(string DestinationVolume, long used)

		/// <summary>
		/// For every entry with this source, stores in Excluded the used capacity that the tally
		/// does not cover, floored at zero. In category mode all six category tallies are summed,
		/// including excluded ones, unlike BytesTally. Example: used 1000 with categories summing
		/// to 700 gives 300.
		/// </summary>
		public static void SetSourceUsedCapacity(string SourceVolume, long used)
		{
			lock (typeof(GaugeStatistics))
			{
				if (_statistics == null)
				{
					Initialize();
				}
			}

			lock (syncRoot)
			{
				string comparingFrom = string.Format("{0}+{1}", SourceVolume, string.Empty);

				foreach (GaugeStatistics stats in _statistics)
				{
					string compareTo = string.Format("{0}+{1}", stats.Source, string.Empty);
					if (comparingFrom.Equals(compareTo))
					{
						// Allow for the possibility of data not currently
						// in our tally.
						ulong tally = 0UL;
						if (stats.IsFileFolder == true)
						{
                            tally = (ulong)stats.FileFolder.BytesTally;
						}
						else
						{
                            tally = stats.Documents.BytesTally + stats.Mail.BytesTally + stats.Movies.BytesTally + stats.Music.BytesTally + stats.Other.BytesTally + stats.Pictures.BytesTally;
						}

                        // The unsigned sum is cast to long before subtracting, so Math.Max can
                        // clamp a negative difference to zero.
                        stats.Excluded.BytesTally = (ulong)Math.Max(used - (long)tally, 0L);
					}
				}// foreach (GaugeStatistics x in _statistics)
			}
		}// public static void SetSourceUsedCapacity(string SourceVolume, long used)
		
		/// <summary>
		/// The worker-thread body of SetBindings. It resolves the volume keys and the display mode,
		/// finds or creates and inserts the entry, applies SetVisibility, and queues the Bind calls
		/// to the dispatcher. It then publishes the current backup status and calls Notify. All of
		/// this after the mode is resolved runs while holding syncRoot; SetVisibility takes the
		/// same lock again, which Monitor allows on the same thread. Exceptions are written to the
		/// console in full.
		/// </summary>
		private static Action<Dispatcher, WdDrive, WdDrive, DiskGaugeContent[], bool, bool, bool?, FrameworkElement, FrameworkElement, FrameworkElement, FrameworkElement> setBindingsAsync = delegate(Dispatcher dispatcher, WdDrive source, WdDrive destination, DiskGaugeContent[] categories, bool IsDestination, bool IsHomeTab, bool? ShowFileFolder, FrameworkElement files, FrameworkElement bytes, FrameworkElement filesError, FrameworkElement bytesError)
		{
			try
			{
                // A missing drive gives an empty string for its half of the key, which is how
                // source-only and destination-only entries arise.
                string sourceVolume = (source != null) ? source.MountPointRules : string.Empty;
                string destinationVolume = (destination != null) ? destination.MountPointRules : string.Empty;

                bool canTally = (source != null) ? source.CanTally() : false;

                // The mode is resolved once here, so SetVisibility and the rest of this call see a
                // definite value.
                if (ShowFileFolder.HasValue == false)
                {
                    ShowFileFolder = (GetPreferenceIsCategoryBackup(sourceVolume, destinationVolume) == false);
                }

				GaugeStatistics stats = null;

				lock (syncRoot)
				{
					string comparingFrom = string.Format("{0}+{1}", sourceVolume, destinationVolume);

					foreach (GaugeStatistics x in _statistics)
					{
						string compareTo = string.Format("{0}+{1}", x.Source, x.Destination);
						if (comparingFrom.Equals(compareTo))
						{
							stats = x;
							break;
						}
					}

					if (stats == null)
					{
						// A new entry starts its own tally and its destination query in its
						// constructor.
						stats = new GaugeStatistics(sourceVolume, destinationVolume, canTally);
						// BinarySearch returns the bitwise complement of the insertion point when
						// the key is absent. Example: with keys "A:+" and "C:+", inserting "B:+"
						// returns ~1 = -2, and ~(-2) = 1 inserts between them.
						int i = _statistics.BinarySearch(stats);
						if (0 > i)
						{
							_statistics.Insert(~i, stats);
						}

                        // OnStatistics callbacks are requested only for pairs that have a
                        // destination.
                        if (string.IsNullOrEmpty(destinationVolume) == false)
						{
							BackupStatistics.Subscribe(System.Environment.UserName, sourceVolume, destinationVolume);
						}
					}

					SetVisibility(sourceVolume, destinationVolume, ShowFileFolder);

					foreach (DiskGaugeContent category in categories)
					{
						// The loop variable goes into the delegate as an argument rather than a
						// capture, so each queued call binds its own control.
						DiskGaugeContent x = category;

						// BeginInvoke returns at once; the binding work runs later on the
						// dispatcher's thread, which owns the controls.
						dispatcher.BeginInvoke(new Action<DiskGaugeContent, Dispatcher>(delegate(DiskGaugeContent y, Dispatcher z)
						{
							switch (y.CategoryID)
							{
								// These three IDs go to the ID-based overload for the synthetic
								// segments. The others map to a category flag, and unknown IDs are
								// skipped.
								case "EC86D9F4-5A10-493F-B6B0-B7128E46A5CC":
								case "0CDC103E-20E6-4708-A44C-240DF68A0C71":
								case "3231EBCA-AF6D-49DB-A66E-8A065EB7AAD2":
									stats.Bind(y, y.CategoryID);
									break;
								case "f3bc90b5-6f14-41d3-abab-35bd837b3b6b":
									stats.Bind(y, WDBackupService.CategoryFlags.Documents, IsDestination, IsHomeTab);
									break;
								case "64922e64-4c9a-45bc-bc84-b889fc50553c":
									stats.Bind(y, WDBackupService.CategoryFlags.Mail, IsDestination, IsHomeTab);
									break;
								case "631e23d7-b381-44d5-8201-4204fe508cf3":
									stats.Bind(y, WDBackupService.CategoryFlags.Movies, IsDestination, IsHomeTab);
									break;
								case "891fd160-92b3-4c13-bcdb-6688053906ff":
									stats.Bind(y, WDBackupService.CategoryFlags.Music, IsDestination, IsHomeTab);
									break;
								case "31e2b3f1-ce1b-47a5-a8ff-48d48b6eb3f6":
									stats.Bind(y, WDBackupService.CategoryFlags.Other, IsDestination, IsHomeTab);
									break;
								case "5de283e7-7e31-4c19-800a-0edf9cee3664":
									stats.Bind(y, WDBackupService.CategoryFlags.Pictures, IsDestination, IsHomeTab);
									break;
								case "10368936-d088-40ae-95e0-34118c846e87":
									stats.Bind(y, WDBackupService.CategoryFlags.All, IsDestination, IsHomeTab);
									break;
								default: 
									break;
							}// switch (y.CategoryID)

						}), x, dispatcher);
					}

					// The first SetBindings overload passes four nulls, so this step runs only for
					// the overload that supplies text elements.
					if (files != null || bytes != null || filesError != null || bytesError != null)
					{
						dispatcher.BeginInvoke(new Action<FrameworkElement, FrameworkElement, FrameworkElement, FrameworkElement, bool>(delegate(FrameworkElement f, FrameworkElement b, FrameworkElement fe, FrameworkElement be, bool isD)
						{
							stats.Bind(f, b, fe, be, isD);

						}), files, bytes, filesError, bytesError, IsDestination);
					}

					if (BackupStatus != null)
					{
						// Queries the current status for this destination so that subscribers get
						// a value right away instead of waiting for the next service event.
						bool isActive = BackupManager.GetBackupStatus(destinationVolume);
						BackupStatus(destinationVolume, isActive);
					}

					stats.Notify();
				}
			}
			catch (Exception e)
			{
                Console.WriteLine(e.ToString());
			}
		};// private static Action<...> setBindingsAsync = delegate(...)

		/// <summary>
		/// Starts setBindingsAsync on a worker task and returns it, or returns null when both
		/// drives are null, so callers must check for null before waiting. The category controls
		/// are read from the stack on the calling thread before the task starts. The arguments are
		/// copied into locals for the closure.
		/// </summary>
		public static Task SetBindings(Dispatcher dispatcher, WdDrive source, WdDrive destination, DiskGaugeStack Stack, bool IsDestination, bool IsHomeTab, bool? ShowFileFolder = null)
		{
			lock (typeof(GaugeStatistics))
			{
				if (_statistics == null)
				{
					Initialize();
				}
			}

			if (source != null || destination != null)
			{
				WdDrive sourceDrive = source;
				WdDrive destinationDrive = destination;
				DiskGaugeContent[] categories = Stack.Gauge.Categories;
				bool isdestiantion = IsDestination;
				bool ishome = IsHomeTab;
                bool? showFF = ShowFileFolder;
				return Task.Factory.StartNew(() => setBindingsAsync(dispatcher, sourceDrive, destinationDrive, categories, isdestiantion, ishome, showFF, null, null, null, null));
			}

			return null;
		}

		/// <summary>
		/// Same as the other overload, but also binds the four text elements, and the mode argument
		/// has no default.
		/// </summary>
		public static Task SetBindings(Dispatcher dispatcher, WdDrive source, WdDrive destination, DiskGaugeStack Stack, bool IsDestination, bool IsHomeTab, FrameworkElement Files, FrameworkElement Bytes, FrameworkElement FilesError, FrameworkElement BytesError, bool? ShowFileFolder)
		{
			lock (typeof(GaugeStatistics))
			{
				if (_statistics == null)
				{
					Initialize();
				}
			}

			if (source != null || destination != null)
			{
				WdDrive sourceDrive = source;
				WdDrive destinationDrive = destination;
				DiskGaugeContent[] categories = Stack.Gauge.Categories;
                bool isdestiantion = IsDestination;
				bool ishome = IsHomeTab;
                bool? showFF = ShowFileFolder;
				FrameworkElement files = Files;
				FrameworkElement bytes = Bytes;
				FrameworkElement filesError = FilesError;
				FrameworkElement bytesError = BytesError;
				return Task.Factory.StartNew(() => setBindingsAsync(dispatcher, sourceDrive, destinationDrive, categories, isdestiantion, ishome, showFF, files, bytes, filesError, bytesError));
			}

			return null;
		}

		/// <summary>
		/// Decides whether the gauge should show categories. If backup is enabled with tallying,
		/// the answer is true. Otherwise, if backup is enabled without tallying, it is false.
		/// Otherwise the saved FileFolderMode setting gives the default, which a registry value
		/// named after the pair key can override. Without a destination both checks stay false, so
		/// the registry path is taken.
		/// </summary>
		public static bool GetPreferenceIsCategoryBackup(string SourceVolume, string DestinationVolume)
		{
			bool preferenceIsCategoryBackup = true;

			bool canTally = false;
			bool canCatalog = false;

            if (string.IsNullOrEmpty(DestinationVolume) == false)
            {
                RulesEngineProxy engine = new RulesEngineProxy();
                canTally = engine.IsBackupEnabled(System.Environment.UserName, SourceVolume, DestinationVolume, true);
                canCatalog = engine.IsBackupEnabled(System.Environment.UserName, SourceVolume, DestinationVolume, false);
            }

			if (canTally == true)
			{
				/*
				 * If backup is enabled, we can show detailed backup category information for the currently selected destination.
				 *	This is regardless of what might be the last selected category.
				 */
				preferenceIsCategoryBackup = true;
			}
			else if (canCatalog == true)
			{
				/*
				 * If backup is not enabled, we CANNOT show detailed backup category information for the currently selected destination.
				 *	This is regardless of what might be the last selected category.
				 *	Display file/folder size/count ONLY.
				 */
				preferenceIsCategoryBackup = false;
			}
			else
			{
				preferenceIsCategoryBackup = (Properties.Settings.Default.FileFolderMode == false);
				// Otherwise, show indication for source volume record, SourceVolume+DestinationVolume.
				string name = string.Format("{0}+{1}", SourceVolume, DestinationVolume);
				string subkey = @"HKEY_CURRENT_USER\Software\ObsaVio\DALMEVIA SmartWare\BackupPreference\";
				// Registry.GetValue returns null when the key is missing and the default when the
				// value name is missing; Convert.ToBoolean then turns a stored DWORD into true for
				// any nonzero number.
				Object value = Registry.GetValue(subkey, name, preferenceIsCategoryBackup);
				if (value != null)
				{
					preferenceIsCategoryBackup = Convert.ToBoolean(value);
				}
			}

			return preferenceIsCategoryBackup;
		}

		/// <summary>
		/// Stores the preference under the pair key as a DWORD. It also saves the inverse as
		/// FileFolderMode, so a pair with no stored value later falls back to the most recent
		/// choice.
		/// </summary>
		public static void SetPreferenceIsCategoryBackup(string SourceVolume, string DestinationVolume, bool preferenceIsCategoryBackup)
		{
			string name = string.Format("{0}+{1}", SourceVolume, DestinationVolume);
			string subkey = @"HKEY_CURRENT_USER\Software\ObsaVio\DALMEVIA SmartWare\BackupPreference\";
			Registry.SetValue(subkey, name, preferenceIsCategoryBackup, RegistryValueKind.DWord);

            Properties.Settings.Default.FileFolderMode = (preferenceIsCategoryBackup == false);
            Properties.Settings.Default.Save();
		}

		/// <summary>
		/// Stores a string value named after the destination serial under the LastSelected key.
		/// </summary>
		public static void SetLastSelected(string DestinationSerial, string VolumeOrShare)
		{
			string subkey = @"HKEY_CURRENT_USER\Software\ObsaVio\DALMEVIA SmartWare\LastSelected\";
			Registry.SetValue(subkey, DestinationSerial, VolumeOrShare, RegistryValueKind.String);
		}

		/// <summary>
		/// Returns the stored string for the serial, or an empty string when there is none.
		/// </summary>
		public static string GetLastSelected(string DestinationSerial)
		{
			string selection = string.Empty;

			string subkey = @"HKEY_CURRENT_USER\Software\ObsaVio\DALMEVIA SmartWare\LastSelected\";
			Object value = Registry.GetValue(subkey, DestinationSerial, selection);
			if (value != null)
			{
				selection = Convert.ToString(value);
			}

			return selection;
		}

		public static void SetLastSelectedDrive(string DestinationSerial)
		{
			string subkey = @"HKEY_CURRENT_USER\Software\ObsaVio\DALMEVIA SmartWare\LastSelected\";
			// A null value name writes the key's default value, so the last drive is stored
			// separately from the per-serial entries.
			Registry.SetValue(subkey, null, DestinationSerial, RegistryValueKind.String);
		}

		/// <summary>
		/// Reads the key's default value written by SetLastSelectedDrive, or an empty string when
		/// nothing is stored.
		/// </summary>
		public static string GetLastSelectedDrive()
		{
			string selection = string.Empty;

			string subkey = @"HKEY_CURRENT_USER\Software\ObsaVio\DALMEVIA SmartWare\LastSelected\";
			Object value = Registry.GetValue(subkey, null, selection);
			if (value != null)
			{
				selection = Convert.ToString(value);
			}

			return selection;
		}
		#endregion
	}
}
