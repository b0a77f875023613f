using System.Collections.Generic;

namespace Talbetra.Flash.Common.Utility;

public static class DictionaryExtensions
{
    /// <summary>
    ///     Sets the value of the key and returns the dictionary, so that calls can be chained.
    /// </summary>
    public static IDictionary<TKey, TValue> Set<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
    {
        dictionary[key] = value;
        return dictionary;
    }
}
