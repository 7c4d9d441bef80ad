namespace QuateLix.Activate
{
    /// <summary>
    /// The panel ActivationDlg opens with. 0 (no member) asks for none in particular.
    /// </summary>
    public enum ActivationOption
    {
        Activate = 1,
        Try,
        Buy,
        Upgrade,
        LicenseFreeUpgrade,
        All
    }

    /// <summary>
    /// How the last activation, trial or upgrade attempt ended (App.UpgradeResult). 0 (no member)
    /// means none was made yet.
    /// </summary>
    public enum ActivationResult
    {
        Success = 1,
        Cancel,
        Fail
    }
}
