/*
 * Wraps a network-attached drive as a bindable device whose lock state, capacity and folder are
 * read live from an ISessionAuthentication session. Assigning a new path to MountPointWin32 drops
 * the old session, disposing it if owned, cancels the previous background attempt, and queues
 * asyncSetMountPoint. That task opens a session for the path under the token lock, checks
 * credentials up to three times and raises change notifications. A static extension class builds a
 * device's share list and runs a credential dialog flow on a worker thread, marshalling window
 * work through a Dispatcher. An equality comparer matches partitions by URI.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using WDDM;
using MIVIRIO;
using WDNet;
using QuateLix.Dialogs;
using ValteFen.Factories;
using ValteFen.Functions;

namespace QuateLix.Extensions
{
	public class NASDevice : WdDrive, IDisposable
	{
		private string _share;
		
		/// <summary>
		/// Lock object that serialises session creation in asyncSetMountPoint with the path swap in
		/// the MountPointWin32 setter.
		/// </summary>
		internal object token = new object();
		/// <summary>
		/// Result of the last credential check. It is reset to false at the start of each mount
		/// attempt, and IsDriveLocked reads it whenever a session exists.
		/// </summary>
		internal bool HasValidCredentials;

		/// <summary>
		/// Runs on a thread-pool task. Cancellation is checked on entry, after the credential query
		/// and after a failed check, so a task for a replaced path stops before publishing. An
		/// OperationCanceledException thrown outside the retry loop lands in the outer catch and is
		/// only written to the console.
		/// </summary>
		private Action<NASDevice, string, CancellationToken> asyncSetMountPoint = (NASDevice device, string path, CancellationToken token) =>
			{
				try
				{
					token.ThrowIfCancellationRequested();

					device.HasValidCredentials = false;

					lock (device.token)
					{
						// The result is cast with as, so a session that does not implement
						// ISessionAuthentication becomes null and every later step is skipped.
						device.Session = SessionFactory.GetSession(path, App.ConfigPath, App.LocaleLookup) as ISessionAuthentication;
					}

					if (device.Session != null)
					{
						device.MountPointRules	= path;
						device.MountPointLabel	= device.FriendlyName;
						device.BackupLocationLabel = device.Share;

						// Makes up to three attempts. Any exception in an attempt, cancellation
						// included, is logged as its innermost message and followed by a
						// one-second sleep. If all three fail, HasValidCredentials stays false.
						for (int retries = 0; retries < 3; retries++)
						{
							try
							{
								var valid = device.Session.HasValidCredentials;
								
								// Checked between reading and storing the result, so a cancelled
								// task does not overwrite the flag.
								token.ThrowIfCancellationRequested();

								device.HasValidCredentials = valid;

								break;
							}
							catch (System.Exception ex)
							{
								while (ex.InnerException != null)
									ex = ex.InnerException;
								Console.WriteLine(ex.Message);
								System.Threading.Thread.Sleep(1000); // Sleep for 1 second.
							}
						}

						if (!device.HasValidCredentials)
						{
							device.IsSelected = false;
							token.ThrowIfCancellationRequested();
						}

						device.RefreshProperties();
						// Makes WPF re-run CanExecute on commands, so command state that depends
						// on the new lock state updates.
						CommandManager.InvalidateRequerySuggested();
					}
				}
				catch (System.Exception ex)
				{
					while (ex.InnerException != null)
						ex = ex.InnerException;
					Console.WriteLine(ex.Message);
				}
			};

		#region Constructor
		/// <summary>
		/// A NAS the drive manager lists; the device opens and owns its session.
		/// </summary>
		public NASDevice(WDDriveManager.NASDrive drive) : base(drive)
		{
			// A device built from a drive opens its own session, so Dispose must release it.
			OwnsSession = true;
		}

		public NASDevice(WDDM.WdDrive src, WDDM.PartitionInfo partition) : base(src, partition)
		{
			OwnsSession = true;
		}

		/// <summary>
		/// Copy constructor. It shares the source's session without owning it, so disposing the
		/// copy leaves that session open. It adds one partition named after the share, whose volume
		/// is the mount path.
		/// </summary>
		public NASDevice(NASDevice src) : base(src, null)
		{
			OwnsSession = false;

			Session			= src.Session;
			MountPointRules = src.MountPointRules;
			MountPointLabel = src.MountPointLabel;
			Share			= src.Share;
			BackupLocationLabel = src.BackupLocationLabel;
			HasValidCredentials = src.HasValidCredentials;

			var partition = new WDDM.PartitionInfo();
			partition.Label = src.Share;
			partition.Name = src.Share;
			partition.Volume = src.MountPointRules;

			Partitions.Add(partition);

			this.OnPropertyChanged("Partitions");
		}

		/// <summary>
		/// Decides whether Dispose and a path change dispose the session. MountPointWin32 sets it
		/// back to true because the device then creates its own session.
		/// </summary>
		public bool OwnsSession { get; private set; }

		/// <summary>
		/// Builds a new menu on each call. The strings are locale keys resolved by
		/// AddContextMenuItem.
		/// </summary>
		public ContextMenu ContextMenu(Control target)
		{
			var contextMenu = new ContextMenu();

			this.AddContextMenuItem(target, contextMenu, Utilities.CommandLibrary.Explorer, "IDS_OPEN_DEVICE");
			this.AddContextMenuItem(target, contextMenu, Utilities.CommandLibrary.Dashboard, "IDS_LAUNCH_DASHBOARD");
			contextMenu.Items.Add(new Separator());
			this.AddContextMenuItem(target, contextMenu, Utilities.CommandLibrary.MapDriveLetter, "IDS_MAP_DEVICE");
			this.AddContextMenuItem(target, contextMenu, Utilities.CommandLibrary.CreateShortcut, "IDS_CREATE_SHORTCUT");
			this.AddContextMenuItem(target, contextMenu, Utilities.CommandLibrary.Alerts, "IDS_MENUITEM_ALERTS");
			this.AddContextMenuItem(target, contextMenu, Utilities.CommandLibrary.Properties, "IDS_PROPERTIES");

			return contextMenu;
		}

		~NASDevice() { Dispose(false); }

		/// <summary> Release reference handle on device and any resources it may be using. </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected bool Disposed { get; set; }

		/// <summary> The actual implementation of the Dispose pattern. </summary>
		protected void Dispose(bool disposing)
		{
			if (!this.Disposed)
			{
				if (this.OwnsSession && this.Session != null)
					((IDisposable)this.Session).Dispose();
				this.Session = null;
			}

			this.Disposed = true;
		}
		#endregion

		/// <summary>
		/// Source for the latest background mount attempt. It is cancelled and replaced on each
		/// path change.
		/// </summary>
		private CancellationTokenSource SessionCancellationToken { get; set; }

		/// <summary>
		/// BackupLocationLabel is derived from Share, so setting Share raises that notification and
		/// records the share through App.SetLastSelected.
		/// </summary>
		public override string Share
		{
			get { return _share; }
			set
			{
				_share = value;
				this.OnPropertyChanged("BackupLocationLabel");

				App.SetLastSelected(this, _share);
			}
		}

		#region IDevice

		public string LockedTitle
		{
			get { return LormeVia.LocaleMgr.Instance.LookupString("HOME_LABEL_LOGINREQUIRED", null); }
		}

		public string LockedMessage
		{
			get { return LormeVia.LocaleMgr.Instance.LookupString("HOME_LABEL_CLICKTOLOGIN", null); }
		}

		public Uri LockedBadge
		{
			get { return null; }
		}

		public string LockedBadgeToolTip
		{
			get { return WdDeviceExtension.LockedBadgeToolTip(this); }
		}

		public string NoWritablePartitionBadgeToolTip
		{
			get { return WdDeviceExtension.NoWritablePartitionBadgeToolTip(this); }
		}

		public Uri ProFeatureBadge
		{
			get { return WdDeviceExtension.ProFeatureBadge(this); }
		}

		public string ProFeatureBadgeToolTip
		{
			get { return WdDeviceExtension.ProFeatureBadgeToolTip(this); }
		}

		public bool CanTally
		{
			get { return true; }
		}

		public bool IsProFeature
		{
			get { return false; }
		}

		/// <summary>
		/// True only for the fourteen DriveType values in the case labels. Any other type returns
		/// false.
		/// </summary>
		public bool EligibleForFreeUpgrade
		{
			get
			{
				bool eligible = false;

				switch (DriveType)
				{
					case (DriveRadioButtonTypes)40:
						eligible = true;
						break;
					case (DriveRadioButtonTypes)42:
						eligible = true;
						break;
					case (DriveRadioButtonTypes)43:
						eligible = true;
						break;
					case (DriveRadioButtonTypes)44:
						eligible = true;
						break;
					case (DriveRadioButtonTypes)45:
						eligible = true;
						break;
					case (DriveRadioButtonTypes)53:
						eligible = true;
						break;
					case (DriveRadioButtonTypes)54:
						eligible = true;
						break;
					case (DriveRadioButtonTypes)55:
						eligible = true;
						break;
					case (DriveRadioButtonTypes)56:
						eligible = true;
						break;
					case (DriveRadioButtonTypes)57:
						eligible = true;
						break;
					case (DriveRadioButtonTypes)58:
						eligible = true;
						break;
					case (DriveRadioButtonTypes)59:
						eligible = true;
						break;
					case (DriveRadioButtonTypes)60:
						eligible = true;
						break;
					case (DriveRadioButtonTypes)61:
						eligible = true;
						break;
				}

				return eligible;
			}
		}

		public int RemainingLicenses { get; set; }

		public override string DeviceLabel
		{
			get
			{
				return base.DeviceLabel;
			}
		}

		/// <summary>
		/// With a session, the drive is locked exactly when credentials are not valid. Without a
		/// session, any listed partition makes it report locked, and none reports unlocked. The
		/// setter ignores the value and only raises notifications.
		/// </summary>
		public override bool IsDriveLocked
		{
			get
			{
				if (Session != null)
					return !HasValidCredentials;
				return Partitions.Count > 0;
			}
			set { RefreshProperties(); }
		}

		/// <summary>
		/// Raises notifications for the properties derived from Session and HasValidCredentials so
		/// bindings re-read them. Call it after either of these changes.
		/// </summary>
		public void RefreshProperties()
		{
			this.OnPropertyChanged("IsDriveLocked");
			this.OnPropertyChanged("DeviceLabel");			// Override DeviceLabel with custom code (as opposed to App.config file)
			this.OnPropertyChanged("DriveName");
			this.OnPropertyChanged("DriveName2");
			this.OnPropertyChanged("DeviceLabel");
			this.OnPropertyChanged("FriendlyName");
			this.OnPropertyChanged("TotalCapacity");
			this.OnPropertyChanged("FreeCapacity");
			this.OnPropertyChanged("LockedBadgeToolTip");
			this.OnPropertyChanged("ProFeatureBadgeToolTip");
			this.OnPropertyChanged("NoWritablePartitionBadgeToolTip");
		}

		/// <summary>
		/// Always returns Unlocked and ignores the password.
		/// </summary>
		public override SecurityState UnlockDrive(string oldPassword)
		{
			return SecurityState.Unlocked;
		}

		public override bool SupportsDriveSettings
		{
			get { return !String.IsNullOrEmpty(DeviceWebPage); /* This device is supported (internal or ext.*) if it has a Settings menu. */ }
		}
		#endregion

		#region Session

		public ISessionAuthentication Session { get; protected set; }
		protected IFolder Folder
		{
			get { return Session != null ? Session.Folder : null; }
		}

		public override string BackupLocationLabel
		{
			// For example, FriendlyName "Home" and Share "Public" give "Home\Public". The setter
			// only raises a notification.
			get { return FriendlyName + "\\" + Share; }
			set { this.OnPropertyChanged("BackupLocationLabel"); }
		}

		public override string MountPointWin32
		{
			// Empty while there is no session. The setter compares against MountPointRules, not
			// against this getter's value.
			get { return Folder == null ? String.Empty : Folder.FullName; }
			set
			{
				lock (token)
				{
					// Assigning the same path again, by culture-sensitive comparison, does
					// nothing, so repeated bindings do not restart the session.
					if (String.Compare(value, MountPointRules) != 0)
					{
						MountPointRules = value;

						if (Session != null)
						{
							if (OwnsSession)
								((IDisposable)Session).Dispose();
							Session = null;
						}
						OwnsSession = true;

						if (SessionCancellationToken != null)
							SessionCancellationToken.Cancel();

						// Raised while Session is null, so bindings show zero capacity and an
						// empty folder until the background task refreshes them.
						this.RefreshProperties();

						SessionCancellationToken = new CancellationTokenSource();
						var sessionToken = SessionCancellationToken.Token;

						// The earlier task is cancelled before a new source replaces it, so only
						// the task for the latest path is meant to publish credentials. The lambda
						// uses the token captured when it is queued.
						Task.Factory.StartNew(() => asyncSetMountPoint(this, value, sessionToken));
					}
				}
			}
		}

		public override long TotalCapacity
		{
			// Returns 0 with no session or no storage info, and negative values are clamped to 0.
			get { return Session != null && Session.StorageInfo != null ? Math.Max(0, (long)Session.StorageInfo.TotalCapacity) : 0; }
			set { }
		}

		public override long FreeCapacity
		{
			get { return Session != null && Session.StorageInfo != null ? Math.Max(0, (long)Session.StorageInfo.FreeCapacity) : 0; }
			set { }
		}

		public void SessionLogin() { }

		#endregion
	}

	public static class NASDeviceExtension
	{
		/// <summary>
		/// Returns a sorted list with no duplicates. BinarySearch returns the complement of the
		/// insertion point for a missing entry, so Insert(~index) keeps the order, and an equal
		/// entry already present is skipped. On any error the list built so far is returned, and
		/// the finally block refreshes properties in every case.
		/// </summary>
		public static List<PartitionInfo> LoadPartitions(this NASDevice device)
		{
			var res = new List<PartitionInfo>();

			try
			{
				if (device.HasSmartWareShare)
				{
					// The firmware version is fetched before FirmwareLessThanMR3 uses it.
					if (String.IsNullOrEmpty(device.FirmwareVersion))
						device.GetNasFirmwareVersion();
					if (device.FirmwareLessThanMR3())
					{
						var _share = new PartitionInfo();
						_share.Label = "SmartWare";
						_share.Name = "SmartWare";
						// Volume is the unique id, the share name and the separator after each. On
						// Windows, id "abc" gives "abc\SmartWare\".
						_share.Volume = String.Format("{1}{0}{2}{0}", System.IO.Path.DirectorySeparatorChar, device.DeviceUniqueId, "SmartWare");
						var share_index = res.BinarySearch(_share);
						if (share_index < 0)
						{
							res.Insert(~share_index, _share);

							// The share name is copied into a local so the queued upgrade check
							// captures just the string.
							string shareName = _share.NetShareName;
							Task.Factory.StartNew(() => Upgrade.CheckUpgrade(shareName), TaskCreationOptions.PreferFairness);
						}
					}
				}

				NetworkShare[] shares = null;
				try
				{
					// The REST listing is tried first. Any exception falls back to enumerating
					// "\\?\UNC\<ip>\" when the separator is a backslash.
					shares = NetworkUtilities.NetworkSharesViaREST(device.IPAddress, device.REST_Port);
				}
				catch
				{
					shares = NetworkUtilities.NetworkShares(String.Format("{0}{0}?{0}UNC{0}{1}{0}", System.IO.Path.DirectorySeparatorChar, device.IPAddress));
				}

				if (shares != null)
				{
					foreach (var netshare in shares)
					{
						// Keeps only disk-tree shares and skips every other share type.
						if (netshare.stype == NetworkShareType.STYPE_DISKTREE)
						{
							var share = new PartitionInfo();
							share.Label = netshare.netname;
							share.Name = netshare.netname;
							share.Volume = String.Format("{1}{0}{2}{0}", System.IO.Path.DirectorySeparatorChar, device.DeviceUniqueId, netshare.netname);
							var share_index = res.BinarySearch(share);
							if (share_index < 0)
								res.Insert(~share_index, share);
						}
					}
				}

				device.GetAlerts();
			}
			catch (System.Exception ex)
			{
				while (ex.InnerException != null)
					ex = ex.InnerException;
				Console.WriteLine(ex.ToString());
			}
			finally
			{
				device.RefreshProperties();
			}

			return res;
		}

		/// <summary>
		/// Worker body for DeviceAuthenticate. Every window and control access goes through
		/// Dispatcher.Invoke. It shows a wait cursor and disables the content. If credentials are
		/// invalid or the check throws, it runs Session.Authorize with a NASAuthorizationDlg on the
		/// UI thread and re-reads the credentials. An error there shows CredentialsFailedDlg with
		/// the innermost message.
		/// </summary>
		private static System.Action<NASDevice, Dispatcher, Window, FrameworkElement, DeviceAuthenticatedDelegate> asyncDeviceAuthenticate = (NASDevice device, Dispatcher d, Window owner, FrameworkElement content, DeviceAuthenticatedDelegate OnAuthenticated) =>
			{
				d.Invoke(new Action<Window, FrameworkElement>((Window w, FrameworkElement c) =>
				{
					w.Cursor      = Cursors.Wait;
					c.IsEnabled = false;
				}), DispatcherPriority.Background, new object[] { owner, content });
				try
				{
					try
					{
						// Throwing on invalid credentials sends both "invalid" and "query failed"
						// into the same dialog path.
						device.HasValidCredentials = device.Session.HasValidCredentials;
						if (!device.HasValidCredentials)
							throw new UnauthorizedAccessException(); // You cannot access this folder.
					}
					catch
					{
						try
						{
							d.Invoke(new Action<Window>((Window w) =>
							{
								var dlg = new NASAuthorizationDlg();
								dlg.PART_Title.Text = String.Format(LormeVia.LocaleMgr.Instance.LookupString("ENTERNETWORKPASSWORD_inf", null), String.Format("{0}\\{1}", device.FriendlyName, device.Share));
								dlg.Owner = w;

								device.Session.Authorize(dlg, dlg.PART_Content);
							}), new object[] { owner });

							device.HasValidCredentials = device.Session.HasValidCredentials;
						}
						catch (System.Exception ex)
						{
							while (ex.InnerException != null)
								ex = ex.InnerException;

							d.Invoke(new Action<Window>((Window w) =>
							{
								var dlg = new CredentialsFailedDlg();
								dlg.Owner = w;
								dlg.PART_Error.Text = ex.Message;
								dlg.ShowDialog();
							}), new object[] { owner });
						}
					}
				}
				finally
				{
					// Runs on success or failure. It restores the cursor and content and calls the
					// callback on the UI thread.
					d.Invoke(new Action<Window, FrameworkElement>((Window w, FrameworkElement c) =>
					{
						w.Cursor	  = null;
						c.IsEnabled = true;

						if (OnAuthenticated != null)
							OnAuthenticated(device);
					}), DispatcherPriority.Background, new object[] { owner, content });

					// The device stays selected only when it is unlocked and holds valid
					// credentials.
					device.IsSelected = !device.IsDriveLocked && device.HasValidCredentials;
					device.RefreshProperties();
				}
			};

		/// <summary>
		/// Argument checks run on the caller's thread. The worker is queued without waiting, so the
		/// finally block runs at once with the current credentials: it calls OnAuthenticated and
		/// updates selection. The worker repeats both steps when it finishes.
		/// </summary>
		public static void DeviceAuthenticate(this NASDevice device, Dispatcher d, Window owner, FrameworkElement content, DeviceAuthenticatedDelegate OnAuthenticated)
		{
			if (device == null) throw new ArgumentNullException("device");
			if (device.Session == null) throw new ArgumentNullException("device.Session");

			try
			{
				Task.Factory.StartNew(() => asyncDeviceAuthenticate(device, d, owner, content, OnAuthenticated));
			}
			finally
			{
				if (OnAuthenticated != null)
					OnAuthenticated(device);
				device.IsSelected = !device.IsDriveLocked && device.HasValidCredentials;
				device.RefreshProperties();
			}
		}

	}

	/// <summary>
	/// Matches partitions by URI. The same reference counts as equal, and exactly one null counts
	/// as unequal.
	/// </summary>
	public class PartitionInfoEqualityComparer : IEqualityComparer<PartitionInfo>
	{
		public bool Equals(PartitionInfo pi1, PartitionInfo pi2)
		{
			// Check whether the compared objects reference the same data.
			if (Object.ReferenceEquals(pi1, pi2))
				return true;

			// Check whether any of the compared objects is null.
			if (Object.ReferenceEquals(pi1, null) || Object.ReferenceEquals(pi2, null))
				return false;

			// Check whether the partitions' URIs are equal.
			return pi1.URI.Equals(pi2.URI);
		}

		/// <summary>
		/// Returns 0 for a null partition or an empty URI, otherwise the URI string's hash.
		/// </summary>
		public int GetHashCode(PartitionInfo pi)
		{
			// Check whether the object is null.
			if (Object.ReferenceEquals(pi, null)) return 0;

			// Get hash code for the URI field if it is not null.
			return !string.IsNullOrEmpty(pi.URI) ? pi.URI.GetHashCode() : 0;
		}
	}
}
