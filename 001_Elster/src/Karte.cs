/*
 * Represents one signature card in a reader as a COM object holding only a Felder collection.
 */
using System;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Signaturkarte in einem Kartenleser.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IKarte))]
    [Guid("37A23826-B5B2-4BC3-A96F-AAF9ECB28AA0")]
    public class Karte : IKarte
    {
        private Felder _felder;

        public Karte()
        {
            _felder = new Felder();
        }

        public Felder Felder
        {
            get
            {
                return _felder;
            }
            // Swaps the whole collection and accepts null, so callers must not assume Felder is
            // still the instance the constructor made.
            set
            {
                _felder = value;
            }
        }
    }
}
