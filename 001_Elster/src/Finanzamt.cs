/*
 * Represents one tax office as a COM object whose data sits entirely in its Felder collection.
 */
using System;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Finanzamt mit den Daten aus ERiC.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IFinanzamt))]
    [Guid("CAF3C59F-0B53-4E75-A177-7AFE86D3F511")]
    public class Finanzamt : IFinanzamt
    {
        private Felder _felder;

        public Finanzamt()
        {
            _felder = new Felder();
        }

        /// <summary>
        /// Created empty in the constructor, so it stays non-null until a caller assigns null or
        /// another collection through the setter.
        /// </summary>
        public Felder Felder
        {
            get
            {
                return _felder;
            }
            set
            {
                _felder = value;
            }
        }
    }
}
