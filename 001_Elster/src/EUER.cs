/*
 * COM-visible input record exposing one Felder container that the constructor creates. COM clients
 * reach it only through IEUER, since no class interface is generated.
 */
namespace Renlarex.Shared.Elster
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// EUER Eingabesatz, nur NutzdatenBloecken kann ein Eingabesatz zugeordnet werden.
    /// </summary>
    [Guid("65517B83-78EB-488C-811B-F90442AF0769")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IEUER))] 
    public class EUER : IEUER
    {
        private Felder _felder;


        public EUER()
        {
            this._felder = new Felder();
        }

        /// <summary>
        /// The property has no setter, so callers fill the existing Felder instance instead of
        /// replacing it.
        /// </summary>
        public Felder Felder
        {
            get
            {
                return this._felder;
            }
        }
    }
}
