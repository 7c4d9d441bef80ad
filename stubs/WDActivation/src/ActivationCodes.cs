// Stand-in for WDActivation, the client library of the maker's licence and activation server: it
// names the result codes that server answers activation, deactivation, trial and free-upgrade
// requests with. The server cannot be had; its stand-in (stubs/Licensing) refuses every request
// with an error code, which is none of the codes below, so nothing here reads as activated.
using System;

namespace WDActivation
{
    /// <summary>
    /// The outcomes the licence server reports, by their result code. Failed stands for any code
    /// that is not one of them (an error, a refusal, no answer).
    /// </summary>
    public enum ActivationResultCode
    {
        Failed = -1,
        Activated = 1,
        AlreadyActivated,
        StillActivated,
        StillStillActivated,
        FreeDaysLeft,
        FreeProFeatures,
        LicenseActivated,
        LicenseStillActivated,
        LicenseAlreadyActivated,
        LicenseFreeUpgrade,
        DeactivateSuccessful,
        DeactivateNotActivated
    }

    public static class ActivationCodes
    {
        /// <summary>
        /// The outcome a result code (in decimal, as the program's message keys write it) stands
        /// for; Failed when it stands for none.
        /// </summary>
        public static ActivationResultCode GetActivationResultCode(string code)
        {
            int value;
            if (int.TryParse(code, out value) && value > 0 && Enum.IsDefined(typeof(ActivationResultCode), value))
            {
                return (ActivationResultCode)value;
            }
            return ActivationResultCode.Failed;
        }
    }
}
