/*
 * Declares a keyed cache contract where entries are set, read, removed or changed in place through
 * Apply, capped by SetMaxEntry, and persisted with Save or Load, whose Try forms return a bool.
 */
using System;
using System.Collections.Generic;

namespace Com.Evdanor.Evdanor_transfer.Utils
{
    public interface ICache<TKey, TContent>
    {
        void Set(TKey key, TContent value, bool force = false);
        void Remove(TKey key);
        bool IsInCache(TKey key);
        IEnumerable<KeyValuePair<TKey, TContent>> GetPairs();
        TContent Get(TKey key);
        IEnumerable<TContent> Get(IEnumerable<TKey> keys);
        IEnumerable<TContent> Get();
        void Apply(TKey key, Action<TContent> action);

        void Apply(IEnumerable<TKey> key, Action<TContent> action);

        void SetMaxEntry(int entry);
        /// <summary>
        /// A null filename or protect leaves that choice to the implementation.
        /// </summary>
        void Save(string filename = null, bool? protect = null);
        bool TrySave(string filename = null, bool? protect = null);
        void Load(string filename = null, bool? protect = null);
        bool TryLoad(string filename = null, bool? protect = null);

        int Count();
    }
}
