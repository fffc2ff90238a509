/*
 * Builds one XML text for submitting wage tax certificates from the values held in an ElsterLib
 * object. CreateXML walks the transfer header, then each payload block with its header and its
 * certificates, and turns every stored value into an element or attribute. It delegates attaching
 * to the helpers SetTagValue and SetAttributValue, which attach a node only when it ends up with a
 * non-empty value. The Elster property must be assigned before CreateXML runs, and the finished
 * text is read afterwards from XMLString.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;

namespace Renlarex.Shared.Elster {
    /// <summary>
    /// Turns the field values of an assigned ElsterLib into one serialized XML string; the only
    /// state is the input object and the last generated text.
    /// </summary>
    class LStB_2015 {
        #region Felder
        /// <summary>
        /// Source of every value written; CreateXML dereferences it right away, so it must be set
        /// through Elster before the call.
        /// </summary>
        private ElsterLib _elster;
        /// <summary>
        /// Holds the output of the last successful CreateXML run; each run overwrites it, and the
        /// XMLString setter can also replace it directly.
        /// </summary>
        private string _xmlString;
        #endregion
        #region Methoden
        /// <summary>
        /// Returns true once the document has been serialized into _xmlString; the XML itself is
        /// not returned. There is no try/catch, so any exception from a field lookup or from the
        /// DOM propagates to the caller and leaves _xmlString unchanged.
        /// </summary>
        public bool CreateXML() {
            bool boolResult = false;
            // Shared running index for the Zusatz.Info loops; it is reset to 1 before each use.
            int zaehler = 0;
            string wertString = string.Empty;

            #region Neues XML-Objekt des Typs XmlDocument erstellen
            XmlDocument xmldocXML = new XmlDocument();
            // This variable first holds the XML declaration and is later reused as a scratch node
            // for Empfaenger, AuslandsPLZ and Kirchensteuerabzug. The declaration is already
            // attached by then, so reassigning the variable does not detach it.
            XmlNode xmlnodeRoot = xmldocXML.CreateXmlDeclaration("1.0", "UTF-8", null);
            xmldocXML.AppendChild(xmlnodeRoot);
            XmlNode xmlnodeElster = xmldocXML.CreateElement("Elster");
            XmlAttribute xmlattrElster = xmldocXML.CreateAttribute("xmlns");
            xmlattrElster.Value = "http://www.elster.de/elsterxml/schema/v11";
            xmlnodeElster.Attributes.Append(xmlattrElster);
            // The declaration and this root are both attached here, so InnerXml can never be empty
            // at the end of the method.
            xmldocXML.AppendChild(xmlnodeElster);
            #endregion
            #region TransferHeader
            XmlNode xmlnodeTransferHeader = xmldocXML.CreateElement("TransferHeader");
            // This call is the only place TransferHeader is attached to the root. SetAttributValue
            // attaches the child only when the attribute value is non-empty, and the fallback "11"
            // guarantees that. Every header element below therefore lands in the tree.
            SetAttributValue(ref xmlnodeElster, ref xmlnodeTransferHeader, xmldocXML.CreateAttribute("version"), _elster.TransferHeader.Felder["TransferHeader"].Eigenschaften["version"].Wert, "11");
            // Each SetTagValue call uses the stored value and falls back to the given default.
            // With a null default, an empty field leaves the element out entirely.
            SetTagValue(ref xmlnodeTransferHeader, xmldocXML.CreateElement("Verfahren"), _elster.TransferHeader.Felder["Verfahren"].Wert, "ElsterLohn");
            SetTagValue(ref xmlnodeTransferHeader, xmldocXML.CreateElement("DatenArt"), _elster.TransferHeader.Felder["Datenart"].Wert, "LStB");
            SetTagValue(ref xmlnodeTransferHeader, xmldocXML.CreateElement("Vorgang"), _elster.TransferHeader.Felder["Vorgang"].Wert, "send-Auth");
            // With no default, Testmerker appears only when the field holds text.
            SetTagValue(ref xmlnodeTransferHeader, xmldocXML.CreateElement("Testmerker"), _elster.TransferHeader.Felder["Testmerker"].Wert, null);
            // SigUser with an empty Sig child is always written, even though nothing fills it. It
            // is appended directly rather than through SetTagValue, so it is not dropped for being
            // empty.
            XmlNode xmlnodeSigUser = xmldocXML.CreateElement("SigUser");
            XmlNode xmlnodeSig = xmldocXML.CreateElement("Sig");
            xmlnodeSigUser.AppendChild(xmlnodeSig);
            xmlnodeTransferHeader.AppendChild(xmlnodeSigUser);
            SetTagValue(ref xmlnodeTransferHeader, xmldocXML.CreateElement("HerstellerID"), _elster.TransferHeader.Felder["HerstellerID"].Wert, null);
            SetTagValue(ref xmlnodeTransferHeader, xmldocXML.CreateElement("DatenLieferant"), _elster.TransferHeader.Felder["DatenLieferant"].Wert, null);

            #region Datei
            // Datei is attached before its children, so it stays in the header even when every
            // child value is empty. Its position after DatenLieferant and before VersionClient
            // follows the call order.
            XmlNode xmlnodeDatei = xmldocXML.CreateElement("Datei");
            xmlnodeTransferHeader.AppendChild(xmlnodeDatei);
            SetTagValue(ref xmlnodeDatei, xmldocXML.CreateElement("Verschluesselung"), _elster.TransferHeader.Felder["Datei.Verschluesselung"].Wert, "CMSEncryptedData");
            SetTagValue(ref xmlnodeDatei, xmldocXML.CreateElement("Kompression"), _elster.TransferHeader.Felder["Datei.Kompression"].Wert, "GZIP");
            // When no transport key is stored, the public key held on the ElsterLib object is used
            // instead.
            SetTagValue(ref xmlnodeDatei, xmldocXML.CreateElement("TransportSchluessel"), _elster.TransferHeader.Felder["Datei.TransportSchluessel"].Wert, _elster.OeffentlicherSchlussel);
            #endregion
            SetTagValue(ref xmlnodeTransferHeader, xmldocXML.CreateElement("VersionClient"), _elster.TransferHeader.Felder["VersionClient"].Wert, null);

            #region Zusatz
            // Zusatz.Info values are read by name plus a 1-based index. The loop stops at the
            // first index whose value is null or empty, so a gap hides every later entry. For
            // example, values at 1, 2 and 4 produce two Info elements.
            wertString = "Zusatz.Info";
            zaehler = 1;
            // The Zusatz wrapper is created only when index 1 has a value, so no empty Zusatz
            // element is ever written.
            if (!string.IsNullOrEmpty(_elster.TransferHeader.Felder[wertString, zaehler].Wert)) {
                XmlNode xmlnodeZusatz = xmldocXML.CreateElement("Zusatz");
                xmlnodeTransferHeader.AppendChild(xmlnodeZusatz);
                while (!string.IsNullOrEmpty(_elster.TransferHeader.Felder[wertString, zaehler].Wert)) {
                    SetTagValue(ref xmlnodeZusatz, xmldocXML.CreateElement("Info"), _elster.TransferHeader.Felder[wertString, zaehler].Wert, null);
                    zaehler++;
                }
            }
            #endregion
            #endregion
            #region DatenTeil
            XmlNode xmlnodeDatenTeil = xmldocXML.CreateElement("DatenTeil");
            // DatenTeil is appended after TransferHeader, which fixes the two top-level children
            // of the root in that order.
            xmlnodeElster.AppendChild(xmlnodeDatenTeil);
            // Each payload block becomes its own Nutzdatenblock, emitted in the order the
            // collection enumerates its entries.
            foreach (KeyValuePair<string, NutzdatenBlock> nutzdatenblock in _elster.Datenteil.NutzdatenBloecke) {
                XmlNode xmlnodeNutzdatenblock = xmldocXML.CreateElement("Nutzdatenblock");
                xmlnodeDatenTeil.AppendChild(xmlnodeNutzdatenblock);
                #region NutzdatenHeader
                XmlNode xmlnodeNutzdatenHeader = xmldocXML.CreateElement("NutzdatenHeader");
                // As with TransferHeader, NutzdatenHeader is attached only by this call. The "11"
                // fallback makes the attach unconditional.
                SetAttributValue(ref xmlnodeNutzdatenblock, ref xmlnodeNutzdatenHeader, xmldocXML.CreateAttribute("version"), nutzdatenblock.Value.NutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften["version"].Wert, "11");
                SetTagValue(ref xmlnodeNutzdatenHeader, xmldocXML.CreateElement("NutzdatenTicket"), nutzdatenblock.Value.NutzdatenHeader.Felder["NutzdatenTicket"].Wert, null);
                xmlnodeRoot = xmldocXML.CreateElement("Empfaenger");
                // Empfaenger is attached with its id, falling back to "L". SetTagValue then sets
                // its text and appends it again if the text is non-empty.
                SetAttributValue(ref xmlnodeNutzdatenHeader, ref xmlnodeRoot, xmldocXML.CreateAttribute("id"), nutzdatenblock.Value.NutzdatenHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert, "L");
                SetTagValue(ref xmlnodeNutzdatenHeader, xmlnodeRoot, nutzdatenblock.Value.NutzdatenHeader.Felder["Empfaenger"].Wert, null);
                // Appending a node that is already a child moves it to the end of the parent's
                // children instead of duplicating it. Empfaenger therefore stays a single node
                // after these repeated appends.
                xmlnodeNutzdatenHeader.AppendChild(xmlnodeRoot);
                #region Hersteller
                XmlNode xmlnodeHersteller = xmldocXML.CreateElement("Hersteller");
                xmlnodeNutzdatenHeader.AppendChild(xmlnodeHersteller);
                SetTagValue(ref xmlnodeHersteller, xmldocXML.CreateElement("ProduktName"), nutzdatenblock.Value.NutzdatenHeader.Felder["Hersteller.ProduktName"].Wert, null);
                SetTagValue(ref xmlnodeHersteller, xmldocXML.CreateElement("ProduktVersion"), nutzdatenblock.Value.NutzdatenHeader.Felder["Hersteller.ProduktVersion"].Wert, null);
                #endregion
                SetTagValue(ref xmlnodeNutzdatenHeader, xmldocXML.CreateElement("DatenLieferant"), nutzdatenblock.Value.NutzdatenHeader.Felder["DatenLieferant"].Wert, null);
                #region Zusatz
                // Same scan as the transfer header's Zusatz, but the values are read from this
                // block's own header fields.
                wertString = "Zusatz.Info";
                zaehler = 1;
                if (!string.IsNullOrEmpty(nutzdatenblock.Value.NutzdatenHeader.Felder[wertString, zaehler].Wert)) {
                    XmlNode xmlnodeZusatz = xmldocXML.CreateElement("Zusatz");
                    xmlnodeNutzdatenHeader.AppendChild(xmlnodeZusatz);
                    while (!string.IsNullOrEmpty(nutzdatenblock.Value.NutzdatenHeader.Felder[wertString, zaehler].Wert)) {
                        SetTagValue(ref xmlnodeZusatz, xmldocXML.CreateElement("Info"), nutzdatenblock.Value.NutzdatenHeader.Felder[wertString, zaehler].Wert, null);
                        zaehler++;
                    }
                }
                #endregion
                #endregion
                #region Nutzdaten
                XmlNode xmlnodeNutzdaten = xmldocXML.CreateElement("Nutzdaten");
                xmlnodeNutzdatenblock.AppendChild(xmlnodeNutzdaten);
                // Each certificate entry of the block becomes one Lohnsteuerbescheinigung element
                // under Nutzdaten.
                foreach (KeyValuePair<string, LStB> lstb in nutzdatenblock.Value.Nutzdaten.LStBen) {
                    XmlNode xmlnodeLohnsteuerbescheinigung = xmldocXML.CreateElement("Lohnsteuerbescheinigung");
                    // These three calls each attach the certificate to Nutzdaten; the repeats only
                    // move it to the end. Every call has a non-empty default, so all three
                    // attributes are always present and the element is always attached.
                    SetAttributValue(ref xmlnodeNutzdaten, ref xmlnodeLohnsteuerbescheinigung, xmldocXML.CreateAttribute("art"), lstb.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["art"].Wert, "ELStAM");
                    SetAttributValue(ref xmlnodeNutzdaten, ref xmlnodeLohnsteuerbescheinigung, xmldocXML.CreateAttribute("version"), lstb.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["version"].Wert, "201501");
                    SetAttributValue(ref xmlnodeNutzdaten, ref xmlnodeLohnsteuerbescheinigung, xmldocXML.CreateAttribute("xmlns"), lstb.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["xmlns"].Wert, "http://www.elsterlohn.de/2015-01/XMLSchema");
                    #region Dauer
                    XmlNode xmlnodeDauer = xmldocXML.CreateElement("Dauer");
                    SetAttributValue(ref xmlnodeLohnsteuerbescheinigung, ref xmlnodeDauer, xmldocXML.CreateAttribute("jahr"), lstb.Value.Felder["Dauer"].Eigenschaften["jahr"].Wert, null);
                    SetTagValue(ref xmlnodeDauer, xmldocXML.CreateElement("Anfang"), lstb.Value.Felder["Dauer.Anfang"].Wert, null);
                    SetTagValue(ref xmlnodeDauer, xmldocXML.CreateElement("Ende"), lstb.Value.Felder["Dauer.Ende"].Wert, null);
                    xmlnodeLohnsteuerbescheinigung.AppendChild(xmlnodeDauer);
                    #endregion
                    #region Allgemein
                    // Allgemein is built detached and attached at the end of the section. This
                    // places it after Dauer inside the certificate.
                    XmlNode xmlnodeAllgemein = xmldocXML.CreateElement("Allgemein");
                    SetTagValue(ref xmlnodeAllgemein, xmldocXML.CreateElement("ETIN"), lstb.Value.Felder["ETIN"].Wert, null);
                    SetTagValue(ref xmlnodeAllgemein, xmldocXML.CreateElement("IdNr"), lstb.Value.Felder["IdNr"].Wert, null);
                    SetTagValue(ref xmlnodeAllgemein, xmldocXML.CreateElement("Ordnungsmerkmal"), lstb.Value.Felder["Ordnungsmerkmal"].Wert, null);

                    #region Person
                    XmlNode xmlnodePerson = xmldocXML.CreateElement("Person");
                    SetAttributValue(ref xmlnodeAllgemein, ref xmlnodePerson, xmldocXML.CreateAttribute("geschlecht"), lstb.Value.Felder["Arbeitnehmer"].Eigenschaften["geschlecht"].Wert, null);
                    #region Familienname
                    XmlNode xmlnodeFamilienname = xmldocXML.CreateElement("Familienname");
                    // Separate Name and Vorname are written only when both are present. Otherwise
                    // Blockname is used, provided its art attribute has a value. If neither
                    // applies, Familienname carries only the optional prefix, suffix and title
                    // elements.
                    if (!string.IsNullOrEmpty(lstb.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert) && !string.IsNullOrEmpty(lstb.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert)) {
                        SetTagValue(ref xmlnodeFamilienname, xmldocXML.CreateElement("Name"), lstb.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert, null);
                        SetTagValue(ref xmlnodeFamilienname, xmldocXML.CreateElement("Vorname"), lstb.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert, null);
                    } else if (!string.IsNullOrEmpty(lstb.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Eigenschaften["art"].Wert)) {
                        XmlNode xmlnodeBlockname = xmldocXML.CreateElement("Blockname");
                        // Blockname is attached through its art attribute. The following
                        // SetTagValue re-appends it when it has text, which moves it behind
                        // nothing because it is already last.
                        SetAttributValue(ref xmlnodeFamilienname, ref xmlnodeBlockname, xmldocXML.CreateAttribute("art"), lstb.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Eigenschaften["art"].Wert, null);
                        SetTagValue(ref xmlnodeFamilienname, xmlnodeBlockname, lstb.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Wert, null);
                    }
                    SetTagValue(ref xmlnodeFamilienname, xmldocXML.CreateElement("Namensvorsatz"), lstb.Value.Felder["Arbeitnehmer.Familienname.Namensvorsatz"].Wert, null);
                    SetTagValue(ref xmlnodeFamilienname, xmldocXML.CreateElement("Namenszusatz"), lstb.Value.Felder["Arbeitnehmer.Familienname.Namenszusatz"].Wert, null);
                    SetTagValue(ref xmlnodeFamilienname, xmldocXML.CreateElement("Titel"), lstb.Value.Felder["Arbeitnehmer.Familienname.Titel"].Wert, null);
                    // Familienname is appended to Person unconditionally, so it can appear with no
                    // children when every name field is empty.
                    xmlnodePerson.AppendChild(xmlnodeFamilienname);
                    #endregion
                    #region Geburtsname
                    XmlNode xmlnodeGeburtsname = xmldocXML.CreateElement("Geburtsname");
                    SetTagValue(ref xmlnodeGeburtsname, xmldocXML.CreateElement("Name"), lstb.Value.Felder["Arbeitnehmer.Geburtsname.Name"].Wert, null);
                    SetTagValue(ref xmlnodeGeburtsname, xmldocXML.CreateElement("Namensvorsatz"), lstb.Value.Felder["Arbeitnehmer.Geburtsname.Namensvorsatz"].Wert, null);
                    SetTagValue(ref xmlnodeGeburtsname, xmldocXML.CreateElement("Namenszusatz"), lstb.Value.Felder["Arbeitnehmer.Geburtsname.Namenszusatz"].Wert, null);
                    // Birth-name data is optional; Geburtsname is kept only if at least one of its
                    // three children was written.
                    if (xmlnodeGeburtsname.HasChildNodes)
                        xmlnodePerson.AppendChild(xmlnodeGeburtsname);
                    #endregion
                    SetTagValue(ref xmlnodePerson, xmldocXML.CreateElement("Geburtsdatum"), lstb.Value.Felder["Arbeitnehmer.Geburtsdatum"].Wert, null);
                    #region Adresse
                    XmlNode xmlnodeAdresse = xmldocXML.CreateElement("Adresse");
                    // Street, house number and the other address lines are written only when a
                    // town is stored. A domestic PLZ takes precedence; AuslandsPLZ is used only
                    // when PLZ is empty and either its text or its country code is set.
                    if (!string.IsNullOrEmpty(lstb.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert)) {
                        SetTagValue(ref xmlnodeAdresse, xmldocXML.CreateElement("Str"), lstb.Value.Felder["Arbeitnehmer.Adresse.Str"].Wert, null);
                        SetTagValue(ref xmlnodeAdresse, xmldocXML.CreateElement("Hausnummer"), lstb.Value.Felder["Arbeitnehmer.Adresse.Hausnummer"].Wert, null);
                        SetTagValue(ref xmlnodeAdresse, xmldocXML.CreateElement("HNrZusatz"), lstb.Value.Felder["Arbeitnehmer.Adresse.HNrZusatz"].Wert, null);
                        SetTagValue(ref xmlnodeAdresse, xmldocXML.CreateElement("Anschriftenzusatz"), lstb.Value.Felder["Arbeitnehmer.Adresse.Anschriftenzusatz"].Wert, null);
                        SetTagValue(ref xmlnodeAdresse, xmldocXML.CreateElement("Ort"), lstb.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert, null);
                        if (!string.IsNullOrEmpty(lstb.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert)) {
                            SetTagValue(ref xmlnodeAdresse, xmldocXML.CreateElement("PLZ"), lstb.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert, null);
                        } else if (!string.IsNullOrEmpty(lstb.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert) || !string.IsNullOrEmpty(lstb.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert)) {
                            xmlnodeRoot = xmldocXML.CreateElement("AuslandsPLZ");
                            SetAttributValue(ref xmlnodeAdresse, ref xmlnodeRoot, xmldocXML.CreateAttribute("laenderkennzeichen"), lstb.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert, null);
                            // SetTagValue always appends an element named AuslandsPLZ, even with
                            // empty text. The foreign postcode element therefore survives when
                            // only the country code attribute was set.
                            SetTagValue(ref xmlnodeAdresse, xmlnodeRoot, lstb.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert, null);
                            xmlnodeAdresse.AppendChild(xmlnodeRoot);
                        }
                    }
                    // The post-box group is written whenever a Postfach number is stored, whether
                    // or not a town was given, and it follows any street address elements.
                    if (!string.IsNullOrEmpty(lstb.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert)) {
                        SetTagValue(ref xmlnodeAdresse, xmldocXML.CreateElement("PostfachOrt"), lstb.Value.Felder["Arbeitnehmer.Adresse.PostfachOrt"].Wert, null);
                        SetTagValue(ref xmlnodeAdresse, xmldocXML.CreateElement("Postfach"), lstb.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert, null);
                        SetTagValue(ref xmlnodeAdresse, xmldocXML.CreateElement("PostfachPLZ"), lstb.Value.Felder["Arbeitnehmer.Adresse.PostfachPLZ"].Wert, null);
                    }
                    // Adresse is attached only if some child was written, so an employee with no
                    // address data gets no Adresse element.
                    if (xmlnodeAdresse.HasChildNodes)
                        xmlnodePerson.AppendChild(xmlnodeAdresse);
                    #endregion
                    xmlnodeAllgemein.AppendChild(xmlnodePerson);
                    #endregion
                    // Appended after Dauer, so the certificate's children read Dauer then
                    // Allgemein.
                    xmlnodeLohnsteuerbescheinigung.AppendChild(xmlnodeAllgemein);
                    #endregion
                    #region Besteuerungsmerkmale
                    XmlNode xmlnodeBesteuerungsmerkmale = xmldocXML.CreateElement("Besteuerungsmerkmale");
                    // One ELStAM block per month 1 to 12, each only when that month has a
                    // gueltig_ab value. For example, values in months 1 and 7 give two ELStAM
                    // elements in month order.
                    for (int monat = 1; monat <= 12; monat++) {
                        if (!string.IsNullOrEmpty(lstb.Value.Felder["ELStAM", monat].Eigenschaften["gueltig_ab"].Wert)) {
                            XmlNode xmlnodeELStAM = xmldocXML.CreateElement("ELStAM");
                            SetAttributValue(ref xmlnodeBesteuerungsmerkmale, ref xmlnodeELStAM, xmldocXML.CreateAttribute("gueltig_ab"), lstb.Value.Felder["ELStAM", monat].Eigenschaften["gueltig_ab"].Wert, null);
                            XmlNode xmlnodeSteuerklasse = xmldocXML.CreateElement("Steuerklasse");
                            // The Steuerklasse text is set first and then the faktor attribute.
                            // The element is kept if either one has a value; with only a factor it
                            // is an element with an attribute and no text.
                            SetTagValue(ref xmlnodeELStAM, xmlnodeSteuerklasse, lstb.Value.Felder["Steuerklasse", monat].Wert, null);
                            SetAttributValue(ref xmlnodeELStAM, ref xmlnodeSteuerklasse, xmldocXML.CreateAttribute("faktor"), lstb.Value.Felder["Steuerklasse", monat].Eigenschaften["faktor"].Wert, null);
                            if (!string.IsNullOrEmpty(lstb.Value.Felder["Kinder", monat].Wert)) {
                                SetTagValue(ref xmlnodeELStAM, xmldocXML.CreateElement("Kinder"), lstb.Value.Felder["Kinder", monat].Wert, null);
                            }
                            // Kirchensteuerabzug has no text and is attached only through its
                            // attributes. The outer check on konfession makes sure the first call
                            // attaches it, while ehegkonfession is added only when non-empty.
                            if (!string.IsNullOrEmpty(lstb.Value.Felder["Kirchensteuerabzug", monat].Eigenschaften["konfession"].Wert)) {
                                xmlnodeRoot = xmldocXML.CreateElement("Kirchensteuerabzug");
                                SetAttributValue(ref xmlnodeELStAM, ref xmlnodeRoot, xmldocXML.CreateAttribute("konfession"), lstb.Value.Felder["Kirchensteuerabzug", monat].Eigenschaften["konfession"].Wert, null);
                                SetAttributValue(ref xmlnodeELStAM, ref xmlnodeRoot, xmldocXML.CreateAttribute("ehegkonfession"), lstb.Value.Felder["Kirchensteuerabzug", monat].Eigenschaften["ehegkonfession"].Wert, null);
                            }
                            // Steuerfreibetrag is emitted only when a yearly amount exists. Each
                            // of the four period attributes is then added independently, skipping
                            // any that are empty.
                            if (!string.IsNullOrEmpty(lstb.Value.Felder["Steuerfreibetrag", monat].Eigenschaften["jahr"].Wert)) {
                                XmlNode xmlnodeSteuerfreibetrag = xmldocXML.CreateElement("Steuerfreibetrag");
                                SetAttributValue(ref xmlnodeELStAM, ref xmlnodeSteuerfreibetrag, xmldocXML.CreateAttribute("jahr"), lstb.Value.Felder["Steuerfreibetrag", monat].Eigenschaften["jahr"].Wert, null);
                                SetAttributValue(ref xmlnodeELStAM, ref xmlnodeSteuerfreibetrag, xmldocXML.CreateAttribute("monat"), lstb.Value.Felder["Steuerfreibetrag", monat].Eigenschaften["monat"].Wert, null);
                                SetAttributValue(ref xmlnodeELStAM, ref xmlnodeSteuerfreibetrag, xmldocXML.CreateAttribute("woche"), lstb.Value.Felder["Steuerfreibetrag", monat].Eigenschaften["woche"].Wert, null);
                                SetAttributValue(ref xmlnodeELStAM, ref xmlnodeSteuerfreibetrag, xmldocXML.CreateAttribute("tag"), lstb.Value.Felder["Steuerfreibetrag", monat].Eigenschaften["tag"].Wert, null);
                            }
                            // Hinzurechnungsbetrag follows the same pattern: it is gated on the
                            // yearly attribute, and its other period attributes are optional.
                            if (!string.IsNullOrEmpty(lstb.Value.Felder["Hinzurechnungsbetrag", monat].Eigenschaften["jahr"].Wert)) {
                                XmlNode xmlnodeHinzurechnungsbetrag = xmldocXML.CreateElement("Hinzurechnungsbetrag");
                                SetAttributValue(ref xmlnodeELStAM, ref xmlnodeHinzurechnungsbetrag, xmldocXML.CreateAttribute("jahr"), lstb.Value.Felder["Hinzurechnungsbetrag", monat].Eigenschaften["jahr"].Wert, null);
                                SetAttributValue(ref xmlnodeELStAM, ref xmlnodeHinzurechnungsbetrag, xmldocXML.CreateAttribute("monat"), lstb.Value.Felder["Hinzurechnungsbetrag", monat].Eigenschaften["monat"].Wert, null);
                                SetAttributValue(ref xmlnodeELStAM, ref xmlnodeHinzurechnungsbetrag, xmldocXML.CreateAttribute("woche"), lstb.Value.Felder["Hinzurechnungsbetrag", monat].Eigenschaften["woche"].Wert, null);
                                SetAttributValue(ref xmlnodeELStAM, ref xmlnodeHinzurechnungsbetrag, xmldocXML.CreateAttribute("tag"), lstb.Value.Felder["Hinzurechnungsbetrag", monat].Eigenschaften["tag"].Wert, null);
                            }
                            xmlnodeBesteuerungsmerkmale.AppendChild(xmlnodeELStAM);
                        }
                    }
                    // Besteuerungsmerkmale is appended even when no month qualified, so an empty
                    // element is possible.
                    xmlnodeLohnsteuerbescheinigung.AppendChild(xmlnodeBesteuerungsmerkmale);
                    #endregion
                    #region Besteuerungsgrundlagen
                    // Element order inside Besteuerungsgrundlagen is exactly the call order below.
                    // Each scalar value is left out when empty, since no defaults are given.
                    XmlNode xmlnodeBesteuerungsgrundlagen = xmldocXML.CreateElement("Besteuerungsgrundlagen");
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("AnzahlU"), lstb.Value.Felder["AnzahlU"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("BruttoArbLohn"), lstb.Value.Felder["BruttoArbLohn"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("LSteuer"), lstb.Value.Felder["LSteuer"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("Soli"), lstb.Value.Felder["Soli"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("ArbnKiSteuer"), lstb.Value.Felder["ArbnKiSteuer"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("EhegKiSteuer"), lstb.Value.Felder["EhegKiSteuer"].Wert, null);
                    // Up to twelve indexed VBez entries, each gated on its jahr attribute. Once
                    // the element is attached by the first attribute, the text call moves it to
                    // the end.
                    for (int monat = 1; monat <= 12; monat++) {
                        if (!string.IsNullOrEmpty(lstb.Value.Felder["VBez", monat].Eigenschaften["jahr"].Wert)) {
                            XmlNode xmlnodeVBez = xmldocXML.CreateElement("VBez");
                            SetAttributValue(ref xmlnodeBesteuerungsgrundlagen, ref xmlnodeVBez, xmldocXML.CreateAttribute("jahr"), lstb.Value.Felder["VBez", monat].Eigenschaften["jahr"].Wert, null);
                            SetAttributValue(ref xmlnodeBesteuerungsgrundlagen, ref xmlnodeVBez, xmldocXML.CreateAttribute("beginn"), lstb.Value.Felder["VBez", monat].Eigenschaften["beginn"].Wert, null);
                            SetAttributValue(ref xmlnodeBesteuerungsgrundlagen, ref xmlnodeVBez, xmldocXML.CreateAttribute("ende"), lstb.Value.Felder["VBez", monat].Eigenschaften["ende"].Wert, null);
                            SetAttributValue(ref xmlnodeBesteuerungsgrundlagen, ref xmlnodeVBez, xmldocXML.CreateAttribute("bmgfreibetrag"), lstb.Value.Felder["VBez", monat].Eigenschaften["bmgfreibetrag"].Wert, null);
                            SetAttributValue(ref xmlnodeBesteuerungsgrundlagen, ref xmlnodeVBez, xmldocXML.CreateAttribute("einmversbezug"), lstb.Value.Felder["VBez", monat].Eigenschaften["einmversbezug"].Wert, null);
                            SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmlnodeVBez, lstb.Value.Felder["VBez", monat].Wert, null);
                        }
                    }
                    // Up to twelve indexed ErmStVBezMKalJahr entries, each present only when its
                    // jahr attribute has a value.
                    for (int monat = 1; monat <= 12; monat++) {
                        if (!string.IsNullOrEmpty(lstb.Value.Felder["ErmStVBezMKalJahr", monat].Eigenschaften["jahr"].Wert)) {
                            XmlNode xmlnodeErmStVBezMKalJahr = xmldocXML.CreateElement("ErmStVBezMKalJahr");
                            SetAttributValue(ref xmlnodeBesteuerungsgrundlagen, ref xmlnodeErmStVBezMKalJahr, xmldocXML.CreateAttribute("jahr"), lstb.Value.Felder["ErmStVBezMKalJahr", monat].Eigenschaften["jahr"].Wert, null);
                            SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmlnodeErmStVBezMKalJahr, lstb.Value.Felder["ErmStVBezMKalJahr", monat].Wert, null);
                        }
                    }
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("ErmStBetrMKalJahr"), lstb.Value.Felder["ErmStBetrMKalJahr"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("LSteuerMKalJahr"), lstb.Value.Felder["LSteuerMKalJahr"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("SoliMKalJahr"), lstb.Value.Felder["SoliMKalJahr"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("KiSteuerArbnMKalJahr"), lstb.Value.Felder["KiSteuerArbnMKalJahr"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("KiSteuerEhegMKalJahr"), lstb.Value.Felder["KiSteuerEhegMKalJahr"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("KurzArbGeld"), lstb.Value.Felder["KurzArbGeld"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("StFreiArbLohnDBA"), lstb.Value.Felder["StFreiArbLohnDBA"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("StFreiArbLohnATE"), lstb.Value.Felder["StFreiArbLohnATE"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("StFreiArbgLeistg"), lstb.Value.Felder["StFreiArbgLeistg"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("PauschArbgLeistg"), lstb.Value.Felder["PauschArbgLeistg"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("StPflichtArbLohnMKalJahr"), lstb.Value.Felder["StPflichtArbLohnMKalJahr"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("StFreiVerpfleg"), lstb.Value.Felder["StFreiVerpfleg"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("StFreiDopHaushalt"), lstb.Value.Felder["StFreiDopHaushalt"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("ArbgAnteilRenVers"), lstb.Value.Felder["ArbgAnteilRenVers"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("ArbgAnteilBerufsVers"), lstb.Value.Felder["ArbgAnteilBerufsVers"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("ArbnAnteilRenVers"), lstb.Value.Felder["ArbnAnteilRenVers"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("ArbnAnteilBerufsVers"), lstb.Value.Felder["ArbnAnteilBerufsVers"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("StFreiGeKrankVers"), lstb.Value.Felder["StFreiGeKrankVers"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("StFreiPrKrankVers"), lstb.Value.Felder["StFreiPrKrankVers"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("StFreiGePflegeVers"), lstb.Value.Felder["StFreiGePflegeVers"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("ArbnAnteilKrankVers"), lstb.Value.Felder["ArbnAnteilKrankVers"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("ArbnAnteilPflegVers"), lstb.Value.Felder["ArbnAnteilPflegVers"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("ArbnAnteilArblVers"), lstb.Value.Felder["ArbnAnteilArblVers"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("BeitrPrKrankVers"), lstb.Value.Felder["BeitrPrKrankVers"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("AusgezKinderGeld"), lstb.Value.Felder["AusgezKinderGeld"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("Grossbuchstaben"), lstb.Value.Felder["Grossbuchstaben"].Wert, null);
                    // Only two Kammerbeitrag slots are read, each gated on its bundesland
                    // attribute.
                    for (int knr = 1; knr <= 2; knr++) {
                        if (!string.IsNullOrEmpty(lstb.Value.Felder["Kammerbeitrag", knr].Eigenschaften["bundesland"].Wert)) {
                            XmlNode xmlnodeKammerbeitrag = xmldocXML.CreateElement("Kammerbeitrag");
                            SetAttributValue(ref xmlnodeBesteuerungsgrundlagen, ref xmlnodeKammerbeitrag, xmldocXML.CreateAttribute("bundesland"), lstb.Value.Felder["Kammerbeitrag", knr].Eigenschaften["bundesland"].Wert, null);
                            SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmlnodeKammerbeitrag, lstb.Value.Felder["Kammerbeitrag", knr].Wert, null);
                        }
                    }
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("ArbnAnteilWBUmlage"), lstb.Value.Felder["ArbnAnteilWBUmlage"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("ArbgAnteilZusatzVers"), lstb.Value.Felder["ArbgAnteilZusatzVers"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("ArbnAnteilZusatzVers"), lstb.Value.Felder["ArbnAnteilZusatzVers"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("AnzahlArbTag"), lstb.Value.Felder["AnzahlArbTag"].Wert, null);
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("StFreiFahrtKAusw"), lstb.Value.Felder["StFreiFahrtKAusw"].Wert, null);
                    // Same indexed pattern as ErmStVBezMKalJahr, using the NErmStVBezMKalJahr
                    // fields.
                    for (int monat = 1; monat <= 12; monat++) {
                        if (!string.IsNullOrEmpty(lstb.Value.Felder["NErmStVBezMKalJahr", monat].Eigenschaften["jahr"].Wert)) {
                            XmlNode xmlnodeNErmStVBezMKalJahr = xmldocXML.CreateElement("NErmStVBezMKalJahr");
                            SetAttributValue(ref xmlnodeBesteuerungsgrundlagen, ref xmlnodeNErmStVBezMKalJahr, xmldocXML.CreateAttribute("jahr"), lstb.Value.Felder["NErmStVBezMKalJahr", monat].Eigenschaften["jahr"].Wert, null);
                            SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmlnodeNErmStVBezMKalJahr, lstb.Value.Felder["NErmStVBezMKalJahr", monat].Wert, null);
                        }
                    }
                    SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmldocXML.CreateElement("StFreiArbgZuschBerufsVers"), lstb.Value.Felder["StFreiArbgZuschBerufsVers"].Wert, null);
                    // Up to ten named Wert entries are written, one per index whose name attribute
                    // is set. The index only sets the output order.
                    for (int knr = 1; knr <= 10; knr++) {
                        if (!string.IsNullOrEmpty(lstb.Value.Felder["Wert", knr].Eigenschaften["name"].Wert)) {
                            XmlNode xmlnodeWert = xmldocXML.CreateElement("Wert");
                            SetAttributValue(ref xmlnodeBesteuerungsgrundlagen, ref xmlnodeWert, xmldocXML.CreateAttribute("name"), lstb.Value.Felder["Wert", knr].Eigenschaften["name"].Wert, null);
                            SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmlnodeWert, lstb.Value.Felder["Wert", knr].Wert, null);
                        }
                    }
                    // Up to ten named Text entries are written, in the same way as the Wert
                    // entries.
                    for (int knr = 1; knr <= 10; knr++) {
                        if (!string.IsNullOrEmpty(lstb.Value.Felder["Text", knr].Eigenschaften["name"].Wert)) {
                            XmlNode xmlnodeText = xmldocXML.CreateElement("Text");
                            SetAttributValue(ref xmlnodeBesteuerungsgrundlagen, ref xmlnodeText, xmldocXML.CreateAttribute("name"), lstb.Value.Felder["Text", knr].Eigenschaften["name"].Wert, null);
                            SetTagValue(ref xmlnodeBesteuerungsgrundlagen, xmlnodeText, lstb.Value.Felder["Text", knr].Wert, null);
                        }
                    }
                    #region Arbeitgeber
                    // The employer block is built detached and attached at the end of
                    // Besteuerungsgrundlagen. The stored Arbeitgeber.* fields map onto
                    // ArbG-prefixed element names.
                    XmlNode xmlnodeArbeitgeber = xmldocXML.CreateElement("Arbeitgeber");
                    SetTagValue(ref xmlnodeArbeitgeber, xmldocXML.CreateElement("ArbGName"), lstb.Value.Felder["Arbeitgeber.Name"].Wert, null);
                    SetTagValue(ref xmlnodeArbeitgeber, xmldocXML.CreateElement("ArbGFANr"), lstb.Value.Felder["Arbeitgeber.FANr"].Wert, null);
                    SetTagValue(ref xmlnodeArbeitgeber, xmldocXML.CreateElement("ArbGFAName"), lstb.Value.Felder["Arbeitgeber.FAName"].Wert, null);
                    SetTagValue(ref xmlnodeArbeitgeber, xmldocXML.CreateElement("ArbGStNr"), lstb.Value.Felder["Arbeitgeber.StNr"].Wert, null);
                    #region Adresse
                    XmlNode xmlnodeArbeitgeberAdresse = xmldocXML.CreateElement("Adresse");
                    // With a town set, the street fields and PLZ or AuslandsPLZ are written,
                    // followed by the post-box group only if PostfachOrt is set. Without a town,
                    // only the post-box group is written. In both cases a stored Postfach gives
                    // Postfach plus PostfachPLZ; otherwise the GKPLZ field is used.
                    if (!string.IsNullOrEmpty(lstb.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert)) {
                        SetTagValue(ref xmlnodeArbeitgeberAdresse, xmldocXML.CreateElement("Str"), lstb.Value.Felder["Arbeitgeber.Adresse.Str"].Wert, null);
                        SetTagValue(ref xmlnodeArbeitgeberAdresse, xmldocXML.CreateElement("Hausnummer"), lstb.Value.Felder["Arbeitgeber.Adresse.Hausnummer"].Wert, null);
                        SetTagValue(ref xmlnodeArbeitgeberAdresse, xmldocXML.CreateElement("HNrZusatz"), lstb.Value.Felder["Arbeitgeber.Adresse.HNrZusatz"].Wert, null);
                        SetTagValue(ref xmlnodeArbeitgeberAdresse, xmldocXML.CreateElement("Anschriftenzusatz"), lstb.Value.Felder["Arbeitgeber.Adresse.Anschriftenzusatz"].Wert, null);
                        SetTagValue(ref xmlnodeArbeitgeberAdresse, xmldocXML.CreateElement("Ort"), lstb.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert, null);
                        if (!string.IsNullOrEmpty(lstb.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert)) {
                            SetTagValue(ref xmlnodeArbeitgeberAdresse, xmldocXML.CreateElement("PLZ"), lstb.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert, null);
                        } else if (!string.IsNullOrEmpty(lstb.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert) || !string.IsNullOrEmpty(lstb.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert)) {
                            xmlnodeRoot = xmldocXML.CreateElement("AuslandsPLZ");
                            SetAttributValue(ref xmlnodeArbeitgeberAdresse, ref xmlnodeRoot, xmldocXML.CreateAttribute("laenderkennzeichen"), lstb.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert, null);
                            SetTagValue(ref xmlnodeArbeitgeberAdresse, xmlnodeRoot, lstb.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert, null);
                            xmlnodeArbeitgeberAdresse.AppendChild(xmlnodeRoot);
                        }
                        if (!string.IsNullOrEmpty(lstb.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert)) {
                            SetTagValue(ref xmlnodeArbeitgeberAdresse, xmldocXML.CreateElement("PostfachOrt"), lstb.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);
                            if (!string.IsNullOrEmpty(lstb.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert)) {
                                SetTagValue(ref xmlnodeArbeitgeberAdresse, xmldocXML.CreateElement("Postfach"), lstb.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
                                SetTagValue(ref xmlnodeArbeitgeberAdresse, xmldocXML.CreateElement("PostfachPLZ"), lstb.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
                            } else {
                                SetTagValue(ref xmlnodeArbeitgeberAdresse, xmldocXML.CreateElement("GKPLZ"), lstb.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
                            }
                        }
                    } else {
                        // Without a town, PostfachOrt is still attempted unconditionally and
                        // simply omitted when empty. The Postfach or GKPLZ choice follows the same
                        // rule as above.
                        SetTagValue(ref xmlnodeArbeitgeberAdresse, xmldocXML.CreateElement("PostfachOrt"), lstb.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);
                        if (!string.IsNullOrEmpty(lstb.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert)) {
                            SetTagValue(ref xmlnodeArbeitgeberAdresse, xmldocXML.CreateElement("Postfach"), lstb.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
                            SetTagValue(ref xmlnodeArbeitgeberAdresse, xmldocXML.CreateElement("PostfachPLZ"), lstb.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
                        } else {
                            SetTagValue(ref xmlnodeArbeitgeberAdresse, xmldocXML.CreateElement("GKPLZ"), lstb.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
                        }
                    }
                    // The employer Adresse is always appended, so it may appear with no children.
                    xmlnodeArbeitgeber.AppendChild(xmlnodeArbeitgeberAdresse);
                    #endregion
                    xmlnodeBesteuerungsgrundlagen.AppendChild(xmlnodeArbeitgeber);
                    #endregion
                    // Appended after Besteuerungsmerkmale, which completes the child order Dauer,
                    // Allgemein, Besteuerungsmerkmale, Besteuerungsgrundlagen.
                    xmlnodeLohnsteuerbescheinigung.AppendChild(xmlnodeBesteuerungsgrundlagen);
                    #endregion
                }
                #endregion
            }
            #endregion

            #region Abschlußarbeiten
            // The declaration and root were attached at the start, so this test passes whenever
            // execution reaches it. A run that gets this far therefore stores the text and returns
            // true.
            if (xmldocXML.InnerXml.Length > 0) {
                _xmlString = xmldocXML.InnerXml;
                if (!string.IsNullOrEmpty(_xmlString)) {
                    boolResult = true;
                }
            }
            #endregion
            return boolResult;
        }
        /// <summary>
        /// Sets the child's text from tagValue, or from defaultValue when tagValue is empty, and
        /// attaches the child to the parent. Attaching happens only when the resulting text is
        /// non-empty or the child is named AuslandsPLZ. The return value reports whether it
        /// attached, but CreateXML ignores it. Neither reference is reassigned inside.
        /// </summary>
        private bool SetTagValue(ref XmlNode parentNode, XmlNode childNode, string tagValue, string defaultValue) {
            bool boolResult = false;
            if (parentNode != null && childNode != null) {
                if (!string.IsNullOrEmpty(tagValue)) {
                    // Assigning InnerText replaces any existing child content of the element,
                    // while attributes added earlier stay in place.
                    childNode.InnerText = tagValue;
                } else if (!string.IsNullOrEmpty(defaultValue)) {
                    childNode.InnerText = defaultValue;
                }
                // AuslandsPLZ is exempt from the empty-text rule so that an element carrying only
                // its country code attribute is still written.
                if (childNode.Name == "AuslandsPLZ") {
                    parentNode.AppendChild(childNode);
                    boolResult = true;
                } else if (!string.IsNullOrEmpty(childNode.InnerText)) {
                    parentNode.AppendChild(childNode);
                    boolResult = true;
                }
            }
            return boolResult;
        }
        /// <summary>
        /// Gives the attribute the stored value or the fallback and, if that is non-empty, adds it
        /// to the child and appends the child to the parent. When the child is already under that
        /// parent, the append only moves it to the last position. With both values empty, this call
        /// attaches nothing.
        /// </summary>
        private bool SetAttributValue(ref XmlNode parentNode, ref XmlNode childNode, XmlAttribute attribute, string attributeValue, string defaultValue) {
            bool boolResult = false;
            if (parentNode != null && childNode != null && attribute != null) {
                if (!string.IsNullOrEmpty(attributeValue)) {
                    attribute.Value = attributeValue;
                } else if (!string.IsNullOrEmpty(defaultValue)) {
                    attribute.Value = defaultValue;
                }
                // A freshly created attribute has an empty value, so this test fails when neither
                // the stored value nor the default supplied text.
                if (!string.IsNullOrEmpty(attribute.Value)) {
                    childNode.Attributes.Append(attribute);
                    parentNode.AppendChild(childNode);
                    boolResult = true;
                }
            }
            return boolResult;
        }
        #endregion
        #region Eigenschaften
        /// <summary>
        /// Must be assigned before CreateXML is called, because CreateXML reads every value from
        /// this object.
        /// </summary>
        public ElsterLib Elster {
            get {
                return _elster;
            }
            set {
                _elster = value;
            }
        }
        /// <summary>
        /// Holds the serialized XML after a successful CreateXML run. It stays at its previous
        /// value if that run throws.
        /// </summary>
        public string XMLString {
            get {
                return _xmlString;
            }
            set {
                _xmlString = value;
            }
        }
        #endregion
    }
}
