using System.ComponentModel.Composition;
using ValteFen.Factories;

namespace ValteFenBaidu.Functions
{
    /// <summary>
    /// The Baidu transport: SessionFactory picks it for paths of the form "baidu:{id}\...".
    /// </summary>
    [Export(typeof(ISessionFactory))]
    [ExportMetadata("TransportType", @"^(?i)baidu:")]
    public class BaiduSessionFactory : ISessionFactory
    {
        public ISession CreateSession(string path, string configPath, LocaleLookupDelegate localeLookup)
        {
            return new BaiduSession(path, configPath);
        }
    }
}
