/*
 * Keeps a thread-safe key/value cache in a dictionary that can be saved to and loaded from a file
 * through ConfigurationManager. Every public read and write runs inside SafeLock, which locks the
 * current dictionary and rethrows any error from the action after the lock is released. A change
 * flag set by writes lets Save skip the write when nothing changed since the last load or save.
 * The constructor loads the default file when one is given, and a load failure renames the file
 * with a "_corrupted" suffix and starts over with an empty cache.
 */
using System.Collections.Generic;
using System.Linq;
using Com.Evdanor.Evdanor_transfer.Logging;

namespace Com.Evdanor.Evdanor_transfer.Utils
{
    public class Cache<TKey, TContent> : ICache<TKey, TContent>
    {
        public Cache(string defaultPath = null, bool defaultProtection = false, int max = int.MaxValue,
            System.Action flushFunc = null)
        {
            _maxEntries = max;
            // The default flush empties the whole cache. The lambda reads _dico each time it runs,
            // so it clears whatever dictionary is current after a Load.
            if (flushFunc == null)
                flushFunc = () => _dico.Clear();
            _flush = flushFunc;
            _file = defaultPath;
            _protection = defaultProtection;
            // Without a default path the cache starts empty and only lives in memory.
            if (_file != null)
                TryLoad();
        }

        private TContent _get(TKey key)
        {
            TContent value = default(TContent);
            // A missing key gives default(TContent), the same result as a key stored with a
            // default value.
            if (_isInCache(key))
                _dico.TryGetValue(key, out value);
            return value;
        }

        private void _add(TKey key, TContent value)
        {
            _hasChanged = true;
            // The size check runs before the add, so with max 3 and 3 entries, adding any key
            // calls the flush first. Under the default flush this leaves 1 entry, even when the
            // key only replaces an existing one.
            _checkSize();
            _remove(key);
            _dico.Add(key, value);
        }

        private void _remove(TKey key)
        {
            // The flag is set even when the key is absent, so a later Save still writes.
            _hasChanged = true;
            if (_isInCache(key))
                _dico.Remove(key);
        }

        private bool _isInCache(TKey key)
        {
            return _dico.ContainsKey(key);
        }

        private void _checkSize()
        {
            if (_dico.Count >= _maxEntries)
                _flush();
        }

        /// <summary>
        /// Only errors raised while taking the lock reach the outer catch, for example a null
        /// dictionary. These are logged and the cache is reloaded from its default file. Errors
        /// from the action itself are kept and rethrown once the lock is released.
        /// </summary>
        private void SafeLock(System.Action todo)
        {
            System.Exception exceptInner = null;
            try
            {
                lock (_dico)
                {
                    try
                    {
                        todo();
                    }
                    catch (System.Exception e)
                    {
                        exceptInner = e;
                    }
                }
            }
            catch (System.Exception e)
            {
                LoggerManager.Log.Error(new System.Exception("Error happened while locking cache for thread-safety, trashing its content", e));
                Load();
            }
            if (exceptInner != null)
                throw exceptInner;
        }

        public void Set(TKey key, TContent value, bool force = false)
        {
            SafeLock(() =>
            {
                // Without force an existing entry is kept and the new value is dropped.
                if (force || !_isInCache(key))
                    _add(key, value);
            });
        }

        public void Remove(TKey key)
        {
            SafeLock(() => { _remove(key); });
        }

        public bool IsInCache(TKey key)
        {
            bool result = false;
            SafeLock(() => { result = _isInCache(key); });

            return result;
        }

        public IEnumerable<KeyValuePair<TKey, TContent>> GetPairs()
        {
            var result = new Dictionary<TKey, TContent>();
            // Returns a copy taken under the lock, so callers can enumerate it while others write.
            SafeLock(() => { result = new Dictionary<TKey, TContent>(_dico); });
            return result;
        }

        public TContent Get(TKey key)
        {
            TContent output = default(TContent);
            SafeLock(() => { output = _get(key); });
            return output;
        }

