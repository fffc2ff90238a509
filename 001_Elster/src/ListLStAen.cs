/*
 * Keeps LStA items in a dictionary addressed by lowercase name-plus-index keys, and produces a new
 * default item whenever an absent key is read or written. Exposes both IEnumerable and an internal
 * MoveNext/Current cursor for COM clients.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    [ComVisible(false)]
    public class ListLStAen<String, LStA> : IEnumerable where LStA : new()
    {
        private Dictionary<string, LStA> _items = new Dictionary<string, LStA>();
        private IEnumerator _cursor;
  
        public virtual LStA this[string key]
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

        public LStA this[string key, int index]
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
        /// Missing keys are created on read, so this["X"] on an empty list returns a fresh LStA and
        /// leaves Count at 1.
        /// </summary>
        [ComVisible(true)]
        public LStA GetItem(string key, int index)
        {
            string newKey = this.GetStringInternal(key, index);
            newKey = newKey.ToLower();
            if (!_items.ContainsKey(newKey))
            {
                _items.Add(newKey, new LStA());
            }
            return _items[newKey];
        }

        [ComVisible(true)]
        public void SetItem(string key, int index, LStA item)
        {
            string newKey = this.GetStringInternal(key, index);
            newKey = newKey.ToLower();
            if (!_items.ContainsKey(newKey))
            {
                _items.Add(newKey, new LStA());
            }
            _items[newKey] = item;
        }

        /// <summary>
        /// Builds the storage key as key + "_" + index, with non-positive indexes forced to 1. For
        /// example, ("Abc", 2) gives "Abc_2", which the callers lowercase to "abc_2".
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
          _cursor = null;
        }

        [ComVisible(true)]
        public IEnumerator GetEnumerator()
        {
          return _items.GetEnumerator();
        }


        #region IEnumerable Members

        [ComVisible(true)]
        public IEnumerator GetValuesEnumerator()
        {
          return _items.Values.GetEnumerator();
        }

        /// <summary>
        /// Keeps _cursor across calls instead of using a local enumerator. After it returns false
        /// the cursor is null, so Current yields null and the following MoveNext restarts from the
        /// first pair.
        /// </summary>
        [ComVisible(true)]
        public bool MoveNext()
        {
          if (_cursor == null)
          {
            _cursor = _items.GetEnumerator();
          }
          bool more = _cursor.MoveNext();
          if (!more)
          {
            _cursor = null;
          }
          return more;
        }

        /// <summary>
        /// Yields the boxed KeyValuePair the cursor is on, or null before the first MoveNext and
        /// after the end.
        /// </summary>
        [ComVisible(true)]
        public object Current
        {
          get { return _cursor != null ? _cursor.Current : null; }
        }

        #endregion
    }
}
