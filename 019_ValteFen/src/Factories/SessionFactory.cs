/*
 * Picks an ISessionFactory plugin from the plugins folder by matching the path against each
 * plugin's "TransportType" regular expression, then asks that plugin for a session. The static
 * constructor composes one instance, which every call reuses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Text.RegularExpressions;

namespace ValteFen.Factories
{
    public class SessionFactory
    {
        private static SessionFactory Factory;

        /// <summary>
        /// Composition accepts only exports whose creation policy permits non-shared instances.
        /// </summary>
        [ImportMany(RequiredCreationPolicy = CreationPolicy.NonShared)]
        private Lazy<ISessionFactory, IDictionary<string, object>>[] SessionFactories
        {
            get;
            set;
        }

        private SessionFactory()
        {
            var catalog = new AggregateCatalog();
            var pluginsCatalog = new DirectoryCatalog(BasePath.PluginsPath);
            catalog.Catalogs.Add(pluginsCatalog);
            var container = new CompositionContainer(catalog, true);
            container.ComposeParts(this);
        }

        static SessionFactory()
        {
            Factory = new SessionFactory();
        }

        /// <summary>
        /// Returns the session from the first plugin in array order whose pattern matches any part
        /// of the path. When no plugin matches, it throws NotSupportedException.
        /// </summary>
        public static ISession GetSession(string path, string configPath, LocaleLookupDelegate localeLookup = null)
        {
            foreach (var factory in Factory.SessionFactories)
            {
                if (factory.Metadata.ContainsKey("TransportType"))
                {
                    var type = (string)factory.Metadata["TransportType"];
                    if (new Regex(type).IsMatch(path))
                    {
                        return factory.Value.CreateSession(path, configPath, localeLookup);
                    }
                }
            }
            throw new NotSupportedException();
        }
    }
}
