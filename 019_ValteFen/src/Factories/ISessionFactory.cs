namespace ValteFen.Factories
{
    /// <summary>
    /// Looks up a localised string by key.
    /// </summary>
    public delegate string LocaleLookupDelegate(string key);

    /// <summary>
    /// The MEF contract of a transport plug-in: [Export(typeof(ISessionFactory))] with
    /// [ExportMetadata("TransportType", regex)], where the regex picks the paths it serves.
    /// </summary>
    public interface ISessionFactory
    {
        ISession CreateSession(string path, string configPath, LocaleLookupDelegate localeLookup);
    }
}
