/*
 * Provides a string-keyed store of NutzdatenStatus objects, each with its own Felder, exposed to
 * COM. Lookups merge a key and an index into one lowercase dictionary key. Reading a missing entry
 * creates it, so a lookup by key never returns null unless null was stored. MoveNext and Current
 * give COM clients a stateful cursor alongside the normal enumerator.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Diese Klasse speichert die Nutzdatenstatusse einer TRansferHeader-Klasse
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("561F735B-71B8-40AB-A93B-067EC232875F"), ComDefaultInterface(typeof(INutzdatenStatusse))]
    public class NutzdatenStatusse : ListNutzdatenStatusse<string, NutzdatenStatus>, INutzdatenStatusse
    {

    }


    /// <summary>
    /// Holds one status as a Felder instance, created in the constructor.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("176B2ECB-5401-4A3E-80DC-53878A4775F0"), ComDefaultInterface(typeof(INutzdatenStatus))]
    public class NutzdatenStatus : INutzdatenStatus
    {
        #region Properties

        private Felder _felder;

        public Felder Felder
        {
            get { return _felder; }
            set { _felder = value; }
        }

        #endregion

        public NutzdatenStatus()
        {
            _felder = new Felder();
        }
    }


    /// <summary>
    /// String and NutzdatenStatus are type parameters here, hiding System.String and the class
    /// above. The lowercase string keyword still means System.String. new NutzdatenStatus() builds
    /// whatever type argument is supplied, which the new() constraint allows.
    /// </summary>
    [ComVisible(false)]
    public class ListNutzdatenStatusse<String, NutzdatenStatus> : System.Collections.IEnumerable where NutzdatenStatus : new()
    {
        private Dictionary<string, NutzdatenStatus> _items = new Dictionary<string, NutzdatenStatus>();
        private System.Collections.IEnumerator _comEnumerator;

        public virtual NutzdatenStatus this[string key]
        {
            get { return GetItem(key, 0); }
            set { SetItem(key, 0, value); }
        }

        public NutzdatenStatus this[string key, int index]
        {
            get { return GetItem(key, index); }
            set { SetItem(key, index, value); }
        }

        /// <summary>
        /// Reading an unknown key stores a new default entry, so plain lookups raise Count.
        /// </summary>
        [ComVisible(true)]
        public NutzdatenStatus GetItem(string key, int index)
        {
            string stringKey = GetStringInternal(key, index);
            stringKey = stringKey.ToLower();

            if (!_items.ContainsKey(stringKey))
            {
                _items.Add(stringKey, new NutzdatenStatus());
            }

            return this._items[stringKey];
        }

        /// <summary>
        /// The entry ends up holding item, which may be null.
        /// </summary>
        [ComVisible(true)]
        public void SetItem(string key, int index, NutzdatenStatus item)
        {
            string stringKey = GetStringInternal(key, index);
            stringKey = stringKey.ToLower();

            if (!_items.ContainsKey(stringKey))
            {
                this._items.Add(stringKey, new NutzdatenStatus());
            }

            this._items[stringKey] = item;
        }

        /// <summary>
        /// Turns the key and index into key_index, with any index of 0 or less mapped to 1. For
        /// example, ("Status", 0) and ("Status", 1) both give Status_1, which callers lowercase to
        /// status_1, so this[key] and this[key, 1] share one entry. A null key throws.
        /// </summary>
        protected string GetStringInternal(string key, int index)
        {
            // Ist der Index 0 wird auf index 1 zugegriffen
            string myIndex = index.ToString();
            if (index <= 0)
            {
                myIndex = "1";
            }


            return key.ToString() + "_" + myIndex;
        }

        [ComVisible(true)]
        public int Count
        {
            get { return this._items.Count; }
        }

        [ComVisible(true)]
        public void Clear()
        {
            this._items.Clear();
            this._comEnumerator = null;
        }

        /// <summary>
        /// Yields boxed KeyValuePair items whose keys are the normalized lowercase forms.
        /// </summary>
        [ComVisible(true)]
        public System.Collections.IEnumerator GetEnumerator()
        {
            return this._items.GetEnumerator();
        }

        [ComVisible(true)]
        public System.Collections.IEnumerator GetValuesEnumerator()
        {
            return this._items.Values.GetEnumerator();
        }

        /// <summary>
        /// The first call creates the cursor; after the last element it is reset to null, so the
        /// next call starts over. Any added entry, even one added through GetItem, makes the
        /// pending enumerator throw on its next move.
        /// </summary>
        [ComVisible(true)]
        public bool MoveNext()
        {
            if (this._comEnumerator == null)
            {
                this._comEnumerator = this._items.GetEnumerator();
            }

            bool hasNext = this._comEnumerator.MoveNext();
            if (!hasNext)
            {
                this._comEnumerator = null;
            }

            return hasNext;
        }

        [ComVisible(true)]
        public object Current
        {
            // Returns null before the first MoveNext and after the cursor has run past the end.
            get { return this._comEnumerator == null ? null : this._comEnumerator.Current; }
        }
    }
}
