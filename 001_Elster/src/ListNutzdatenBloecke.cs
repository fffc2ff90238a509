/*
 * Holds payload blocks by a string key and a position number, combining both into one lower-cased
 * key "key_position". Positions of 0 or less count as 1. Getting an unknown key creates and stores
 * a new block, so reads also fill the list. Unlike its sibling lists, it exposes a typed
 * GetEnumerator of KeyValuePair entries and implements the non-generic one explicitly. Its
 * MoveNext cursor is typed as well.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
	[ComVisible(false)]
    public class ListNutzdatenBloecke<String, NutzdatenBlock> : IEnumerable where NutzdatenBlock : new()
    {
        Dictionary<string,NutzdatenBlock> _items = new Dictionary<string,NutzdatenBlock>();
        /// <summary>
        /// Typed cursor for MoveNext and Current. Current boxes its KeyValuePair into an object for
        /// COM callers.
        /// </summary>
        IEnumerator<KeyValuePair<string, NutzdatenBlock>> _enumerator;

        public virtual NutzdatenBlock this[string key]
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

        public NutzdatenBlock this[string key, int index]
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
        public NutzdatenBlock GetItem(string key, int index)
        {
            // Example: ("Block", 0) and ("block", 1) resolve to the same entry "block_1".
            string indexKey = GetStringInternal(key, index);
            
            indexKey = indexKey.ToLower();

            // A missing entry is created here, so reading a block that was never set returns a
            // fresh, empty block and raises Count by one.
            if (_items.ContainsKey(indexKey) == false)
            {
                _items.Add(indexKey, new NutzdatenBlock());
            }

            return _items[indexKey] ;
        }

        [ComVisible(true)]
        public void SetItem(string key, int index, NutzdatenBlock item)
        {
            string indexKey = GetStringInternal(key, index);
            
            indexKey = indexKey.ToLower();
            
            if (_items.ContainsKey(indexKey) == false)
            {
                _items.Add(indexKey, new NutzdatenBlock());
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
            _items.Clear();
            _enumerator = null;
        }

        [ComVisible(true)]
        public IEnumerator<KeyValuePair<string, NutzdatenBlock>> GetEnumerator()
        {
            // The typed enumerator lets foreach see KeyValuePair<string, NutzdatenBlock> entries
            // without casting, and its keys are the composed forms.
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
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
            // The first call starts a pass, and a false result at the end clears the cursor so the
            // next call begins again. Adding entries during a pass makes MoveNext throw
            // InvalidOperationException.
            if (_enumerator == null)
                _enumerator = _items.GetEnumerator();
            bool hasNext = _enumerator.MoveNext();
            if (!hasNext)
                _enumerator = null;
            return hasNext;
        }

        [ComVisible(true)]
        public object Current
        {
            get
            {
                return _enumerator == null ? null : (object)_enumerator.Current;
            }
        }
    }
}
