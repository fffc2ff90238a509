/*
 * Generic keyed list behind Sicherheitssticks. Items are looked up by a string key plus an index,
 * merged into one lower-cased dictionary key "key_index", and an index below 1 is treated as 1.
 * Missing keys are filled on access with a newly constructed item, which the new() constraint
 * allows. Enumeration yields key and item pairs, GetValuesEnumerator yields only the items, and
 * MoveNext and Current provide a single shared cursor for COM callers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
	[ComVisible(false)]
	public class ListSicherheitssticks<String, Sicherheitsstick> : IEnumerable where Sicherheitsstick : new()
    {
        Dictionary<string, Sicherheitsstick> _items = new Dictionary<string, Sicherheitsstick>();
        IEnumerator _enumerator;

        public virtual Sicherheitsstick this[string key]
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

        public Sicherheitsstick this[string key, int index]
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
        public Sicherheitsstick GetItem(string key, int index)
        {
            // A null key throws NullReferenceException here. Case is ignored because the composed
            // key is lower-cased.
            string indexKey = GetStringInternal(key, index);
            
            indexKey = indexKey.ToLower();

            if (_items.ContainsKey(indexKey) == false)
            {
                _items.Add(indexKey, new Sicherheitsstick());
            }

            return _items[indexKey] ;
        }

        [ComVisible(true)]
        public void SetItem(string key, int index, Sicherheitsstick item)
        {
            // The given item is stored under the key as it is, replacing any existing one, even
            // when it is null.
            string indexKey = GetStringInternal(key, index);
            
            indexKey = indexKey.ToLower();
            
            if (_items.ContainsKey(indexKey) == false)
            {
                _items.Add(indexKey, new Sicherheitsstick());
            }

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
            // Clearing also drops the cursor, so a later MoveNext starts at the first of the new
            // entries.
            _items.Clear();
            _enumerator = null;
        }

        [ComVisible(true)]
        public IEnumerator GetEnumerator()
        {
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

            // Only one pass can run at a time, because all callers share this cursor. It is reset
            // after the last entry.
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
