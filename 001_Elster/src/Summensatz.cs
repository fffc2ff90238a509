/*
 * COM-creatable class behind ISummensatz whose constructor gives each instance a new Felder, which
 * callers can replace later.
 */
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    [Guid("22755C6D-9C31-4C0E-AD71-B31BBCF88497")]
    [ComDefaultInterface(typeof(ISummensatz))]
    [ComVisible(true)]
    public class Summensatz : ISummensatz
    {
        private Felder _felder;

        public Summensatz()
        {
            _felder = new Felder();
        }

        [ComVisible(true)]
        public Felder Felder
        {
            get { return _felder; }
            // The setter stores the given value as is, with no null check.
            set { _felder = value; }
        }
    }
}
