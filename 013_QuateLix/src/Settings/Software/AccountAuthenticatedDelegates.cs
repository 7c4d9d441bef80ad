namespace QuateLix.Settings.Software
{
    /// <summary>
    /// Called once App.SwitchDropboxAccount has signed in to the new Dropbox account.
    /// </summary>
    public delegate void DropboxAuthenticatedDelegate();

    /// <summary>
    /// Called once App.SwitchBaiduAccount has signed in to the new Baidu account.
    /// </summary>
    public delegate void BaiduAuthenticatedDelegate();
}
