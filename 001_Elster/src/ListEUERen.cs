namespace Renlarex.Shared.Elster
{
    using System.Collections;
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    /// <summary>
    /// String names a type parameter here, so inside this class it is not System.String; keys use
    /// the keyword string.
    /// </summary>
    [ComVisible(false)]
    public class ListEUERen<String, EUER> : IEnumerable 
        where EUER : new() 
    {
        private Dictionary<string, EUER> _items = new Dictionary<string, EUER>();
        private IEnumerator _enumerator;

        /// <summary>
        /// Standardwert für eine Eigenschaft abrufen oder festlegen, die Parameter erwarten.
        /// </summary>
        /// <param name="key">Schlüssel</param>
        /// <returns>Objekt nach Standardeigenschaft</returns>

        public virtual EUER this[string key]
        {
            get { return GetItem(key, 0); }
            set { SetItem(key, 0, value); }
        }

        /// <summary>
        /// Standardwert für eine Eigenschaft abrufen oder festlegen, die Parameter erwarten.
        /// </summary>
        /// <param name="key">Schlüssel</param>
        /// <param name="index">Index bei Mehrfacheingängen</param>
        /// <returns>Objekt nach Standardeigenschaft</returns>
        public EUER this[string key, int index]
        {
            get { return GetItem(key, index); }
            set { SetItem(key, index, value); }
        }

        /// <summary>
        /// Objekt-EUER für Index abrufen oder hinzufügen
        /// </summary>
        /// <param name="key">Schlüssel</param>
        /// <param name="index">Index</param>
        /// <returns>Objekt-EUER</returns>
        [ComVisible(true)]
        public EUER GetItem(string key, int index)
        {
            // Slot key is key_index lowercased; ("EUER", 3) gives "euer_3".
            string stringInternal = GetStringInternal(key, index);
            stringInternal = stringInternal.ToLower();
            // Reading a missing slot adds a new EUER, so Count includes slots that were only read.
            if (!_items.ContainsKey(stringInternal))
            {
                _items.Add(stringInternal, new EUER());
            }
            return _items[stringInternal];
        }

        /// <summary>
        /// Objekt-EUER für Index sezten oder hinzufügen
        /// </summary>
        /// <param name="key">Schlüssel</param>
        /// <param name="index">Index</param>
        /// <param name="item">Objekt-EUER oder null</param>
        [ComVisible(true)]
        public void SetItem(string key, int index, EUER item)
        {
            string stringInternal = GetStringInternal(key, index);
            stringInternal = stringInternal.ToLower();
            if (!_items.ContainsKey(stringInternal))
            {
                // The new placeholder is overwritten at once; a null item is stored and later
                // returned as null.
                _items.Add(stringInternal, new EUER());
            }
            _items[stringInternal] = item;
        }

        /// <summary>
        /// String erstellen für Dictionary, verwendet für Indexer
        /// </summary>
        /// <param name="key">Schlüssel</param>
        /// <param name="index">Index</param>
        /// <returns>key und Index konkatenieren</returns>
        protected string GetStringInternal(string key, int index)
        {
            string zaehler = index.ToString();

            // Index 0 and below map to 1, so this[key] and this[key, 1] share a slot.
            if (index <= 0)
            {
                zaehler = "1";
            }

            // A null key throws NullReferenceException.
            return key.ToString() + "_" + zaehler;
        }

        /// <summary>
        /// Anzahl der EUERen abrufen.
        /// </summary>
        [ComVisible(true)]
        public int Count
        {
            get
            {
                return _items.Count;
            }
        }

        /// <summary>
        /// Alle Elemente entfernen
        /// </summary>
        [ComVisible(true)]
        public void Clear()
        {
            _items.Clear();
            _enumerator = null;
        }

        /// <summary>
        /// Gibt einen Enumerator zurück, der eine Auflistung durchläuft.
        /// </summary>
        /// <returns></returns>
        [ComVisible(true)]
        public IEnumerator GetEnumerator()
        {
            // Yields boxed KeyValuePair entries; GetValuesEnumerator gives the items alone.
            return _items.GetEnumerator();
        }
        [ComVisible(true)]
        public IEnumerator GetValuesEnumerator()
        {
            return _items.Values.GetEnumerator();
        }
        /// <summary>
        /// MoveNext.
        /// </summary>
        /// <returns></returns>
        [ComVisible(true)]
        public Boolean MoveNext()
        {
            if (_enumerator == null)
            {
                // One cursor per instance; a new slot added during a pass makes the next MoveNext
                // throw InvalidOperationException.
                _enumerator = _items.GetEnumerator();
            }
            bool hasNext = _enumerator.MoveNext();
            if (!hasNext)
            {
                // Dropped at the end so the next MoveNext starts again from the first entry.
                _enumerator = null;
            }
            return hasNext;
        }

        /// <summary>
        /// Aktuell
        /// </summary>
        [ComVisible(true)]
        public object Current
        {
            get
            {
                // Null before the first MoveNext and after the pass ends.
                return _enumerator == null ? null : _enumerator.Current;
            }
        }
    }
}
