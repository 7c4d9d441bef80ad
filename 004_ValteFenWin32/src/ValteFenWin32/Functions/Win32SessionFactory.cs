using System.ComponentModel.Composition;
using ValteFen.Factories;

namespace ValteFenWin32.Functions
{
    /// <summary>
    /// The local-path transport: SessionFactory picks it for paths that start with a drive
    /// ("C:"), a share or a directory separator.
    /// </summary>
    [Export(typeof(ISessionFactory))]
    [ExportMetadata("TransportType", @"^([a-zA-Z]:|[\\/])")]
    public class Win32SessionFactory : ISessionFactory
    {
        public ISession CreateSession(string path, string configPath, LocaleLookupDelegate localeLookup)
        {
            return new Win32Session(path);
        }
    }
}
