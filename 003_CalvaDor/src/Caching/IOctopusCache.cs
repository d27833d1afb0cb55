/*
 * Declares a keyed cache with four operations: get-or-create with an expiry, deletion of a single
 * key, removal of every key that matches a predicate, and a full reset.
 */
using System;

namespace CalvaDor.Caching
{
    public interface IOctopusCache
    {
        TItem GetOrAdd<TItem>(string key, Func<TItem> valueFactory, TimeSpan expiresIn);

        void Delete(string key);

        void RemoveWhere(Predicate<string> keyPredicate);

        void ResetAll();
    }
}
