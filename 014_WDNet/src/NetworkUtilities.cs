/*
 * Connects network shares using credentials saved per share in the current user's registry, and
 * lists the shares a device reports over HTTP. NetUseSave writes the domain, the user and an
 * encrypted UTF-16 password under a key named by a share identifier. NetUseAdd later reads that
 * same key, decrypts the password and connects the server share, using default credentials when
 * nothing was saved. Failed connections become exceptions built from the Win32 error code.
 * Tokenize and Connections split path strings into server and share names and group them.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace WDNet
{
#pragma warning disable 169
    #region Native calling interface
    static partial class NativeMethods
    {
        #region Win32 API Errors
        public const uint ERROR_SUCCESS = 0;
        /// <summary>
        /// NetUseAdd retries once when the first connection attempt returns this code.
        /// </summary>
        public const uint ERROR_SESSION_CREDENTIAL_CONFLICT = 1219;
        #endregion
    }
    #endregion
#pragma warning restore 169

    public partial class NetworkUtilities
    {
		#region Public interfaces
		/// <summary>
		/// Groups paths by their first component, each mapping to a sorted list of distinct second
		/// components; a path with fewer than two components is skipped. For example, "\\srv\b" and
		/// "\\srv\a" give srv -&gt; [a, b].
		/// </summary>
		private static Dictionary<string, List<string>> Connections(List<string> connections)
		{
			Dictionary<string, List<string>> shares = new Dictionary<string, List<string>>();
			foreach (string c in connections)
			{
				string[] tokens = Tokenize(c);
				if ( 2 <= tokens.Length )
				{
					// Tokenize leaves a trailing separator on each component ("srv\"), so
					// separators are removed to get the bare name.
					string key = tokens[0].Replace(Path.DirectorySeparatorChar.ToString(), string.Empty);
					string value = tokens[1].Replace(Path.DirectorySeparatorChar.ToString(), string.Empty);
					if (!shares.ContainsKey(key))
					{
						shares.Add(key, new List<string>());
					}
					List<string> list = shares[key];
					// When the value is missing, BinarySearch returns the complement of its
					// insertion index, which keeps the list sorted and drops duplicates. For [a,
					// c] and value b it returns -2, so b is inserted at index 1.
					int insertionPoint = list.BinarySearch(value);
					if (0 > insertionPoint)
					{
						list.Insert(~insertionPoint, value);
					}
				}
			}
			return shares;
		}

		/// <summary>
		/// Looks up the credentials NetUseSave stored for the identifier and connects the server
		/// share with them. With no saved key, it uses an empty domain, user "nobody" and an empty
		/// password.
		/// </summary>
		public static void NetUseAdd(string RemoteUUIDShare, string RemoteServerShare)
        {
            const string RegistryUUIDPath = @"Software\Example Vendor\DALMEVIA SmartWare\Credentials\{0}";
            string subkeyname = string.Format(RegistryUUIDPath, RemoteUUIDShare);
            Microsoft.Win32.RegistryKey subkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subkeyname);
            try
            {
                string domain = string.Empty;
                string user = "nobody";
                string pass = string.Empty;
                if (null != subkey)
                {
                    domain = Convert.ToString(subkey.GetValue("Domain", string.Empty, Microsoft.Win32.RegistryValueOptions.None));
                    user = Convert.ToString(subkey.GetValue("User", user, Microsoft.Win32.RegistryValueOptions.None));
                    // NetUseSave stores this value as binary, so the cast expects a byte array.
                    byte[] data = (byte[])subkey.GetValue("Password");
                    if (null != data)
                    {
                        byte[] decrypted = WDEncrypt.Encryption.Decrypt(data);
                        // UTF-16 decoding matches the encoding NetUseSave uses before encrypting.
                        pass = Encoding.Unicode.GetString(decrypted);
                    }
                }

                NetUseAdd(RemoteServerShare, domain, user, pass);
            }
            finally
            {
                if (null != subkey) subkey.Close();
            }
        }

        public static void NetUseAdd(string share, string domain, string user, string password)
        {
            uint result = NetUseAdd(share, domain, user, password, false);
            // On a session credential conflict, the connection is retried once with the final
            // argument set to true.
            if (NativeMethods.ERROR_SESSION_CREDENTIAL_CONFLICT == result) result = NetUseAdd(share, domain, user, password, true);
            if (NativeMethods.ERROR_SUCCESS != result)
            {
                // Turns a Win32 error into a FACILITY_WIN32 HRESULT, so error 5 becomes
                // 0x80070005, before mapping it to an exception.
                throw Marshal.GetExceptionForHR((int)result | unchecked((int)0x80070000));
            }
        }

        /// <summary>
        /// Splits a path on separators and '?', dropping empty parts, and ends each component with
        /// a separator. For example, "\\srv\share" gives ["srv\", "share\"].
        /// </summary>
        private static string[] Tokenize(string path)
        {
            string[] strarray = path.Split(new char[] { Path.DirectorySeparatorChar, '?' }, StringSplitOptions.RemoveEmptyEntries);
            int fulllength = strarray.Length;
            List<string> components = new List<string>();
            // Input with no components yields an empty array.
            for (int i = 0; 0 < fulllength && i < fulllength; ++i)
            {
                if (0 == i && 0 == string.Compare(strarray[0], "UNC", true))
                {
                    // For "\\?\UNC\srv\share", the first two parts merge into "\\?\UNC\srv\".
                    // Setting i to 1 makes the loop resume at "share".
                    if (1 < fulllength) components.Add(string.Format(@"{1}{1}?{1}{0}{1}{2}{1}", strarray[0], Path.DirectorySeparatorChar, strarray[1]));
                    i = 1;
                    continue;
                }
                // A leading volume name keeps its "\\?\" prefix as a single component.
                if (0 == i && strarray[0].StartsWith("Volume", StringComparison.OrdinalIgnoreCase))
                {
                    components.Add(string.Format(@"{1}{1}?{1}{0}{1}", strarray[0], Path.DirectorySeparatorChar));
                    continue;
                }
                components.Add(string.Format(@"{0}{1}", strarray[i], Path.DirectorySeparatorChar));
            }
            return components.ToArray();
        }

        /// <summary>
        /// Opens or creates the per-share key and overwrites any earlier values. The password is
        /// encrypted as UTF-16 bytes so NetUseAdd can reverse it.
        /// </summary>
        public static void NetUseSave(string RemoteUUIDShare, string Domain, string User, string Password)
        {
            const string RegistryUUIDPath = @"Software\Example Vendor\DALMEVIA SmartWare\Credentials\{0}";
            string subkeyname = string.Format(RegistryUUIDPath, RemoteUUIDShare);
            Microsoft.Win32.RegistryKey subkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(subkeyname);
            try
            {
                subkey.SetValue("Domain", Domain, Microsoft.Win32.RegistryValueKind.String);
                subkey.SetValue("User", User, Microsoft.Win32.RegistryValueKind.String);
                byte[] encrypted = WDEncrypt.Encryption.Encrypt(Encoding.Unicode.GetBytes(Password));
                subkey.SetValue("Password", encrypted, Microsoft.Win32.RegistryValueKind.Binary);
            }
            finally
            {
                if (null != subkey) subkey.Close();
            }
        }

        /// <summary>
        /// Requests the device's share_names resource and returns one disk-type share per entry. A
        /// request or parse failure propagates after the response is closed.
        /// </summary>
        public static NetworkShare[] NetworkSharesViaREST(string ip, int Port) 
        {
            System.Net.WebResponse resp = null;
            System.Net.HttpWebRequest req;
            List<NetworkShare> list = new List<NetworkShare>();
            req = System.Net.WebRequest.Create(string.Format("http://{0}:{1}/api/1.0/rest/share_names", ip, Port)) as System.Net.HttpWebRequest;
            req.MaximumAutomaticRedirections = 10;
            req.AllowAutoRedirect = true;
            resp = null;
            try
            {
                resp = req.GetResponse();
                System.IO.Stream stm = resp.GetResponseStream();
                System.Runtime.Serialization.DataContractSerializer serializer = new System.Runtime.Serialization.DataContractSerializer(typeof(share_names));
                object obj = serializer.ReadObject(stm);
                share_names result = obj as share_names;
                foreach (share_names_share share in result)
                {
                    NetworkShare netshare = new NetworkShare();
                    // Only the last path segment of the reported name is kept; usb_handle is not
                    // used.
                    netshare.netname = System.IO.Path.GetFileName(share.share_name);
                    netshare.stype = NetworkShareType.STYPE_DISKTREE;
                    list.Add(netshare);
                }
            }
            finally
            {
                if (null != resp) resp.Close();
            }
            return list.ToArray();
        }
		#endregion
    }

    /// <summary>
    /// Share types with the Win32 STYPE values; STYPE_SPECIAL is the high-bit flag.
    /// </summary>
    public enum NetworkShareType : int
    {
        STYPE_SPECIAL = unchecked((int)0x80000000),
        STYPE_IPC = 3,
        STYPE_DEVICE = 2,
        STYPE_PRINTQ = 1,
        STYPE_DISKTREE = 0
    }

    public struct NetworkShare
    {
        public string netname;
        public NetworkShareType stype;
    }
}
