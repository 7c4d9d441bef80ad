using System.Collections.Generic;
using System.Threading;

namespace ValbeTro
{
    /// <summary>
    /// Keeps one open ManifestDB per name. Lock hands a manifest to one thread at a time (the
    /// manifest object is the monitor); Unlock hands it back.
    /// </summary>
    public abstract class ManifestManager
    {
        protected Dictionary<string, ManifestDB> _manifests;

        protected ManifestManager()
        {
            _manifests = new Dictionary<string, ManifestDB>();
        }

        /// <summary>
        /// Creates the manifest for a name the manager does not hold yet.
        /// </summary>
        protected abstract ManifestDB OpenConnection(string name);

        public abstract ManifestDB Lock(string name);

        public void Unlock(ManifestDB manifest)
        {
            if (null != manifest)
            {
                Monitor.Exit(manifest);
            }
        }
    }
}
