// Stand-in for the ESENT PersistentDictionary (Microsoft.Isam.Esent.Collections.Generic), which no
// package registry serves and which needs Windows' ESENT engine. Only the members that
// FileSynchronizerCache calls. The content is kept in a JSON file in the given folder, written on
// every change, so a new instance on the same folder opens with it. One lock guards every call,
// so the sync threads may use it at once; enumeration walks a copy.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Microsoft.Isam.Esent.Collections.Generic
{
    public class PersistentDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>, System.IDisposable
    {
        internal const string FileName = "PersistentDictionary.json";

        private readonly string _file;
        private readonly Dictionary<TKey, TValue> _items;
        private readonly object _lock = new object();

        public PersistentDictionary(string directory)
        {
            Directory.CreateDirectory(directory);
            _file = Path.Combine(directory, FileName);
            _items = File.Exists(_file)
                ? JsonConvert.DeserializeObject<List<KeyValuePair<TKey, TValue>>>(File.ReadAllText(_file)).ToDictionary(p => p.Key, p => p.Value)
                : new Dictionary<TKey, TValue>();
        }

        public TValue this[TKey key]
        {
            get { lock (_lock) return _items[key]; }
            set { lock (_lock) { _items[key] = value; Save(); } }
        }

        public bool Remove(TKey key)
        {
            lock (_lock)
            {
                var removed = _items.Remove(key);
                Save();
                return removed;
            }
        }

        /// <summary>Removes the entry only while it still holds the given value.</summary>
        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            lock (_lock)
            {
                var removed = ((ICollection<KeyValuePair<TKey, TValue>>)_items).Remove(item);
                Save();
                return removed;
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _items.Clear();
                Save();
            }
        }

        public void Flush()
        {
            lock (_lock) Save();
        }

        public void Dispose()
        {
            Flush();
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            lock (_lock) return _items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private void Save()
        {
            var temp = _file + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(_items.ToList()));
            if (File.Exists(_file))
                File.Delete(_file);
            File.Move(temp, _file);
        }
    }

    public static class PersistentDictionaryFile
    {
        /// <summary>Deletes the files a dictionary keeps in the folder.</summary>
        public static void DeleteFiles(string directory)
        {
            File.Delete(Path.Combine(directory, PersistentDictionary<object, object>.FileName));
        }
    }
}
