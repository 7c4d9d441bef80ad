using System;
using System.IO;
using System.Reflection;
using System.Resources;

namespace ValbeTro
{
    public abstract partial class DBFile
    {
        /// <summary>
        /// The prefix of every parameter name in the SQL ("@Name", "@ParentID" ...).
        /// </summary>
        public const string ParameterHead = "@";

        /// <summary>
        /// Gets the text of a SQL script embedded in the module of the runtime type. Win32
        /// resources do not exist on Mono, so the script is the manifest resource named
        /// "&lt;type&gt;.&lt;nResID&gt;", e.g. "SCRIPT.101"; the module handle is not used.
        /// </summary>
        protected string GetCommandText(IntPtr hModule, ushort nResID, string type)
        {
            Assembly assembly = GetType().Assembly;
            string suffix = string.Format("{0}.{1}", type, nResID);

            foreach (string name in assembly.GetManifestResourceNames())
            {
                if (name == suffix || name.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase))
                {
                    using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream(name)))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }

            throw new MissingManifestResourceException(suffix);
        }

        /// <summary>
        /// Disposes the object the reference holds, if it is disposable, and clears the reference.
        /// </summary>
        protected static void DisposeOf(ref object o)
        {
            IDisposable disposable = o as IDisposable;
            o = null;

            if (null != disposable)
            {
                disposable.Dispose();
            }
        }

        /// <summary>
        /// Releases the commands in the list, the identity command, the transaction and the
        /// connection, once. Pending work that was not committed is rolled back.
        /// </summary>
        private void ReleaseOnce()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            // On the finalizer thread the provider's objects may already be finalized, so a
            // failure to release them is ignored.
            try
            {
                object o;
                foreach (SQLiteCommand sqlcmd in this)
                {
                    o = sqlcmd;
                    DisposeOf(ref o);
                }
                Clear();

                o = _commandIdentity;
                DisposeOf(ref o);
                _commandIdentity = null;

                o = _transaction;
                DisposeOf(ref o);
                _transaction = null;

                o = _connection;
                DisposeOf(ref o);
                _connection = null;
            }
            catch (Exception)
            {
            }
        }
    }
}
