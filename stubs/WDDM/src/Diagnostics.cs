// Stand-in for the drive manager's diagnostic types (WDDM.SelfTestCodes, DiagnosticOperations,
// DiagnosticStatusEventArgs): the drive self tests and the progress they report.
using System;

namespace WDDM
{
    /// <summary>The self test a drive is running.</summary>
    public enum SelfTestCodes
    {
        None,
        QuickSMARTStatus,
        QuickDriveTest,
        CompleteDriveTest,
    }

    /// <summary>The diagnostic operation a status report belongs to.</summary>
    public enum DiagnosticOperations
    {
        QuickSMARTStatus,
        QuickDriveTest,
        CompleteDriveTest,
    }

    /// <summary>
    /// Progress of a diagnostic on one drive.
    /// </summary>
    public class DiagnosticStatusEventArgs : EventArgs
    {
        public DiagnosticStatusEventArgs(string deviceUniqueId, DiagnosticOperations operation, string status)
        {
            DeviceUniqueId = deviceUniqueId;
        }

        public string DeviceUniqueId { get; private set; }
        public int PercentComplete { get; set; }
        public bool HasErrors { get; set; }
    }
}
