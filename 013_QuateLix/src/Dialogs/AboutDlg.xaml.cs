/*
 * Lists the name and version of each component found in the application's own assemblies, two
 * fixed folders under the 32-bit Program Files directory, and plugins. The lists are gathered in
 * one pass at initialization, then each entry is queued to the dispatcher and inserted in sorted
 * order, skipping exact duplicates. Selecting entries copies them to the clipboard, and the link
 * handlers open the licence file and a web page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Globalization;
using QuateLix.Properties;
using System.IO;
using LormeVia;
using WDUtilities;
using QuateLix.Utilities;

namespace QuateLix.Dialogs
{
    public partial class AboutDlg : DialogWindow
    {
        /// <summary>
        /// It is created before InitializeComponent so the collection already exists while the
        /// markup loads.
        /// </summary>
        public SortableObservableCollection<SmartWareComponentInfo> SmartWareComponents { get; private set; }
        private DelegateAddComponentInfo AddComponentInfo;
        public Assembly ExecutingAssembly;

        public AboutDlg()
        {
            SmartWareComponents = new SortableObservableCollection<SmartWareComponentInfo>();
            InitializeComponent();
        }
   
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);            

            try
            {
                ExecutingAssembly = Assembly.GetExecutingAssembly();
                // This subscription must come before GetComponentInfo, because that call hands the
                // delegate to the dispatcher once per component.
                AddComponentInfo += OnAddComponentInfo;

                // Start getting the component info
                GetComponentInfo();
            }
            catch (Exception ex)
            {
                // Errors are shown after initialization, at background priority, instead of
                // escaping OnInitialized.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, (Delegate)WindowHelper.ShowException, ex);
            }
        }

        private void GetComponentInfo()
        {
            // Get our component info list
            List<FileVersionInfo> components = ComponentInfo.GetComponentInfo(ExecutingAssembly);

            // Update components with additional non-smartware compenents
                string x86ProgramFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                string wdqvPaths = Path.Combine(x86ProgramFiles, @"ObsaVio\DALMEVIA Quick View");
                string wddmPaths = Path.Combine(x86ProgramFiles, @"ObsaVio\DALMEVIA Drive Manager");
                components = GetAdditionalComponentInfo(new string[] { wdqvPaths, wddmPaths }, components);

            // Update components with any plugins
            components = GetPluginInfo(components);

            // Add to SmartWare components
            DoAddComponentInfo(components);

        }

        private List<FileVersionInfo> GetPluginInfo(List<FileVersionInfo> components)
        {
            // This is the caller's list, not a copy, so AddRange grows the list passed in, and
            // that same list is returned.
            List<FileVersionInfo> retComponents = components;
            List<FileVersionInfo> plugins = ComponentInfo.GetPluginInfo(ExecutingAssembly, "Plugins");
            retComponents.AddRange(plugins);
            return retComponents;
        }

        private List<FileVersionInfo> GetAdditionalComponentInfo(String[] additionalPaths, List<FileVersionInfo> components)
        {
            List<FileVersionInfo> retComponents = components;
            // The folders' results are appended in array order; if a lookup returned null,
            // AddRange throws and the empty catch moves on to the next folder.
            foreach (String path in additionalPaths)
            {
                // Pass false to skip looking for strong named assemblies
                List<FileVersionInfo> additionalInfo = ComponentInfo.GetComponentInfo(path, false);
                try
                {
                     retComponents.AddRange(additionalInfo);
                }
                catch
                {

                }
            }
            return retComponents;
        }

        private void DoAddComponentInfo(List<FileVersionInfo> components)
        {
            // Queue each component to be added to the list
                foreach (FileVersionInfo info in components)
                {
                    try
                    {
                        SmartWareComponentInfo smartwareIfo = new SmartWareComponentInfo(info.FileDescription, info.FileVersion);
                        // Each entry is posted separately at background priority, so
                        // OnAddComponentInfo runs once per component on the UI thread after
                        // higher-priority work.
                        Dispatcher.BeginInvoke(
                                DispatcherPriority.Background,
                                (Delegate)AddComponentInfo,
                                smartwareIfo);
                    }
                    catch
                    {

                    }
                }
        }

        protected void OnAddComponentInfo(SmartWareComponentInfo info)
        {
            try
            {
                lock (SmartWareComponents)
                {
                    SyncComponentInfoComparer comparer = new SyncComponentInfoComparer();
                    // A missing entry comes back as the complement of its insertion point. For
                    // example, with "A1.0" and "C2.0" present, "B1.0" yields ~1, so it is inserted
                    // at index 1; an identical name and version gives a non-negative index and is
                    // dropped.
                    int index = SmartWareComponents.BinarySearch(info, comparer);
                    if (index < 0)
                    {
                        SmartWareComponents.Insert(~index, info);
                    }
                }
            }
            catch (Exception e)
            {
                // A failure is shown to the user rather than thrown from the dispatcher callback.
                Dispatcher.BeginInvoke(DispatcherPriority.Background,
                    (Delegate)WindowHelper.ShowException, e);
            }
        }

        public delegate void DelegateAddComponentInfo(SmartWareComponentInfo info);

        private void OnSmartSareComponents_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string componentData = string.Empty;
            // componentData accumulates, so with two added items the clipboard ends as both
            // tab-separated lines joined, e.g. "N1\tV1\r\nN2\tV2\r\n"; clipboard errors are
            // ignored.
            foreach (SmartWareComponentInfo info in e.AddedItems.OfType<SmartWareComponentInfo>())
            {
                try
                {
                    componentData += info.ToString();
                    Clipboard.SetText(componentData);
                }
                catch
                {

                }
            }
        }

        public class SmartWareComponentInfo
        {
            public string Name { get; set; }
            public string Version { get; set; }

            public SmartWareComponentInfo(string name, string version)
            {
                Name = name;
                Version = version;
            }

            public override string ToString()
            {
                string info = string.Format("{0}\t{1}\r\n", Name, Version);
                return info; 
            }
        }

        public class SyncComponentInfoComparer : IComparer<SmartWareComponentInfo>
        {
            #region IComparer<SmartWareComponentInfo> Members

            public int Compare(SmartWareComponentInfo x, SmartWareComponentInfo y)
            {
                // Sorts on Name and Version run together with a culture-sensitive compare, so
                // "Agent" with "2.1" sorts as "Agent2.1"; a null part formats as empty.
                return (String.Format("{0}{1}", x.Name, x.Version).CompareTo(String.Format("{0}{1}", y.Name, y.Version)));
            }

            #endregion
        }

        private void OnApply(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window shown with ShowDialog also closes it.
            DialogResult = true;
        }

        private void OnViewEULA(object sender, RequestNavigateEventArgs e)
        {
            // The path joins the locale directory with a localized file name, so each language
            // opens its own licence document through the shell.
            string path = string.Format("{0}\\{1}", LocaleMgr.Instance.LocaleDir, LocaleMgr.Instance.LookupString("INSTALL_LABEL_USEAGREE"));
            Process.Start(path);
        }

        private void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // This appends "&swlang=" and the current culture's three-letter Windows language
            // name, e.g. "ENU" under en-US, before the shell opens the link.
            string uri = e.Uri.AbsoluteUri + "&swlang=" + CultureInfo.CurrentCulture.ThreeLetterWindowsLanguageName;
            Process.Start(new ProcessStartInfo(uri));
            e.Handled = true;
        }
    }
}
