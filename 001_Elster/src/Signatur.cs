/*
 * Owns one SignaturkartenLib and shares it with its Karten and Sicherheitssticks collections.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.XPath;

namespace Renlarex.Shared.Elster
{
	/// <summary>
	/// Signatur.
	/// </summary>
	[ComVisible(true)]
	[ComDefaultInterface(typeof(ISignatur))]
	[Guid("2CA264AF-5294-48A8-97E9-56C456AC745C")]
	public class Signatur : ISignatur
	{
		private SignaturkartenLib _signaturkartenLib;
		private Karten _cards;
		private Sicherheitssticks _sticks;

		public Signatur()
		{
			// The field is always null here, so each Signatur creates its own library instance.
			if (_signaturkartenLib == null)
			{
				_signaturkartenLib = new SignaturkartenLib();
			}

			_cards = new Karten();
			_sticks = new Sicherheitssticks();
		}

        public Karten Karten
		{
			get
			{
				// The library is reattached on every read, so a collection assigned through the
				// setter is linked to it before it is handed out.
				_cards.SignaturkartenLib = _signaturkartenLib;
				return _cards;
			}
			set
			{
                _cards = value;
			}
		}

		public Sicherheitssticks Sicherheitssticks
		{
			get
			{
				_sticks.SignaturkartenLib = _signaturkartenLib;
				return _sticks;
			}
			set
			{
				_sticks = value;
			}
		}

		/// <summary>
		/// FreeLib and IsLibLocked act on the same library instance that the collections receive
		/// from the getters.
		/// </summary>
		public bool FreeLib()
		{
			bool returnValue = false;

			if (_signaturkartenLib != null)
			{
				returnValue = _signaturkartenLib.FreeLib();
			}

			return returnValue;
		}

		public bool IsLibLocked()
		{
			bool returnValue = false;

			if (_signaturkartenLib != null)
			{
				returnValue = _signaturkartenLib.IsLibLocked();
			}

			return returnValue;
		}
	}
}
