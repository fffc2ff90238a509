using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Auflistung der Lohnsteuerbescheinigungen.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ILStBen))]
    [Guid("5A70DA58-8459-422F-917C-623BE76A1E3D")]
    public class LStBen : ListLStBen<string, LStB>, ILStBen
    {
        public LStBen()
        {
        }
    }

    /// <summary>
    /// Lohnsteuerbescheinigung.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ILStB))]
    [Guid("D8BD4D71-5C11-44B2-91E3-43E2535DE2E1")]
    public class LStB : ILStB
    {
        private Felder _felder;

        public LStB()
        {
            _felder = new Felder();
        }

        public Felder Felder
        {
            get { return _felder; }
        }
    }

    [ComVisible(false)]
    public class ListLStBen<String, LStB> : IEnumerable where LStB : new()
    {
        private Dictionary<string, LStB> _items = new Dictionary<string, LStB>();

        public virtual LStB this[string key]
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

        public LStB this[string key, int index]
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
        public LStB GetItem(string key, int index)
        {
            string newKey = this.GetStringInternal(key, index);
            newKey = newKey.ToLower();
            if (!_items.ContainsKey(newKey))
            {
                _items.Add(newKey, new LStB());
            }
            return _items[newKey];
        }

        [ComVisible(true)]
        public void SetItem(string key, int index, LStB item)
        {
            string newKey = this.GetStringInternal(key, index);
            newKey = newKey.ToLower();
            if (!_items.ContainsKey(newKey))
            {
                _items.Add(newKey, new LStB());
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
        public IEnumerator<KeyValuePair<string, LStB>> GetEnumerator()
        {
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
    }
}
