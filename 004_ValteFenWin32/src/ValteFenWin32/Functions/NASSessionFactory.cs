using System.ComponentModel.Composition;
using ValteFen.Factories;

namespace ValteFenWin32.Functions
{
    /// <summary>
    /// The NAS share transport: SessionFactory picks it for a share as the user interface names
    /// it, "&lt;host&gt;\&lt;share&gt;\..." (a first part with no colon, then a separator). Local
    /// paths start with a drive or a separator and cloud paths with "name:", so none matches.
    /// </summary>
    [Export(typeof(ISessionFactory))]
    [ExportMetadata("TransportType", @"^[^\\/:]+[\\/][^\\/]+")]
    public class NASSessionFactory : ISessionFactory
    {
        public ISession CreateSession(string path, string configPath, LocaleLookupDelegate localeLookup)
        {
            return new NASSession(path, configPath, localeLookup);
        }
    }
}
