/*
 * Supplies the Baidu-specific pieces of a cloud drive: the drive type, localized name and serial
 * passed to the base, the locale keys and partition set by InitLabels, and the authorization step.
 * Authorize hands the session a callback that shows the authorization dialog. The session's Tag
 * carries the login URL into the dialog, and the entered code is stored back into Tag afterwards.
 */
#region Using Directives

using System;
using System.Security;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using LormeVia;
using WDDM;
using QuateLix.Dialogs;
using QuateLix.Utilities;
using WDUtilities;
using ValteFen.Factories;
using ValteFen.Functions;
using ValteFen;
using WDUpdateUI;
using System.IO.Ports;
using System.Windows.Controls.Primitives;
using System.Xml.Linq;

#endregion Using Directives

namespace QuateLix.Extensions
{
    /// <summary>
    /// Container for Baidu-specific details
    /// These classes provide the same type of information for each
    ///  supported cloud service.
    /// </summary>
    public class BaiduDevice : CloudDeviceBase
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the BaiduDevice class
        /// </summary>
        public BaiduDevice()
            : base(
                DriveRadioButtonTypes.CloudBaidu,
                LocaleMgr.Instance.LookupString("BAIDU_lbl", null),
                "Baidu")
        {
            InitLabels();

        }
        #endregion

        /// <summary>
        /// Initializes a new instance of the BaiduDevice class
        /// </summary>
        public BaiduDevice(BaiduDevice device)
            : base(
                device,
                DriveRadioButtonTypes.CloudBaidu,
                LocaleMgr.Instance.LookupString("BAIDU_lbl", null),
                "Baidu")
        {
            // The copy constructor shares the source's session through the base, but the labels
            // and the partition are still set afresh here.
            InitLabels();
        }
        #region ICloudDevice

        #region Methods
        #region Abstractions

        public override void Authorize(System.Windows.Window owner)
        {
            var tokenProvider = new RequestCredentials<ISession, Action<string>, Action<SecureString>>((ISession session, Action<string> setDomainUser, Action<SecureString> setPassword) =>
            {
                BaiduAuthorizationDlg dlg=new BaiduAuthorizationDlg();
                dlg.Owner=owner;
                dlg.LoginUrl=session.Tag.ToString();
                 // ShowDialog blocks until the dialog closes, and its result becomes the
                 // callback's return value; it is true only when Finish was clicked.
                 System.Nullable<bool> actionResult=dlg.ShowDialog();
                 session.Tag = dlg.AuthorizationCode;
                 return actionResult.Value;
            });

            // The session decides when to invoke the callback; the setDomainUser and setPassword
            // arguments are not used by it.
            Session.Authorize(tokenProvider);
        }
        #endregion

        #endregion

        #region Private
        protected void InitLabels()
        {
            // These are locale keys, not display text. The base looks DriveNameTag up for
            // DriveName and builds its context-menu item with SetAccountMenuTag.
            SetAccountMenuTag = "SET_BAIDU_ACCOUNT_mnu";
            DriveNameTag = "BAIDU_lbl";
            SignInTag = "BAIDU_SIGN_IN_lbl";
            LoginRequiredTag = "BAIDU_LOGINREQUIRED";
            OauthInstructionsTag = "BAIDU_OAUTH_INSTRUCTIONS_lbl";

            PartitionInfo = App.BaiduPartition;
        }
        #endregion 
        #endregion ICloudDevice
    }
}
