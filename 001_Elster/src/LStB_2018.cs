/*
 * Serialises the field values held in an ElsterLib object into one XML document: an Elster root
 * with a TransferHeader, then a DatenTeil holding one Nutzdatenblock per data block, with one
 * Lohnsteuerbescheinigung element per entry of that block. The caller assigns the Elster property
 * first and then calls CreateXML, which walks the header fields, the data blocks and their entries
 * in a fixed order and leaves the serialised document in XMLString. Every element and attribute
 * goes through the two helpers SetTagValue and SetAttributValue. Each helper falls back to a
 * default when the field value is empty and attaches a node only when it ends up carrying a value.
 * Because XmlNode.AppendChild moves a node that is already in the tree, the order of the append
 * calls alone decides the element order of the output, and appending the same node twice leaves a
 * single copy at the end.
 */
using System;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Holds the input data and the last generated XML string; each CreateXML call builds a fresh
    /// XmlDocument, so an instance can be reused, and a successful call overwrites the previous
    /// XMLString.
    /// </summary>
    class LStB_2018
    {
        //accessors members
        private ElsterLib _elster;// data class

        /// <summary>
        /// Receives the InnerXml of the document built by CreateXML; it keeps its previous value
        /// when CreateXML returns false, and it can also be set directly through XMLString.
        /// </summary>
        private String _xmlString;//XML-String

        /// <summary>
        /// Builds the whole document top-down and returns true only when the serialised output is
        /// non-empty, storing it in _xmlString. Fields are read through Felder[name] or
        /// Felder[name, index], and attributes through Eigenschaften[name].Wert. An empty value
        /// counts as absent, so optional elements are skipped unless a default is passed. There is
        /// no try/catch, so any exception from the lookups or from an unset _elster reaches the
        /// caller.
        /// </summary>
        public bool CreateXML()
        {
            // Stays false unless the final check finds non-empty serialised output.
            bool rValue = false;

            // XML-Objekt erzeugen
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();

            // XML-Deklaration erzeugen
            System.Xml.XmlNode xmlDecl = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
            // The declaration has to be the first child of the document, so it is appended before
            // the root element.
            xmlDoc.AppendChild(xmlDecl);
            {
                // und Root-Element Elster erzeugen und xmlns-Attribut setzen
                System.Xml.XmlNode xmlElsterElement = xmlDoc.CreateElement("Elster");
                // The namespace value is fixed here; unlike the other attributes in this method,
                // it is not read from the field data and has no empty-value check.
                System.Xml.XmlAttribute xmlAttribCreate = xmlDoc.CreateAttribute("xmlns");
                xmlAttribCreate.Value = "http://www.elster.de/elsterxml/schema/v11";
                xmlElsterElement.Attributes.Append(xmlAttribCreate);
                // The root is attached before its children are built. The xmlElsterElement
                // variable is reassigned to the Empfaenger and Nutzdaten elements inside the data
                // block loop, so after the header and the DatenTeil append it no longer refers to
                // the root.
                xmlDoc.AppendChild(xmlElsterElement);
                {
                    #region XML-Elster-TransferHeader erstellen
                    // Transferheader-Element erzeugen 
                    System.Xml.XmlNode xmlTransferHeader = xmlDoc.CreateElement("TransferHeader");
                    // Attribut erzeugen und setzen
                    System.Xml.XmlAttribute xmlAttribTransferHeader = xmlDoc.CreateAttribute("version");
                    // Sets the version attribute and attaches TransferHeader to the root in the
                    // same call. The field value wins, otherwise "11" is used; because the default
                    // is non-empty, the element is always attached here, before its children are
                    // filled in by reference.
                    SetAttributValue(ref xmlElsterElement, ref xmlTransferHeader, xmlAttribTransferHeader, _elster.TransferHeader.Felder["TransferHeader"].Eigenschaften["version"].Wert, "11");
                    // Sub-Elemente erzeugen und jeweils anfügen (die Reihenfolge ist vorgeschrieben)
                    SetTagValue(ref xmlTransferHeader, xmlDoc.CreateElement("Verfahren"), _elster.TransferHeader.Felder["Verfahren"].Wert, "ElsterLohn");
                    // Each header tag takes its field value and falls back to its fixed default. A
                    // tag with neither a value nor a default is left out, and the call order is
                    // the output order.
                    SetTagValue(ref xmlTransferHeader, xmlDoc.CreateElement("DatenArt"), _elster.TransferHeader.Felder["Datenart"].Wert, "LStB");
                    SetTagValue(ref xmlTransferHeader, xmlDoc.CreateElement("Vorgang"), _elster.TransferHeader.Felder["Vorgang"].Wert, "send-Auth");
                    // Testmerker has no default, so it only appears when its field holds a value.
                    SetTagValue(ref xmlTransferHeader, xmlDoc.CreateElement("Testmerker"), _elster.TransferHeader.Felder["Testmerker"].Wert, null);
                    // SigUser with an empty Sig child is attached unconditionally and takes no
                    // field value.
                    System.Xml.XmlNode xmlSigUser = xmlDoc.CreateElement("SigUser");
                    System.Xml.XmlNode xmlSig = xmlDoc.CreateElement("Sig");
                    xmlSigUser.AppendChild(xmlSig);
                    xmlTransferHeader.AppendChild(xmlSigUser);
                    // HerstellerID and DatenLieferant have no default and are omitted when their
                    // fields are empty.
                    SetTagValue(ref xmlTransferHeader, xmlDoc.CreateElement("HerstellerID"), _elster.TransferHeader.Felder["HerstellerID"].Wert, null);
                    SetTagValue(ref xmlTransferHeader, xmlDoc.CreateElement("DatenLieferant"), _elster.TransferHeader.Felder["DatenLieferant"].Wert, null);
                    // Datei is attached to TransferHeader before its children are added, which
                    // fixes its position after DatenLieferant. It is written even if all three of
                    // its children end up empty.
                    System.Xml.XmlNode xmlDatei = xmlDoc.CreateElement("Datei");
                    xmlTransferHeader.AppendChild(xmlDatei);
                    SetTagValue(ref xmlDatei, xmlDoc.CreateElement("Verschluesselung"), _elster.TransferHeader.Felder["Datei.Verschluesselung"].Wert, "CMSEncryptedData");
                    SetTagValue(ref xmlDatei, xmlDoc.CreateElement("Kompression"), _elster.TransferHeader.Felder["Datei.Kompression"].Wert, "GZIP");
                    // The fallback for the transport key is the OeffentlicherSchlussel string of
                    // the ElsterLib object; if both that and the field are empty, the element is
                    // skipped.
                    SetTagValue(ref xmlDatei, xmlDoc.CreateElement("TransportSchluessel"), _elster.TransferHeader.Felder["Datei.TransportSchluessel"].Wert, _elster.OeffentlicherSchlussel);
                    // VersionClient has no default and is written only when its field is set.
                    SetTagValue(ref xmlTransferHeader, xmlDoc.CreateElement("VersionClient"), _elster.TransferHeader.Felder["VersionClient"].Wert, null);
                    {
                        //Info
                        string strFelderName = "Zusatz.Info";
                        // Indices start at 1. Example: Info 1 and 2 filled and 3 empty gives one
                        // Zusatz with two Info children, and the loop stops at 3. If Info 1 is
                        // empty, no Zusatz is written even when Info 2 is filled.
                        int i = 1;

                        // Zusatz is created only when the first Info has a value, so an empty
                        // Zusatz element is never emitted.
                        if (!string.IsNullOrEmpty(_elster.TransferHeader.Felder[strFelderName, i].Wert))
                        {
                            System.Xml.XmlNode xmlZusatz = xmlDoc.CreateElement("Zusatz");
                            xmlTransferHeader.AppendChild(xmlZusatz);

                            // The loop runs until the first index whose value is empty, so a gap
                            // in the numbering cuts off every later entry.
                            while (!string.IsNullOrEmpty(_elster.TransferHeader.Felder[strFelderName, i].Wert))
                            {
                                SetTagValue(ref xmlZusatz, xmlDoc.CreateElement("Info"), _elster.TransferHeader.Felder[strFelderName, i].Wert, null);
                                i++;
                            }
                        }
                    }
                    #endregion

                    #region XML-Datenteil erstellen
                    // alle Datenteile durchlaufen
                    System.Xml.XmlNode xmlDatenteil = xmlDoc.CreateElement("DatenTeil");
                    // DatenTeil is attached before the loop, so it appears, empty, even when there
                    // are no data blocks.
                    xmlElsterElement.AppendChild(xmlDatenteil);

                    // Only the Value of each key/value pair is used; blocks are written in the
                    // enumeration order of the collection.
                    foreach (var nutzdatenBlockKV in _elster.Datenteil.NutzdatenBloecke)
                    {
                        // Each block gets its own Nutzdatenblock, which receives a NutzdatenHeader
                        // first and then a Nutzdaten element.
                        System.Xml.XmlNode xmlNutzdatenBlock = xmlDoc.CreateElement("Nutzdatenblock");
                        xmlDatenteil.AppendChild(xmlNutzdatenBlock);
                        {
                            // alle NutzdatenHeader erstellen

                            xmlDecl = xmlDoc.CreateElement("NutzdatenHeader");
                            //NutzdatenHeader attribute
                            System.Xml.XmlAttribute xmlAttribNutzdatenHeader = xmlDoc.CreateAttribute("version");
                            // xmlDecl is reused here as the holder for the NutzdatenHeader
                            // element; the declaration node it held before is already in the
                            // document and is not affected. The call attaches the header to the
                            // block, with "11" as the version default.
                            SetAttributValue(ref xmlNutzdatenBlock, ref xmlDecl, xmlAttribNutzdatenHeader, nutzdatenBlockKV.Value.NutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften["version"].Wert, "11");

                            // The ticket has no default and is written only when present.
                            SetTagValue(ref xmlDecl, xmlDoc.CreateElement("NutzdatenTicket"), nutzdatenBlockKV.Value.NutzdatenHeader.Felder["NutzdatenTicket"].Wert, null);

                            // From here on, xmlElsterElement points at the Empfaenger element of
                            // this block rather than at the root.
                            xmlElsterElement = xmlDoc.CreateElement("Empfaenger");//Empfaenger
                            //Empfaenger attribute
                            System.Xml.XmlAttribute xmlAttribEmpfaenger = xmlDoc.CreateAttribute("id");
                            // Attaches Empfaenger to the header with its id attribute, defaulting
                            // to "L"; because the default is non-empty, the element is always
                            // attached by this call.
                            SetAttributValue(ref xmlDecl, ref xmlElsterElement, xmlAttribEmpfaenger, nutzdatenBlockKV.Value.NutzdatenHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert, "L");
                            // Sets the recipient text and re-appends the node when it has text.
                            // Since AppendChild moves an attached node, Empfaenger still appears
                            // only once, as the last child.
                            SetTagValue(ref xmlDecl, xmlElsterElement, nutzdatenBlockKV.Value.NutzdatenHeader.Felder["Empfaenger"].Wert, null);
                            // This append attaches Empfaenger whatever the two calls above did; as
                            // it is already the last child, its position does not change.
                            xmlDecl.AppendChild(xmlElsterElement);

                            // Hersteller is attached before its children, so it is emitted even
                            // when ProduktName and ProduktVersion are both empty.
                            System.Xml.XmlNode xmlHersteller = xmlDoc.CreateElement("Hersteller");
                            xmlDecl.AppendChild(xmlHersteller);
                            {
                                SetTagValue(ref xmlHersteller, xmlDoc.CreateElement("ProduktName"), nutzdatenBlockKV.Value.NutzdatenHeader.Felder["Hersteller.ProduktName"].Wert, null);
                                SetTagValue(ref xmlHersteller, xmlDoc.CreateElement("ProduktVersion"), nutzdatenBlockKV.Value.NutzdatenHeader.Felder["Hersteller.ProduktVersion"].Wert, null);
                            }

                            // The header DatenLieferant is read from the block's own header
                            // fields, not from the TransferHeader.
                            SetTagValue(ref xmlDecl, xmlDoc.CreateElement("DatenLieferant"), nutzdatenBlockKV.Value.NutzdatenHeader.Felder["DatenLieferant"].Wert, null);
                            {
                                //Zusatz - Info
                                string strFelderName = "Zusatz.Info";
                                int i = 1;

                                // Same first-index rule as the TransferHeader Zusatz, but read
                                // from this block's NutzdatenHeader fields.
                                if (!string.IsNullOrEmpty(nutzdatenBlockKV.Value.NutzdatenHeader.Felder[strFelderName, i].Wert))
                                {
                                    System.Xml.XmlNode xmlZusatz = xmlDoc.CreateElement("Zusatz");
                                    xmlDecl.AppendChild(xmlZusatz);

                                    while (!string.IsNullOrEmpty(nutzdatenBlockKV.Value.NutzdatenHeader.Felder[strFelderName, i].Wert))
                                    {
                                        SetTagValue(ref xmlZusatz, xmlDoc.CreateElement("Info"), nutzdatenBlockKV.Value.NutzdatenHeader.Felder[strFelderName, i].Wert, null);
                                        i++;
                                    }
                                }
                            }                             

                            // alle Nutzdaten erstellen
                            xmlElsterElement = xmlDoc.CreateElement("Nutzdaten");
                            // Nutzdaten is attached after the header, and the reused variable now
                            // names it as the parent of every certificate of this block.
                            xmlNutzdatenBlock.AppendChild(xmlElsterElement);

                            // Writes one Lohnsteuerbescheinigung per entry. Its children are built
                            // in this order: Anweisung, Dauer, Allgemein, Besteuerungsmerkmale and
                            // Besteuerungsgrundlagen.
                            foreach (var LStB in nutzdatenBlockKV.Value.Nutzdaten.LStBen)
                            {
                                System.Xml.XmlNode xmlLohnsteuerbescheinigung = xmlDoc.CreateElement("Lohnsteuerbescheinigung");

                                //Lohnsteuerbescheinigung attribute
                                System.Xml.XmlAttribute xmlAttribLohnsteuerbescheinigung = xmlDoc.CreateAttribute("art");
                                // Attaches the certificate to Nutzdaten with art defaulting to
                                // "ELStAM". The next two calls add version and xmlns to the same
                                // node; each re-append keeps it as the last child of Nutzdaten.
                                SetAttributValue(ref xmlElsterElement, ref xmlLohnsteuerbescheinigung, xmlAttribLohnsteuerbescheinigung, LStB.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["art"].Wert, "ELStAM");

                                // CreateAttribute returns a new attribute object for each name;
                                // the variable only holds whichever attribute is being set.
                                xmlAttribLohnsteuerbescheinigung = xmlDoc.CreateAttribute("version");
                                SetAttributValue(ref xmlElsterElement, ref xmlLohnsteuerbescheinigung, xmlAttribLohnsteuerbescheinigung, LStB.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["version"].Wert, "201801");

                                xmlAttribLohnsteuerbescheinigung = xmlDoc.CreateAttribute("xmlns");
                                // The xmlns default is a fixed schema URI and is used when the
                                // entry's xmlns property is empty.
                                SetAttributValue(ref xmlElsterElement, ref xmlLohnsteuerbescheinigung, xmlAttribLohnsteuerbescheinigung, LStB.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["xmlns"].Wert, "http://www.elsterlohn.de/2018-01/XMLSchema");

                                // Anweisung becomes the first child of the certificate; it is
                                // attached by the art call below.
                                System.Xml.XmlNode xmlAnweisung = xmlDoc.CreateElement("Anweisung");
                                {
                                    System.Xml.XmlAttribute xmlAttribAnweisung = xmlDoc.CreateAttribute("art");
                                    // The "Neu" default makes this call always attach Anweisung,
                                    // before KmId and RefKmId are filled in through the held
                                    // reference.
                                    SetAttributValue(ref xmlLohnsteuerbescheinigung, ref xmlAnweisung, xmlAttribAnweisung, LStB.Value.Felder["Anweisung"].Eigenschaften["art"].Wert, "Neu");

                                    SetTagValue(ref xmlAnweisung, xmlDoc.CreateElement("KmId"), LStB.Value.Felder["Anweisung.KmId"].Wert, null);
                                    // RefKmId is omitted when empty, leaving Anweisung with KmId
                                    // only or with no children.
                                    SetTagValue(ref xmlAnweisung, xmlDoc.CreateElement("RefKmId"), LStB.Value.Felder["Anweisung.RefKmId"].Wert, null);
                                }

                                System.Xml.XmlNode xmlDauer = xmlDoc.CreateElement("Dauer");
                                {
                                    System.Xml.XmlAttribute xmlAttribDauer = xmlDoc.CreateAttribute("jahr");
                                    // There is no default here, so without a jahr value the
                                    // attribute is dropped and this call does not attach Dauer.
                                    SetAttributValue(ref xmlLohnsteuerbescheinigung, ref xmlDauer, xmlAttribDauer, LStB.Value.Felder["Dauer"].Eigenschaften["jahr"].Wert, null);

                                    SetTagValue(ref xmlDauer, xmlDoc.CreateElement("Anfang"), LStB.Value.Felder["Dauer.Anfang"].Wert, null);
                                    SetTagValue(ref xmlDauer, xmlDoc.CreateElement("Ende"), LStB.Value.Felder["Dauer.Ende"].Wert, null);

                                    // Attaches Dauer in every case, so it appears with or without
                                    // the jahr attribute and even with neither Anfang nor Ende.
                                    xmlLohnsteuerbescheinigung.AppendChild(xmlDauer);
                                }

                                // Allgemein is filled first and attached to the certificate
                                // afterwards, which places it after Dauer.
                                System.Xml.XmlNode xmlAllgemein = xmlDoc.CreateElement("Allgemein");
                                {
                                    // ETIN, IdNr and Ordnungsmerkmal are each optional and precede
                                    // Person.
                                    SetTagValue(ref xmlAllgemein, xmlDoc.CreateElement("ETIN"), LStB.Value.Felder["ETIN"].Wert, null);
                                    SetTagValue(ref xmlAllgemein, xmlDoc.CreateElement("IdNr"), LStB.Value.Felder["IdNr"].Wert, null);
                                    SetTagValue(ref xmlAllgemein, xmlDoc.CreateElement("Ordnungsmerkmal"), LStB.Value.Felder["Ordnungsmerkmal"].Wert, null);

                                    System.Xml.XmlNode xmlPerson = xmlDoc.CreateElement("Person");
                                    {
                                        // Attaches Person to Allgemein only when geschlecht has a
                                        // value; the append after this block covers the case
                                        // without it.
                                        SetAttributValue(ref xmlAllgemein, ref xmlPerson, xmlDoc.CreateAttribute("geschlecht"), LStB.Value.Felder["Arbeitnehmer"].Eigenschaften["geschlecht"].Wert, null);

                                        System.Xml.XmlNode xmlFamilienname = xmlDoc.CreateElement("Familienname");
                                        {
                                            // Name and Vorname are written only as a pair. If
                                            // either is missing, a Blockname with an art attribute
                                            // is used instead. If neither form is available,
                                            // Familienname gets only the optional parts below.
                                            if (!string.IsNullOrEmpty(LStB.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert) && !string.IsNullOrEmpty(LStB.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert))
                                            {
                                                SetTagValue(ref xmlFamilienname, xmlDoc.CreateElement("Name"), LStB.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert, null);
                                                SetTagValue(ref xmlFamilienname, xmlDoc.CreateElement("Vorname"), LStB.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert, null);
                                            }
                                            else if (!string.IsNullOrEmpty(LStB.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Eigenschaften["art"].Wert))
                                            {
                                                System.Xml.XmlNode xmlBlockname = xmlDoc.CreateElement("Blockname");
                                                System.Xml.XmlAttribute xmlAttribGeschlecht = xmlDoc.CreateAttribute("art");
                                                // Attaches Blockname with its art attribute, which
                                                // the enclosing condition guarantees to be
                                                // non-empty; the next call adds the text without
                                                // changing its position.
                                                SetAttributValue(ref xmlFamilienname, ref xmlBlockname, xmlAttribGeschlecht, LStB.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Eigenschaften["art"].Wert, null); ;
                                                SetTagValue(ref xmlFamilienname, xmlBlockname, LStB.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Wert, null);
                                            }

                                            // These three optional parts follow whichever name
                                            // form was written.
                                            SetTagValue(ref xmlFamilienname, xmlDoc.CreateElement("Namensvorsatz"), LStB.Value.Felder["Arbeitnehmer.Familienname.Namensvorsatz"].Wert, null);
                                            SetTagValue(ref xmlFamilienname, xmlDoc.CreateElement("Namenszusatz"), LStB.Value.Felder["Arbeitnehmer.Familienname.Namenszusatz"].Wert, null);
                                            SetTagValue(ref xmlFamilienname, xmlDoc.CreateElement("Titel"), LStB.Value.Felder["Arbeitnehmer.Familienname.Titel"].Wert, null);

                                            // Familienname is attached to Person even if it ended
                                            // up with no children.
                                            xmlPerson.AppendChild(xmlFamilienname);
                                        }

                                        System.Xml.XmlNode xmlGeburtsname = xmlDoc.CreateElement("Geburtsname");
                                        {
                                            SetTagValue(ref xmlGeburtsname, xmlDoc.CreateElement("Name"), LStB.Value.Felder["Arbeitnehmer.Geburtsname.Name"].Wert, null);
                                            SetTagValue(ref xmlGeburtsname, xmlDoc.CreateElement("Namensvorsatz"), LStB.Value.Felder["Arbeitnehmer.Geburtsname.Namensvorsatz"].Wert, null);
                                            SetTagValue(ref xmlGeburtsname, xmlDoc.CreateElement("Namenszusatz"), LStB.Value.Felder["Arbeitnehmer.Geburtsname.Namenszusatz"].Wert, null);

                                            // Geburtsname is written only when at least one of its
                                            // three parts has a value.
                                            if (xmlGeburtsname.HasChildNodes)
                                                xmlPerson.AppendChild(xmlGeburtsname);
                                        }

                                        // Geburtsdatum comes after the name groups and before
                                        // Adresse.
                                        SetTagValue(ref xmlPerson, xmlDoc.CreateElement("Geburtsdatum"), LStB.Value.Felder["Arbeitnehmer.Geburtsdatum"].Wert, null);

                                        System.Xml.XmlNode xmlAdresse = xmlDoc.CreateElement("Adresse");
                                        {
                                            // The street group is written only when Ort has a
                                            // value; without Ort, Str, Hausnummer and the postal
                                            // codes are skipped even if they are filled.
                                            if (!string.IsNullOrEmpty(LStB.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert))
                                            {
                                                SetTagValue(ref xmlAdresse, xmlDoc.CreateElement("Str"), LStB.Value.Felder["Arbeitnehmer.Adresse.Str"].Wert, null);
                                                SetTagValue(ref xmlAdresse, xmlDoc.CreateElement("Hausnummer"), LStB.Value.Felder["Arbeitnehmer.Adresse.Hausnummer"].Wert, null);
                                                SetTagValue(ref xmlAdresse, xmlDoc.CreateElement("HNrZusatz"), LStB.Value.Felder["Arbeitnehmer.Adresse.HNrZusatz"].Wert, null);
                                                SetTagValue(ref xmlAdresse, xmlDoc.CreateElement("Anschriftenzusatz"), LStB.Value.Felder["Arbeitnehmer.Adresse.Anschriftenzusatz"].Wert, null);
                                                SetTagValue(ref xmlAdresse, xmlDoc.CreateElement("Ort"), LStB.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert, null);
                                                // The domestic PLZ takes precedence. AuslandsPLZ is
                                                // considered only when PLZ is empty, and it is
                                                // written if either its text or its
                                                // laenderkennzeichen is present.
                                                if (!string.IsNullOrEmpty(LStB.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert))
                                                {
                                                    SetTagValue(ref xmlAdresse, xmlDoc.CreateElement("PLZ"), LStB.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert, null);
                                                }
                                                else if (!string.IsNullOrEmpty(LStB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert) || !string.IsNullOrEmpty(LStB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
                                                {
                                                    System.Xml.XmlNode xmlAuslandsPLZ = xmlDoc.CreateElement("AuslandsPLZ");
                                                    // Attaches AuslandsPLZ when the country code is
                                                    // present and leaves it unattached otherwise.
                                                    SetAttributValue(ref xmlAdresse, ref xmlAuslandsPLZ, xmlDoc.CreateAttribute("laenderkennzeichen"), LStB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert, null);
                                                    // SetTagValue attaches AuslandsPLZ even with empty
                                                    // text because of its name check. Example: a country
                                                    // code with an empty postal text yields an element
                                                    // that carries the attribute and no text.
                                                    SetTagValue(ref xmlAdresse, xmlAuslandsPLZ, LStB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert, null);
                                                    // At this point the element is already the last
                                                    // child, so this append does not change the output.
                                                    xmlAdresse.AppendChild(xmlAuslandsPLZ);
                                                }
                                            }

                                            // The post box group is keyed on Postfach alone and is
                                            // independent of the street group, so both can appear.
                                            // PostfachOrt and PostfachPLZ are written only when
                                            // Postfach is set.
                                            if (!string.IsNullOrEmpty(LStB.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert))
                                            {
                                                SetTagValue(ref xmlAdresse, xmlDoc.CreateElement("PostfachOrt"), LStB.Value.Felder["Arbeitnehmer.Adresse.PostfachOrt"].Wert, null);
                                                SetTagValue(ref xmlAdresse, xmlDoc.CreateElement("Postfach"), LStB.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert, null);
                                                SetTagValue(ref xmlAdresse, xmlDoc.CreateElement("PostfachPLZ"), LStB.Value.Felder["Arbeitnehmer.Adresse.PostfachPLZ"].Wert, null);
                                            }

                                            // An Adresse with neither a street part nor a post box
                                            // part is left out.
                                            if (xmlAdresse.HasChildNodes)
                                                xmlPerson.AppendChild(xmlAdresse);
                                        }
                                    }
                                    // Attaches Person in every case; if the geschlecht call
                                    // already attached it, Person simply stays the last child of
                                    // Allgemein.
                                    xmlAllgemein.AppendChild(xmlPerson);
                                }
                                // Allgemein is attached after Anweisung and Dauer, which fixes its
                                // position among the certificate's children.
                                xmlLohnsteuerbescheinigung.AppendChild(xmlAllgemein);

                                // Besteuerungsmerkmale collects the indexed ELStAM slots.
                                System.Xml.XmlNode xmlBesteuerungsmerkmale = xmlDoc.CreateElement("Besteuerungsmerkmale");
                                {
                                    // Checks all 24 slots and skips empty ones individually,
                                    // unlike the Zusatz loops. A slot counts as filled only when
                                    // its gueltig_ab attribute is non-empty. Example: slots 1 and
                                    // 3 filled and 2 empty gives two ELStAM elements, in the order
                                    // 1, 3.
                                    for (int i = 1; i <= 24; i++)
                                    {
                                        if (!string.IsNullOrEmpty(LStB.Value.Felder["ELStAM", i].Eigenschaften["gueltig_ab"].Wert))
                                        {
                                            System.Xml.XmlNode xmlELStAM = xmlDoc.CreateElement("ELStAM");
                                            xmlAttribLohnsteuerbescheinigung = xmlDoc.CreateAttribute("gueltig_ab");
                                            // Attaches ELStAM with gueltig_ab, which the enclosing
                                            // condition guarantees to be non-empty.
                                            SetAttributValue(ref xmlBesteuerungsmerkmale, ref xmlELStAM, xmlAttribLohnsteuerbescheinigung, LStB.Value.Felder["ELStAM", i].Eigenschaften["gueltig_ab"].Wert, null);
                                            {
                                                System.Xml.XmlNode xmlSteuerklasse = xmlDoc.CreateElement("Steuerklasse");
                                                // Steuerklasse is attached when it has text, and the
                                                // faktor call attaches it as well, so it appears if
                                                // either the text or the factor is present.
                                                SetTagValue(ref xmlELStAM, xmlSteuerklasse, LStB.Value.Felder["Steuerklasse", i].Wert, null);
                                                xmlAttribLohnsteuerbescheinigung = xmlDoc.CreateAttribute("faktor");
                                                SetAttributValue(ref xmlELStAM, ref xmlSteuerklasse, xmlAttribLohnsteuerbescheinigung, LStB.Value.Felder["Steuerklasse", i].Eigenschaften["faktor"].Wert, null);
                                            }
                                            // Kinder is written only when the slot has a value for
                                            // it.
                                            if (!string.IsNullOrEmpty(LStB.Value.Felder["Kinder", i].Wert))
                                            {
                                                SetTagValue(ref xmlELStAM, xmlDoc.CreateElement("Kinder"), LStB.Value.Felder["Kinder", i].Wert, null);
                                            }
                                            // Kirchensteuerabzug is keyed on konfession, so that
                                            // attribute is always present on it; ehegkonfession is
                                            // added only when non-empty.
                                            if (!string.IsNullOrEmpty(LStB.Value.Felder["Kirchensteuerabzug", i].Eigenschaften["konfession"].Wert))
                                            {
                                                System.Xml.XmlNode xmlKirchensteuerabzug = xmlDoc.CreateElement("Kirchensteuerabzug");
                                                xmlAttribLohnsteuerbescheinigung = xmlDoc.CreateAttribute("konfession");
                                                SetAttributValue(ref xmlELStAM, ref xmlKirchensteuerabzug, xmlAttribLohnsteuerbescheinigung, LStB.Value.Felder["Kirchensteuerabzug", i].Eigenschaften["konfession"].Wert, null);
                                                xmlAttribLohnsteuerbescheinigung = xmlDoc.CreateAttribute("ehegkonfession");
                                                SetAttributValue(ref xmlELStAM, ref xmlKirchensteuerabzug, xmlAttribLohnsteuerbescheinigung, LStB.Value.Felder["Kirchensteuerabzug", i].Eigenschaften["ehegkonfession"].Wert, null);
                                            }
                                            // Steuerfreibetrag is keyed on its jahr attribute;
                                            // monat, woche and tag are each added only if
                                            // non-empty. The element carries attributes only and
                                            // no text.
                                            if (!string.IsNullOrEmpty(LStB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["jahr"].Wert))
                                            {
                                                System.Xml.XmlNode xmlSteuerfreibetrag = xmlDoc.CreateElement("Steuerfreibetrag");
                                                xmlAttribLohnsteuerbescheinigung = xmlDoc.CreateAttribute("jahr");
                                                SetAttributValue(ref xmlELStAM, ref xmlSteuerfreibetrag, xmlAttribLohnsteuerbescheinigung, LStB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["jahr"].Wert, null);
                                                xmlAttribLohnsteuerbescheinigung = xmlDoc.CreateAttribute("monat");
                                                SetAttributValue(ref xmlELStAM, ref xmlSteuerfreibetrag, xmlAttribLohnsteuerbescheinigung, LStB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["monat"].Wert, null);
                                                xmlAttribLohnsteuerbescheinigung = xmlDoc.CreateAttribute("woche");
                                                SetAttributValue(ref xmlELStAM, ref xmlSteuerfreibetrag, xmlAttribLohnsteuerbescheinigung, LStB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["woche"].Wert, null);
                                                xmlAttribLohnsteuerbescheinigung = xmlDoc.CreateAttribute("tag");
                                                SetAttributValue(ref xmlELStAM, ref xmlSteuerfreibetrag, xmlAttribLohnsteuerbescheinigung, LStB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["tag"].Wert, null);
                                            }
                                            // Hinzurechnungsbetrag follows the same rule: it is
                                            // keyed on jahr, has attributes only, and each further
                                            // period attribute is optional.
                                            if (!string.IsNullOrEmpty(LStB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["jahr"].Wert))
                                            {
                                                System.Xml.XmlNode xmlHinzurechnungsbetrag = xmlDoc.CreateElement("Hinzurechnungsbetrag");
                                                xmlAttribLohnsteuerbescheinigung = xmlDoc.CreateAttribute("jahr");
                                                SetAttributValue(ref xmlELStAM, ref xmlHinzurechnungsbetrag, xmlAttribLohnsteuerbescheinigung, LStB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["jahr"].Wert, null);
                                                xmlAttribLohnsteuerbescheinigung = xmlDoc.CreateAttribute("monat");
                                                SetAttributValue(ref xmlELStAM, ref xmlHinzurechnungsbetrag, xmlAttribLohnsteuerbescheinigung, LStB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["monat"].Wert, null);
                                                xmlAttribLohnsteuerbescheinigung = xmlDoc.CreateAttribute("woche");
                                                SetAttributValue(ref xmlELStAM, ref xmlHinzurechnungsbetrag, xmlAttribLohnsteuerbescheinigung, LStB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["woche"].Wert, null);
                                                xmlAttribLohnsteuerbescheinigung = xmlDoc.CreateAttribute("tag");
                                                SetAttributValue(ref xmlELStAM, ref xmlHinzurechnungsbetrag, xmlAttribLohnsteuerbescheinigung, LStB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["tag"].Wert, null);
                                            }
                                            // ELStAM was already attached by the gueltig_ab call,
                                            // so this append only keeps it as the last child.
                                            xmlBesteuerungsmerkmale.AppendChild(xmlELStAM);
                                        }
                                    }
                                }
                                // Besteuerungsmerkmale is attached even when no slot was filled.
                                xmlLohnsteuerbescheinigung.AppendChild(xmlBesteuerungsmerkmale);

                                System.Xml.XmlNode xmlBesteuerungsgrundlagen = xmlDoc.CreateElement("Besteuerungsgrundlagen");
                                {
                                    // Each scalar below is written only when its field is
                                    // non-empty, with no defaults, and the call order is the
                                    // output order.
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("AnzahlU"), LStB.Value.Felder["AnzahlU"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("BruttoArbLohn"), LStB.Value.Felder["BruttoArbLohn"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("LSteuer"), LStB.Value.Felder["LSteuer"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("Soli"), LStB.Value.Felder["Soli"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("ArbnKiSteuer"), LStB.Value.Felder["ArbnKiSteuer"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("EhegKiSteuer"), LStB.Value.Felder["EhegKiSteuer"].Wert, null);

                                    // Up to 12 VBez entries are written, each keyed on its jahr
                                    // attribute and skipped individually when that is empty.
                                    for (int i = 1; i <= 12; i++)
                                    {
                                        if (!string.IsNullOrEmpty(LStB.Value.Felder["VBez", i].Eigenschaften["jahr"].Wert))
                                        {
                                            System.Xml.XmlNode xmlVBez = xmlDoc.CreateElement("VBez");
                                            xmlAttribLohnsteuerbescheinigung = xmlDoc.CreateAttribute("jahr");
                                            // The jahr call attaches VBez, so an entry with jahr
                                            // but empty text is still written. The further
                                            // attributes are added only when present.
                                            SetAttributValue(ref xmlBesteuerungsgrundlagen, ref xmlVBez, xmlAttribLohnsteuerbescheinigung, LStB.Value.Felder["VBez", i].Eigenschaften["jahr"].Wert, null);
                                            xmlAttribLohnsteuerbescheinigung = xmlDoc.CreateAttribute("beginn");
                                            SetAttributValue(ref xmlBesteuerungsgrundlagen, ref xmlVBez, xmlAttribLohnsteuerbescheinigung, LStB.Value.Felder["VBez", i].Eigenschaften["beginn"].Wert, null);
                                            xmlAttribLohnsteuerbescheinigung = xmlDoc.CreateAttribute("ende");
                                            SetAttributValue(ref xmlBesteuerungsgrundlagen, ref xmlVBez, xmlAttribLohnsteuerbescheinigung, LStB.Value.Felder["VBez", i].Eigenschaften["ende"].Wert, null);
                                            xmlAttribLohnsteuerbescheinigung = xmlDoc.CreateAttribute("bmgfreibetrag");
                                            SetAttributValue(ref xmlBesteuerungsgrundlagen, ref xmlVBez, xmlAttribLohnsteuerbescheinigung, LStB.Value.Felder["VBez", i].Eigenschaften["bmgfreibetrag"].Wert, null);
                                            xmlAttribLohnsteuerbescheinigung = xmlDoc.CreateAttribute("einmversbezug");
                                            SetAttributValue(ref xmlBesteuerungsgrundlagen, ref xmlVBez, xmlAttribLohnsteuerbescheinigung, LStB.Value.Felder["VBez", i].Eigenschaften["einmversbezug"].Wert, null);
                                            // Adds the text when present; the re-append leaves
                                            // VBez as the last child.
                                            SetTagValue(ref xmlBesteuerungsgrundlagen, xmlVBez, LStB.Value.Felder["VBez", i].Wert, null);
                                        }
                                    }

                                    // Up to 12 ErmStVBezMKalJahr entries follow, keyed on jahr in
                                    // the same way.
                                    for (int i = 1; i <= 12; i++)
                                    {
                                        if (!string.IsNullOrEmpty(LStB.Value.Felder["ErmStVBezMKalJahr", i].Eigenschaften["jahr"].Wert))
                                        {
                                            System.Xml.XmlNode xmlErmStVBezMKalJahr = xmlDoc.CreateElement("ErmStVBezMKalJahr");
                                            xmlAttribLohnsteuerbescheinigung = xmlDoc.CreateAttribute("jahr");
                                            SetAttributValue(ref xmlBesteuerungsgrundlagen, ref xmlErmStVBezMKalJahr, xmlAttribLohnsteuerbescheinigung, LStB.Value.Felder["ErmStVBezMKalJahr", i].Eigenschaften["jahr"].Wert, null);
                                            // Sets the text of the already attached element; an
                                            // empty text leaves an element that carries only its
                                            // jahr attribute.
                                            SetTagValue(ref xmlBesteuerungsgrundlagen, xmlErmStVBezMKalJahr, LStB.Value.Felder["ErmStVBezMKalJahr", i].Wert, null);
                                        }
                                    }

                                    // These scalars continue the fixed sequence after the indexed
                                    // ErmStVBezMKalJahr entries.
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("ErmStBetrMKalJahr"), LStB.Value.Felder["ErmStBetrMKalJahr"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("LSteuerMKalJahr"), LStB.Value.Felder["LSteuerMKalJahr"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("SoliMKalJahr"), LStB.Value.Felder["SoliMKalJahr"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("KiSteuerArbnMKalJahr"), LStB.Value.Felder["KiSteuerArbnMKalJahr"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("KiSteuerEhegMKalJahr"), LStB.Value.Felder["KiSteuerEhegMKalJahr"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("KurzArbGeld"), LStB.Value.Felder["KurzArbGeld"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("StFreiArbLohnDBA"), LStB.Value.Felder["StFreiArbLohnDBA"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("StFreiArbLohnATE"), LStB.Value.Felder["StFreiArbLohnATE"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("StFreiArbgLeistg"), LStB.Value.Felder["StFreiArbgLeistg"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("PauschArbgLeistg"), LStB.Value.Felder["PauschArbgLeistg"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("StPflichtArbLohnMKalJahr"), LStB.Value.Felder["StPflichtArbLohnMKalJahr"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("StFreiVerpfleg"), LStB.Value.Felder["StFreiVerpfleg"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("StFreiDopHaushalt"), LStB.Value.Felder["StFreiDopHaushalt"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("ArbgAnteilRenVers"), LStB.Value.Felder["ArbgAnteilRenVers"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("ArbgAnteilBerufsVers"), LStB.Value.Felder["ArbgAnteilBerufsVers"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("ArbnAnteilRenVers"), LStB.Value.Felder["ArbnAnteilRenVers"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("ArbnAnteilBerufsVers"), LStB.Value.Felder["ArbnAnteilBerufsVers"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("StFreiGeKrankVers"), LStB.Value.Felder["StFreiGeKrankVers"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("StFreiPrKrankVers"), LStB.Value.Felder["StFreiPrKrankVers"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("StFreiGePflegeVers"), LStB.Value.Felder["StFreiGePflegeVers"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("ArbnAnteilKrankVers"), LStB.Value.Felder["ArbnAnteilKrankVers"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("ArbnAnteilPflegVers"), LStB.Value.Felder["ArbnAnteilPflegVers"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("ArbnAnteilArblVers"), LStB.Value.Felder["ArbnAnteilArblVers"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("BeitrPrKrankVers"), LStB.Value.Felder["BeitrPrKrankVers"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("AusgezKinderGeld"), LStB.Value.Felder["AusgezKinderGeld"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("FreibetragDbaTuerkei"), LStB.Value.Felder["FreibetragDbaTuerkei"].Wert, null);
                                    // Grossbuchstaben comes last in this run of scalars and
                                    // directly before the Kammerbeitrag entries.
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("Grossbuchstaben"), LStB.Value.Felder["Grossbuchstaben"].Wert, null);
                                    // Only two Kammerbeitrag slots are read, each keyed on its
                                    // bundesland attribute.
                                    for (int i = 1; i <= 2; i++)
                                    {
                                        if (!string.IsNullOrEmpty(LStB.Value.Felder["Kammerbeitrag", i].Eigenschaften["bundesland"].Wert))
                                        {
                                            System.Xml.XmlNode xmlKammerbeitrag = xmlDoc.CreateElement("Kammerbeitrag");
                                            xmlAttribLohnsteuerbescheinigung = xmlDoc.CreateAttribute("bundesland");
                                            SetAttributValue(ref xmlBesteuerungsgrundlagen, ref xmlKammerbeitrag, xmlAttribLohnsteuerbescheinigung, LStB.Value.Felder["Kammerbeitrag", i].Eigenschaften["bundesland"].Wert, null);
                                            SetTagValue(ref xmlBesteuerungsgrundlagen, xmlKammerbeitrag, LStB.Value.Felder["Kammerbeitrag", i].Wert, null);
                                        }
                                    }
                                    // These scalars continue the sequence between the
                                    // Kammerbeitrag and NErmStVBezMKalJahr entries.
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("ArbnAnteilWBUmlage"), LStB.Value.Felder["ArbnAnteilWBUmlage"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("ArbgAnteilZusatzVers"), LStB.Value.Felder["ArbgAnteilZusatzVers"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("ArbnAnteilZusatzVers"), LStB.Value.Felder["ArbnAnteilZusatzVers"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("AnzahlArbTag"), LStB.Value.Felder["AnzahlArbTag"].Wert, null);
                                    SetTagValue(ref xmlBesteuerungsgrundlagen, xmlDoc.CreateElement("StFreiFahrtKAusw"), LStB.Value.Felder["StFreiFahrtKAusw"].Wert, null);

                                    // Up to 12 NErmStVBezMKalJahr entries follow, keyed on jahr in
                                    // the same way as ErmStVBezMKalJahr.
                                    for (int i = 1; i <= 12; i++)
                                    {
                                        if (!string.IsNullOrEmpty(LStB.Value.Felder["NErmStVBezMKalJahr", i].Eigenschaften["jahr"].Wert))
                                        {
                                            System.Xml.XmlNode xmlNErmStVBezMKalJahr = xmlDoc.CreateElement("NErmStVBezMKalJahr");
                                            xmlAttribLohnsteuerbescheinigung = xmlDoc.CreateAttribute("jahr");
                                            SetAttributValue(ref xmlBesteuerungsgrundlagen, ref xmlNErmStVBezMKalJahr, xmlAttribLohnsteuerbescheinigung, LStB.Value.Felder["NErmStVBezMKalJahr", i].Eigenschaften["jahr"].Wert, null);
                                            SetTagValue(ref xmlBesteuerungsgrundlagen, xmlNErmStVBezMKalJahr, LStB.Value.Felder["NErmStVBezMKalJahr", i].Wert, null);
                                        }
                                    }

                                    // Up to 10 named Wert entries are written, each keyed on its
                                    // name attribute; the text is optional.
                                    for (int i = 1; i <= 10; i++)
                                    {
                                        if (!string.IsNullOrEmpty(LStB.Value.Felder["Wert", i].Eigenschaften["name"].Wert))
                                        {
                                            System.Xml.XmlNode xmlWert = xmlDoc.CreateElement("Wert");
                                            xmlAttribLohnsteuerbescheinigung = xmlDoc.CreateAttribute("name");
                                            SetAttributValue(ref xmlBesteuerungsgrundlagen, ref xmlWert, xmlAttribLohnsteuerbescheinigung, LStB.Value.Felder["Wert", i].Eigenschaften["name"].Wert, null);
                                            SetTagValue(ref xmlBesteuerungsgrundlagen, xmlWert, LStB.Value.Felder["Wert", i].Wert, null);
                                        }
                                    }

                                    // Up to 10 named Text entries follow the Wert entries and use
                                    // the same name rule.
                                    for (int i = 1; i <= 10; i++)
                                    {
                                        if (!string.IsNullOrEmpty(LStB.Value.Felder["Text", i].Eigenschaften["name"].Wert))
                                        {
                                            System.Xml.XmlNode xmlText = xmlDoc.CreateElement("Text");
                                            xmlAttribLohnsteuerbescheinigung = xmlDoc.CreateAttribute("name");
                                            SetAttributValue(ref xmlBesteuerungsgrundlagen, ref xmlText, xmlAttribLohnsteuerbescheinigung, LStB.Value.Felder["Text", i].Eigenschaften["name"].Wert, null);
                                            SetTagValue(ref xmlBesteuerungsgrundlagen, xmlText, LStB.Value.Felder["Text", i].Wert, null);
                                        }
                                    }

                                    // Arbeitgeber is nested inside Besteuerungsgrundlagen as its
                                    // last child. Its child names differ from the field keys, for
                                    // example ArbGName is read from Arbeitgeber.Name.
                                    System.Xml.XmlNode xmlArbeitgeber = xmlDoc.CreateElement("Arbeitgeber");
                                    {
                                        SetTagValue(ref xmlArbeitgeber, xmlDoc.CreateElement("ArbGName"), LStB.Value.Felder["Arbeitgeber.Name"].Wert, null);
                                        SetTagValue(ref xmlArbeitgeber, xmlDoc.CreateElement("ArbGFANr"), LStB.Value.Felder["Arbeitgeber.FANr"].Wert, null);
                                        SetTagValue(ref xmlArbeitgeber, xmlDoc.CreateElement("ArbGFAName"), LStB.Value.Felder["Arbeitgeber.FAName"].Wert, null);
                                        SetTagValue(ref xmlArbeitgeber, xmlDoc.CreateElement("ArbGStNr"), LStB.Value.Felder["Arbeitgeber.StNr"].Wert, null);


                                        // Unlike the employee address, the post box part is keyed
                                        // on PostfachOrt, and GKPLZ replaces Postfach and
                                        // PostfachPLZ when Postfach is empty.
                                        System.Xml.XmlNode xmlAdresse = xmlDoc.CreateElement("Adresse");
                                        {
                                            // With Ort present, the street group is written first,
                                            // then PLZ or AuslandsPLZ, then optionally the post
                                            // box group.
                                            if (!string.IsNullOrEmpty(LStB.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert))
                                            {
                                                SetTagValue(ref xmlAdresse, xmlDoc.CreateElement("Str"), LStB.Value.Felder["Arbeitgeber.Adresse.Str"].Wert, null);
                                                SetTagValue(ref xmlAdresse, xmlDoc.CreateElement("Hausnummer"), LStB.Value.Felder["Arbeitgeber.Adresse.Hausnummer"].Wert, null);
                                                SetTagValue(ref xmlAdresse, xmlDoc.CreateElement("HNrZusatz"), LStB.Value.Felder["Arbeitgeber.Adresse.HNrZusatz"].Wert, null);
                                                SetTagValue(ref xmlAdresse, xmlDoc.CreateElement("Anschriftenzusatz"), LStB.Value.Felder["Arbeitgeber.Adresse.Anschriftenzusatz"].Wert, null);
                                                SetTagValue(ref xmlAdresse, xmlDoc.CreateElement("Ort"), LStB.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert, null);
                                                if (!string.IsNullOrEmpty(LStB.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert))
                                                {
                                                    SetTagValue(ref xmlAdresse, xmlDoc.CreateElement("PLZ"), LStB.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert, null);
                                                }
                                                else if (!string.IsNullOrEmpty(LStB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert) || !string.IsNullOrEmpty(LStB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
                                                {
                                                    System.Xml.XmlNode xmlAuslandsPLZ = xmlDoc.CreateElement("AuslandsPLZ");
                                                    SetAttributValue(ref xmlAdresse, ref xmlAuslandsPLZ, xmlDoc.CreateAttribute("laenderkennzeichen"), LStB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert, null);
                                                    SetTagValue(ref xmlAdresse, xmlAuslandsPLZ, LStB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert, null);
                                                    xmlAdresse.AppendChild(xmlAuslandsPLZ);
                                                }

                                                // The post box group is added only if PostfachOrt is
                                                // set.
                                                if (!string.IsNullOrEmpty(LStB.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert))
                                                {
                                                    SetTagValue(ref xmlAdresse, xmlDoc.CreateElement("PostfachOrt"), LStB.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);
                                                    // With Postfach set, Postfach and PostfachPLZ are
                                                    // written; otherwise GKPLZ takes their place.
                                                    // Example: PostfachOrt and GKPLZ filled with
                                                    // Postfach empty gives PostfachOrt followed by
                                                    // GKPLZ.
                                                    if (!string.IsNullOrEmpty(LStB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
                                                    {
                                                        SetTagValue(ref xmlAdresse, xmlDoc.CreateElement("Postfach"), LStB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
                                                        SetTagValue(ref xmlAdresse, xmlDoc.CreateElement("PostfachPLZ"), LStB.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
                                                    }
                                                    else
                                                    {
                                                        SetTagValue(ref xmlAdresse, xmlDoc.CreateElement("GKPLZ"), LStB.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Without Ort, only the post box form is tried, with
                                                // the same Postfach or GKPLZ choice; each tag is
                                                // still skipped when its own value is empty.
                                                SetTagValue(ref xmlAdresse, xmlDoc.CreateElement("PostfachOrt"), LStB.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);
                                                if (!string.IsNullOrEmpty(LStB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
                                                {
                                                    SetTagValue(ref xmlAdresse, xmlDoc.CreateElement("Postfach"), LStB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
                                                    SetTagValue(ref xmlAdresse, xmlDoc.CreateElement("PostfachPLZ"), LStB.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
                                                }
                                                else
                                                {
                                                    SetTagValue(ref xmlAdresse, xmlDoc.CreateElement("GKPLZ"), LStB.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
                                                }
                                            }
                                            // This Adresse is attached even if it is empty, unlike
                                            // the employee Adresse, which is dropped when it has
                                            // no children.
                                            xmlArbeitgeber.AppendChild(xmlAdresse);
                                        }
                                    }
                                    // Arbeitgeber is attached after the Text entries and so ends
                                    // up as the last child of Besteuerungsgrundlagen.
                                    xmlBesteuerungsgrundlagen.AppendChild(xmlArbeitgeber);
                                }
                                // Besteuerungsgrundlagen closes the certificate; it was filled
                                // through the held reference before being attached here.
                                xmlLohnsteuerbescheinigung.AppendChild(xmlBesteuerungsgrundlagen);
                            }

                        }
                    }
                    #endregion

                }
            }

            // InnerXml serialises the whole tree, including the declaration; the result is stored
            // only when it is non-empty.
            if (xmlDoc.InnerXml.Length > 0)
            {
                _xmlString = xmlDoc.InnerXml;
                // The check repeats on the stored copy, and only success sets the return value to
                // true.
                if (!string.IsNullOrEmpty(_xmlString))
                {
                    rValue = true;
                }
            }

            return rValue;
        }

        // Methode zum Setzen eines Tag-Wertes
        private bool SetTagValue(ref System.Xml.XmlNode parentNode, System.Xml.XmlNode childNode, string tagValue, string defaultValue)
        {
            // Sets childNode's text from tagValue, or from defaultValue when tagValue is null or
            // empty, then appends it to parentNode if it now has text, and returns whether it
            // appended. Example: tagValue "" with default "GZIP" gives the text GZIP and returns
            // true; both empty leaves the child unattached and returns false. A child that is
            // already attached stays where it is when nothing is appended.
            bool rValue = false;

            // A null parent or child makes the call do nothing and return false.
            if ((parentNode != null) && (childNode != null))
            {
                // Text is only ever assigned, never cleared, so text already in childNode survives
                // when both arguments are empty.
                if (!string.IsNullOrEmpty(tagValue))
                    childNode.InnerText = tagValue;
                else if (!string.IsNullOrEmpty(defaultValue))
                    childNode.InnerText = defaultValue;
                // AuslandsPLZ is the one element name appended without text, so an AuslandsPLZ
                // that carries only its laenderkennzeichen attribute is still written.
                if (childNode.Name == "AuslandsPLZ")
                {
                    parentNode.AppendChild(childNode);
                    rValue = true;
                }
                else if (!string.IsNullOrEmpty(childNode.InnerText))
                {
                    // When childNode is already a child of parentNode, this moves it to the end
                    // rather than duplicating it.
                    parentNode.AppendChild(childNode);
                    rValue = true;
                }
            }

            return rValue;
        }

        // Methode zum Setzen eines Attribut-Wertes
        private bool SetAttributValue(ref System.Xml.XmlNode parentNode, ref System.Xml.XmlNode childNode, System.Xml.XmlAttribute attribute, string attributeValue, string defaultValue)
        {
            // Resolves the attribute value the same way as SetTagValue, field value first and then
            // the default. Only when the result is non-empty does it add the attribute to
            // childNode and append childNode to parentNode. Each successful call therefore also
            // attaches the element; an attribute with no value is dropped, and childNode is left
            // as it was.
            bool rValue = false;

            if ((parentNode != null) && (childNode != null) && (attribute != null))
            {
                if (!string.IsNullOrEmpty(attributeValue))
                    attribute.Value = attributeValue;
                else if (!string.IsNullOrEmpty(defaultValue))
                    attribute.Value = defaultValue;

                // Attributes is null for node kinds that cannot hold attributes; for elements it
                // is always a collection.
                if (!string.IsNullOrEmpty(attribute.Value) && (childNode.Attributes != null))
                {
                    childNode.Attributes.Append(attribute);
                    // Re-appending an already attached childNode moves it to the end of
                    // parentNode. This is why several attribute calls on the same element keep its
                    // position, as long as it is already the last child.
                    parentNode.AppendChild(childNode);
                    rValue = true;
                }
            }

            return rValue;
        }
        /// <summary>
        /// Must be set before CreateXML is called, since every field lookup goes through this
        /// object.
        /// </summary>
        public ElsterLib Elster
        {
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
        /// XML-String
        /// </summary>
        public string XMLString
        {
            get
            {
                return _xmlString;
            }
            // A value assigned here is replaced by the next successful CreateXML call.
            set
            {
                _xmlString = value;
            }
        }

    }
}
