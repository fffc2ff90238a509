/*
 * Stores items in a dictionary whose keys combine the caller's key and a numeric index. A missing
 * key is filled with a new default item on first access, so reads never miss. Both indexers route
 * through GetItem and SetItem, which share GetStringInternal to build the key. Besides standard
 * IEnumerable enumeration, the class offers a stateful MoveNext and Current cursor over key-value
 * pairs, which Clear resets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
	/// <summary>
	/// The type parameters are named String and ZusammenfassendeMeldung, so inside this class those
	/// names refer to the parameters and not to System.String or the ZusammenfassendeMeldung class.
	/// </summary>
	[ComVisible(false)]
	public class ListZusammenfassendeMeldungen<String, ZusammenfassendeMeldung> : IEnumerable where ZusammenfassendeMeldung : new()
	{
		private Dictionary<string, ZusammenfassendeMeldung> _items = new Dictionary<string, ZusammenfassendeMeldung>();
		private IEnumerator _enumerator;

		public virtual ZusammenfassendeMeldung this[string key]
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

		public ZusammenfassendeMeldung this[string key, int index]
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

		[ComVisible(true)]
		public ZusammenfassendeMeldung GetItem(string key, int index)
		{
			// Lookups and stores both lower-case the composite key, so matching ignores case:
			// GetItem("AB", 0) and GetItem("ab", 1) both read "ab_1".
			string itemKey = GetStringInternal(key, index).ToLower();
			if (!_items.ContainsKey(itemKey))
			{
				_items.Add(itemKey, new ZusammenfassendeMeldung());
			}
			return _items[itemKey];
		}

		[ComVisible(true)]
		public void SetItem(string key, int index, ZusammenfassendeMeldung item)
		{
			string itemKey = GetStringInternal(key, index).ToLower();
			if (!_items.ContainsKey(itemKey))
			{
				_items.Add(itemKey, new ZusammenfassendeMeldung());
			}
			_items[itemKey] = item;
		}

		protected string GetStringInternal(string key, int index)
		{
			string index2 = index.ToString();
			// An index of 0 or less collapses to 1, so this[key] and this[key, 1] address the same
			// item, and this[key, 2] addresses the next one.
			if (index <= 0)
			{
				index2 = "1";
			}
			// A null key throws here, because ToString is called on it.
			return key.ToString() + "_" + index2;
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
			_enumerator = null;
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

		/// <summary>
		/// The cursor starts lazily on the first call and is dropped once it reaches the end, so
		/// the next call starts over. Current is null before the first call and after the end. As
		/// with any Dictionary enumerator, adding an item mid-walk, including through GetItem's
		/// auto-create, makes the next MoveNext throw.
		/// </summary>
		[ComVisible(true)]
		public bool MoveNext()
		{
			if (_enumerator == null)
			{
				_enumerator = _items.GetEnumerator();
			}
			if (_enumerator.MoveNext())
			{
				return true;
			}
			_enumerator = null;
			return false;
		}

		[ComVisible(true)]
		public object Current
		{
			get
			{
				return _enumerator == null ? null : _enumerator.Current;
			}
		}
	}
}
