/*
 * Provides a string-valued property object and a COM-visible, case-insensitive store of such
 * objects keyed by name plus a repeat index. Reading or writing through either indexer builds a
 * lowercased "key_index" dictionary key, and reads create a default entry when the key is missing.
 * A separate cursor lets COM callers walk the entries with MoveNext and Current.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster {
    [Guid("D82D3D8A-3703-446B-973A-20130F6EDCD0"), ComVisible(true), ClassInterface(ClassInterfaceType.None), ComDefaultInterface(typeof(IEigenschaft))]
    public class Eigenschaft : IEigenschaft {
        public override string ToString() {
            return _value;
        }

        /// <summary>
        /// Only this conversion sets _value, so ToString returns null for instances made any other
        /// way.
        /// </summary>
        public static implicit operator Eigenschaft(string value) {
            return new Eigenschaft() { _value = value };
        }
        public static implicit operator string(Eigenschaft value) {
            return value.ToString();
        }

        public string Wert {
            get {
                // Only space characters are trimmed, and the trimmed text is stored back into
                // _wert.
                if (!string.IsNullOrEmpty(_wert)) {
                    _wert = _wert.TrimStart(new char[] { ' ' });
                    _wert = _wert.TrimEnd(new char[] { ' ' });
                }
                return _wert;
            }
            set {
                _wert = value;
            }
        }
        private string _value;
        private string _wert;
    }

	[ComVisible(false)]
	public class ListEigenschaften<String, Eigenschaft> : IEnumerable where Eigenschaft : new() {
		private Dictionary<string, Eigenschaft> _items = new Dictionary<string, Eigenschaft>();
		private IEnumerator _enumerator;

		public virtual Eigenschaft this[string key] {
			get { 
				return GetItem(key, 0); 
			}
			set {
				SetItem(key, 0, value);
			}
		}

		public Eigenschaft this[string key, int index] {
			get {
				return GetItem(key, index);
			}
			set {
				SetItem(key, index, value);
			}
		}
		[ComVisible(true)]
		public Eigenschaft GetItem(string key, int index) {
			string item = GetStringInternal(key, index);
			item = item.ToLower();
			if (!_items.ContainsKey(item)) {
				_items.Add(item, new Eigenschaft());
			}
			return _items[item];
		}
		[ComVisible(true)]
		public void SetItem(string key, int index, Eigenschaft item) {
			string key2 = GetStringInternal(key, index);
			key2 = key2.ToLower();
			if (!_items.ContainsKey(key2)) {
				_items.Add(key2, new Eigenschaft());
			}
			_items[key2] = item;
		}

		protected string GetStringInternal(string key, int index) {
			string s = index.ToString();
			// Index 0 and index 1 share a slot: for example, ("Name", 0) and ("NAME", 1) both
			// become "name_1".
			if (index <= 0) {
				s = "1";
			}

			return key.ToString() + "_" + s;
		}
		[ComVisible(true)]
		public int Count { 
			get { 
				return _items.Count; 
			} 
		}
		[ComVisible(true)]
		public void Clear() {
			_items.Clear();
			_enumerator = null;
		}
		[ComVisible(true)]
		public IEnumerator GetEnumerator() {
			// Enumerates KeyValuePair entries, not bare values.
			return _items.GetEnumerator();
		}
		[ComVisible(true)]
		public IEnumerator GetValuesEnumerator() {
			return _items.Values.GetEnumerator();
		}
		[ComVisible(true)]
		public bool MoveNext() {
			// The cursor restarts after it is exhausted or after Clear, and adding a key mid-walk
			// makes the dictionary enumerator throw.
			if (_enumerator == null) {
				_enumerator = _items.GetEnumerator();
			}
			bool hasNext = _enumerator.MoveNext();
			if (!hasNext) {
				_enumerator = null;
			}
			return hasNext;
		}
		[ComVisible(true)]
		public object Current {
			get {
				// Current is null before the first MoveNext and after the last one.
				return _enumerator != null ? _enumerator.Current : null;
			}
		}
	}
}
