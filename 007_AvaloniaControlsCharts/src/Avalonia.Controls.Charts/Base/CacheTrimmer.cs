using System.Collections.Generic;

internal static class CacheTrimmer
{
    /// <summary>
    /// Removes the first half of the entries of the given cache.
    /// </summary>
    internal static void RemoveHalfEntries<TKey, TValue>(Dictionary<TKey, TValue> cache) where TKey : notnull
    {
        int removeCount = cache.Count / 2;
        var keysToRemove = new List<TKey>(removeCount);
        foreach (var key in cache.Keys)
        {
            keysToRemove.Add(key);
            if (keysToRemove.Count >= removeCount)
                break;
        }

        foreach (var key in keysToRemove)
            cache.Remove(key);
    }
}