        public IEnumerable<TContent> Get()
        {
            IEnumerable<TContent> results = null;
            SafeLock(() => { results = _dico.Values.ToArray(); });
            return results;
        }

        public IEnumerable<TContent> Get(IEnumerable<TKey> keys)
        {
            if (keys == null)
                return new TContent[] {};
            IEnumerable<TContent> output = null;
            // The query runs under the lock, so the caller gets the values as they were then.
            SafeLock(() => { output = keys.Where(key => _isInCache(key)).Select(key => Get(key)).ToArray(); });

            return output;
        }

        public void Apply(TKey key, System.Action<TContent> applyFunc)
        {
            // The value is fetched under the lock, but applyFunc runs after the lock is released.
            applyFunc(Get(key));
        }

        public void Apply(IEnumerable<TKey> key, System.Action<TContent> applyFunc)
        {
            // The values are copied first, then applyFunc runs on several threads at once in no
            // set order, with no lock held.
            Get(key).AsParallel().ForAll(applyFunc);
        }

        public void SetMaxEntry(int entry)
        {
            _maxEntries = entry;
            // Lowering the limit to at most the current count flushes right away. For example, 10
            // entries with SetMaxEntry(5) clears everything under the default flush.
            _checkSize();
        }

        public void Save(string filename = null, bool? protection = null)
        {
            // A null filename or protection falls back to the constructor's defaults.
            if (!_hasChanged)
                return;
            if (protection == null)
                protection = _protection;
            bool protect = protection.Value;
            if (filename == null)
                filename = _file;
            SafeLock(() =>
            {
                ConfigurationManager.SaveTo(_dico, filename, protect);
                _hasChanged = false;
            });
        }

        public bool TrySave(string filename = null, bool? protection = null)
        {
            try
            {
                Save(filename, protection);
            }
            catch (System.Exception e)
            {
                LoggerManager.Log.Warning(new System.Exception("Failed saving !", e));
                return false;
            }
            return true;
        }


        public void Load(string filename = null, bool? protection = null)
        {
            if (protection == null)
                protection = _protection;
            bool protect = protection.Value;
            if (filename == null)
                filename = _file;
            // With no file known, the cache is simply reset to empty and nothing is read.
            if (filename == null)
            {
                _dico = new Dictionary<TKey, TContent>();
                return;
            }
            if (_dico == null)
                _dico = new Dictionary<TKey, TContent>();
            lock (_dico)
            {
                // A missing file throws, and TryLoad turns that into the rename-and-reset path.
                if (FileTools.CheckFile(filename))
                    _dico = ConfigurationManager.LoadFrom<Dictionary<TKey, TContent>>(filename, protect);
                else
                    throw new System.Exception("Cache file not found.");
                _hasChanged = false;
            }
        }

        public bool TryLoad(string filename = null, bool? protection = null)
        {
            try
            {
                Load(filename, protection);
            }
            catch (System.Exception e)
            {
                LoggerManager.Log.Error(new System.Exception("Cache failed to load, we will be using a new empty cache !", e));
                try
                {
                    var fname = filename ?? _file;
                    // Forced, so an older "_corrupted" copy is replaced.
                    FileTools.MoveFile(fname, fname + "_corrupted", true);
                }
                catch (System.Exception e2)
                {
                    LoggerManager.Log.Error(new System.Exception("failed accessing the file !", e2));
                }
                _dico = new Dictionary<TKey, TContent>();
                // The flag is set so that TrySave really writes the empty cache over the bad
                // file's path.
                _hasChanged = true;
                TrySave(filename, protection);
                return false;
            }
            return true;
        }

        public int Count()
        {
            // This read takes no lock.
            return _dico.Count;
        }

        #region Fields
        private int _maxEntries;
        private readonly string _file;
        private readonly bool _protection;
        private bool _hasChanged;
        /// <summary>
        /// It is created here so that SafeLock has an object to lock before any Load.
        /// </summary>
        private Dictionary<TKey, TContent> _dico = new Dictionary<TKey, TContent>();
        private System.Action _flush;
        #endregion
    }
}
