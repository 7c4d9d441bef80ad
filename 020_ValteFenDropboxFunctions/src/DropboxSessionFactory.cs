using System.ComponentModel.Composition;
using ValteFen.Factories;

namespace ValteFenDropbox.Functions
{
    /// <summary>
    /// The Dropbox transport: SessionFactory picks it for paths of the form "dropbox:{id}\dropbox\...".
    /// </summary>
    [Export(typeof(ISessionFactory))]
    [ExportMetadata("TransportType", @"^(?i)dropbox:")]
    public class DropboxSessionFactory : ISessionFactory
    {
        public ISession CreateSession(string path, string configPath, LocaleLookupDelegate localeLookup)
        {
            return new DropboxSession(path, configPath);
        }
    }
}
