/*
 * Talks to the product's web services over HTTP. It builds the update-check and registration URLs
 * from application settings, locale and version data, sends GET requests, and reduces each reply
 * to a string or a small XML element. The class is a lazily created singleton reached through
 * Instance. Both request methods catch every exception and report failure through their return
 * value rather than throwing.
 */
using System;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Net;
using System.Xml;
using System.IO;
using System.Text;
using LormeVia;
using QuateLix.Model;
using QuateLix.Properties;

namespace QuateLix.Utilities
{
    public sealed class Registrar
    {
        private Registrar() { }
        public static Registrar Instance
        {
            get
            {
                // Double-checked locking. The outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both passed the outer test from each
                // creating one. _instance is volatile so other threads see the published reference
                // fully constructed.
                if (_instance == null)
                {
                    lock (syncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new Registrar();
                        }
                    }
                }
                return _instance;
            }
        }


        public bool HasInternetAccess
        {
            get
            {
                // Reflects only whether the system reports an available network connection; no
                // server is contacted, so reaching the internet is not confirmed.
                bool connected = NetworkInterface.GetIsNetworkAvailable();
                return connected;
            }
        }

        public string GetProductUpdateUrl(string productType, string firmwareVer, string vcdVer, bool nasAutoUpdate)
        {
            // The vcdVer argument is replaced by the executing assembly's version, so placeholders
            // {1} and {6} receive the same value.
            vcdVer = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            string productUpdateServerTemplate = Properties.Settings.Default.Url_ProductUpdateServer;

            // The settings template is filled by position: {0} the update mode, {2} the OS
            // version, {3} the three-letter language code, {4} the product type and {5} the
            // firmware version.
            string fullUrl = string.Format(
                productUpdateServerTemplate,
                nasAutoUpdate ? "nasautoupdate" : "autoupdate",
            version,
                WDUtilities.ComputerMgr.OSVersion,
                LocaleMgr.Instance.ThreeLetterCode,
                productType,
                firmwareVer,
                vcdVer);

            // EscapeUriString escapes characters such as spaces but leaves '?', '&' and '=' as
            // they are, so the query structure of the filled template survives.
            var encoded = Uri.EscapeUriString(fullUrl);

            return encoded;
        }

        #region User Registration

        /// <summary>
        /// Returns a detached element owned by xmldoc. It is 'error' with a localized failure
        /// message if sending, reading or parsing throws; otherwise it is 'result' with the
        /// localized completion message.
        /// </summary>
        public XmlNode RegisterUser(RegistrationInfo info)
        {
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            Encoding encode = System.Text.Encoding.GetEncoding("utf-8");
            Stream responseStream = null;
            StreamReader sr = null;

            XmlDocument xmldoc = new XmlDocument();
            XmlElement xmlElementRoot = null;

            bool bError = false;

            string serverPath = GetRegisterServerQueryString(info);
            Console.WriteLine("Register url: {0}", serverPath);
            request = (HttpWebRequest)HttpWebRequest.Create(serverPath);

            try
            {
                string s = string.Empty;
                request.KeepAlive = true;

                response = (HttpWebResponse)request.GetResponse();
                responseStream = response.GetResponseStream();
                sr = new StreamReader(responseStream, encode);

                s = sr.ReadToEnd();
                Console.WriteLine(s);

                // Malformed XML throws into the catch block and counts as a failure. On success
                // the parsed root is replaced below, so the reply's content is not returned.
                xmldoc.LoadXml(s);
                xmlElementRoot = xmldoc.DocumentElement; //lookup the root element
            }
            catch (Exception ex)
            {
                bError = true;
                xmlElementRoot = xmldoc.CreateElement("error");
                xmlElementRoot.InnerText = LocaleMgr.Instance.LookupString("SETTINGS_ERROR_REGISTRATIONFAILED");
                ApplicationLog.Instance.LogEvent("Utilities.Registrar.RegisterUser - " + ex.ToString());           
            }

            // Each object is closed only if it was created, since a failure can happen before any
            // of them exists.
            if (null != response)
                response.Close();

            if (null != sr)
                sr.Close();

            if (null != responseStream)
                responseStream.Close();
            
            if (!bError)
            {
                xmlElementRoot = xmldoc.CreateElement("result");
                xmlElementRoot.InnerText = LocaleMgr.Instance.LookupString("SETTINGS_NOTIFICATION_REGISTRATIONCOMPLETE");
            }

            return xmlElementRoot;
        }

        /// <summary>
        /// Returns the reply body as text, or "error: " followed by the exception message when
        /// anything throws; only that prefix tells the two outcomes apart.
        /// </summary>
        public string CheckVersion(string productType, string firmwareVer, string vcdVer, bool nasAutoUpdate)
        {
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            Encoding encode = Encoding.GetEncoding("utf-8");
            Stream responseStream = null;
            StreamReader sr = null;

            string serverPath = GetProductUpdateUrl(productType, firmwareVer, vcdVer, nasAutoUpdate);
            request = (HttpWebRequest)HttpWebRequest.Create(serverPath);

            try
            {
                response = (HttpWebResponse)request.GetResponse();
                responseStream = response.GetResponseStream();
                sr = new StreamReader(responseStream, encode);
                serverPath = sr.ReadToEnd();
            }
            catch (Exception ex)
            {                
                serverPath = "error: " + ex.Message;
            }

            if (null != response)
                response.Close();

            if (null != sr)
                sr.Close();

            if (null != responseStream)
                responseStream.Close();

            return serverPath;
        }

        /// <summary>
        /// The configured base is followed by '&amp;' if it already holds '?', otherwise by '?'.
        /// Then come fn, ln, e and optin (1 or 0) always; lang, sn, os and cc only when non-empty;
        /// and a final "mac=" with no value. Values are appended as is and escaped once at the end,
        /// so a space in a name becomes %20.
        /// </summary>
        private string GetRegisterServerQueryString(RegistrationInfo info)
        {
            StringBuilder builder = new StringBuilder();

            string url = Properties.Settings.Default.Url_RegistrationServer;

            builder.Append(url);

            if (url.Contains("?"))
                builder.Append("&");
            else
                builder.Append("?");

            builder.Append("fn=");
            builder.Append(info.FirstName);

            builder.Append("&ln=");
            builder.Append(info.LastName);

            builder.Append("&e=");
            builder.Append(info.EmailAddress);

            string lang = LocaleMgr.Instance.ThreeLetterCode;
            if (!string.IsNullOrEmpty(lang))
            {
                builder.Append("&lang=");
                builder.Append(lang);
            }

            builder.Append("&optin=");
            builder.Append(info.IsOptIn ? "1" : "0");

            if (!string.IsNullOrEmpty(info.SerialNumber))
            {
                builder.Append("&sn=");
                builder.Append(info.SerialNumber);
            }

            if (!string.IsNullOrEmpty(info.OperatingSystem))
            {
                builder.Append("&os=");
                builder.Append(info.OperatingSystem);
            }

            if (!string.IsNullOrEmpty(info.CountryCode))
            {
                builder.Append("&cc=");
                builder.Append(info.CountryCode);
            }

            builder.Append("&mac=");

            var encoded = Uri.EscapeUriString(builder.ToString());
            return encoded;
        }

        #endregion
      
        #region Fields
       
        private static volatile Registrar _instance;
        private static object syncRoot = new Object();

        #endregion

    }
}
