// Stand-in for the drive manager's security states (WDDM.SecurityState), as a drive reports them
// after an unlock attempt.
namespace WDDM
{
    public enum SecurityState
    {
        /// <summary>The drive has no password.</summary>
        Disabled,
        /// <summary>The drive has a password and is locked.</summary>
        locked,
        /// <summary>The drive has a password and is unlocked.</summary>
        Unlocked,
        /// <summary>The drive has a password; the device could not be asked for more.</summary>
        SecurityEnabled,
        /// <summary>An unlock with the right password was accepted.</summary>
        UnlockSuccess,
    }
}
