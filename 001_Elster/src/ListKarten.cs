/*
 * Stores items in a dictionary under lowercase keys built from a name and a 1-based index, and
 * creates a default item the first time a key is touched. It offers both .NET enumeration and a
 * COM-friendly MoveNext/Current cursor over the same entries.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    [ComVisible(false)]
    public class ListKarten<String, Karte> : IEnumerable where Karte : new()
    {
        private Dictionary<string, Karte> _items = new Dictionary<string, Karte>();
        private IEnumerator _enumerator;

        public virtual Karte this[string key]
        {
            get
            {
                return this.GetItem(key, 0);
            }
            set
            {
                this.SetItem(key, 0, value);
            }
        }

        public Karte this[string key, int index]
        {
            get
            {
                return this.GetItem(key, index);
            }
            set
            {
                this.SetItem(key, index, value);
            }
        }

        /// <summary>
        /// Reading never fails on a missing key: an empty Karte is added and returned, so a mere
        /// lookup raises Count. Example: GetItem("Protokoll", 0) creates and returns the entry
        /// stored as "protokoll_1".
        /// </summary>
        [ComVisible(true)]
        public Karte GetItem(string key, int index)
        {
            string newKey = this.GetStringInternal(key, index);
            newKey = newKey.ToLower();
            if (!_items.ContainsKey(newKey))
            {
                _items.Add(newKey, new Karte());
            }
            return _items[newKey];
        }

        /// <summary>
        /// Uses the same normalized key. The placeholder added for a new key is replaced by item at
        /// once, so the net effect is a plain insert or overwrite.
        /// </summary>
        [ComVisible(true)]
        public void SetItem(string key, int index, Karte item)
        {
            string newKey = this.GetStringInternal(key, index);
            newKey = newKey.ToLower();
            if (!_items.ContainsKey(newKey))
            {
                _items.Add(newKey, new Karte());
            }
            _items[newKey] = item;
        }

        /// <summary>
        /// Index 0 and negative indexes become "1", so this[key] and this[key, 1] address the same
        /// entry. A null key throws when ToString is called on it.
        /// </summary>
        protected string GetStringInternal(string key, int index)
        {
            string newKey = index.ToString();
            if (index <= 0)
            {
                newKey = "1";
            }
            return key.ToString() + "_" + newKey;
        }

        [ComVisible(true)]
        public int Count { get { return _items.Count; } }

        [ComVisible(true)]
        public void Clear()
        {
            _items.Clear();
            _enumerator = null;
        }

        [ComVisible(true)]
        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }


        #region IEnumerable-Members

        [ComVisible(true)]
        public IEnumerator GetValuesEnumerator()
        {
            return _items.Values.GetEnumerator();
        }

        /// <summary>
        /// Advances the shared cursor over key/value pairs, creating it on first use and dropping
        /// it after the last entry so the next call starts over. Changing the items mid-walk makes
        /// the dictionary enumerator throw.
        /// </summary>
        [ComVisible(true)]
        public bool MoveNext()
        {
            if (_enumerator == null)
            {
                _enumerator = _items.GetEnumerator();
            }
            bool more = _enumerator.MoveNext();
            if (!more)
            {
                _enumerator = null;
            }
            return more;
        }

        [ComVisible(true)]
        public object Current
        {
            get { return _enumerator != null ? _enumerator.Current : null; }
        }

        #endregion
    }
}
