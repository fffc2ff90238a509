/*
 * Turns the data held in an ElsterLib object into the XML string for an income-surplus statement
 * (EÜR) submission. CreateXML first works out the tax year through IsTaxYearGreaterThen and
 * GetTaxYear. It then either hands the ElsterLib and year to one of four version-specific builders
 * (2021, 2022–2023, 2024, 2025 onward) or, for 2020 and earlier, builds the document itself in
 * CreateXMLV1. That local path assembles an Elster root with TransferHeader and DatenTeil, writing
 * each tag and attribute through CommonMethods helpers that receive a stored value plus a default.
 * The Elster property must be set before CreateXML, and the result is read from XMLString.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Runtime.InteropServices;


namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Zuständig für das Erstellen des XML-Strings aus den Dictionarys der Klasse DatenLib 
    /// der Einnahmenüberschussrechnung.
    /// </summary>
    [ComVisible(false)]
    public class Einnahmeueberschussrechnung
    {
        private CommonMethods _commonMethods;
        /// <summary>
        /// The four version builders are created once in the constructor and reused, and CreateXML
        /// assigns their Elster and TaxYear right before each call, so every run passes the current
        /// ElsterLib and year.
        /// </summary>
        private EinnahmeueberschussrechnungV2 _euerV2;
        private EinnahmeueberschussrechnungV3 _euerV3;
        private EinnahmeueberschussrechnungV4 _euerV4;
        private EinnahmeueberschussrechnungV5 _euerV5;

        /// <summary>
        /// Source of all output data; must be assigned through the Elster property before
        /// CreateXML, because the year lookup and CreateXMLV1 read from it directly.
        /// </summary>
        private ElsterLib _elster;
        /// <summary>
        /// Holds the result of the last successful build; a failed V2–V5 build leaves the previous
        /// value in place.
        /// </summary>
        private string _xmlString;
        /// <summary>
        /// Refreshed as a side effect of every IsTaxYearGreaterThen call and then handed to the
        /// chosen builder as its TaxYear.
        /// </summary>
        private string _taxYear = string.Empty;

        /// <summary>
        /// Konstruktur
        /// </summary>
        public Einnahmeueberschussrechnung()
        {
            _commonMethods = new CommonMethods();
            _euerV2 = new EinnahmeueberschussrechnungV2();
            _euerV3 = new EinnahmeueberschussrechnungV3();
            _euerV4 = new EinnahmeueberschussrechnungV4();
            _euerV5 = new EinnahmeueberschussrechnungV5();
        }

        /// <summary>
        /// ERSTELLT AUS DER EINGEGEBENEN ELSTER-KLASSEN TEIL-XMLs UND DANN DAS XML
        /// </summary>
        /// <returns>Aus dem XML wird der Transferticket generiert</returns>
        public bool CreateXML()
        {
            // The chain of strict checks picks the builder by year: for "2023", >2020 is true,
            // >2024 and >2023 are false, >2021 is true, so V3 runs; "2021" fails every inner check
            // and lands in V2, while "2020" fails the outer check and goes to CreateXMLV1.
            bool erfolg = false;

            // Each check looks the year up again through GetTaxYear, so the ElsterLib data must
            // not change while these checks run.
            if (IsTaxYearGreaterThen(2020))
            {

                if (IsTaxYearGreaterThen(2024)) // ab  EÜR 2025
                {
                    // Elster and TaxYear are handed over before CreateXMLV5 because the builder
                    // works from them; _taxYear was just set by the preceding IsTaxYearGreaterThen
                    // call.
                    _euerV5.Elster = _elster;
                    _euerV5.TaxYear = _taxYear;
                    if (_euerV5.CreateXMLV5())
                    {
                        // Only a successful build copies the builder's string; otherwise erfolg
                        // stays false and _xmlString keeps whatever it held before.
                        _xmlString = _euerV5.XMLString;
                        erfolg = true;
                    }
                    TraceLog.Debug(string.Format("EUER CreateXMLV5: {0}", erfolg));
                }

                else if (IsTaxYearGreaterThen(2023))    // EÜR 2024
                {
                    _euerV4.Elster = _elster;
                    _euerV4.TaxYear = _taxYear;
                    if (_euerV4.CreateXMLV4())
                    {
                        _xmlString = _euerV4.XMLString;
                        erfolg = true;
                    }
                    TraceLog.Debug(string.Format("EUER CreateXMLV4: {0}", erfolg));
                }

                else if (IsTaxYearGreaterThen(2021)) // ab EÜR 2022
                {
                    _euerV3.Elster = _elster;
                    _euerV3.TaxYear = _taxYear;
                    if (_euerV3.CreateXMLV3())
                    {
                        _xmlString = _euerV3.XMLString;
                        erfolg = true;
                    }
                    TraceLog.Debug(string.Format("EUER CreateXMLV3: {0}", erfolg));
                }
                else // for 2021
                {
                    _euerV2.Elster = _elster;
                    _euerV2.TaxYear = _taxYear;
                    if (_euerV2.CreateXMLV2())
                    {
                        _xmlString = _euerV2.XMLString;
                        erfolg = true;
                    }
                    TraceLog.Debug(string.Format("EUER CreateXMLV2: {0}", erfolg));
                }

            }
            else  // Bis 2020
            {
                // Years up to 2020, and the case where no year could be found, are built here in
                // the older layout.
                erfolg = CreateXMLV1();
                TraceLog.Debug(string.Format("EUER CreateXMLV1: {0}", erfolg));
            }

            return erfolg;
        }

        /// <summary>
        /// Returns whether the resolved tax year is strictly greater than year, so passing 2020
        /// means 2021 or later. Both DateTime values come from the ticks constructor, so this is
        /// really a comparison of the two integers: "2021" gives 2021 ticks, which exceeds 2020
        /// ticks.
        /// </summary>
        private bool IsTaxYearGreaterThen(int year)
        {
            // This zero-tick default remains when no year is found, which makes every comparison
            // false and routes CreateXML to CreateXMLV1.
            DateTime taxYear = new DateTime();
            DateTime taxTestYear = new DateTime(year);

            // Overwrites the shared _taxYear field each time the method runs.
            _taxYear = GetTaxYear();

            if (!string.IsNullOrEmpty(_taxYear))
            {
                // int.Parse throws a FormatException if the stored value is not a plain integer.
                taxYear = new DateTime(int.Parse(_taxYear));
                TraceLog.Debug(string.Format("EUER VZ (Jahr): {0}", _taxYear));
            }
            else
            {
                // Reached only when GetTaxYear returned empty; it reads Vorsatz.Zeitraum of EÜR
                // "1" in block "1", which needs _elster set and both "1" entries present, and if
                // that value is empty too, taxYear keeps its zero default.
                string zeitraumVorsatz = _elster.Datenteil.NutzdatenBloecke["1"].Nutzdaten.EUERen["1"].Felder["Vorsatz.Zeitraum"].Wert;

                if (!string.IsNullOrEmpty(zeitraumVorsatz))
                {
                    taxYear = new DateTime(int.Parse(zeitraumVorsatz));
                    TraceLog.Debug(string.Format("EUER VZ (Vorsatz.Zeitraum): {0}", zeitraumVorsatz));
                }
            }

            return taxYear > taxTestYear;
        }

        /// <summary>
        /// ERSTELLT AUS DER EINGEGEBENEN ELSTER-KLASSEN TEIL-XMLs UND DANN DAS XML
        /// </summary>
        /// <returns>Aus dem XML wird der Transferticket generiert</returns>
        public bool CreateXMLV1()
        {
            // erfolg can only become true inside the block loop, so a Datenteil without any
            // Nutzdatenblock returns false.
            bool erfolg = false;
            int count = 0;

            XmlDocument xmlDocument;
            XmlNode xmlNode, elsterNode;

            // Header creates the document and root, and TransferHeader is called before DatenTeil
            // is appended, which fixes the element order under Elster.
            Header(out xmlDocument, out xmlNode, out elsterNode);
            // The count and info outputs are overwritten later by NutzdatenHeader; only the XML
            // built here matters.
            TransferHeader(out count, xmlDocument, elsterNode, out string info);

            XmlNode datenTeilNode = xmlDocument.CreateElement("DatenTeil");
            elsterNode.AppendChild(datenTeilNode);


            // Each NutzdatenBlock entry produces its own Nutzdatenblock element under the single
            // DatenTeil node.
            foreach (KeyValuePair<string, NutzdatenBlock> item in _elster.Datenteil.NutzdatenBloecke)
            {
                //Einzelne NutzdätenBlöcke der NutzdätenBlöcke auflisten
                XmlNode nutzdatenBlockNode = xmlDocument.CreateElement("Nutzdatenblock");
                datenTeilNode.AppendChild(nutzdatenBlockNode);

                NutzdatenHeader nutzdatenHeader = item.Value.NutzdatenHeader;
                NutzdatenHeader(out count, xmlDocument, out xmlNode, out info, nutzdatenBlockNode, nutzdatenHeader);

                XmlNode nutzdatenNode = xmlDocument.CreateElement("Nutzdaten");
                nutzdatenBlockNode.AppendChild(nutzdatenNode);
                // Only the EÜR stored under key "1" of each block is written; further entries in
                // EUERen are not read.
                EUER euer = item.Value.Nutzdaten.EUERen["1"];

                XmlNode euerNode = xmlDocument.CreateElement("Jahressteuererklaerung");
                // Each helper call gets the stored property value and, as last argument, the
                // default to use for it, here version "2".
                SetAttributValue(ref nutzdatenNode, ref euerNode, xmlDocument.CreateAttribute("version"),
                                    euer.Felder["Jahressteuererklaerung"].Eigenschaften["version"].Wert, "2");

                XmlNode vorsatzNode = xmlDocument.CreateElement("Vorsatz");
                SetAttributValue(ref euerNode, ref vorsatzNode, xmlDocument.CreateAttribute("unterfallart"),
                                euer.Felder["Vorsatz"].Eigenschaften["unterfallart"].Wert, "77");     // Unterfallart-EÜR=77
                SetAttributValue(ref euerNode, ref vorsatzNode, xmlDocument.CreateAttribute("ordNrArt"),
                                euer.Felder["Vorsatz"].Eigenschaften["ordNrArt"].Wert, "S");     // Art-EÜR = S
                SetAttributValue(ref euerNode, ref vorsatzNode, xmlDocument.CreateAttribute("vorgang"),
                    euer.Felder["Vorsatz"].Eigenschaften["vorgang"].Wert, "01");     // Vorgang=01

                SetTagValue(ref vorsatzNode, xmlDocument.CreateElement("StNr"), euer.Felder["StNr"].Wert, null);

                SetTagValue(ref vorsatzNode, xmlDocument.CreateElement("ID"), euer.Felder["ID"].Wert, null);
                SetTagValue(ref vorsatzNode, xmlDocument.CreateElement("IDEhefrau"), euer.Felder["IDEhefrau"].Wert, null);
                SetTagValue(ref vorsatzNode, xmlDocument.CreateElement("Zeitraum"), euer.Felder["Zeitraum"].Wert, null);
                // Creation date and time get the current moment as their default, formatted
                // yyyyMMdd and HHmmss.
                SetTagValue(ref vorsatzNode, xmlDocument.CreateElement("Erstelldatum"), euer.Felder["Erstelldatum"].Wert, DateTime.Now.ToString("yyyyMMdd"));
                SetTagValue(ref vorsatzNode, xmlDocument.CreateElement("Erstellzeit"), euer.Felder["Erstellzeit"].Wert, DateTime.Now.ToString("HHmmss"));

                SetTagValue(ref vorsatzNode, xmlDocument.CreateElement("AbsName"), euer.Felder["Absender.Name"].Wert, null);
                SetTagValue(ref vorsatzNode, xmlDocument.CreateElement("AbsStr"), euer.Felder["Absender.Str"].Wert, null);
                SetTagValue(ref vorsatzNode, xmlDocument.CreateElement("AbsPlz"), euer.Felder["Absender.Plz"].Wert, null);
                SetTagValue(ref vorsatzNode, xmlDocument.CreateElement("AbsOrt"), euer.Felder["Absender.Ort"].Wert, null);

                SetTagValue(ref vorsatzNode, xmlDocument.CreateElement("Copyright"), euer.Felder["Copyright"].Wert, "Beispielsoftware AG");

                // Rueckuebermittlung is passed with Vorsatz as its parent, and its three child
                // tags are filled in afterwards.
                XmlNode rueckNode = xmlDocument.CreateElement("Rueckuebermittlung");
                SetAttributValue(ref vorsatzNode, ref rueckNode, xmlDocument.CreateAttribute("bescheid"),
                                            euer.Felder["Rueckuebermittlung"].Eigenschaften["bescheid"].Wert, "nein");

                SetTagValue(ref rueckNode, xmlDocument.CreateElement("ArtRueckuebermittlung"), euer.Felder["Rueckuebermittlung.Art"].Wert, null);
                SetTagValue(ref rueckNode, xmlDocument.CreateElement("SchluesselRueckuebermittlung"), euer.Felder["Rueckuebermittlung.Schluessel"].Wert, null);
                SetTagValue(ref rueckNode, xmlDocument.CreateElement("AdresseRueckuebermittlung"), euer.Felder["Rueckuebermittlung.Adresse"].Wert, null);

                XmlNode feldNode = null;
                // Every field of the EÜR is scanned, including the Vorsatz fields above; only
                // entries whose nr and wert properties are both non-empty get attribute calls,
                // with index defaulting to "01" and lfdNr to "00001".
                foreach (KeyValuePair<string, Feld> item2 in euer.Felder)
                {
                    // A fresh Feld element is created per field; for skipped fields it is never
                    // passed to a helper.
                    feldNode = xmlDocument.CreateElement("Feld");
                    if (!string.IsNullOrEmpty(item2.Value.Eigenschaften["nr"].Wert) &&
                        !string.IsNullOrEmpty(item2.Value.Eigenschaften["wert"].Wert))
                    {
                        SetAttributValue(ref euerNode, ref feldNode, xmlDocument.CreateAttribute("nr"), item2.Value.Eigenschaften["nr"].Wert, null);
                        SetAttributValue(ref euerNode, ref feldNode, xmlDocument.CreateAttribute("index"), item2.Value.Eigenschaften["index"].Wert, "01");
                        SetAttributValue(ref euerNode, ref feldNode, xmlDocument.CreateAttribute("lfdNr"), item2.Value.Eigenschaften["lfdNr"].Wert, "00001");
                        SetAttributValue(ref euerNode, ref feldNode, xmlDocument.CreateAttribute("wert"), item2.Value.Eigenschaften["wert"].Wert, null);
                    }
                }

                // The whole document is serialized after each block, so once the last block is
                // done _xmlString holds all blocks.
                if (xmlDocument.InnerXml.Length > 0)
                {
                    _xmlString = xmlDocument.InnerXml;
                    if (!string.IsNullOrEmpty(_xmlString))
                    {
                        erfolg = true;
                    }
                }
            }

            return erfolg;
        }

        /// <summary>
        /// Creates the document with a UTF-8 XML 1.0 declaration and an Elster root carrying the
        /// schema namespace as an xmlns attribute; node comes back holding the declaration.
        /// </summary>
        private static void Header(out XmlDocument doc, out XmlNode node, out XmlNode elsterNode)
        {
            doc = new XmlDocument();
            node = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc.AppendChild(node);
            elsterNode = doc.CreateElement("Elster");
            XmlAttribute elsterAttribute = doc.CreateAttribute("xmlns");
            elsterAttribute.Value = "http://www.elster.de/elsterxml/schema/v11";
            elsterNode.Attributes.Append(elsterAttribute);
            doc.AppendChild(elsterNode);
        }

        /// <summary>
        /// Writes one block's NutzdatenHeader: version, ticket, Empfaenger, Hersteller,
        /// DatenLieferant and optional Zusatz infos, and returns the block node it was given; count
        /// and info report the state of the Info loop.
        /// </summary>
        private XmlNode NutzdatenHeader(out int count, XmlDocument doc, out XmlNode node, out string info,
                                        XmlNode nutzdatenBlockNode, NutzdatenHeader nutzdatenHeader)
        {
            XmlNode nutzdatenHeaderNode = doc.CreateElement("NutzdatenHeader");
            SetAttributValue(ref nutzdatenBlockNode, ref nutzdatenHeaderNode, doc.CreateAttribute("version"),
                                nutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften["version"].Wert, "11");
            SetTagValue(ref nutzdatenHeaderNode, doc.CreateElement("NutzdatenTicket"), nutzdatenHeader.Felder["NutzdatenTicket"].Wert, null);

            // Empfaenger gets its id attribute (default "F") and its text (default "BF") through
            // the helpers, then is appended to the header node.
            node = doc.CreateElement("Empfaenger");
            SetAttributValue(ref nutzdatenHeaderNode, ref node, doc.CreateAttribute("id"), nutzdatenHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert, "F"); // Finanzamt
            SetTagValue(ref nutzdatenHeaderNode, node, nutzdatenHeader.Felder["Empfaenger"].Wert, "BF");
            nutzdatenHeaderNode.AppendChild(node);

            // Hersteller is appended first so its ProduktName and ProduktVersion tags are written
            // inside it.
            XmlNode hersteller = doc.CreateElement("Hersteller");
            nutzdatenHeaderNode.AppendChild(hersteller);
            SetTagValue(ref hersteller, doc.CreateElement("ProduktName"), nutzdatenHeader.Felder["Hersteller.ProduktName"].Wert, null);
            SetTagValue(ref hersteller, doc.CreateElement("ProduktVersion"), nutzdatenHeader.Felder["Hersteller.ProduktVersion"].Wert, null);

            SetTagValue(ref nutzdatenHeaderNode, doc.CreateElement("DatenLieferant"), nutzdatenHeader.Felder["DatenLieferant"].Wert, null);

            // Info entries are read by name and running index from 1; the loop stops at the first
            // empty value, so with Info 1 and 2 filled and 3 empty two Info tags are written, and
            // a gap ends the list early.
            info = "Info";
            count = 1;
            if (!string.IsNullOrEmpty(nutzdatenHeader.Felder[info, count].Wert))   // leeren Code des NutzdatenHeader mit unterdrücken
            {
                XmlNode zusatzNode = doc.CreateElement("Zusatz");   // sonst ERIC stolpert über fehlerhaftes XML
                nutzdatenHeaderNode.AppendChild(zusatzNode);
                while (!string.IsNullOrEmpty(nutzdatenHeader.Felder[info, count].Wert))
                {
                    SetTagValue(ref zusatzNode, doc.CreateElement("Info"), nutzdatenHeader.Felder[info, count].Wert, null);
                    count++;
                }
            }
            return nutzdatenBlockNode;
        }

        /// <summary>
        /// Builds the TransferHeader from _elster.TransferHeader with defaults for Verfahren,
        /// DatenArt, Vorgang, encryption and compression, plus empty SigUser and Sig elements, and
        /// returns the root node it received.
        /// </summary>
        private XmlNode TransferHeader(out int count, XmlDocument doc, XmlNode elsterNode, out string info)
        {
            //Transferheader
            TransferHeader transferHeader = _elster.TransferHeader;
            XmlNode transferHeaderNode = doc.CreateElement("TransferHeader");
            SetAttributValue(ref elsterNode, ref transferHeaderNode, doc.CreateAttribute("version"),
                                transferHeader.Felder["TransferHeader"].Eigenschaften["version"].Wert, "11");


            SetTagValue(ref transferHeaderNode, doc.CreateElement("Verfahren"), transferHeader.Felder["Verfahren"].Wert, "ElsterErklaerung");
            SetTagValue(ref transferHeaderNode, doc.CreateElement("DatenArt"), transferHeader.Felder["Datenart"].Wert, "EUER");
            SetTagValue(ref transferHeaderNode, doc.CreateElement("Vorgang"), transferHeader.Felder["Vorgang"].Wert, "send-Auth");
            SetTagValue(ref transferHeaderNode, doc.CreateElement("Testmerker"), transferHeader.Felder["Testmerker"].Wert, null);

            XmlNode sigUser = doc.CreateElement("SigUser");  // bleibt  leer
            XmlNode sig = doc.CreateElement("Sig"); // bleibt leer
            sigUser.AppendChild(sig);
            transferHeaderNode.AppendChild(sigUser);

            SetTagValue(ref transferHeaderNode, doc.CreateElement("HerstellerID"), transferHeader.Felder["HerstellerID"].Wert, null);
            SetTagValue(ref transferHeaderNode, doc.CreateElement("DatenLieferant"), transferHeader.Felder["DatenLieferant"].Wert, null);

            // Datei is appended before its children are written so the three tags end up nested
            // inside it.
            XmlNode datei = doc.CreateElement("Datei");
            transferHeaderNode.AppendChild(datei);
            SetTagValue(ref datei, doc.CreateElement("Verschluesselung"), transferHeader.Felder["Datei.Verschluesselung"].Wert, "CMSEncryptedData");
            SetTagValue(ref datei, doc.CreateElement("Kompression"), transferHeader.Felder["Datei.Kompression"].Wert, "GZIP");
            SetTagValue(ref datei, doc.CreateElement("TransportSchluessel"), transferHeader.Felder["Datei.TransportSchluessel"].Wert, null);

            SetTagValue(ref transferHeaderNode, doc.CreateElement("VersionClient"), transferHeader.Felder["VersionClient"].Wert, null);

            // Same Info scheme as in NutzdatenHeader: a Zusatz element appears only if Info 1 is
            // filled, and entries are written until the first empty index.
            info = "Info";
            count = 1;
            if (!string.IsNullOrEmpty(transferHeader.Felder[info, count].Wert))   // leeren Code des TransferHeader mit unterdrücken
            {
                XmlNode zusatzNode = doc.CreateElement("Zusatz");   // sonst ERIC stolpert über fehlerhaftes XML
                transferHeaderNode.AppendChild(zusatzNode);
                while (!string.IsNullOrEmpty(transferHeader.Felder[info, count].Wert))
                {
                    SetTagValue(ref zusatzNode, doc.CreateElement("Info"), transferHeader.Felder[info, count].Wert, null);
                    count++;
                }
            }
            return elsterNode;
        }

        /// <summary>
        /// Both wrappers delegate to a new CommonMethods instance on each call, passing the parent
        /// node by ref as the helper signature requires.
        /// </summary>
        private bool SetTagValue(ref XmlNode parentNode, XmlNode childNode, string tagValue, string defaultValue)
        {
            CommonMethods commonMethods = new CommonMethods();
            return commonMethods.SetTagValue(ref parentNode, childNode, tagValue, defaultValue);
        }

        private bool SetAttributValue(ref XmlNode parentNode, ref XmlNode childNode, XmlAttribute attribute, string attributeValue, string defaultValue)
        {
            CommonMethods commonMethods = new CommonMethods();
            return commonMethods.SetAttributValue(ref parentNode, ref childNode, attribute, attributeValue, defaultValue);
        }
        /// <summary>
        /// liert das Steuerjahr aus der elsterBib
        /// </summary>
        /// <returns>Steuerjahr yyyy</returns>
        private string GetTaxYear()
        {
            // The year is looked up in order: TransferHeader "Jahr", then Vorsatz.Zeitraum, then
            // Zeitraum of EÜR "1" in block "1", and finally the version attribute of the first E77
            // element in DatenXML; empty is returned when _elster is null or every source is
            // empty.
            string strGjahr = string.Empty;

            if (_elster != null)
            {
                strGjahr = _elster.TransferHeader.Felder["Jahr"].Wert;

                if (string.IsNullOrEmpty(strGjahr))
                {
                    strGjahr = _elster.Datenteil.NutzdatenBloecke["1"].Nutzdaten.EUERen["1"].Felder["Vorsatz.Zeitraum"].Wert;
                    if (string.IsNullOrEmpty(strGjahr))
                    {
                        strGjahr = _elster.Datenteil.NutzdatenBloecke["1"].Nutzdaten.EUERen["1"].Felder["Zeitraum"].Wert;
                    }

                    if (string.IsNullOrEmpty(strGjahr) && !string.IsNullOrEmpty(_elster.DatenXML))
                    {
                        XmlDocument docE77 = new XmlDocument();
                        // LoadXml throws an XmlException if DatenXML is not well-formed.
                        docE77.LoadXml(_elster.DatenXML);
                        XmlNodeList nodes = docE77.GetElementsByTagName("E77");
                        if (nodes.Count > 0)
                        {
                            // The first E77 element is parsed on its own so its version attribute
                            // can be read from DocumentElement; GetAttribute yields an empty
                            // string when the attribute is missing.
                            XmlDocument docE77Version = new XmlDocument();
                            docE77Version.LoadXml(nodes[0].OuterXml);
                            strGjahr = docE77Version.DocumentElement.GetAttribute("version");
                        }
                    }
                }
            }

            return strGjahr;
        }

        /// <summary>
        /// liefert oder setzt die ElsterDatenLib
        /// </summary>
        public ElsterLib Elster
        {
            // Must be assigned before CreateXML; the getter and setter pass the reference through
            // unchanged.
            get
            {
                return _elster;
            }
            set
            {
                _elster = value;
            }
        }

        /// <summary>
        /// liefert den im XML erzuegten String
        /// </summary>
        public string XMLString
        {
            // Read this after CreateXML returns true; the setter lets callers replace or clear the
            // stored result.
            get
            {
                return _xmlString;
            }
            set
            {
                _xmlString = value;
            }
        }
    }
}
