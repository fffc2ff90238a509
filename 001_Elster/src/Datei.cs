/*
 * Wraps a string value, which Dateien uses as a file path, together with a Felder collection. The
 * implicit conversions let a string be stored where a Datei is expected and read back as a string.
 */
using System;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IDatei))]
    [Guid("46576CF9-D4C4-4B36-B10D-F64A892D08A3")]
    public class Datei : IDatei
    {
        private string _value;
        private Felder _felder;

        public Datei()
        {
            this._felder = new Felder();
            this._value = string.Empty;
        }

        public override string ToString()
        {
            return _value;
        }

        public Felder Felder
        {
            get { return _felder; }
            set { _felder = value; }
        }

        
        /// <summary>
        /// implicit conversion from/to string type to value
        /// </summary>
        /// <param name="value">string</param>
        /// <returns>Value</returns>
        public static implicit operator Datei(string value)
        {
            // A converted string gets its own new Felder collection from the constructor.
            return new Datei() { _value = value };
        }
        public static implicit operator string(Datei value)
        {
            // Returns the wrapped value, the same as ToString.
            return value.ToString();
        }
    }
}
