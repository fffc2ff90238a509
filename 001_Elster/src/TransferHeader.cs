/*
 * COM-creatable class behind ITransferHeader with the same shape as Summensatz: one Felder
 * property, backed by a field that starts as a new Felder.
 */
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    [ComVisible(true)]
    [ComDefaultInterface(typeof(ITransferHeader))]
    [Guid("4F4A5CC9-DF4D-49DD-8AE0-A21AB7177EE5")]
    public class TransferHeader : ITransferHeader
    {
        private Felder _felder;

        public TransferHeader()
        {
            _felder = new Felder();
        }

        [ComVisible(true)]
        public Felder Felder
        {
            get { return _felder; }
            set { _felder = value; }
        }
    }
}
