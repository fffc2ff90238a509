namespace Renlarex.Shared.Elster
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    /// <summary>
    /// String is a type parameter here and hides System.String inside this class; the dictionary
    /// uses the keyword string.
    /// </summary>
    [ComVisible(false)]
    public class ListDatenartBereitstellung<String, Bereitstellungen> : IEnumerable
        where Bereitstellungen : new()
    {
        private Dictionary<string, Bereitstellungen> _items = new Dictionary<string, Bereitstellungen>();
        private IEnumerator _enumerator;

        /// <summary>
        /// Standardwert für eine Eigenschaft abrufen oder festlegen, die Parameter erwarten.
        /// </summary>
        /// <param name="key">Schlüssel</param>
        /// <returns>Objekt nach Standardeigenschaft</returns>
        public virtual Bereitstellungen this[string key]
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
        public Bereitstellungen this[string key, int index]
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
        /// Objekt Bereitstellungen für Index abrufen oder hinzufügen
        /// </summary>
        /// <param name="key">Schlüssel</param>
        /// <param name="index">Index</param>
        /// <returns>Objekt Bereitstellungen</returns>

        public Bereitstellungen GetItem(string key, int index)
        {
            // Key and index form one case-insensitive slot: ("Lohn", 0) and ("LOHN", 1) both map
            // to "lohn_1".
            string stringInternal = GetStringInternal(key, index);
            stringInternal = stringInternal.ToLower();
            // Get-or-add: reading an absent slot stores a new Bereitstellungen, so lookups alone
            // raise Count.
            if (!_items.ContainsKey(stringInternal))
            {
                _items.Add(stringInternal, new Bereitstellungen());
            }
            return _items[stringInternal];
        }

        /// <summary>
        /// Objekt Bereitstellungen für Index festlegen
        /// </summary>
        /// <param name="key">Schlüssel</param>
        /// <param name="index">Index</param>
        /// <param name="item">Objekt Bereitstellungen oder null</param>

        public void SetItem(string key, int index, Bereitstellungen item)
        {
            string stringinternal = GetStringInternal(key, index);
            stringinternal = stringinternal.ToLower();
            if (!_items.ContainsKey(stringinternal))
            {
                // Replaced right away by item; storing null keeps the slot, and GetItem then
                // returns null.
                _items.Add(stringinternal, new Bereitstellungen());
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

            // Zero and negative indexes fall back to 1.
            if (index <= 0)
            {
                zaehler = "1";
            }

            // key.ToString() throws NullReferenceException for a null key.
            return key.ToString() + "_" + zaehler;
        }

        /// <summary>
        /// Anzahl der Einträge abrufen.
        /// </summary>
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
            // Entries come out as boxed KeyValuePair objects keyed by the lowercased internal
            // string.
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
                // Lazily started shared cursor; only one pass at a time, and adding a slot
                // mid-pass makes the next MoveNext throw InvalidOperationException.
                _enumerator = _items.GetEnumerator();
            }
            if (_enumerator.MoveNext())
            {
                return true;
            }
            // Cleared at the end so the next MoveNext restarts the pass.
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
                // Null when no pass is running.
                return _enumerator == null ? null : _enumerator.Current;
            }
        }

    }
}
