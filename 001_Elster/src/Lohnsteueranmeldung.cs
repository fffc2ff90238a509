/*
 * Builds a wage tax filing XML document from the field collections of an ElsterLib object and
 * keeps the result as a string in XMLString. CreateXML first writes the transfer header fields. It
 * then writes each Nutzdaten block: its header, and a Steuerfall for every LStA entry in it. Each
 * new node goes to CommonMethods through two small helpers, together with its field value and an
 * optional default. Elster must be assigned before CreateXML is called. The tax year taken from
 * the LStA entry with key "1" picks the attribute layout, and it is also inserted into the
 * finished XML text in place of the "[xmlns]" and "[version]" placeholders.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Xml;

using System.Windows.Forms;

using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// ComVisible(false) keeps this class out of COM. An instance holds one ElsterLib input and the
    /// XML text built from it, and each CreateXML call rebuilds that text and overwrites _xmlString
    /// and _taxYear.
    /// </summary>
    [ComVisible(false)]
    public class Lohnsteueranmeldung
    {
        /// <summary>
        /// Stored for callers through MasterFile only; CreateXML never reads it.
        /// </summary>
        private String _masterFile;
        /// <summary>
        /// Every field value comes from here, and CreateXML dereferences it at once, so a null here
        /// ends the call with a NullReferenceException.
        /// </summary>
        private ElsterLib _elster;
        /// <summary>
        /// Written by CreateXML after the placeholder replacement; callers can also set it directly
        /// through XMLString.
        /// </summary>
        private String _xmlString;
        private String _numberOfLicense;

        /// <summary>
        /// Year text from the Jahr field of LStAen entry "1" in the most recently enumerated block.
        /// It is parsed as an integer to choose the layout and is inserted as text into the
        /// namespace and version.
        /// </summary>
        private string _taxYear = String.Empty;
        /// <summary>
        /// Reset at the start of CreateXML along with _taxYear; no other line in this class assigns
        /// these three.
        /// </summary>
        private string _taxPeriod = String.Empty;
        private string _taxType = String.Empty;
        private string _taxNumber = String.Empty;

        public Lohnsteueranmeldung()
        {
        }

        /// <summary>
        /// Builds the whole document from scratch on every call. It returns true when the final
        /// string is non-empty. A Jahr value that is not an integer makes Convert.ToInt32 throw a
        /// FormatException, and nothing here catches it.
        /// </summary>
        public bool CreateXML()
        {
            Boolean success = false;
            int i = 0;

            // Cleared first so that values from an earlier call do not carry over into this one.
            _taxYear = String.Empty;
            _taxPeriod = String.Empty;
            _taxType = String.Empty;
            _taxNumber = String.Empty;

            // Abhängigkeit: Kennzahl <-> Bezeichnung
            String[] feldNamen = {"Kz01", "Kz02", "Kz03", "Kz04", "Kz05", "Kz06", "Kz07", "Kz08", "Kz09",
                                  "Kz10", "Kz11", "Kz12", "Kz13", "Kz14", "Kz15", "Kz16", "Kz17", "Kz18",
                                  "Kz19", "Kz20", "Kz21", "Kz22", "Kz23", "Kz23_Begruendung", "Kz24", "Kz25",
                                  "Kz26", "Kz27", "Kz28", "Kz29", "Kz30", "Kz31", "Kz32", "Kz33", "Kz34", "Kz35",
                                  "Kz36", "Kz37", "Kz38", "Kz39", "Kz40", "Kz41", "Kz42_Vorjahr", "Kz42_lfdJahr", "Kz42_Folgejahr",
                                  "Kz42", "Kz43", "Kz44", "Kz45", "Kz46", "Kz47", "Kz48", "Kz49_Vorjahr", "Kz49_lfdJahr",
                                  "Kz49_Folgejahr", "Kz49", "Kz50", "Kz51", "Kz52", "Kz53", "Kz54", "Kz55", "Kz56", "Kz57",
                                  "Kz58", "Kz59", "Kz60", "Kz61_Vorjahr", "Kz61_lfdJahr", "Kz61_Folgejahr", "Kz61", "Kz62_Vorjahr", "Kz62_lfdJahr",
                                  "Kz62_Folgejahr", "Kz62", "Kz63_Vorjahr", "Kz63_lfdJahr", "Kz63_Folgejahr", "Kz63", "Kz64_Vorjahr", "Kz64_lfdJahr",
                                  "Kz64_Folgejahr", "Kz64", "Kz65_Vorjahr", "Kz65_lfdJahr", "Kz65_Folgejahr", "Kz65", "Kz66_Vorjahr", "Kz66_lfdJahr",
                                  "Kz66_Folgejahr", "Kz66", "Kz67_Vorjahr", "Kz67_lfdJahr", "Kz67_Folgejahr", "Kz67", "Kz68_Vorjahr", "Kz68_lfdJahr",
                                  "Kz68_Folgejahr", "Kz68", "Kz69", "Kz70", "Kz71", "Kz72_Vorjahr", "Kz72_lfdJahr", "Kz72_Folgejahr",
                                  "Kz72", "Kz73_Vorjahr", "Kz73_lfdJahr", "Kz73_Folgejahr", "Kz73", "Kz74_Vorjahr", "Kz74_lfdJahr",
                                  "Kz74_Folgejahr", "Kz74", "Kz75", "Kz76", "Kz77", "Kz78_Vorjahr", "Kz78_lfdJahr", "Kz78_Folgejahr", "Kz78",
                                  "Kz79", "Kz80", "Kz81", "Kz82", "Kz83", "Kz84", "Kz85", "Kz86", "Kz87", "Kz88",
                                  "Kz89", "Kz90", "Kz91", "Kz92", "Kz93", "Kz94", "Kz95", "Kz96", "Kz97", "Kz98",
                                  "Kz99", "*"
            };

            XmlDocument xmlDoc = new XmlDocument();

            // InnerXml includes this declaration, so the document text is not empty when the
            // length check runs at the end.
            XmlNode xmlDeclaration = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
            xmlDoc.AppendChild(xmlDeclaration);

            // Elster
            XmlNode elsterNode = xmlDoc.CreateElement("Elster");
            // Created as an ordinary attribute named xmlns, so the namespace shows up in the
            // serialized text while the elements themselves are created without a namespace URI.
            XmlAttribute namespaceDeclaration = xmlDoc.CreateAttribute("xmlns");
            namespaceDeclaration.Value = "http://www.elster.de/elsterxml/schema/v11";

            elsterNode.Attributes.Append(namespaceDeclaration);

            xmlDoc.AppendChild(elsterNode);

            // Transferheader
            XmlNode transferHeaderNode = xmlDoc.CreateElement("TransferHeader");

            // Fields are looked up by name. The last argument to each helper is the default handed
            // to CommonMethods along with the field value, for example "ElsterAnmeldung" for
            // Verfahren.
            Felder thFelder = _elster.TransferHeader.Felder;
            // No AppendChild call here attaches transferHeaderNode. Instead it is passed by
            // reference to SetAttributValue together with elsterNode.
            this.SetAttributValue(ref elsterNode, ref transferHeaderNode, xmlDoc.CreateAttribute("version"), thFelder["TransferHeader"].Eigenschaften["version"].Wert, "11");
            this.SetTagValue(ref transferHeaderNode, xmlDoc.CreateElement("Verfahren"), thFelder["Verfahren"].Wert, "ElsterAnmeldung");
            this.SetTagValue(ref transferHeaderNode, xmlDoc.CreateElement("DatenArt"), thFelder["Datenart"].Wert, "LStA");
            this.SetTagValue(ref transferHeaderNode, xmlDoc.CreateElement("Vorgang"), thFelder["Vorgang"].Wert, "send-Auth");
            this.SetTagValue(ref transferHeaderNode, xmlDoc.CreateElement("Testmerker"), thFelder["Testmerker"].Wert);
            this.SetTagValue(ref transferHeaderNode, xmlDoc.CreateElement("HerstellerID"), thFelder["HerstellerID"].Wert);
            this.SetTagValue(ref transferHeaderNode, xmlDoc.CreateElement("DatenLieferant"), thFelder["DatenLieferant"].Wert);

            // Datei is attached to TransferHeader directly, before its three child values are
            // handed to SetTagValue.
            XmlNode dateiNode = xmlDoc.CreateElement("Datei");
            transferHeaderNode.AppendChild(dateiNode);
            this.SetTagValue(ref dateiNode, xmlDoc.CreateElement("Verschluesselung"), thFelder["Datei.Verschluesselung"].Wert, "CMSEncryptedData");
            this.SetTagValue(ref dateiNode, xmlDoc.CreateElement("Kompression"), thFelder["Datei.Kompression"].Wert, "GZIP");
            this.SetTagValue(ref dateiNode, xmlDoc.CreateElement("TransportSchluessel"), thFelder["Datei.TransportSchluessel"].Wert);

            this.SetTagValue(ref transferHeaderNode, xmlDoc.CreateElement("VersionClient"), thFelder["VersionClient"].Wert);

            // Field name that is combined with a running index to read the numbered Info values.
            String sInfo = "Info";

            i = 1;

            // Zusatz is added only when the first Info value is non-empty. The loop reads index 1,
            // 2, 3 and so on and stops at the first null or empty value, so a gap ends the list.
            // For example, with 1 and 2 set, 3 empty and 4 set, two Info tags are passed and index
            // 4 is never read.
            if (!String.IsNullOrEmpty(thFelder[sInfo, i].Wert))
            {
                XmlNode zusatzNode = xmlDoc.CreateElement("Zusatz");
                transferHeaderNode.AppendChild(zusatzNode);

                for (; !String.IsNullOrEmpty(thFelder[sInfo, i].Wert); i++)
                {
                    this.SetTagValue(ref zusatzNode, xmlDoc.CreateElement(sInfo), thFelder[sInfo, i].Wert);
                }
            }

            // DatenTeil sits directly under the root. Each Nutzdaten block gets its own
            // Nutzdatenblock child, in the collection's enumeration order.
            XmlNode datenTeilNode = xmlDoc.CreateElement("DatenTeil");
            elsterNode.AppendChild(datenTeilNode);

            foreach (KeyValuePair<String, NutzdatenBlock> nutzdatenBlock in _elster.Datenteil.NutzdatenBloecke)
            {
                XmlNode nutzdatenBlockNode = xmlDoc.CreateElement("Nutzdatenblock");
                datenTeilNode.AppendChild(nutzdatenBlockNode);

                // Nutzdatenblock
                XmlNode nutzdatenHeaderNode = xmlDoc.CreateElement("NutzdatenHeader");

                // Header fields are read from the current block, so every block can carry its own
                // ticket, recipient and product data.
                Felder nhFelder = nutzdatenBlock.Value.NutzdatenHeader.Felder;
                this.SetAttributValue(ref nutzdatenBlockNode, ref nutzdatenHeaderNode, xmlDoc.CreateAttribute("version"), nhFelder["NutzdatenHeader"].Eigenschaften["version"].Wert, "11");
                this.SetTagValue(ref nutzdatenHeaderNode, xmlDoc.CreateElement("NutzdatenTicket"), nhFelder["NutzdatenTicket"].Wert);

                // Empfaenger gets its id attribute (default "F") and its text through the helpers.
                // The AppendChild below then places it under NutzdatenHeader. If a helper had
                // already attached it there, AppendChild moves it to the end of the child list
                // rather than adding it twice.
                XmlNode recieverNode = xmlDoc.CreateElement("Empfaenger");
                this.SetAttributValue(ref nutzdatenHeaderNode, ref recieverNode, xmlDoc.CreateAttribute("id"), nhFelder["Empfaenger"].Eigenschaften["id"].Wert, "F");
                this.SetTagValue(ref nutzdatenHeaderNode, recieverNode, nhFelder["Empfaenger"].Wert);

                nutzdatenHeaderNode.AppendChild(recieverNode);

                // Hersteller
                XmlNode produzentNode = xmlDoc.CreateElement("Hersteller");
                nutzdatenHeaderNode.AppendChild(produzentNode);

                this.SetTagValue(ref produzentNode, xmlDoc.CreateElement("ProduktName"), nhFelder["Hersteller.ProduktName"].Wert);
                this.SetTagValue(ref produzentNode, xmlDoc.CreateElement("ProduktVersion"), nhFelder["Hersteller.ProduktVersion"].Wert);

                // Informationen zum Datenversender.
                this.SetTagValue(ref nutzdatenHeaderNode, xmlDoc.CreateElement("DatenLieferant"), nhFelder["DatenLieferant"].Wert);

                // The Info index restarts for this block's header.
                i = 1;

                // Unlike the transfer header, this check tests only for null. An empty Info 1
                // still creates a Zusatz element, and the loop then adds nothing to it because it
                // stops on null or empty.
                if (nhFelder[sInfo, i].Wert != null)
                {
                    XmlNode zusatzNode = xmlDoc.CreateElement("Zusatz");
                    nutzdatenHeaderNode.AppendChild(zusatzNode);

                    for (; !String.IsNullOrEmpty(nhFelder[sInfo, i].Wert); i++)
                    {
                        this.SetTagValue(ref zusatzNode, xmlDoc.CreateElement("Info"), nhFelder[sInfo, i].Wert);
                    }
                }

                // Nutzdaten

                XmlNode nutzdatenNode = xmlDoc.CreateElement("Nutzdaten");
                nutzdatenBlockNode.AppendChild(nutzdatenNode);

                // lstaNode, like nutzdatenHeaderNode, is attached only through the
                // SetAttributValue calls that receive its parent by reference.
                XmlNode lstaNode = xmlDoc.CreateElement("Anmeldungssteuern");

                // Layout choices use the LStAen entry with key "1". Other entries in the block are
                // written in the loop below but do not affect the year.
                Felder lStFelder = nutzdatenBlock.Value.Nutzdaten.LStAen["1"].Felder;

                // Overwritten for every block, so the year used in the final placeholder
                // replacement comes from the last block enumerated.
                _taxYear = lStFelder["Jahr"].Wert;

                // From 2021 on, Anmeldungssteuern gets xmlns and version attributes whose defaults
                // are the placeholders "[xmlns]" and "[version]", and Erstellungsdatum is added
                // once, before DatenLieferant. Before 2021 the attributes are art (default "LStA")
                // and version, and Erstellungsdatum is added per LStA entry, after DatenLieferant.
                if (Convert.ToInt32(_taxYear) >= 2021)
                {
                    this.SetAttributValue(ref nutzdatenNode, ref lstaNode, xmlDoc.CreateAttribute("xmlns"), lStFelder["Anmeldungssteuern"].Eigenschaften["xmlns"].Wert, "[xmlns]");
                    this.SetAttributValue(ref nutzdatenNode, ref lstaNode, xmlDoc.CreateAttribute("version"), lStFelder["Anmeldungssteuern"].Eigenschaften["version"].Wert, "[version]");
                    this.SetTagValue(ref lstaNode, xmlDoc.CreateElement("Erstellungsdatum"), lStFelder["Erstellungsdatum"].Wert);
                }
                else
                {
                    this.SetAttributValue(ref nutzdatenNode, ref lstaNode, xmlDoc.CreateAttribute("art"), lStFelder["Anmeldungssteuern"].Eigenschaften["art"].Wert, "LStA");
                    this.SetAttributValue(ref nutzdatenNode, ref lstaNode, xmlDoc.CreateAttribute("version"), lStFelder["Anmeldungssteuern"].Eigenschaften["version"].Wert, "[version]");
                }

                // Datenlieferant
                XmlNode deliveryDataNode = xmlDoc.CreateElement("DatenLieferant");
                lstaNode.AppendChild(deliveryDataNode);

                // Each LStA entry gets its own Steuerfall element. The year comparison inside uses
                // the _taxYear of this block, not the entry's own Jahr.
                foreach (KeyValuePair<String, LStA> lsta in nutzdatenBlock.Value.Nutzdaten.LStAen)
                {
                    lStFelder = lsta.Value.Felder;

                    this.SetTagValue(ref deliveryDataNode, xmlDoc.CreateElement("Name"), lStFelder["DatenLieferant.Name"].Wert);
                    this.SetTagValue(ref deliveryDataNode, xmlDoc.CreateElement("Strasse"), lStFelder["DatenLieferant.Strasse"].Wert);
                    this.SetTagValue(ref deliveryDataNode, xmlDoc.CreateElement("PLZ"), lStFelder["DatenLieferant.PLZ"].Wert);
                    this.SetTagValue(ref deliveryDataNode, xmlDoc.CreateElement("Ort"), lStFelder["DatenLieferant.Ort"].Wert);
                    this.SetTagValue(ref deliveryDataNode, xmlDoc.CreateElement("Telefon"), lStFelder["DatenLieferant.Telefon"].Wert);
                    this.SetTagValue(ref deliveryDataNode, xmlDoc.CreateElement("Email"), lStFelder["DatenLieferant.Email"].Wert);

                    if (Convert.ToInt32(_taxYear) <= 2020)
                    {
                        this.SetTagValue(ref lstaNode, xmlDoc.CreateElement("Erstellungsdatum"), lStFelder["Erstellungsdatum"].Wert);
                    }

                    XmlNode  caseNode = xmlDoc.CreateElement("Steuerfall");
                    lstaNode.AppendChild(caseNode);

                    // The Berater, Mandant and Unternehmer sections are each created when their
                    // Name field is not null; an empty-string name still creates the section.
                    if (lStFelder["Berater.Name"].Wert != null)
                    {
                        XmlNode xmlBeraterNode = xmlDoc.CreateElement("Berater");
                        caseNode.AppendChild(xmlBeraterNode);

                        this.SetTagValue(ref xmlBeraterNode, xmlDoc.CreateElement("Bezeichnung"), lStFelder["Berater.Bezeichnung"].Wert);
                        this.SetTagValue(ref xmlBeraterNode, xmlDoc.CreateElement("Name"), lStFelder["Berater.Name"].Wert);
                        this.SetTagValue(ref xmlBeraterNode, xmlDoc.CreateElement("Vorname"), lStFelder["Berater.Vorname"].Wert);
                        this.SetTagValue(ref xmlBeraterNode, xmlDoc.CreateElement("Namensvorsatz"), lStFelder["Berater.Namensvorsatz"].Wert);
                        this.SetTagValue(ref xmlBeraterNode, xmlDoc.CreateElement("Namenszusatz"), lStFelder["Berater.Namenszusatz"].Wert);
                        this.SetTagValue(ref xmlBeraterNode, xmlDoc.CreateElement("Str"), lStFelder["Berater.Str"].Wert);
                        this.SetTagValue(ref xmlBeraterNode, xmlDoc.CreateElement("Hausnummer"), lStFelder["Berater.Hausnummer"].Wert);
                        this.SetTagValue(ref xmlBeraterNode, xmlDoc.CreateElement("HNrZusatz"), lStFelder["Berater.HNrZusatz"].Wert);
                        this.SetTagValue(ref xmlBeraterNode, xmlDoc.CreateElement("AnschriftenZusatz"), lStFelder["Berater.AnschriftenZusatz"].Wert);
                        this.SetTagValue(ref xmlBeraterNode, xmlDoc.CreateElement("Ort"), lStFelder["Berater.Ort"].Wert);
                        this.SetTagValue(ref xmlBeraterNode, xmlDoc.CreateElement("PLZ"), lStFelder["Berater.PLZ"].Wert);
                        this.SetTagValue(ref xmlBeraterNode, xmlDoc.CreateElement("AuslandsPLZ"), lStFelder["Berater.AuslandsPLZ"].Wert);
                        this.SetTagValue(ref xmlBeraterNode, xmlDoc.CreateElement("Land"), lStFelder["Berater.Land"].Wert);
                        this.SetTagValue(ref xmlBeraterNode, xmlDoc.CreateElement("PostfachOrt"), lStFelder["Berater.PostfachOrt"].Wert);
                        this.SetTagValue(ref xmlBeraterNode, xmlDoc.CreateElement("Postfach"), lStFelder["Berater.Postfach"].Wert);
                        this.SetTagValue(ref xmlBeraterNode, xmlDoc.CreateElement("PostfachPLZ"), lStFelder["Berater.PostfachPLZ"].Wert);
                        this.SetTagValue(ref xmlBeraterNode, xmlDoc.CreateElement("GKPLZ"), lStFelder["Berater.GKPLZ"].Wert);
                        this.SetTagValue(ref xmlBeraterNode, xmlDoc.CreateElement("Telefon"), lStFelder["Berater.Telefon"].Wert);
                        this.SetTagValue(ref xmlBeraterNode, xmlDoc.CreateElement("Email"), lStFelder["Berater.Email"].Wert);
                    }

                    if (lStFelder["Mandant.Name"].Wert != null)
                    {
                        XmlNode xmlMandantNode = xmlDoc.CreateElement("Mandant");
                        caseNode.AppendChild(xmlMandantNode);

                        this.SetTagValue(ref xmlMandantNode, xmlDoc.CreateElement("Name"), lStFelder["Mandant.Name"].Wert);
                        this.SetTagValue(ref xmlMandantNode, xmlDoc.CreateElement("Vorname"), lStFelder["Mandant.Vorname"].Wert);
                        this.SetTagValue(ref xmlMandantNode, xmlDoc.CreateElement("MandantenNr"), lStFelder["Mandant.MandantenNr"].Wert);

                        // The Bearbeiterkennzeichen element takes the Bearbeitungskennzeichen
                        // field when that is non-empty and otherwise the field named
                        // Bearbeiterkennzeichen.
                        if (!String.IsNullOrEmpty(lStFelder["Mandant.Bearbeitungskennzeichen"].Wert))
                        {
                            this.SetTagValue(ref xmlMandantNode, xmlDoc.CreateElement("Bearbeiterkennzeichen"), lStFelder["Mandant.Bearbeitungskennzeichen"].Wert);
                        }
                        else
                        {
                            this.SetTagValue(ref xmlMandantNode, xmlDoc.CreateElement("Bearbeiterkennzeichen"), lStFelder["Mandant.Bearbeiterkennzeichen"].Wert);
                        }
                    }

                    if (lStFelder["Unternehmer.Name"].Wert != null)
                    {
                        XmlNode xmlUnternehmerNode = xmlDoc.CreateElement("Unternehmer");
                        caseNode.AppendChild(xmlUnternehmerNode);

                        this.SetTagValue(ref xmlUnternehmerNode, xmlDoc.CreateElement("Bezeichnung"), lStFelder["Unternehmer.Bezeichnung"].Wert);
                        this.SetTagValue(ref xmlUnternehmerNode, xmlDoc.CreateElement("Name"), lStFelder["Unternehmer.Name"].Wert);
                        this.SetTagValue(ref xmlUnternehmerNode, xmlDoc.CreateElement("Vorname"), lStFelder["Unternehmer.Vorname"].Wert);
                        this.SetTagValue(ref xmlUnternehmerNode, xmlDoc.CreateElement("Namensvorsatz"), lStFelder["Unternehmer.Namensvorsatz"].Wert);
                        this.SetTagValue(ref xmlUnternehmerNode, xmlDoc.CreateElement("Namenszusatz"), lStFelder["Unternehmer.Namenszusatz"].Wert);
                        this.SetTagValue(ref xmlUnternehmerNode, xmlDoc.CreateElement("Str"), lStFelder["Unternehmer.Str"].Wert);
                        this.SetTagValue(ref xmlUnternehmerNode, xmlDoc.CreateElement("Hausnummer"), lStFelder["Unternehmer.Hausnummer"].Wert);
                        this.SetTagValue(ref xmlUnternehmerNode, xmlDoc.CreateElement("HNrZusatz"), lStFelder["Unternehmer.HNrZusatz"].Wert);
                        this.SetTagValue(ref xmlUnternehmerNode, xmlDoc.CreateElement("AnschriftenZusatz"), lStFelder["Unternehmer.AnschriftenZusatz"].Wert);
                        this.SetTagValue(ref xmlUnternehmerNode, xmlDoc.CreateElement("Ort"), lStFelder["Unternehmer.Ort"].Wert);
                        this.SetTagValue(ref xmlUnternehmerNode, xmlDoc.CreateElement("PLZ"), lStFelder["Unternehmer.PLZ"].Wert);
                        this.SetTagValue(ref xmlUnternehmerNode, xmlDoc.CreateElement("AuslandsPLZ"), lStFelder["Unternehmer.AuslandsPLZ"].Wert);
                        this.SetTagValue(ref xmlUnternehmerNode, xmlDoc.CreateElement("Land"), lStFelder["Unternehmer.Land"].Wert);
                        this.SetTagValue(ref xmlUnternehmerNode, xmlDoc.CreateElement("PostfachOrt"), lStFelder["Unternehmer.PostfachOrt"].Wert);
                        this.SetTagValue(ref xmlUnternehmerNode, xmlDoc.CreateElement("Postfach"), lStFelder["Unternehmer.Postfach"].Wert);
                        this.SetTagValue(ref xmlUnternehmerNode, xmlDoc.CreateElement("PostfachPLZ"), lStFelder["Unternehmer.PostfachPLZ"].Wert);
                        this.SetTagValue(ref xmlUnternehmerNode, xmlDoc.CreateElement("GKPLZ"), lStFelder["Unternehmer.GKPLZ"].Wert);
                        this.SetTagValue(ref xmlUnternehmerNode, xmlDoc.CreateElement("Telefon"), lStFelder["Unternehmer.Telefon"].Wert);
                        this.SetTagValue(ref xmlUnternehmerNode, xmlDoc.CreateElement("Email"), lStFelder["Unternehmer.Email"].Wert);
                    }

                    // Jahr, Zeitraum and Steuernummer are always passed to SetTagValue; the
                    // numbered fields follow in feldNamen order.
                    XmlNode lohnsteueranmeldung = xmlDoc.CreateElement("Lohnsteueranmeldung");
                    caseNode.AppendChild(lohnsteueranmeldung);

                    this.SetTagValue(ref lohnsteueranmeldung, xmlDoc.CreateElement("Jahr"), lStFelder["Jahr"].Wert);
                    this.SetTagValue(ref lohnsteueranmeldung, xmlDoc.CreateElement("Zeitraum"), lStFelder["Zeitraum"].Wert);
                    this.SetTagValue(ref lohnsteueranmeldung, xmlDoc.CreateElement("Steuernummer"), lStFelder["Steuernummer"].Wert);

                    // The index restarts at 0 for each entry. The "*" sentinel at the end of
                    // feldNamen stops the loop; without it the index would run past the end of the
                    // array. Only fields with a non-empty value become elements, named exactly as
                    // in the array (for example Kz42_Vorjahr) and in array order.
                    i = 0;

                    while (feldNamen[i] != "*") 
                    { 
                        if (!String.IsNullOrEmpty(lStFelder[feldNamen[i]].Wert))
                        {
                           this.SetTagValue(ref lohnsteueranmeldung, xmlDoc.CreateElement(feldNamen[i]), lStFelder[feldNamen[i]].Wert);
                        }

                        i++;
                    }    
                }
            }

            // InnerXml is the serialized text of the whole document. The placeholders left by the
            // attribute defaults are replaced in this text rather than in the DOM.
            if (xmlDoc.InnerXml.Length > 0)
            {
                // For year 2021, "[xmlns]" becomes the fixed namespace text ending in v2021 and
                // "[version]" becomes "2021". For 2020 only "[version]" is replaced, with
                // "202001". Every occurrence in the text is replaced. With no Nutzdaten blocks,
                // _taxYear is still empty here and Convert.ToInt32 throws a FormatException.
                if (Convert.ToInt32(_taxYear) >= 2021)
                {
                    // Assigning InnerXml reparses the text into xmlDoc. The next line reads it
                    // back for the version replacement, and that result is stored only in
                    // _xmlString.
                    xmlDoc.InnerXml = xmlDoc.InnerXml.Replace("[xmlns]", "http://finkonsens.de/elster/elsteranmeldung/lsta/v" + _taxYear);
                    _xmlString = xmlDoc.InnerXml.Replace("[version]", _taxYear);
                }
                else
                {
                   _xmlString = xmlDoc.InnerXml.Replace("[version]", _taxYear + "01"); 
                }

                // success stays false if the replacement produced an empty string.
                if (!String.IsNullOrEmpty(_xmlString)) { success = true; }
            }

            return success;
        }

        /// <summary>
        /// Creates a CommonMethods instance per call and forwards the parent (by reference), the
        /// child, the field value and the optional default, returning its result. CreateXML ignores
        /// that result.
        /// </summary>
        private Boolean SetTagValue(ref XmlNode parentNode, XmlNode childNode, String tagValue, String defaultValue = null)
        {
            CommonMethods commonMethods = new CommonMethods();
            return commonMethods.SetTagValue(ref parentNode, childNode, tagValue, defaultValue);
        }

        /// <summary>
        /// Forwards attributes to CommonMethods in the same per-call way. Here the default is
        /// required and both nodes are passed by reference.
        /// </summary>
        private Boolean SetAttributValue(ref XmlNode parentNode, ref XmlNode childNode, XmlAttribute attribute, String attributeValue, String defaultValue)
        {
            CommonMethods commonMethods = new CommonMethods();
            return commonMethods.SetAttributValue(ref parentNode, ref childNode, attribute, attributeValue, defaultValue);
        }
        #region Getter/Setter
        public String MasterFile
        {
            get { return _masterFile; }
            set { _masterFile = value; }
        }
        /// <summary>
        /// Must be set before CreateXML is called, because that method reads every field value
        /// through it.
        /// </summary>
        public ElsterLib Elster
        {
            get { return _elster; }
            set { _elster = value; }
        }
        /// <summary>
        /// Holds the text from the last CreateXML call; a caller may overwrite it.
        /// </summary>
        public String XMLString
        {
            get { return _xmlString; }
            set { _xmlString = value; }
        }
        /// <summary>
        /// Stored only; CreateXML does not read it.
        /// </summary>
        public string NumberOfLicense
        {
            get { return _numberOfLicense ; }
            set { _numberOfLicense  = value; }
        }
        #endregion
    }
}
