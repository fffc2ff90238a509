using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    #region Klasse Protokoll

    /// <summary>
    /// Enthaelt das Protokoll
    /// </summary>
    /// <remarks>
    /// Ueber die Propertie "Datenteile" wird auf die einzelnen Datenteile zugegriffen.
    /// Der Datenteil legt dann weiteren Propertien wie Ticket und Empfaenger offen
    /// </remarks>
    [ComVisible(true)]
    [Guid("621323B9-182B-441F-91F0-9C8B427B0A19"), ComDefaultInterface(typeof(IProtokoll))]
    public class Protokoll : IProtokoll
    {


        #region Properties
        private Felder _felder;
        private Datenteil _datenteil;
        private NutzdatenBloecke _nutzdatenBloecke;


        public Felder Felder
        {
            get { return _felder; }
            set { _felder = value; }
        }

        public Datenteil Datenteil
        {
            get { return _datenteil; }
            set { _datenteil = value; }
        }

        public NutzdatenBloecke NutzdatenBloecke
        {
            get { return _nutzdatenBloecke; }
            set { _nutzdatenBloecke = value; }
        }
        #endregion

        /// <summary>
        /// Creates empty Felder, Datenteil and NutzdatenBloecke so the properties are never null
        /// after construction. The setters can still replace them with null.
        /// </summary>
        public Protokoll()
        {
            this._felder = new Felder();
            this._datenteil = new Datenteil();
            this._nutzdatenBloecke = new NutzdatenBloecke();
        }

    }
    #endregion
}
