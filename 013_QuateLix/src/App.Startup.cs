using System;
using System.Windows;
using System.Threading;
using MIVIRIO;
using WDUpdateUI;
using QuateLix.Utilities;
using QuateLix.Controls;

namespace QuateLix {
    /// <summary>
    /// Process entry point: allows one instance per session, then either updates the software or
    /// runs the UI.
    /// </summary>
    class Startup {
        private const string Mutex_SINGLETON_NAME = "{C2B22465-94BB-485E-A9C7-397D943679C6}"; // Make sure this GUID is unique for the application

        // Main entry point
        [STAThread]
        static void Main(string[] args) {
            try {
                //  check for startup concurrency of our application...
                bool firstHit = false;
                // The mutex is requested as initially owned; firstHit is true only if this call
                // created it. Holding it inside the using block for the whole run keeps later
                // launches on the other branch until this one exits.
                using (Mutex mutex = new Mutex(true, Mutex_SINGLETON_NAME, out firstHit)) {
                    if (firstHit) {
                        //  ...our first time start up.
                        CommandLineArgumentsMgr.CreateInstance(args);
                        App wdApp = new App();
                        wdApp.InitializeComponent();

                        // Handlers are attached before any further startup work, so failures from
                        // here on reach the app's handlers.
                        AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(wdApp.OnUnhandledException); //  any exception on a background thread will hit this event
                        System.Windows.Application.Current.DispatcherUnhandledException += wdApp.OnDispatcherUnhandledException;    //  any relaying exceptions hit the event related to the WPF dispatcher

                        //  Load the splash screen during initialization...
                        SplashScreen splashScreen = new SplashScreen("resources/quatelix_splash.png");
                        // Passing true makes the splash fade out on its own once the application
                        // has loaded, with no explicit close call.
                        splashScreen.Show(true);

                        //  determine action based upon work needed...
                        string update = CommandLineArgumentsMgr.Lookup("update");
                        // Any non-empty "update" value takes the update path; the main window is
                        // then never shown and Run is not called from here.
                        if (!String.IsNullOrEmpty(update)) {
                            //  UPDATE SOFTWARE...
                            App.UpdateSoftware();
                        } else {
                            //  SHOW USER INTERFACE...
                            wdApp.Initialize();     //  Do any remaining initialize...
                            wdApp.MainWindow.Show();
                            // Run blocks until the application shuts down; the mutex stays held
                            // until it returns.
                            wdApp.Run();
                        }
                    } else {
                        //  ...we are already running, so bring ourself to front.
                        // win32\native api exported within WinApi.cs...
                        WinApi.SetEvent(App.hBringToFrontEvent);
                    }
                }
            } catch (Exception exception) {
                // Last-resort reporting for failures outside the handlers above, including a
                // failure to create the mutex.
                Console.WriteLine(exception.ToString());
                System.Windows.MessageBox.Show(exception.Message);
            }
        }
    }
}
