namespace Renlarex.Shared.Elster
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Runtime.InteropServices;

	[ComVisible(false)]
	public class ListEricLogs<String, EricLog> : IEnumerable
		where EricLog : new()
	{
        private Dictionary<string, EricLog> _items = new Dictionary<string, EricLog>();

        private IEnumerator _enumerator;

        /// <summary>
		/// Standardwert für eine Eigenschaft abrufen oder festlegen, die Parameter erwarten.
		/// </summary>
		/// <param name="key">Schlüssel</param>
		/// <returns>Objekt nach Standardeigenschaft</returns>
		public virtual EricLog this[string key] 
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
		public EricLog this[string key, int index] 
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
		/// Objekt EricLog für Index abrufen oder hinzufügen
		/// </summary>
		/// <param name="key">Schlüssel</param>
		/// <param name="index">Index</param>
		/// <returns>Objekt EricLog</returns> 
		[ComVisible(true)]
		public EricLog GetItem(string key, int index) 
		{
			// Key is key_index lowercased, with index 0 or below read as 1: ("Fehler", 0) gives
			// "fehler_1".
			string stringInternal = GetStringInternal(key, index);
			stringInternal = stringInternal.ToLower();
			// Get-or-add: a read of an absent slot stores a new EricLog and raises Count.
			if (!_items.ContainsKey(stringInternal)) 
			{
				_items.Add(stringInternal, new EricLog());
			}
			return _items[stringInternal];
		}

		/// <summary>
		/// Objekt EricLog für Index festlegen
		/// </summary>
		/// <param name="key">Schlüssel</param>
		/// <param name="index">Index</param>
		/// <param name="item">Objekt EricLog oder null</param>
		[ComVisible(true)]
		public void SetItem(string key, int index, EricLog item) 
		{
			string stringinternal = GetStringInternal(key, index);
			stringinternal = stringinternal.ToLower();
			if (!_items.ContainsKey(stringinternal)) 
			{
				// The placeholder is replaced at once; a null item remains stored and reads then
				// return null.
				_items.Add(stringinternal, new EricLog());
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
            
			if (index <= 0) 
			{
				zaehler = "1";
			}

			// A null key throws NullReferenceException.
			return key.ToString() + "_" + zaehler;
		}

		/// <summary>
		/// Anzahl der Logs abrufen.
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
		/// Alle EricLogs entfernen
		/// </summary>
		[ComVisible(true)]
		public void Clear()
		{
			_items.Clear();
			// Also drops the cursor, so iteration restarts after Clear.
			_enumerator = null;
		}

		/// <summary>
		/// Gibt einen Enumerator zurück, der eine Auflistung durchläuft.
		/// </summary>
		/// <returns></returns>
		[ComVisible(true)]
		public IEnumerator GetEnumerator() 
		{
			// Entries are boxed KeyValuePair objects with the lowercased keys.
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
				// Shared cursor for MoveNext and Current; adding a slot mid-pass makes the next
				// MoveNext throw InvalidOperationException.
				_enumerator = _items.GetEnumerator();
			}
			if (_enumerator.MoveNext())
			{
				return true;
			}
			// Reset so a later MoveNext begins a new pass.
			_enumerator = null;
			return false;
		}

		/// <summary>
		/// Aktuell
		/// </summary>
		[ComVisible(true)]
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
