/*
 * Collects signature cards under the inherited name-plus-index keys as a COM-visible class.
 * Filling it is delegated to a SignaturkartenLib, which receives the collection itself.
 */
using System;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    [ComVisible(true)]
    [Guid("04F763B5-C983-4C22-8FD3-80ACC7A01B0B")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterfaceAttribute(typeof(IKarten))]
    public class Karten : ListKarten<string, Karte>, IKarten
    {
        private ElsterLib _elster = null;
        private SignaturkartenLib _signaturkartenLib = null;

        public Karten()
            : base() { }

        /// <summary>
        /// Hands the current ElsterLib to the card library before asking it to add cards to this
        /// collection, so both properties need to be set first. With no library assigned it returns
        /// false and leaves the collection unchanged.
        /// </summary>
        public bool GetSignatureCards()
        {
            bool result = false;
            if (_signaturkartenLib != null)
            {
                _signaturkartenLib.Elster = _elster;
                result = _signaturkartenLib.GetSignaturkarten(this);
            }
            return result;
        }

        public bool FreeLib()
        {
            return false;
        }

        public bool IsLibLocked()
        {
            return false;
        }

        public ElsterLib Elster
        {
            get { return _elster; }
            set { _elster = value; }
        }

        public SignaturkartenLib SignaturkartenLib
        {
            get { return _signaturkartenLib; }
            set { _signaturkartenLib = value; }
        }
    }
}
