/*
 * Data part of an Elster file, exposed to COM, holding its own Felder and the collection of
 * NutzdatenBloecke.
 */
using System;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Datenteil einer Elster-Datei mit den Nutzdatenbloecken.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IDatenteil))]
    [Guid("7A968AA3-A2F3-49F6-8835-7EA4EB715FB6")]
    public class Datenteil : IDatenteil
    {
        private Felder _felder;
        private NutzdatenBloecke _nutzdatenBloecke;

        public Datenteil()
        {
            _felder = new Felder();
            // Both are created here, so neither property starts out null.
            _nutzdatenBloecke = new NutzdatenBloecke();
        }

        public Felder Felder
        {
            get { return _felder; }
            set { _felder = value; }
        }

        /// <summary>
        /// There is no setter, so callers fill this collection in place instead of replacing it.
        /// </summary>
        public NutzdatenBloecke NutzdatenBloecke
        {
            get { return _nutzdatenBloecke; }
        }
    }
}
