/*
 * Stores entries in a dictionary under a composite "key_index" string, lowercased. Callers reach
 * entries through the indexers or through GetItem and SetItem. GetItem creates an entry whenever a
 * key is missing, so reads never fail. COM clients can walk the entries with MoveNext and Current
 * instead of an enumerator. Inside the class, the type parameters named String and LStK hide the
 * like-named types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Indexable Collection
    /// </summary>
    [ComVisible(false)]//false, sonst werden die Generics auch in Access-Formularen gelistet (unbrauchbar)
    public class ListLStKen<String, LStK> : System.Collections.IEnumerable where LStK : new()
    {
        #region declaration of variables
        /// <summary>
        /// Keys come from GetStringInternal and are then lowercased, so key "Meta" with index 2 is
        /// stored as "meta_2", and lookups ignore the case of the key.
        /// </summary>
        private Dictionary<string, LStK> _items = new Dictionary<string, LStK>();
        /// <summary>
        /// Cursor for MoveNext and Current; null means no walk is in progress.
        /// </summary>
        private IEnumerator _cursor;
        #endregion

        #region indexer
        /// <summary>
        /// Default Indexer
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public virtual LStK this[string key]
        {
            // Index 0 is mapped to slot 1 by GetStringInternal, so this["x"] and this["x", 1]
            // reach the same entry.
            get { return this.GetItem(key, 0); }
            set { this.SetItem(key, 0, value); }
        }
        
        public LStK this[string key, int index]
        {
            get { return this.GetItem(key, index); }
            set { this.SetItem(key, index, value); }
        }
        #endregion indexer
        
        #region methodes
        [ComVisible(true)]
        public LStK GetItem(string key, int index)
        {
            string itemKey = GetStringInternal(key, index);
            itemKey = itemKey.ToLower();
            // A miss creates and stores a new entry, so a read of an absent key returns a fresh
            // item and raises Count by one.
            if (!_items.ContainsKey(itemKey))
            {
                _items.Add(itemKey, new LStK());
            }
            return _items[itemKey];
        }
        
        [ComVisible(true)]
        public void SetItem(string key, int index, LStK item)
        {
            string itemKey = GetStringInternal(key, index);
            itemKey = itemKey.ToLower();
            if (!_items.ContainsKey(itemKey))
            {
                // The placeholder added on a miss is replaced at once by the item passed in.
                _items.Add(itemKey, new LStK()); 
            }
            _items[itemKey] = item;		    
        }		

        protected string GetStringInternal(string key, int index)
        {
            string internalIdx = index.ToString();
            // Zero and negative indexes fold into "1", so index 0, -3 and 1 all yield "key_1".
            if (index <= 0)
                internalIdx = "1";
            return key.ToString() + "_" + internalIdx;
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
            _cursor = null;
        }
        
        #region overrides		
 
	    //IEnumerable		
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
            // The walk starts on the first call and yields key/value pairs. After the last pair
            // the cursor is dropped, so the next call starts over. Adding entries during a walk,
            // for example through GetItem, invalidates the dictionary enumerator.
            if (_cursor == null)
                _cursor = _items.GetEnumerator();
            if (_cursor.MoveNext())
                return true;
            _cursor = null;
            return false;
        }
        [ComVisible(true)]
        public object Current
        {
            get
            {
                return _cursor != null ? _cursor.Current : null;
            }
        }
		#endregion
		#endregion methodes
	}
}
