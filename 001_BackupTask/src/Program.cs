using System;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using WDBackupService;

namespace BackupTask
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                // First, check for invocation from the shell and not the task scheduler.
                // The shell will call onboard with the list of running processes as the
                // parameters to this program. Launch smartware using commands passed
                // below.
                if (args.Contains("/onboard", StringComparer.InvariantCultureIgnoreCase))
                {
                    // Check if onboarding should occur now.
                    WDBackupService.BackupRules backupRules = new WDBackupService.BackupRules();
                    // Every argument containing "quatelix.exe" (the user interface) is started, so a duplicate entry
                    // starts it twice.
                    if (backupRules.ShouldOnBoard(Environment.UserName))
                        // Launch Smartware.
                        foreach (string process in args)
                            if (process.ToLower().Contains("quatelix.exe"))
                                Process.Start(process, "/onboard");
                }
                else
                {
                    IWDBackupManager2 backupManager = new WDBackupService.WDBackupManager();

                    // Call BackupNow with the protocol and arguments passed to us by task scheduler
                    backupManager.BackupNow(args[0], args[1]);
                }


                return 0;
            }
            catch (Exception e)
            {
                    // Any failure, including fewer than two arguments here, ends up at this point.
                    // The exception's HRESULT becomes the exit code, so the scheduler sees the COM
                    // error code.
                    return (Marshal.GetHRForException(e));
            }

        }
    }
}
