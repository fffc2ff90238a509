/*
 * Fills state entries with tax-office data fetched through EricLib. SetBundeslaender walks a fixed
 * list of codes. For each code, SetTaxOfficeData maps it to info-type strings and asks
 * GetTaxOffice for up to four XML answers. Every BuFaNummer value found in them gets its office
 * details fetched and parsed into the Finanzamt at the state's next index. Reading a state through
 * the indexer runs the same load for its key. Elster and EricLib must be set first.
 */
using System;
using System.Xml;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IBundeslaender))]
    [Guid("2D227575-3239-42AB-BD50-62B6469A1A58")]
    public class Bundeslaender : ListBundeslaender<string, Bundesland>, IBundeslaender
    {
        private ElsterLib _elster;
        private bool _isEnvironmentAzure;
        public Bundeslaender()
        {
            _isEnvironmentAzure = false;
        }

        /// <summary>
        /// Stops at the first code whose load returns false and returns that result; true means
        /// every code loaded. Returns false when Elster or EricLib is not set.
        /// </summary>
        public bool SetBundeslaender()
        {
            bool lReturn = false;
            if (_elster != null && EricLib != null)
            {
                EricLib.Elster = _elster;
                // The empty string ends the loop below; the sixteen codes are loaded in this
                // order.
                string[] _fedalLands = { "BW", "BY", "BE", "BB", "HB", "HH", "HE", "MV", "NI", "NW", "RP", "SL", "SN", "ST", "SH", "TH", "" };
                short i = 0;
                while (!string.IsNullOrEmpty(_fedalLands[i]))
                {
                    lReturn = SetTaxOfficeData(_fedalLands[i]);
                    i++;
                    if (!lReturn)
                        break;
                }
            }
            return lReturn;
        }

        private bool SetTaxOfficeData(string federalLand)
        {
            bool lReturn = false;

            // Four info-type slots default to "0", and each case fills one to three leading slots.
            // "ND" is treated like "NI", and an unknown code leaves all four slots at "0".
            string[] _infoType = { "0", "0", "0", "0" };
            string[] _xmlString = new string[4];

            // Upper-casing lets lower-case codes match the cases.
            switch (federalLand.ToUpper())
            {
                case "BW":
                    _infoType[0] = "28";
                    break;
                case "BY":
                    _infoType[0] = "91";
                    _infoType[1] = "92";
                    break;
                case "BE":
                    _infoType[0] = "11";
                    break;
                case "BB":
                    _infoType[0] = "30";
                    break;
                case "HB":
                    _infoType[0] = "24";
                    break;
                case "HH":
                    _infoType[0] = "22";
                    break;
                case "HE":
                    _infoType[0] = "26";
                    break;
                case "MV":
                    _infoType[0] = "40";
                    break;
                case "NI":
                case "ND":
                    _infoType[0] = "23";
                    break;
                case "NW":
                    _infoType[0] = "51";
                    _infoType[1] = "52";
                    _infoType[2] = "53";
                    break;
                case "RP":
                    _infoType[0] = "27";
                    break;
                case "SL":
                    _infoType[0] = "10";
                    break;
                case "SN":
                    _infoType[0] = "32";
                    break;
                case "ST":
                    _infoType[0] = "31";
                    break;
                case "SH":
                    _infoType[0] = "21";
                    break;
                case "TH":
                    _infoType[0] = "41";
                    break;
            }

            // The environment flag is only ever passed on as true; a false value here leaves
            // EricLib's setting unchanged.
            if (_isEnvironmentAzure)
            {
                this.EricLib.IsEnvironmentAzure = true;
            }

            // GetTaxOffice fills _xmlString, and the answers are read in order up to the first
            // empty one.
            if (GetTaxOffice(_infoType, ref _xmlString))
            {
                int c = 0;
                // i counts BuFaNummer values across all answers, so offices are numbered without
                // restarting per answer. Two numbers in the first answer and one in the second
                // give indices 1, 2 and 3.
                int i = 0;
                while (!string.IsNullOrEmpty(_xmlString[c]))
                {
                    using (XmlReader reader = XmlReader.Create(new System.IO.StringReader(_xmlString[c])))
                    {
                        string lNodeName = string.Empty;
                        while (reader.Read())
                        {
                            switch (reader.NodeType)
                            {
                                case XmlNodeType.Element:
                                    lNodeName = reader.Name;
                                    break;
                                case XmlNodeType.Text:
                                    if (lNodeName == "BuFaNummer")
                                    {
                                        // The method's result is that of the last office; it stays
                                        // false when no BuFaNummer was found or GetTaxOffice
                                        // failed.
                                        lReturn = GetTaxOfficeData(federalLand, reader.Value, ++i);
                                    }
                                    break;
                            }
                        }
                    }
                    c++;
                }
            }
            return lReturn;
        }

        /// <summary>
        /// Virtual, so a subclass can supply the answers without EricLib.
        /// </summary>
        protected virtual bool GetTaxOffice(string[] infoType, ref string[] xmlString)
        {
            return EricLib.GetTaxOffice(infoType, ref xmlString);
        }

        /// <summary>
        /// An empty office number is skipped with false.
        /// </summary>
        private bool GetTaxOfficeData(string federalLand, string taxOffice, int index)
        {
            bool lReturn = false;
            if (!string.IsNullOrEmpty(taxOffice))
            {
                string lValue = string.Empty;
                if (_isEnvironmentAzure)
                {
                    this.EricLib.IsEnvironmentAzure = true;
                }
                if (GetTaxOfficeData(ref taxOffice, ref lValue))
                {
                    // base[...] bypasses the overriding indexer, which would start the whole load
                    // for this state again.
                    Finanzamt _tempFinanzamt = base[federalLand].Finanzaemter[index.ToString()];
                    if (!string.IsNullOrEmpty(lValue))
                    {
                        EricHoleFinanzamtsdatenParser parser = new EricHoleFinanzamtsdatenParser();
                        // The parser fills the Finanzamt in place; the result is false when no
                        // details came back.
                        lReturn = parser.Parse(ref lValue, ref _tempFinanzamt);
                    }
                }
            }
            return lReturn;
        }

        protected virtual bool GetTaxOfficeData(ref string taxOffice, ref string taxOfficeData)
        {
            return EricLib.GetTaxOfficeData(ref taxOffice, ref taxOfficeData);
        }

        /// <summary>
        /// Every read reloads the tax-office data for the key before returning the entry; without
        /// EricLib it is a plain lookup that creates the entry if missing.
        /// </summary>
        public override Bundesland this[string key]
        {
            get
            {
                if (this.EricLib != null && _elster != null)
                {
                    this.EricLib.Elster = _elster;
                }
                if (this.EricLib != null)
                {
                    SetTaxOfficeData(key);
                }
                return base[key];
            }
            set
            {
                base[key] = value;
            }
        }

        public ElsterLib Elster
        {
            get { return _elster; }
            set { _elster = value; }
        }

        public EricLib EricLib { get; set; }

        public bool IsEnvironmentAzure
        {
            get
            {
                return _isEnvironmentAzure;
            }

            set
            {
                _isEnvironmentAzure = value;
            }
        }
    }
}
