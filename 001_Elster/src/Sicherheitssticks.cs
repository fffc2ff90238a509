/*
 * Keyed list of Sicherheitsstick items that a SignaturkartenLib can fill. The library and an
 * ElsterLib are attached through properties and are not created here. Each operation checks for an
 * attached library first and returns false without one. SignaturkartenLib must therefore be set,
 * as Signatur's getter does, before any call can succeed.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.XPath;

namespace Renlarex.Shared.Elster
{
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.None)]
	[ComDefaultInterface(typeof(ISicherheitssticks))]
	[Guid("6382EF63-EC07-4DBD-8B25-FD4950EA8ED2")]
	public class Sicherheitssticks : ListSicherheitssticks<string, Sicherheitsstick>, ISicherheitssticks
    {
        private ElsterLib _elster;
        private SignaturkartenLib _signaturkartenLib;

        public Sicherheitssticks()                           
        {
		}

		public bool GetSignatureSticks()
		{
			bool returnValue = false;

			if (_signaturkartenLib != null)
			{
				// The current ElsterLib, even when null, is pushed into the library before each
				// lookup. This collection itself is then passed to GetSicherheitssticks, and that
				// call's result is returned.
				_signaturkartenLib.Elster = _elster;
				returnValue = _signaturkartenLib.GetSicherheitssticks(this);
			}

			return returnValue;
		}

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


		public ElsterLib Elster
		{
			get
			{
				return _elster;
			}
			set
			{
				_elster = value;
			}
		}

        public SignaturkartenLib SignaturkartenLib
        {
            get
            {
                return _signaturkartenLib;
            }
            set
            {
                _signaturkartenLib = value;
            }
        }
    }
}
