/*
 * Represents one security stick for signing as a COM object whose data is a Felder collection.
 */
using System;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Sicherheitsstick (Token) zur Signatur.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ISicherheitsstick))]
    [Guid("D0390E5E-4751-4B50-92E8-DCA43882F67C")]
    public class Sicherheitsstick : ISicherheitsstick
    {
        private Felder _felder;

        public Sicherheitsstick()
        {
            _felder = new Felder();
        }

        public Felder Felder
        {
            get
            {
                return _felder;
            }
            // Swaps the whole collection and accepts null, so Felder is only sure to be non-null
            // while nobody has replaced it.
            set
            {
                _felder = value;
            }
        }
    }
}
