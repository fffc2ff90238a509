/*
 * Groups the data-collection model exposed to COM: Felder for its own fields and
 * DatenartBereitstellung for the provisions per data kind.
 */
namespace Renlarex.Shared.Elster
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Datenabholung (ELStAM) mit den Bereitstellungen je Datenart.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IDatenabholung))]
    [Guid("93550DA6-1FE3-4239-BF0B-5AFA53576331")]
    public class Datenabholung : IDatenabholung
    {
        /// <summary>
        /// Both fields are created in the constructor. Felder can be swapped through its setter,
        /// while the provision collection stays the same object.
        /// </summary>
        private Felder _felder;
        private DatenartBereitstellung _datenartBereitstellung;

        public Datenabholung()
        {
            _felder = new Felder();
            _datenartBereitstellung = new DatenartBereitstellung();
        }

        public Felder Felder
        {
            get { return _felder; }
            set { _felder = value; }
        }

        public DatenartBereitstellung DatenartBereitstellung
        {
            get { return _datenartBereitstellung; }
        }
    }
}
