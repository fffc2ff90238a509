/*
 * Holds one field value as a string together with its Eigenschaften, and converts implicitly to
 * and from string.
 */
using System;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
	/// <summary>
	/// Einzelnes Nutzdaten-Element.
	/// Elster nennt dies Feld.
	/// </summary>
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IFeld))]
	[Guid("6AD2A648-FB79-4446-8173-8E3F91DAED43")]
    public class Feld : IFeld
    {
        /// <summary>
        /// Fallback text for ToString when _wert is null: empty by default, and set only by the
        /// conversion from string.
        /// </summary>
        private string _value;
        private Eigenschaften _eigenschaften;
        private string _wert = null;

        public Feld()
        {
            // _wert stays null, so a new Feld reports a null Wert while ToString returns an empty
            // string.
            _eigenschaften = new Eigenschaften();
            _value = string.Empty;
        }

        public Eigenschaften Eigenschaften
        {
            get
            {
                return _eigenschaften;
            }
            set
            {
                _eigenschaften = value;
            }
        }

        public string Wert
        {
            get
            {
				//Leerzeichen Anfang und Ende löschen
				if (!string.IsNullOrEmpty(_wert))
				{
					char[] trimChars = { ' ' };

					_wert = _wert.TrimStart(trimChars);
					_wert = _wert.TrimEnd(trimChars);
				}

				return _wert;
            }
            set
            {
                _wert = value;
            }
        }

        public override string ToString()
        {
            // A null Wert falls back to _value. That gives an empty string for a new Feld, but
            // null for a Feld converted from a null string.
            return Wert ?? _value;
        }

        public static implicit operator Feld(string value)
        {
            return new Feld { _value = value, _wert = value };
        }
        /// <summary>
        /// Requires a non-null Feld, because a null one throws NullReferenceException on the
        /// ToString call.
        /// </summary>
        public static implicit operator string(Feld value)
        {
            return value.ToString();
        }
    }
}
