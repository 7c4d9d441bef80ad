/*
 * Discovers IBlacklist plugins in the plugins folder through MEF and routes a path to the first
 * plugin whose "BlacklistType" metadata, read as a regular expression, matches it. A single
 * instance is created by the static constructor, and the static methods all read its Blacklists
 * array.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Text.RegularExpressions;
using ValteFen.Functions;

namespace ValteFen.Factories
{
    public class BlacklistFactory : IDisposable
    {
        /// <summary>
        /// Holds the only instance; a static constructor runs once per type, so once Dispose clears
        /// this field nothing creates it again.
        /// </summary>
        private static BlacklistFactory Factory;

        /// <summary>
        /// Filled by ComposeParts with lazy exports whose metadata dictionary carries each plugin's
        /// BlacklistType pattern.
        /// </summary>
        [ImportMany(typeof(IBlacklist))]
        public Lazy<IBlacklist, IDictionary<string, object>>[] Blacklists
        {
            get;
            set;
        }

        public void Dispose()
        {
            Factory = null;
            Blacklists = null;
        }

        private BlacklistFactory()
        {
            var catalog = new AggregateCatalog();
            var pluginsCatalog = new DirectoryCatalog(BasePath.PluginsPath);
            catalog.Catalogs.Add(pluginsCatalog);
            // Passing true makes the container thread-safe; ComposeParts then satisfies the
            // ImportMany property on this instance.
            var container = new CompositionContainer(catalog, true);
            container.ComposeParts(this);
        }

        static BlacklistFactory()
        {
            Factory = new BlacklistFactory();
        }

        /// <summary>
        /// Scans the plugins in array order and returns the first whose pattern matches, or null
        /// when none does. IsMatch is unanchored, so a pattern matches any part of the path.
        /// </summary>
        public static IBlacklist GetBlacklist(string path)
        {
            foreach (var blacklist in Factory.Blacklists)
            {
                if (blacklist.Metadata.ContainsKey("BlacklistType"))
                {
                    var type = (string)blacklist.Metadata["BlacklistType"];
                    if ((new Regex(type).IsMatch(path)))
                    {
                        return blacklist.Value;
                    }
                }
            }
            return null;
        }

        public static bool IsBlacklisted(string path)
        {
            return IsBlacklisted(path, ItemAttributes.Normal);
        }

        /// <summary>
        /// Only the first matching plugin decides; the loop breaks after asking it, and a path that
        /// matches no plugin is reported as not blacklisted.
        /// </summary>
        public static bool IsBlacklisted(string path, ItemAttributes attributes)
        {
            var isBlacklisted = false;
            foreach (var blacklist in Factory.Blacklists)
            {
                if (blacklist.Metadata.ContainsKey("BlacklistType"))
                {
                    var type = (string)blacklist.Metadata["BlacklistType"];
                    if ((new Regex(type).IsMatch(path)))
                    {
                        isBlacklisted = blacklist.Value.IsBlacklisted(path, attributes);
                        break;
                    }
                }
            }
            return isBlacklisted;
        }
    }
}
