/*
 * Same keyed, auto-creating collection as ListBundeslaender, here for file entries. The type
 * parameter named Datei is the element type argument, not the Datei class. Keys are key + "_" +
 * index in lower case, with indexes of 0 or below treated as 1. MoveNext and Current give COM
 * clients a cursor over the entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    [ComVisible(false)]
    public class ListDateien<String, Datei> : IEnumerable
        where Datei : new()
    {
        private Dictionary<string, Datei> _items = new Dictionary<string, Datei>();
        private IEnumerator _enumerator;

        public virtual Datei this[string key]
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

        public Datei this[string key, int index]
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
        public Datei GetItem(string key, int index)
        {
            // Lower-casing makes keys case-insensitive: Dateien stores a path "C:\A.xml" under
            // "c:\a.xml_1".
            string lKey = GetStringInternal(key, index);
            lKey = lKey.ToLower();
            if (!_items.ContainsKey(lKey))
            {
                // A missing key is added on read.
                _items.Add(lKey, new Datei());
            }
            return _items[lKey];
        }

        [ComVisible(true)]
        public void SetItem(string key, int index, Datei item)
        {
            string lKey = GetStringInternal(key, index);
            lKey = lKey.ToLower();
            if (!_items.ContainsKey(lKey))
            {
                _items.Add(lKey, new Datei());
            }
            // A new key first gets a default element, which this assignment then replaces.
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
            // Starts a fresh pass when no cursor is active and drops the cursor once the entries
            // are exhausted. The collection must not gain entries during a pass, or the dictionary
            // enumerator throws.
            if (_enumerator == null)
            {
                _enumerator = _items.GetEnumerator();
            }
            if (_enumerator.MoveNext())
            {
                return true;
            }
            _enumerator = null;
            return false;
        }

        [ComVisible(true)]
        public object Current
        {
            get
            {
                // Null outside a pass; otherwise a KeyValuePair boxed as object.
                return _enumerator != null ? _enumerator.Current : null;
            }
        }
    }
}
