/*
 * Keeps a keyed collection of UStVA objects and exposes it to COM through UStVAen. Each UStVA
 * holds one Felder set. Entries live in a dictionary whose keys are built from a name and an index
 * and then lowercased, so lookups ignore case, and index 0 and index 1 reach the same entry.
 * Reading a missing key creates an empty UStVA and stores it, so reads can grow the collection.
 * Besides normal enumeration, MoveNext and Current give COM callers a stateful cursor, which Clear
 * resets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    [Guid("1364F2E7-C4B2-4AA0-AA11-BAC4F3976AE5")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IUStVAen))]
    [ComVisible(true)]
    public class UStVAen : ListUStVAen<string, UStVA>, IUStVAen
    {
        public UStVAen()
        {
        }
    }

    [ComVisible(true)]
    [Guid("99904A83-FBFE-45FB-AEA4-500805B256B2")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IUStVA))]
    public class UStVA : IUStVA
    {
		private Felder _felder;
		
		/// <summary>
		/// The Felder instance is created once here and exposed only through a getter, so callers
		/// fill fields in place and Felder is never null.
		/// </summary>
		public UStVA()
		{
			this._felder = new Felder();
		}
		#region "Properties"
		public Felder Felder
		{
			get { return _felder; }
		}
		#endregion
	}


	[ComVisible(false)]
    public class ListUStVAen<String, UStVA> : IEnumerable where UStVA : new()
    {
        private Dictionary<string, UStVA> _items = new Dictionary<string, UStVA>();
        private IEnumerator _cursor;

        #region SetGetItem 

        /// <summary>
        /// Single-key access passes index 0, which GetStringInternal turns into 1, so this["x"] and
        /// this["x", 1] are the same entry.
        /// </summary>
        public virtual UStVA this[string key]
        {
            get { return this.GetItem(key, 0); }
            set { this.SetItem(key, 0, value); }
        }

        public UStVA this[string key, int index]
        {
            get { return this.GetItem(key, index); }
            set { this.SetItem(key, index, value); }
        }

        [ComVisible(true)]
        public UStVA GetItem(string key, int index)
        {
            string keyString = this.GetStringInternal(key, index);
            keyString = keyString.ToLower();
            if (!_items.ContainsKey(keyString))
            {
                _items.Add(keyString, new UStVA());
            }
            return _items[keyString];
        }

        [ComVisible(true)]
        public void SetItem(string key, int index, UStVA item)
        {
            string keyString = this.GetStringInternal(key, index);
            keyString = keyString.ToLower();
            if (!_items.ContainsKey(keyString))
            {
                _items.Add(keyString, new UStVA());
            }

            _items[keyString] = item;
        }

        /// <summary>
        /// Example: key "Jahr" with index 0 or -3 gives "Jahr_1", and index 2 gives "Jahr_2";
        /// GetItem and SetItem lowercase the result afterwards.
        /// </summary>
        protected string GetStringInternal(string key, int index)
        {
            string ind = index.ToString();
            if (index <= 0)
            {
                ind = "1";
            }

            return key.ToString() + "_" + ind;
        }

        #endregion

        #region Methods

        [ComVisible(true)]
        public int Count
        {
            get { return this._items.Count; }
        }

        [ComVisible(true)]
        public void Clear()
        {
            this._items.Clear();
            this._cursor = null;
        }

        [ComVisible(true)]
        public IEnumerator GetEnumerator()
        {
            return this._items.GetEnumerator();
        }

        [ComVisible(true)]
        public IEnumerator GetValuesEnumerator()
        {
            return this._items.Values.GetEnumerator();
        }

        [ComVisible(true)]
        public bool MoveNext()
        {
            // The cursor is created lazily and set back to null once exhausted, so the next
            // MoveNext starts again from the first entry. Adding an entry while a cursor is open
            // makes the dictionary enumerator throw on its next step, and GetItem adds one for any
            // unknown key.
            if (this._cursor == null)
            {
                this._cursor = this._items.GetEnumerator();
            }
            if (this._cursor.MoveNext())
            {
                return true;
            }
            this._cursor = null;
            return false;
        }

        [ComVisible(true)]
        public object Current
        {
            // Yields a boxed KeyValuePair of key and UStVA, or null before the first MoveNext and
            // after the end.
            get { return this._cursor != null ? this._cursor.Current : null; }
        }

        #endregion
    }
}
