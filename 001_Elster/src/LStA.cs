/*
 * Represents one wage tax return as a COM object that keeps its data in a Felder collection.
 */
using System;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Lohnsteueranmeldung.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ILStA))]
    [Guid("B2032CCA-46DC-4D7F-9BF2-87DB7B81E567")]
    public class LStA : ILStA
    {
        private Felder _felder;

        public LStA()
        {
            _felder = new Felder();
        }

        /// <summary>
        /// Getter only: callers fill the instance created in the constructor in place and cannot
        /// replace it.
        /// </summary>
        public Felder Felder
        {
            get
            {
                return _felder;
            }
        }
    }
}
