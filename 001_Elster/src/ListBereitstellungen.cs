namespace Renlarex.Shared.Elster
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    /// <summary>
    /// String is a type parameter here and hides System.String inside this class; keys use the
    /// keyword string.
    /// </summary>
    [ComVisible(false)]
    public class ListBereitstellungen<String, Bereitstellung> : IEnumerable
        where Bereitstellung : new()
    {
        private Dictionary<string, Bereitstellung> _items = new Dictionary<string, Bereitstellung>();
        private IEnumerator _enumerator;

        /// <summary>
        /// Standardwert für eine Eigenschaft abrufen oder festlegen, die Parameter erwarten.
        /// </summary>
        /// <param name="key">Schlüssel</param>
        /// <returns>Objekt nach Standardeigenschaft</returns>
        public virtual Bereitstellung this[string key]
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

        /// <summary>
        /// Standardwert für eine Eigenschaft abrufen oder festlegen, die Parameter erwarten.
        /// </summary>
        /// <param name="key">Schlüssel</param>
        /// <param name="index">Index bei Mehrfacheingängen</param>
        /// <returns>Objekt nach Standardeigenschaft</returns>
        public Bereitstellung this[string key, int index]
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

        /// <summary>
        /// Objekt Bereitstellung für Index abrufen oder hinzufügen
        /// </summary>
        /// <param name="key">Schlüssel</param>
        /// <param name="index">Index</param>
        /// <returns>Objekt Bereitstellung</returns>
        [ComVisible(false)]
        public Bereitstellung GetItem(string key, int index)
        {
            // Key and index form one lowercased slot, so ("Anlage", 2) and ("ANLAGE", 2) both hit
            // "anlage_2".
            string stringInternal = GetStringInternal(key, index);
            stringInternal = stringInternal.ToLower();
            // A read of a missing slot stores a new default item, so reading alone raises Count.
            if (!_items.ContainsKey(stringInternal))
            {
                _items.Add(stringInternal, new Bereitstellung());
            }
            return _items[stringInternal];
        }

        /// <summary>
        /// Objekt Bereitstellung für Index festlegen
        /// </summary>
        /// <param name="key">Schlüssel</param>
        /// <param name="index">Index</param>
        /// <param name="item">Objekt Bereitstellung oder null</param>
        [ComVisible(false)]
        public void SetItem(string key, int index, Bereitstellung item)
        {
            string stringinternal = GetStringInternal(key, index);
            stringinternal = stringinternal.ToLower();
            if (!_items.ContainsKey(stringinternal))
            {
                // The placeholder is overwritten at once; a null item is stored as null, and later
                // reads return null rather than a fresh item.
                _items.Add(stringinternal, new Bereitstellung());
            }
            _items[stringinternal] = item;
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

            // Index 0 and negatives are treated as 1, so this[key] and this[key, 1] share one
            // slot; ("Abc", -3) gives "abc_1" after lowercasing.
            if (index <= 0)
            {
                zaehler = "1";
            }

            // A null key throws NullReferenceException here.
            return key.ToString() + "_" + zaehler;
        }

        /// <summary>
        /// Anzahl der Bereitstellungen abrufen.
        /// </summary>
        [ComVisible(false)]
        public int Count
        {
            get
            {
                return _items.Count;
            }
        }

        /// <summary>
        /// Alle Bereitstellungen entfernen
        /// </summary>
        public void Clear()
        {
            _items.Clear();
            _enumerator = null;
        }

        /// <summary>
        /// Gibt einen Enumerator zurück, der eine Auflistung durchläuft.
        /// </summary>
        /// <returns></returns>
        public IEnumerator GetEnumerator()
        {
            // Yields boxed KeyValuePair entries with the lowercased internal keys;
            // GetValuesEnumerator yields the items alone.
            return _items.GetEnumerator();
        }

        public IEnumerator GetValuesEnumerator()
        {
            return _items.Values.GetEnumerator();
        }

        /// <summary>
        /// MoveNext.
        /// </summary>
        /// <returns></returns>
        public Boolean MoveNext()
        {
            if (_enumerator == null)
            {
                // One cursor per instance, so only one MoveNext pass runs at a time; a GetItem on
                // a missing key mid-pass adds an entry and the next MoveNext throws
                // InvalidOperationException.
                _enumerator = _items.GetEnumerator();
            }
            if (_enumerator.MoveNext())
            {
                return true;
            }
            // Reset at the end so the next call starts a new pass.
            _enumerator = null;
            return false;
        }

        /// <summary>
        /// Aktuell
        /// </summary>
        public object Current
        {
            get
            {
                // Null before the first MoveNext and after the last one.
                return _enumerator != null ? _enumerator.Current : null;
            }
        }

    }
}
