// Stand-in for the maker's licence and activation server, which the backup service asked to
// activate, deactivate, start trials, grant free upgrades, count a drive's licences and give the
// purchase address. That server cannot be had here, so this stand-in refuses every request the
// way an unreachable server does: nothing is activated, granted or counted, whatever is asked.
using System;

namespace Licensing
{
    public static class LicenceServer
    {
        /// <summary>
        /// HRESULT_FROM_WIN32(ERROR_INTERNET_CANNOT_CONNECT): the answer to every request.
        /// </summary>
        public const int Refused = unchecked((int)0x80072EFD);

        public static int Activate(string key, string email)
        {
            return Refused;
        }

        public static int Validate(string activationCode)
        {
            return Refused;
        }

        public static int Deactivate(string activationCode)
        {
            return Refused;
        }

        public static int StartTrial(string computerId)
        {
            return Refused;
        }

        public static int ActivateFreeUpgrade(string firstName, string lastName, string email, string pid, string model, string serial, string culture)
        {
            return Refused;
        }

        /// <summary>
        /// Returns Refused and no address.
        /// </summary>
        public static int GetPurchaseURL(string culture, out string url)
        {
            url = string.Empty;
            return Refused;
        }

        /// <summary>
        /// Returns Refused and no count.
        /// </summary>
        public static int GetRemainingLicenses(string pid, string model, string serial, out string licenses)
        {
            licenses = string.Empty;
            return Refused;
        }
    }
}
