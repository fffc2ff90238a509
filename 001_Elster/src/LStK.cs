/*
 * Holds one collection entry, a Felder instance created by the constructor and exposed through a
 * read-only property, published to COM with ILStK as its default interface.
 */
using System;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ILStK))]
    [Guid("0D4678B0-5DF3-44B4-A400-7ADB3D0BF08E")]
    public class LStK : ILStK
    {
        #region declaration of variables
        private Felder _felder;
        #endregion declaration of variables		
		
        #region constructor
        public LStK()
        {
            _felder = new Felder();
        }
        #endregion constructor

        #region properties
        public Felder Felder
        {
            get{return _felder;}
        }
        #endregion properties
    }
}
