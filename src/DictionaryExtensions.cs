/*
 * Adds a lookup that returns default(TValue), such as 0 for a count, when the key is absent.
 */
using System.Collections.Generic;

namespace NewRelic.ServerMonitor.Core
{
    internal static class DictionaryExtensions
    {
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            TValue result;
            dictionary.TryGetValue(key, out result);

            return result;
        }
    }
}
