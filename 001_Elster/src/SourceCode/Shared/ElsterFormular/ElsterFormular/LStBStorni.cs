using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Auflistung der Stornierungen von Lohnsteuerbescheinigungen.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ILStBStorni))]
    [Guid("C98572DF-E4A0-42AE-A1A3-2051BB3ECA83")]
    public class LStBStorni : ListLStBStorni<string, LStBStorno>, ILStBStorni
    {
        public LStBStorni()
        {
        }
    }

    /// <summary>
    /// Stornierung einer Lohnsteuerbescheinigung.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ILStBStorno))]
    [Guid("C81558F5-26EA-43CD-9585-8FE4F082F22B")]
    public class LStBStorno : ILStBStorno
    {
        private Felder _felder;

        public LStBStorno()
        {
            _felder = new Felder();
        }

        public Felder Felder
        {
            get { return _felder; }
        }
    }

    [ComVisible(false)]
    public class ListLStBStorni<String, LStBStorno> : IEnumerable where LStBStorno : new()
    {
        private Dictionary<string, LStBStorno> _items = new Dictionary<string, LStBStorno>();

        public virtual LStBStorno this[string key]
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

        public LStBStorno this[string key, int index]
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

        [ComVisible(true)]
        public LStBStorno GetItem(string key, int index)
        {
            string newKey = this.GetStringInternal(key, index);
            newKey = newKey.ToLower();
            if (!_items.ContainsKey(newKey))
            {
                _items.Add(newKey, new LStBStorno());
            }
            return _items[newKey];
        }

        [ComVisible(true)]
        public void SetItem(string key, int index, LStBStorno item)
        {
            string newKey = this.GetStringInternal(key, index);
            newKey = newKey.ToLower();
            if (!_items.ContainsKey(newKey))
            {
                _items.Add(newKey, new LStBStorno());
            }
            _items[newKey] = item;
        }

        protected string GetStringInternal(string key, int index)
        {
            string newKey = index.ToString();
            if (index <= 0)
            {
                newKey = "1";
            }
            return key.ToString() + newKey;
        }

        [ComVisible(true)]
        public int Count { get { return _items.Count; } }

        [ComVisible(true)]
        public void Clear()
        {
            _items.Clear();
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
    }
}
