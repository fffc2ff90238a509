/*
 * Dictionary-backed collection whose entries are created on first access, with indexing and
 * cursor-style enumeration exposed to COM. The type parameters are named String and Bundesland, so
 * inside this class Bundesland is the element type argument, not the Bundesland class. Keys are
 * built as key + "_" + index in lower case, with indexes of 0 or below treated as 1. So
 * this["BW"], this["bw", 0] and this["BW", 1] all reach "bw_1".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    [ComVisible(false)]
    public class ListBundeslaender<String, Bundesland>: IEnumerable
        where Bundesland : new()
    {
        private Dictionary<string, Bundesland> _items = new Dictionary<string, Bundesland>();
        /// <summary>
        /// Cursor used by MoveNext and Current; null means the next MoveNext starts from the first
        /// entry.
        /// </summary>
        private IEnumerator _enumerator;

        public virtual Bundesland this[string key]
        {
            get
            {
                return GetItem(key, 0);
            }
            set
            {
                SetItem(key, 0, value);
            }
        }

        public Bundesland this[string key, int index]
        {
            get
            {
                return GetItem(key, index);
            }
            set
            {
                SetItem(key, index, value);
            }
        }

        [ComVisible(true)]
        public Bundesland GetItem(string key, int index)
        {
            // Reading a missing key adds a new element, so lookups also grow the collection.
            string lKey = GetStringInternal(key, index);
            lKey = lKey.ToLower();
            if (!_items.ContainsKey(lKey))
            {
                _items.Add(lKey, new Bundesland());
            }
            return _items[lKey];
        }

        [ComVisible(true)]
        public void SetItem(string key, int index, Bundesland item)
        {
            string lKey = GetStringInternal(key, index);
            lKey = lKey.ToLower();
            if (!_items.ContainsKey(lKey))
            {
                _items.Add(lKey, new Bundesland());
            }
            _items[lKey] = item;
        }

        protected string GetStringInternal(string key, int index)
        {
            string lIndex = index.ToString();
            if (index <= 0)
            {
                lIndex = "1";
            }
            return key + "_" + lIndex;
        }

        [ComVisible(true)]
        new public int Count
        {
            get
            {
                return _items.Count;
            }
        }

        [ComVisible(true)]
        new public void Clear()
        {
            _items.Clear();
            _enumerator = null;
        }

        [ComVisible(true)]
        new public IEnumerator GetEnumerator()
        {
            // Yields KeyValuePair entries of the stored keys and elements.
            return _items.GetEnumerator();
        }

        [ComVisible(true)]
        public IEnumerator GetValuesEnumerator()
        {
            return _items.Values.GetEnumerator();
        }
        
        [ComVisible(true)]
        public bool MoveNext()
        {
            // After the last entry the cursor is dropped, so the next call starts over, and Clear
            // drops it as well. Adding entries during a pass, which GetItem does for missing keys,
            // makes the next MoveNext throw InvalidOperationException.
            if (_enumerator == null)
            {
                _enumerator = _items.GetEnumerator();
            }
            bool lHasNext = _enumerator.MoveNext();
            if (!lHasNext)
            {
                _enumerator = null;
            }
            return lHasNext;
        }

        [ComVisible(true)]
        public object Current
        {
            get
            {
                // Null before the first MoveNext and after the end; otherwise a KeyValuePair boxed
                // as object.
                return _enumerator != null ? _enumerator.Current : null;
            }
        }
    }
}
