using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace WDCollections
{
    /// <summary>
    /// Parameter dictionary passed from the user interface to the rules engine. Adding a key
    /// that is already there replaces its value.
    /// </summary>
    [ComVisible(true)]
    [Guid("56D318C1-B3D5-4A2E-8251-B6AB958AD6E5")]
    public class WDDictionary : IWDDictionary
    {
        private readonly Dictionary<string, object> _items = new Dictionary<string, object>();

        public WDDictionary()
        {
        }

        public dynamic this[string key]
        {
            get { return _items[key]; }
        }

        public void Add(string key, object value)
        {
            _items[key] = value;
        }

        public bool ContainsKey(string key)
        {
            return _items.ContainsKey(key);
        }

        public void RemoveKey(string key)
        {
            _items.Remove(key);
        }

        public void RemoveAll()
        {
            _items.Clear();
        }
    }
}
