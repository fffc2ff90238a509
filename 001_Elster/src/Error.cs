/*
 * Models one error or notice as a COM object whose entire content is a field collection, which the
 * constructor creates empty.
 */
using System;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Einzelner Fehler oder Hinweis.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IError))]
    [Guid("F5DEBB6D-B525-4469-B4F5-F9B0F7EA2C3A")]
    public class Error : IError
    {
        private Felder _felder;

        public Error()
        {
            _felder = new Felder();
        }

        public Felder Felder
        {
            get
            {
                return _felder;
            }
            // The setter replaces the whole collection and accepts null, so code reading Felder
            // cannot assume a non-null value once a caller has assigned one.
            set
            {
                _felder = value;
            }
        }
    }
}
