/*
 * Runs the retrieve page: it copies the application's selected source and destination drives into
 * the two partition controls, and it starts a background task that finds the backup volume for
 * this machine. When Start is pressed, a BackgroundWorker copies files back out of the backup
 * store. The worker first copies the files that were included one by one, then walks each included
 * folder breadth-first and calls Retrieve for each file that passes the filters. Retrieve maps the
 * paths, asks about overwrites on the UI thread, copies the file and sorts failures by HRESULT.
 * The shared RetrieveLogic object carries the counters, messages and flow state between threads,
 * and OnRetrieveCompleted resets the page and keeps the error list in Tag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Security.Permissions;

using Microsoft.VisualBasic.FileIO;

using System.Text.RegularExpressions;

using LormeVia;
using MIVIRIO;
using WDDM;
using WDNet;
using QuateLix.Controls;
using QuateLix.Extensions;
using QuateLix.Retrieve;
using QuateLix.Utilities;

using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuateLix.Properties;
using WDBackupService;
using ValteFen.Factories;

using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;

namespace QuateLix.Retrieve
{
	/// <summary>
	/// Interaction logic for Content.xaml
	/// </summary>
	public partial class Content : ScrollableArea, INotifyPropertyChanged
	{
		/// <summary>
		/// CategoryID given to the retrieved-content entry that OnSourceLoaded adds to the source
		/// gauge.
		/// </summary>
		protected const string RETRIEVED_CONTENT_ID = "CAA2FEC7-E563-4437-B62A-EB18D33CC6CC";
		/// <summary>
		/// Retrieve compares these values with the facility and code fields taken from a copy
		/// failure's HRESULT, for example 0x80070002 splits into facility 7 and code 2.
		/// </summary>
		protected const int FACILITY_WIN32 = 7;
		protected const int ERROR_FILE_NOT_FOUND = 2; ///< ERROR_FILE_NOT_FOUND
		protected const int ERROR_PATH_NOT_FOUND = 3; ///< ERROR_PATH_NOT_FOUND
		protected const int ERROR_BAD_NETPATH = 53; ///< ERROR_BAD_NETPATH
		protected const int ERROR_DEV_NOT_EXIST = 55; ///< ERROR_DEV_NOT_EXIST
		protected const int ERROR_NETNAME_DELETED = 64; ///< ERROR_NETNAME_DELETED
		protected const int ERROR_DISK_FULL = 112;

		#region Events
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Raises PropertyChanged on the thread that calls it; OnRetrieve calls it from the worker
		/// thread for IsRetrieving.
		/// </summary>
		protected void OnPropertyChanged( string name )
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if ( null != handler ) handler( this, new PropertyChangedEventArgs( name ) );
		}
		#endregion Events


		#region OnPromptOverwrite
		public delegate DialogResult DelegatePromptOverwriteResult( String FileName );
		/// <summary>
		/// Holds the last overwrite answer for the whole run: OK then overwrites every later
		/// conflict without asking, and Ignore skips them. The Start handler resets it to No so the
		/// next run asks again.
		/// </summary>
		public DialogResult PromptResult { get; private set; }
		#endregion OnPromptOverwrite


		#region Retrieve
		protected DelegatePromptOverwriteResult _PromptOverwriteResult;

		/// <summary>
		/// Runs OnRetrieve off the UI thread; OnStop and the Start handler cancel it through
		/// CancelAsync, which OnRetrieve polls.
		/// </summary>
		protected BackgroundWorker _worker;


		private RetrieveLogic _information;

		/// <summary>
		/// Static, so it holds one state shared by every Content instance; OnRetrieve sets it and
		/// OnRetrieveCompleted clears it.
		/// </summary>
		public static bool IsRetrieving{get; private set;}

		/// <summary>
		/// Paces the SetState polling loop; OnPropertyChanged sets it to wake a waiting loop before
		/// its one-second timeout.
		/// </summary>
		private AutoResetEvent SetVolumesEvent = new AutoResetEvent( false );

		/// <summary>
		/// Background state machine started from OnPropertyChanged. While the logic is not
		/// selected, or the flow is neither NotSet nor SelectVolume, it waits up to a second and
		/// polls again. NotSet clears the volume list on the UI thread, drops the data set and
		/// moves to SelectVolume. SelectVolume makes one attempt to match a volume and then ends
		/// the task. Exceptions are printed and the loop goes on.
		/// </summary>
		private Action<RetrieveLogic, Dispatcher, AutoResetEvent, String> SetState =
		(RetrieveLogic logic, Dispatcher dispatcher, AutoResetEvent waitEvent, String machine ) =>
		{
			while ( true )
			{
				try
				{
					if ( logic.IsSelected )
					{
						switch ( logic.CurrentFlow )
						{
							case RetrieveLogic.Flow.Flow_NotSet:
							{
								// The collection is bound to the UI, so it is cleared through the
								// dispatcher and not from this thread.
								dispatcher.Invoke( new Action<ObservableCollection<BackupVolume>>( volumes => { volumes.Clear(); } ), logic.BackupVolumes );
								logic.DataSet = null;
								logic.CurrentFlow = RetrieveLogic.Flow.Flow_SelectVolume;
							}
							break;

							case RetrieveLogic.Flow.Flow_SelectVolume:
							{
								if ( !String.IsNullOrEmpty( logic.Source ) && !String.IsNullOrEmpty( logic.DestinationRules ) )
								{
									// The volumes are loaded and matched only when the list is
									// empty; if it already holds entries, this pass ends the task
									// without changing the flow.
									if ( 0 == logic.BackupVolumes.Count )
									{
										logic.InitializeBackupVolumes();

										if ( null != logic.BackupVolumes && !string.IsNullOrEmpty( logic.Source ) )
										{
											ValteFen.Factories.ISession session = ValteFen.Factories.SessionFactory.GetSession( logic.Source, App.ConfigPath, null );
											string source = session.BasePath;

											foreach ( BackupVolume volume in logic.BackupVolumes )
											{
												// A volume matches when its machine equals the
												// page's machine name and its volume string equals
												// the session's base path, ignoring case; the first
												// match moves the flow on to SelectDestination.
												if ( volume.Machine.Equals( machine ) && 0 == String.Compare( source, volume.Volume, true ) )    
												{
													logic.CurrentMachine = machine;
													logic.BackupSet = volume;
													logic.CurrentFlow = RetrieveLogic.Flow.Flow_SelectDestination;
													break;
												}
											}
										}
									}
								}
							}
							// Returning here ends the task whether or not a match was found, so a
							// later IsSelected change has to start a new one.
							return;
						}
					}
				}
				catch ( Exception e )
				{
					Console.WriteLine( e.Message );
				}
				waitEvent.WaitOne( 1000 );
			}
		};




		public Content()
		{
			InitializeComponent();




			IsRetrieving = false;
			OnPropertyChanged( "IsRetrieving" );




			// Progress is reported through the shared RetrieveLogic properties and not through the
			// worker, so progress reporting stays off.
			_worker = new BackgroundWorker();
			_worker.WorkerSupportsCancellation = true;
			_worker.DoWork += OnRetrieve;
			_worker.RunWorkerCompleted += OnRetrieveCompleted;
			_worker.WorkerReportsProgress = false;

			// Kept as a delegate so PromptOverwriteResult can hand it to Dispatcher.Invoke from
			// the worker thread.
			_PromptOverwriteResult = new DelegatePromptOverwriteResult( OnPromptOverwriteResult );

			// Bindings
			TotalFilesBinding = new Binding();
			TotalBytesBinding = new Binding();
			TotalBytesRetrievedBinding = new Binding();
			IsActiveBinding = new Binding();

			// Wires the RetrieveAction command to the routed-event overload of OnRetrieve, with
			// CanExecuteRetrieve deciding whether it is enabled.
			CommandBindings.Add( new CommandBinding( CommandLibrary.RetrieveAction, OnRetrieve, CanExecuteRetrieve ) );
		}

		#region Binding Properties
		public Binding TotalFilesBinding { get; private set; }

		public Binding TotalBytesBinding { get; private set; }

		public Binding TotalBytesRetrievedBinding { get; private set; }

		public Binding IsActiveBinding { get; private set; }
		#endregion Binding Properties

		/// <summary>
		/// Setting a new logic object moves the PropertyChanged subscription to it and makes it the
		/// DataContext. It also points the four shared bindings at its counters, so gauge contents
		/// created before or after this keep following the current object.
		/// </summary>
		public RetrieveLogic Information
		{
			get { return _information; }

			set
			{
				if ( null != Information )
				{
					Information.PropertyChanged -= OnPropertyChanged;
				}

				_information = value;
				DataContext = Information;

				Information.PropertyChanged += OnPropertyChanged;

				TotalFilesBinding.Source = Information;
				TotalFilesBinding.Path = new PropertyPath( "FilesRetrieved" );

				TotalBytesBinding.Source = Information;
				TotalBytesBinding.Path = new PropertyPath( "BytesSelectedForRetrieve" );

				TotalBytesRetrievedBinding.Source = Information;
				TotalBytesRetrievedBinding.Path = new PropertyPath( "BytesRetrieved" );

				IsActiveBinding.Source = Information;
				IsActiveBinding.Path = new PropertyPath( "IsRetrievingFiles" );
				// Start stays checked while a retrieve runs; OnRetrieveCompleted clears it.
				PART_Start.SetBinding( ToggleButton.IsCheckedProperty, IsActiveBinding );
			}
		}

		private string MachineName { get; set; }

		/// <summary>
		/// Handles changes on the RetrieveLogic object. Calls from other threads are queued back
		/// onto the dispatcher with BeginInvoke, so the control updates below always run on the UI
		/// thread.
		/// </summary>
		private void OnPropertyChanged( object sender, PropertyChangedEventArgs e )
		{
			if ( Dispatcher.CheckAccess() )
			{
				App application = Application.Current as App;



				switch ( e.PropertyName )
				{
					case "IsSelected":
					{
						// The drives are synced only when the page becomes selected; deselection
						// does nothing.
						if ( !Information.IsSelected ) break;

						// When the application's selected source partition differs from the
						// logic's Source, the source control is rebuilt with a single partition.
						// It is either the original source drive or the volume holding the chosen
						// retrieve location, and the data set and flow are reset so the volume is
						// searched for again.
						if ( 0 != String.Compare( Information.Source, application.SelectedSourcePartition ) )
						{
						    MachineName = QuateLix.Extensions.WdDeviceExtension.MachineName(App.SelectedSourceDrive);

							if ( Information.RestoreToOriginalLocation )
							{
								Information.Source = application.SelectedSourcePartition;
								PART_Source.Drive = new WdDrive( App.SelectedSourceDrive.DriveType, App.SelectedSourceDrive.SerialNumber, false, "", false );
								PART_Source.AddPartition( App.SelectedSourceDrive.MountPointLabel, App.SelectedSourceDrive.MountPointRules );
								PART_Source.SelectedPartition = PART_Source.Drive.Partitions[ 0 ];
							}
							else
							{
						        PART_Source.Drive = new WdDrive( App.HardDrive.DriveType, App.HardDrive.SerialNumber, false, "", false );
						        string path = VolumeInfo.RootFromPath( application.RetrieveLocation );
						        string volumeLabel = VolumeInfo.VolumeLabel( path );
						        string driveLetter = VolumeInfo.VolumeDriveLetter( path );
						        // Builds the label as "label (letter)", for example the label
						        // "Data" and the letter string "D:\" give "Data (D:)" after the
						        // separator is trimmed.
						        PART_Source.AddPartition( String.Format( "{0} ({1})", volumeLabel, driveLetter.Trim( new char[] { System.IO.Path.DirectorySeparatorChar } ) ), path );
						        PART_Source.SelectedPartition = PART_Source.Drive.Partitions[ 0 ];
							}

							Information.DataSet = null;
							Information.CurrentFlow = RetrieveLogic.Flow.Flow_NotSet;
						}


						// The same reset for the destination: a changed mount-point rule rebuilds
						// the destination control from the selected destination drive, using the
						// share name as the label for a NAS. It copies the label, rules and Win32
						// mount point into the logic object.
						if ( 0 != String.Compare( Information.DestinationRules, application.SelectedDestDrive.MountPointRules ) )
						{
							PartitionInfo partition = new PartitionInfo();
							partition.Volume = application.SelectedDestDrive.MountPointWin32;
							partition.Label = application.SelectedDestDrive.MountPointLabel;

							if ( application.SelectedDestDrive.IsNAS )
								partition.Label = application.SelectedDestDrive.Share;

							PART_Destination.Drive = new WdDrive( application.SelectedDestDrive, partition );
							PART_Destination.SelectedPartition = PART_Destination.Drive.Partitions[ 0 ];

							Information.DestinationLabel = application.SelectedDestDrive.MountPointLabel;
							Information.DataSet = null;

							Information.DestinationRules = application.SelectedDestDrive.MountPointRules;
							Information.Destination = application.SelectedDestDrive.MountPointWin32;
							Information.CurrentFlow = RetrieveLogic.Flow.Flow_NotSet;
						}

						// Wakes a SetState loop that may be waiting before a new one is started.
						SetVolumesEvent.Set();
						if ( RetrieveLogic.Flow.Flow_NotSet == Information.CurrentFlow )
						{
							Information.RestoreToOriginalLocation = true;
							// A new SetState task starts only after a reset left the flow at
							// NotSet, and restoring to the original location is chosen first.
							Task.Factory.StartNew( () => { SetState( Information, Dispatcher, SetVolumesEvent, MachineName ); }
							, TaskCreationOptions.PreferFairness );
						}

					}
					break;

					case "RetrieveLocation":
					case "RestoreToOriginalLocation":
					{
						// Switches the source control between the original source drive and the
						// retrieve-location volume. When restoring to the original location, it is
						// rebuilt only if a Source is already set.
						if ( Information.RestoreToOriginalLocation )
						{
							if ( !String.IsNullOrEmpty( Information.Source ) )
							{
								Information.Source = application.SelectedSourcePartition;
								PART_Source.Drive = new WdDrive( App.SelectedSourceDrive.DriveType, App.SelectedSourceDrive.SerialNumber, false, "", false );
								PART_Source.AddPartition( App.SelectedSourceDrive.MountPointLabel, App.SelectedSourceDrive.MountPointRules );
								PART_Source.SelectedPartition = PART_Source.Drive.Partitions[ 0 ];
							}
						}
						else
						{
							PART_Source.Drive = new WdDrive( App.HardDrive.DriveType, App.HardDrive.SerialNumber, false, "", false );
					        string path = VolumeInfo.RootFromPath( application.RetrieveLocation );
					        string volumeLabel = VolumeInfo.VolumeLabel( path );
					        string driveLetter = VolumeInfo.VolumeDriveLetter( path );
					        PART_Source.AddPartition( String.Format( "{0} ({1})", volumeLabel, driveLetter.Trim( new char[] { System.IO.Path.DirectorySeparatorChar } ) ), path );
					        PART_Source.SelectedPartition = PART_Source.Drive.Partitions[ 0 ];
						}
					}
					break;
				}
			}
			else Dispatcher.BeginInvoke( new PropertyChangedEventHandler( OnPropertyChanged ), sender, e );
		}


		/// <summary>
		/// Shows the error list that OnRetrieveCompleted stored in Tag after a partial retrieve.
		/// </summary>
		private void OnRequestNavigate( object sender, RequestNavigateEventArgs e )
		{
        	ErrorsDlg dlg = new ErrorsDlg();
			dlg.Owner = Application.Current.MainWindow;
			dlg.Errors = Tag as ObservableCollection<ErrorsDlg.Error>;
			dlg.ApplyTemplate();
			dlg.ShowDialog();
        }


		private void OnSystemPartitionSelectionChanged( object sender, EventArgs e )
		{
			if ( !DesignerProperties.GetIsInDesignMode( this ) && null != App.SelectedSourceDrive )
			{
                PART_Source.Gauge.TotalCapacity = App.SelectedSourceDrive.TotalCapacity;
				PART_Source.Gauge.FreeCapacity = App.SelectedSourceDrive.FreeCapacity;

				// Used space is total minus free, for example 500 GB total with 200 GB free gives
				// SystemBytes of 300 GB, which the "other" gauge content is bound to.
				Information.SystemBytes = PART_Source.Gauge.TotalCapacity - PART_Source.Gauge.FreeCapacity;
			}
		}

		/// <summary>
		/// Runs once when the source control loads: it binds the gauge's visibility and adds two
		/// contents. The first shows files and bytes retrieved against the bytes selected, and the
		/// second shows the used system space. Then it unsubscribes itself.
		/// </summary>
		private void OnSourceLoaded( object sender, RoutedEventArgs e )
		{
			if ( !DesignerProperties.GetIsInDesignMode( this ) )
			{
				PART_Source.GroupName = "RetrieveSystem";
				PART_Source.Gauge.MaxWidth = 80;

				// The source partition should never be shown in retrieve - only the volumes to retrieve.
				// This binding hides the partition gauge.
				Binding visibility = new Binding();
				visibility.Source = Information;
				visibility.Path = new PropertyPath( "SelectionVisibility" );
				PART_Source.Gauge.SetBinding( DiskGauge.VisibilityProperty, visibility );

				// The source partition selection changed event handler will update
				// the system bytes on the information object
				PART_Source.SelectionChanged += OnSystemPartitionSelectionChanged;

				// The first content elements are created and added to the disk gauge
				DiskGaugeContent content = new DiskGaugeContent();
				content.CategoryID = RETRIEVED_CONTENT_ID;
				content.Category = "BACKUP_CATEGORY_RETRIEVED";
				content.Margin = new Thickness( 0 );
				content.Style = FindResource( "DestinationContent" ) as Style;
				content.IsActive = true;
				content.SetBinding( DiskGaugeContent.FilesProperty, TotalFilesBinding );
				// The file count and the backed-up file count are both bound to FilesRetrieved.
				content.SetBinding( DiskGaugeContent.FilesBackedUpProperty, TotalFilesBinding );

				content.SetBinding( DiskGaugeContent.UsedCapacityProperty, TotalBytesBinding );
				content.SetBinding( DiskGaugeContent.BytesBackedUpProperty, TotalBytesRetrievedBinding );



				DiskGaugeContent system = new DiskGaugeContent();
				system.CategoryID = "0CDC103E-20E6-4708-A44C-240DF68A0C71";
				system.Category = "BACKUP_CATEGORY_OTHER";
				system.Margin = new Thickness( 0, 2, 0, 0 );
				system.BorderThickness = new Thickness( 1 );

				Binding systemBindingUsedCapacity = new Binding();
				systemBindingUsedCapacity.Source = Information;
				systemBindingUsedCapacity.Path = new PropertyPath( "SystemBytes" );
				system.SetBinding( DiskGaugeContent.UsedCapacityProperty, systemBindingUsedCapacity );


				PART_Source.Gauge.AddContent( content, true );
				PART_Source.Gauge.AddContent( system );

				// Unregister this event as it was only used to load the bindings.
				PART_Source.Loaded -= OnSourceLoaded;
			}
		}

		/// <summary>
		/// Runs once when the destination control loads; the template is applied first so the Gauge
		/// part exists before it is hidden.
		/// </summary>
		private void OnDestinationLoaded( object sender, RoutedEventArgs e )
		{
			if ( !DesignerProperties.GetIsInDesignMode( this ) )
			{
				PART_Destination.ApplyTemplate();
				// The Destination should never be shown in retrieve - only the volumes to retrieve.
				PART_Destination.Gauge.Visibility = Visibility.Collapsed;
				PART_Destination.GroupName = "RetrieveEcoSystem";

				// Unregister this event as it was only used to load the bindings.
				PART_Destination.Loaded -= OnDestinationLoaded;
			}
		}

		private void OnSelectDestinationLoaded( object sender, RoutedEventArgs e )
		{
			SelectDestination destination = sender as SelectDestination;
			destination.Information = Information;
		}

		private void OnSelectionLoaded( object sender, RoutedEventArgs e )
		{
			Selection selection = sender as Selection;
			selection.Information = Information;
		}

		/// <summary>
		/// Runs on the UI thread and shows the overwrite dialog modally for the named file,
		/// returning the choice the dialog recorded.
		/// </summary>
		protected DialogResult OnPromptOverwriteResult( String FileName )
		{
			PromptOverwriteDlg dlg = new PromptOverwriteDlg();
			dlg.Owner = Application.Current.MainWindow;
			dlg.Blurb = String.Format( LocaleMgr.Instance.LookupString( "RETRIEVE_LABEL_FILEALREADYEXISTS" ), FileName );
			dlg.ApplyTemplate();
			dlg.ShowDialog();
			return dlg.Result;
		}

		protected void PromptOverwriteResult( String FileName )
		{
			// Called from the worker; Dispatcher.Invoke blocks the worker until the user answers,
			// and the answer is stored in PromptResult for the current and later files.
			PromptResult = (DialogResult)Dispatcher.Invoke( DispatcherPriority.Normal, _PromptOverwriteResult, FileName );
		}

		/// <param name="worker">Reference to the BackgroundWorker passed through as
		/// the input parameter.</param>
		/// <param name="information">Reference to the RetrieveLogic passed through as
		/// the input parameter.</param>
		/// <param name="volume">The selected volume name.</param>
		/// <param name="source">A String representing a file on the backup drive.</param>
		/// <param name="destination">A String representing the destination of the retrieved file.</param>
		/// <returns>
		///	<c>true</c> The retrieve stops.
		///	<c>false</c> The retrieve continues with the next file.
		/// </returns>
		protected bool Retrieve( BackgroundWorker worker, RetrieveLogic information, string volume, string volumeNormalized, String restoreLocation, String source, String destination
			, string fileName, ulong Modified, long Bytes
			, ref ObservableCollection<ErrorsDlg.Error> errors
			, out bool isDeviceUnavailable )
		{
			// Returns true to stop the whole retrieve: after a Cancel at the overwrite prompt,
			// when the device is unavailable, or when the disk is full. Any other failure is
			// recorded and the method returns false.
			source = source.Replace( information.Destination, information.DestinationRules );
			isDeviceUnavailable = false;
			if ( Information.RestoreToOriginalLocation )
			{
				// When restoring in place, the backed-up volume prefix in the destination is
				// swapped for the current source.
				destination = destination.Replace( Information.CurrentBackupVolume, Information.Source );
			}

			// Counts are formatted with group separators, for example 1234 is shown as "1,234".
			information.Notification = String.Format( LocaleMgr.Instance.LookupString( "RETRIEVE_NOTIFICATION_RETRIEVINGFILES" ), information.FilesRetrieved.ToString( "#,0" ), information.FilesSelectedForRetrieve.ToString( "#,0" ) );
			information.ProgressBarValue = information.BytesRetrieved;
			Information.ProgressBarMaximum = Information.BytesSelectedForRetrieve;

			if ( !String.IsNullOrEmpty( restoreLocation ) )
			    destination = String.Format( "{0}{1}{2}", restoreLocation, volumeNormalized, destination.Replace( volume, String.Empty ) );

			if ( information.Retrieve.DestinationFileExists( destination ) )
			{
				// The sticky answers OK and Ignore skip the prompt. Otherwise the user is asked,
				// and any answer other than Cancel, Ignore or No continues into the copy and
				// overwrites the file.
				switch ( PromptResult )
				{
					case DialogResult.OK:
					break;

					case DialogResult.Ignore:
					return false;

					default:
					{
						this.PromptOverwriteResult( fileName );
						switch ( PromptResult )
						{
							case DialogResult.Cancel:
							{
								worker.CancelAsync();
								// Cancelling at the prompt counts as finished, so the completed
								// flag is saved before the worker is told to stop.
								Properties.Settings.Default.RetrieveCompleted = true;
								Properties.Settings.Default.Save();
								return true;
							}

							case DialogResult.Ignore:
							case DialogResult.No:
								return false;
						}
					}
					break;
				}
			}



			uint errorCode = 0;
			try
			{
				information.Retrieve.Copy( source, destination );
			}
			catch ( Exception exception )
			{
				// The HRESULT is kept as unsigned so the shifts below do not carry the sign bit;
				// zero means the copy succeeded.
				errorCode = (uint)Marshal.GetHRForException( exception );
			}


			if ( 0 != errorCode )
			{
				bool fatalError = false;

				string root = VolumeInfo.RootFromPath( destination );
				DateTime dte = DateTime.Now;
				try
				{
					// Modified is read as a Windows FILETIME; an out-of-range value throws and the
					// error entry keeps the current time instead.
					dte = DateTime.FromFileTime( (long)Modified );
				}
				catch { }

				// The error entry shows the destination with its root replaced by the drive-letter
				// prefix.
				errors.Add( new ErrorsDlg.Error( fileName, destination.Replace( root, volumeNormalized ), Bytes, dte, (int)errorCode ) );
				information.FilesNotRetrieved++;
				information.BytesNotRetrieved += Bytes;

				// Facility is bits 16 to 28 and the code is the low 16 bits, for example
				// 0x80070070 gives facility 7 and code 112, which is disk full.
				uint errorFacilityCode = ( errorCode >> 16 ) & 0x1fff;
				uint errorCodeCode = errorCode & 0xffff;

				if ( FACILITY_WIN32 == errorFacilityCode )
				{
					switch ( errorCodeCode )
					{
						case ERROR_FILE_NOT_FOUND:
						case ERROR_PATH_NOT_FOUND:
						case ERROR_BAD_NETPATH:
						case ERROR_DEV_NOT_EXIST:
						case ERROR_NETNAME_DELETED:
						{
							// For a missing file, path or device, the method waits until the
							// not-suspended event is signalled. Only a successful wait, returning
							// 0, marks the device unavailable and stops the run; any other result
							// leaves it as a recorded per-file error.
							Thread.Sleep( 250 );
							uint result = WinApi.WaitForSingleObject( App.hNotSuspendedEvent, WinApi.INFINITE );
							if ( 0 != result )
							{
								/// Shouldn't reach here
								break;
							}

							isDeviceUnavailable = true;
							fatalError = true;
						}
						break;



						case ERROR_DISK_FULL:
						// A full destination sets its own message and help link and stops the run;
						// OnRetrieveCompleted keeps this help link because the message is then not
						// empty.
						information.Message = LocaleMgr.Instance.LookupString( "RETRIEVE_NOTIFICATION_DESTINATIONFULL" );
						information.HelpSource = "RETRIEVE_INFO_URL_FP_RTRV6A";
						fatalError = true;
						break;
					}
				}


				if ( isDeviceUnavailable ) return true;
				if ( fatalError ) return true;
			}
			else
			{
				information.FilesRetrieved++;
				information.BytesRetrieved += Bytes;

				// The selected totals are raised to at least the retrieved totals so the progress
				// never passes its maximum, for example 10 selected and 11 retrieved makes 11
				// selected.
				information.FilesSelectedForRetrieve = Math.Max( information.FilesSelectedForRetrieve, information.FilesRetrieved );
				information.BytesSelectedForRetrieve = Math.Max( information.BytesSelectedForRetrieve, information.BytesRetrieved );
			}

			return false;
		}

		/// <summary>
		/// Worker body. It builds the include and exclude lists, resets the counters and builds the
		/// target root. It copies the included files, then walks each included folder. It sets the
		/// incomplete event or saves the completed flag at the end. The error collection is set as
		/// the result at the start, so OnRetrieveCompleted gets it even after an early stop.
		/// </summary>
		protected void OnRetrieve( object sender, DoWorkEventArgs e )
		{
			BackgroundWorker worker = sender as BackgroundWorker;
			ObservableCollection<ErrorsDlg.Error> errors = new ObservableCollection<ErrorsDlg.Error>();
			e.Result = errors;

			List<BackupDirectory> includedFolders = new List<BackupDirectory>();
			List<BackupDirectory> excludedFolders = new List<BackupDirectory>();

			List<string> includedFolders2 = new List<string>();
			List<string> excludedFolders2 = new List<string>();

			List<string> includedFiles = new List<string>();
			List<string> excludedFiles = new List<string>();

			RetrieveLogic information = e.Argument as RetrieveLogic;
			information.Message = String.Empty;
			bool retrieve = false;

			// True when the current source differs from the backed-up volume, ignoring case; it
			// lifts the Documents and Settings filter used when walking folders.
			bool ecosystemChanged = 0 != String.Compare( information.Source, information.CurrentBackupVolume, true );

			string documentsAndSettingsPath = VolumeInfo.PathAsVolume( SpecialFolderPath.DocumentsAndSettings() )
				, currentUserPath = VolumeInfo.PathAsVolume( SpecialFolderPath.CurrentUser() )
				, publicFolder = VolumeInfo.PathAsVolume( SpecialFolderPath.PublicFolder() );




			// A partial retrieve uses the user's selections. The string lists are sorted because
			// they are searched with BinarySearch while walking folders. A full retrieve walks
			// only the first folder of the data set, leaving the filter lists empty.
			if ( information.IsPartialRetrieveChecked )
			{
				includedFolders.AddRange( BackupSet.GetIncludedFolders() );
				excludedFolders.AddRange( BackupSet.GetExcludedFolders() );

				includedFolders2.AddRange( BackupSet.GetIncludedFolders2() );
				excludedFolders2.AddRange( BackupSet.GetExcludedFolders2() );

				includedFiles.AddRange( BackupSet.GetIncludedFiles() );
				excludedFiles.AddRange( BackupSet.GetExcludedFiles() );

				includedFolders2.Sort();
				excludedFolders2.Sort();

				includedFiles.Sort();
				excludedFiles.Sort();
			}
			else if ( null != information.DataSet && information.DataSet.FolderItems.Count > 0 )
			{
				BackupDirectory folder = information.DataSet.FolderItems[ 0 ] as BackupDirectory;
				if ( null != folder ) includedFolders.Add( folder );
			}



			IsRetrieving = true;
			OnPropertyChanged( "IsRetrieving" );

			bool bIncomplete = false;

			// The completed flag stays false while files are copied, so an interrupted run is not
			// marked as completed.
			Properties.Settings.Default.RetrieveCompleted = false;
			Properties.Settings.Default.Save();
			try
			{
				information.FilesRetrieved = 0;
				information.BytesRetrieved = 0;

				information.FilesNotRetrieved = 0;
				information.BytesNotRetrieved = 0;

				string volume = information.DataSet.OriginalSourceVolume;

				// Turns the original drive letter into a folder name, for example "C:" becomes "C"
				// and then "C\".
				string driveLetter = information.DataSet.OriginalSourceDriveLetter.Replace( System.IO.Path.VolumeSeparatorChar.ToString(), String.Empty );
				if ( !driveLetter.EndsWith( System.IO.Path.DirectorySeparatorChar.ToString() ) )
					driveLetter += System.IO.Path.DirectorySeparatorChar;

				string storePath = null == information.BackupSet ? String.Empty : information.BackupSet.StorePath;


				App application = Application.Current as App;
				string restoreLocation = information.RestoreToOriginalLocation ? String.Empty : VolumeInfo.PathAsVolume( application.RetrieveLocation );
				if ( !String.IsNullOrEmpty( restoreLocation ) )
				{
					if ( !restoreLocation.EndsWith( System.IO.Path.DirectorySeparatorChar.ToString() ) )
						restoreLocation = String.Format( "{0}{1}", restoreLocation, System.IO.Path.DirectorySeparatorChar );

					// Splits the machine name on characters not allowed in file names and joins
					// the pieces with '-', for example "PC:One/Two" becomes "PC-One-Two" and empty
					// pieces are dropped.
					string[] ms = information.CurrentMachine.Split( new char[] {
						'<',
						'>',
						':',
						'"',
						'/',
						'\\',
						'|',
						'?',
						'*'
					}, StringSplitOptions.RemoveEmptyEntries );
					StringBuilder mn_filtered = new StringBuilder();
					foreach( string m in ms )
					{
						if ( mn_filtered.Length > 0 ) mn_filtered.Append( '-' );
						mn_filtered.Append( m );
					}

					restoreLocation = String.Format( "{0}{1}{2}", restoreLocation, mn_filtered.ToString(), System.IO.Path.DirectorySeparatorChar );
				}

				// Files chosen one by one are copied first. Each step waits while the disk is
				// suspended, then stops on cancellation or on an earlier Cancel answer at the
				// prompt.
				foreach ( string path in includedFiles )
				{
					/// Wait until the DISK is NOT SUSPENDED
					WinApi.WaitForSingleObject( App.hNotSuspendedEvent, WinApi.INFINITE );

					if( worker.CancellationPending )
					{
						e.Cancel = true;
						break;
					}

					if ( DialogResult.Cancel == PromptResult )
					{
						Properties.Settings.Default.RetrieveCompleted = true;
						Properties.Settings.Default.Save();
						break;
					}

					BackupFile file = BackupSet.GetFile( path );
					// The file's CurrentInstance picks which stored version is retrieved.
					BackupFileInstance instance = file.Instances[ (int)file.CurrentInstance ];
			
					retrieve = this.Retrieve( worker, information, volume, driveLetter, restoreLocation, instance.Name
						, path, file.Name
						, instance.Modified, instance.Bytes
						, ref errors
						, out bIncomplete );
					if ( retrieve ) break;
				}

				foreach ( BackupDirectory folder in includedFolders )
				{
					if ( retrieve ) break;

					/// Wait until the DISK is NOT SUSPENDED
					WinApi.WaitForSingleObject( App.hNotSuspendedEvent, WinApi.INFINITE );

					if ( worker.CancellationPending )
					{
						e.Cancel = true;
						break;
					}
					
					// Breadth-first walk of one included folder. The cancellation and stop checks
					// here and in the enclosing loop end the walk, since a break in the inner loop
					// only leaves the current listing.
					Queue<BackupDirectory> drill = new Queue<BackupDirectory>();
					drill.Enqueue( folder );
					while ( 0 < drill.Count )
					{
						/// Wait until the DISK is NOT SUSPENDED
						WinApi.WaitForSingleObject( App.hNotSuspendedEvent, WinApi.INFINITE );

						if ( worker.CancellationPending )
						{
							e.Cancel = true;
							break;
						}

						if ( retrieve ) break;

						BackupDirectory item = drill.Dequeue();

						IItems items = information.Retrieve.Items( item.StorePath );

						while ( items.MoveNext() )
						{
							if ( worker.CancellationPending )
							{
								e.Cancel = true;
								break;
							}

							IItem entry = items.Current;

							// Subfolders are queued unless their volume path is in either folder
							// list. Under Documents and Settings only the current user and public
							// folders are followed, unless the source has changed.
							bool isDirectory = 0 != ( entry.Attributes & (uint)System.IO.FileAttributes.Directory );
							if ( isDirectory )
							{
								string path = entry.FullName.Replace( information.BackupSet.StorePath, information.BackupSet.Volume );

								if ( 0 > excludedFolders2.BinarySearch( path, StringComparer.InvariantCultureIgnoreCase ) )
								{
									if ( 0 > includedFolders2.BinarySearch( path, StringComparer.InvariantCultureIgnoreCase ) )
									{
										// Force the extracted directory to be properly formatted
										if ( !item.SourcePath.StartsWith( documentsAndSettingsPath, StringComparison.InvariantCultureIgnoreCase )
											|| path.StartsWith( currentUserPath, StringComparison.InvariantCultureIgnoreCase )
											|| path.StartsWith( publicFolder, StringComparison.InvariantCultureIgnoreCase )
											|| ecosystemChanged
										)
										{
											BackupDirectory folderInner = new BackupDirectory( item );
											folderInner.StorePath = entry.FullName;
											folderInner.Path = folderInner.Name = entry.Name;

											drill.Enqueue( folderInner );
										}
									}
								}
							}
							else
							{
								/// Filter out temporary / ignorable files
								if ( entry.Name.EndsWith( ".tmp", StringComparison.InvariantCultureIgnoreCase )
									|| ( 0 == String.Compare( ".com.wdc.metadata.xml", entry.Name, true ) )
								) continue;

								string path = entry.FullName.Replace( information.BackupSet.StorePath, information.BackupSet.Volume );

								if ( 0 > excludedFiles.BinarySearch( path, StringComparer.InvariantCultureIgnoreCase ) )
								{
									// Files in the excluded list are skipped, and files in the
									// included list are skipped because the first loop already
									// copied them.
									if ( 0 > includedFiles.BinarySearch( path, StringComparer.InvariantCultureIgnoreCase ) )
									{
										// Names containing '@' followed by 32 hex digits are
										// skipped.
										Regex regex = new Regex( "@[0-9a-fA-F]{32}" );
										Match match = regex.Match( entry.Name );
										if ( !match.Success )
										{
											retrieve = this.Retrieve( worker, information, volume, driveLetter, restoreLocation, entry.FullName, System.IO.Path.Combine( item.SourcePath, entry.Name ), entry.Name, entry.Modified, (long)entry.bytes
												, ref errors
												, out bIncomplete );
											if ( retrieve ) break;
										}
									}
								}
							}
						}
					}
				}
			}
			catch ( Exception ex )
			{
				// Any exception ends the run as cancelled and its message is shown through the
				// logic object.
				e.Cancel = true;
				information.Message = ex.Message;
			}


			// bIncomplete is only true when the last Retrieve stopped the run because the device
			// became unavailable; in that case the incomplete event is signalled instead of saving
			// the completed flag.
			if ( bIncomplete )
			{
				WinApi.SetEvent( App.hRetrieveIncompleteEvent );
			}
			else
			{
				Properties.Settings.Default.RetrieveCompleted = true;
				Properties.Settings.Default.Save();
			}
		}


		/// <summary>
		/// Runs on the UI thread after the worker finishes: it re-enables the page, hides the
		/// progress bars and chooses the notification.
		/// </summary>
		protected void OnRetrieveCompleted( object sender, RunWorkerCompletedEventArgs e )
		{
			Information.IsRetrievingFiles = false;
			Information.IsFileSelectionEnabled = true;
			Information.IsFlowBackEnabled = true;


			Information.ProgressBarVisibility = Visibility.Collapsed;
			Information.BarberPoleVisibility = Visibility.Collapsed;

			

			// The default help link is set only when no error message was left by the run.
			if ( String.IsNullOrEmpty( Information.Message ) ) Information.HelpSource = "RETRIEVE_INFO_URL_FP_RTRV4A";
			if ( e.Cancelled )
			{
				Information.Notification = String.Format( LocaleMgr.Instance.LookupString( "RETRIEVE_NOTIFICATION_SELECTCONTENTTORETRIEVE" ), Information.DestinationLabel );
			}
			else
			{
				ObservableCollection<ErrorsDlg.Error> errors = e.Result as ObservableCollection<ErrorsDlg.Error>;
				// Any recorded error shows the partial-success warning and stores the errors in
				// Tag for the error link.
				if ( 0 < errors.Count )
				{
					Information.Notification = LocaleMgr.Instance.LookupString( "RETRIEVE_NOTIFICATION_PARTIALRETRIEVEACCOMPLISHED" );
					Information.WarningVisibility = Visibility.Visible;
					Tag = errors;
				}
				else
				{
					Information.Notification = LocaleMgr.Instance.LookupString( "RETRIEVE_NOTIFICATION_RETRIEVEACCOMPLISHED" );
					Information.SuccessVisibility = Visibility.Visible;
				}
			}

			IsRetrieving = false;
			OnPropertyChanged( "IsRetrieving" );
		}



		/// <summary>
		/// Retrieve is enabled for a full retrieve, or for a partial one that has at least one
		/// included folder or file.
		/// </summary>
		public void CanExecuteRetrieve( object sender, CanExecuteRoutedEventArgs e )
		{
			e.CanExecute =
				BackupSet.GetIncludedFolders().Length > 0 ||
				BackupSet.GetIncludedFiles().Length > 0 ||
				!Information.IsPartialRetrieveChecked
				;
		}

		private void OnStop( object sender, RoutedEventArgs e )
		{
			// Unless the setting turns it off, a dialog asks to confirm. The worker is cancelled
			// only when the dialog returns true, or when no dialog is shown.
			if ( !Properties.Settings.Default.DontShowStopRetrieveDialog )
			{
				StopRetrieveDlg dlg = new StopRetrieveDlg();
				dlg.Owner = Application.Current.MainWindow;
				dlg.ApplyTemplate();
				bool? bStop = dlg.ShowDialog();
				// The worker is cancelled only when the stop is confirmed (Apply) or the dialog is
				// not shown.
				if ( bStop == null || false == bStop.Value ) return;
			}

			_worker.CancelAsync();
		}

		/// <summary>
		/// Start handler: it resets the sticky overwrite answer, points the copy session at the
		/// selected target partition, and starts the worker with the logic object. It also resets
		/// the progress display.
		/// </summary>
		private void OnRetrieve( object sender, RoutedEventArgs e )
		{
			PromptResult = DialogResult.No;


			if ( BackupSet.GetIncludedFolders().Length > 0
				|| BackupSet.GetIncludedFiles().Length > 0
				|| !Information.IsPartialRetrieveChecked
			)
			{
				Information.IsFileSelectionEnabled = false;
				Information.IsFlowBackEnabled = false;

				Information.Retrieve.SetDestinationSession( PART_Source.SelectedPartition.URI, App.ConfigPath );
				_worker.RunWorkerAsync( Information );

				Information.HelpSource = "RETRIEVE_INFO_URL_FP_RTRV5A";
				Information.Notification = String.Format( LocaleMgr.Instance.LookupString( "RETRIEVE_NOTIFICATION_RETRIEVINGFILES" ), 0, Information.FilesSelectedForRetrieve.ToString( "#,0" ) );
				Information.WarningVisibility = Visibility.Collapsed;
				Information.SuccessVisibility = Visibility.Collapsed;


				Information.ProgressBarMaximum = Information.BytesSelectedForRetrieve;
				Information.ProgressBarValue = 0;
				Information.ProgressBarVisibility = Visibility.Visible;
				Information.BarberPoleVisibility = Visibility.Visible;
			}
			else
			{
				// With nothing selected for a partial retrieve, the toggle is unchecked and no
				// worker is started.
				_worker.CancelAsync();
				PART_Start.IsChecked = false;
			}
		}

		#endregion Retrieve
	}
}
