/*
 * Dictionary-backed list of items of the Finanzamt type parameter, indexed by a string key and an
 * optional number. Key and number become a single lower-cased key "key_number", and numbers of 0
 * or less are written as 1. Lookups therefore ignore case, and ("A") equals ("a", 1). Any lookup
 * of an unknown key stores and returns a new item. COM clients without foreach use MoveNext and
 * Current, which keep one cursor in _enumerator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
	[ComVisible(false)]
    public class ListFinanzaemter<String, Finanzamt> : IEnumerable where Finanzamt : new()
    {
        Dictionary<string,Finanzamt> _items = new Dictionary<string,Finanzamt>();
        /// <summary>
        /// Cursor for MoveNext and Current. Null means no walk is in progress, and Clear resets it.
        /// </summary>
        IEnumerator _enumerator;

        public virtual Finanzamt this[string key]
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

        public Finanzamt this[string key, int index]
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
        public Finanzamt GetItem(string key, int index)
        {
            // Example: ("Key", 2) becomes "key_2". A null key throws NullReferenceException when
            // the key is composed.
            string indexKey = GetStringInternal(key, index);
            
            indexKey = indexKey.ToLower();

            if (_items.ContainsKey(indexKey) == false)
            {
                _items.Add(indexKey, new Finanzamt());
            }

            return _items[indexKey] ;
        }

        [ComVisible(true)]
        public void SetItem(string key, int index, Finanzamt item)
        {
            string indexKey = GetStringInternal(key, index);
            
            indexKey = indexKey.ToLower();
            
            if (_items.ContainsKey(indexKey) == false)
            {
                _items.Add(indexKey, new Finanzamt());
            }

            // Assigning replaces the stored item, so Count grows only when the composed key was
            // new.
            _items[indexKey] = item;
        }

        protected string GetStringInternal(string key, int index)
        {
            string keyIndex = index.ToString();

            if (index <= 0)
                keyIndex = "1";

            return key.ToString() + "_" + keyIndex;
        }


        [ComVisible(true)]
        public int Count
        {
            get
            {
                return _items.Count;
            }
        }

        [ComVisible(true)]
        public void Clear()
        {
            _items.Clear();
            _enumerator = null;
        }

        [ComVisible(true)]
        public IEnumerator GetEnumerator()
        {
            // Enumerates KeyValuePair entries that hold the composed key and the item.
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
            if (_enumerator == null)
                _enumerator = _items.GetEnumerator();

            // After the last pair the cursor is cleared, so the following call starts a fresh pass
            // from the beginning.
            bool hasNext = _enumerator.MoveNext();

            if (hasNext == false)
                _enumerator = null;

            return hasNext;
        }

        [ComVisible(true)]
        public object Current
        {
            get
            {
                return _enumerator == null ? null : _enumerator.Current;
            }
        }
    }
}
