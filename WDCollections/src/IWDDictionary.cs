using System;

namespace WDCollections
{
    /// <summary>
    /// Named parameters handed to a rule. Values keep the type they were added with, so callers
    /// read them back straight into string, bool or enum variables.
    /// </summary>
    public interface IWDDictionary
    {
        dynamic this[string key] { get; }

        bool ContainsKey(string key);

        void RemoveKey(string key);
    }
}
