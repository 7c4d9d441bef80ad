using System;
using System.Threading;

namespace WDBackupService
{
    /// <summary>
    /// The backup service: serves WDBackupManager to the other processes (their BackupNow runs
    /// here) and runs the continuous backups (WDBackupLibrary.BackupManager.Main) until it is told
    /// to stop, by Ctrl+C at a terminal or the end of its standard input, and then sets the
    /// exit event and waits for the backups to end.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            ManualResetEvent exitEvent = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                exitEvent.Set();
            };
            Thread input = new Thread(() =>
            {
                try
                {
                    while (null != Console.In.ReadLine())
                    {
                    }
                }
                catch (Exception)
                {
                }
                exitEvent.Set();
            });
            input.IsBackground = true;
            input.Start();

            WDBackupManager.Serve();
            new WDBackupLibrary.BackupManager().Main(exitEvent);
            return 0;
        }
    }
}
