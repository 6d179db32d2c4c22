/*
 * Adds a lookup extension that returns the stored value or a caller-given default, including when
 * the dictionary itself is null.
 */
namespace Cloud.Dralenex.Shared.Shared.Helpers;
public static class IDictionaryHelper
{
    public static TValue GetValueByKeyOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> from, TKey key, TValue defaultValue = default!)
    {
        if (from != null && from.ContainsKey(key))
        {
            return from[key];
        }
        return defaultValue;
    }
}
