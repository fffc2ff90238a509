/*
 * Builds an Elster XML document for sending Lohnsteuerbescheinigungen, using the field values held
 * by an assigned ElsterLib, and keeps the result as a string. Callers first set Elster, then call
 * CreateXML, then read XMLString. CreateXML builds a TransferHeader, then a DatenTeil with one
 * Nutzdatenblock per entry in Datenteil.NutzdatenBloecke, and in each block one
 * Lohnsteuerbescheinigung element per LStB entry. Two private helpers attach an element or an
 * attribute only when it has a value or a default, so empty fields leave no empty tags behind.
 * Elements appear in the XML in the order the helpers are called.
 */
using System;
using System.Collections.Generic;



namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Holds only the input model and the last output string. CreateXML reads the model without
    /// changing it, so it can be called again after the model changes, and each call builds a new
    /// document whose text replaces XMLString.
    /// </summary>
    class LStB_2023
    {
        /// <summary>
        /// Source of every value written. Values are read through Felder lookups, by key or by key
        /// and index, and through their Eigenschaften for attribute values. CreateXML dereferences
        /// it from the first header field on, so it must be assigned before that call.
        /// </summary>
        private ElsterLib _elster;
        /// <summary>
        /// Text of the last document built, taken from XmlDocument.InnerXml. It is therefore
        /// unindented and begins with the XML declaration.
        /// </summary>
        private string _xmlString;

        /// <summary>
        /// Builds the whole tree in memory, header first, then each Nutzdatenblock with its LStB
        /// entries, and stores the serialized text in _xmlString. Returns true when that text is
        /// non-empty. Because the declaration and the Elster root are appended unconditionally,
        /// this holds whenever building runs to the end. Lookups into the model are not guarded
        /// here.
        /// </summary>
        public bool CreateXML()
        {
            bool retVal = false;
            

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            // The declaration is the document's first child, so InnerXml starts with it, ahead of
            // the Elster root.
            System.Xml.XmlNode docNode = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc.AppendChild(docNode);

            System.Xml.XmlNode elsterNode = doc.CreateElement("Elster");
            System.Xml.XmlAttribute xmlnsAttribut = doc.CreateAttribute("xmlns");
            xmlnsAttribut.Value = "http://www.elster.de/elsterxml/schema/v11"; //v11
            // The root gets a default namespace attribute. Each Lohnsteuerbescheinigung further
            // down declares its own xmlns attribute as well.
            if (elsterNode.Attributes != null)
            {
                elsterNode.Attributes.Append(xmlnsAttribut);
            }
            doc.AppendChild(elsterNode);

            // TransferHeader
            System.Xml.XmlNode transferHeader = doc.CreateElement("TransferHeader");
            // This call is the only place transferHeader is attached to the root. SetAttributValue
            // appends the child whenever the attribute ends up non-empty, and the default "11"
            // ensures that. Removing the default would drop the whole header whenever the model's
            // version is empty.
            SetAttributValue(ref elsterNode, ref transferHeader, doc.CreateAttribute("version"), _elster.TransferHeader.Felder["TransferHeader"].Eigenschaften["version"].Wert, "11");
            // When the model's value is empty, the default is written instead. For example, an
            // empty Verfahren Wert produces <Verfahren>ElsterLohn</Verfahren>.
            SetTagValue(ref transferHeader, doc.CreateElement("Verfahren"), _elster.TransferHeader.Felder["Verfahren"].Wert, "ElsterLohn");
            SetTagValue(ref transferHeader, doc.CreateElement("DatenArt"), _elster.TransferHeader.Felder["Datenart"].Wert, "LStB");
            SetTagValue(ref transferHeader, doc.CreateElement("Vorgang"), _elster.TransferHeader.Felder["Vorgang"].Wert, "send-Auth");
            // Testmerker has no default, so the tag is omitted entirely when the model leaves it
            // empty.
            SetTagValue(ref transferHeader, doc.CreateElement("Testmerker"), _elster.TransferHeader.Felder["Testmerker"].Wert);

            // SigUser and its Sig child are appended empty. Their position, between Testmerker and
            // HerstellerID, comes only from appending them at this point.
            System.Xml.XmlNode sigUserNode = doc.CreateElement("SigUser");
            System.Xml.XmlNode sigNode = doc.CreateElement("Sig");

            sigUserNode.AppendChild(sigNode);
            transferHeader.AppendChild(sigUserNode);

            SetTagValue(ref transferHeader, doc.CreateElement("HerstellerID"), _elster.TransferHeader.Felder["HerstellerID"].Wert);
            SetTagValue(ref transferHeader, doc.CreateElement("DatenLieferant"), _elster.TransferHeader.Felder["DatenLieferant"].Wert);

            // Datei is attached before its children are filled. It is the same object, so the
            // later SetTagValue calls still end up inside it in the header.
            System.Xml.XmlNode datei = doc.CreateElement("Datei");
            transferHeader.AppendChild(datei);
            SetTagValue(ref datei, doc.CreateElement("Verschluesselung"), _elster.TransferHeader.Felder["Datei.Verschluesselung"].Wert, "CMSEncryptedData");
            SetTagValue(ref datei, doc.CreateElement("Kompression"), _elster.TransferHeader.Felder["Datei.Kompression"].Wert, "GZIP");
            // The default for TransportSchluessel is the ElsterLib's OeffentlicherSchlussel. That
            // value is used when the header field itself is empty.
            SetTagValue(ref datei, doc.CreateElement("TransportSchluessel"), _elster.TransferHeader.Felder["Datei.TransportSchluessel"].Wert, _elster.OeffentlicherSchlussel);

            SetTagValue(ref transferHeader, doc.CreateElement("VersionClient"), _elster.TransferHeader.Felder["VersionClient"].Wert);

            // Zusatz is only created when the first Info slot is filled, so no empty Zusatz
            // element is produced.
            if (!String.IsNullOrEmpty(_elster.TransferHeader.Felder["Zusatz.Info", 1].Wert))
            {
                System.Xml.XmlNode transferHeaderZusatz = doc.CreateElement("Zusatz");
                transferHeader.AppendChild(transferHeaderZusatz);
                // Slots are read from index 1 upward, stopping at the first empty one. With Info 1
                // and 2 set, 3 empty and 4 set, only 1 and 2 are written.
                for (int i = 1; !String.IsNullOrEmpty(_elster.TransferHeader.Felder["Zusatz.Info", i].Wert); i++)
                {
                    SetTagValue(ref transferHeaderZusatz, doc.CreateElement("Info"), _elster.TransferHeader.Felder["Zusatz.Info", i].Wert);
                }
            }

            // DatenTeil
            System.Xml.XmlNode datenTeilNode = doc.CreateElement("DatenTeil");
            // DatenTeil is attached after the TransferHeader, which keeps the header first under
            // the root.
            elsterNode.AppendChild(datenTeilNode);

            // Nutzdatenbloecke
            foreach (KeyValuePair<string, NutzdatenBlock> nutzdatenBlock in _elster.Datenteil.NutzdatenBloecke)
            {
                // Each model entry becomes one Nutzdatenblock, in the enumeration order of
                // NutzdatenBloecke. Each block contains a NutzdatenHeader followed by Nutzdaten.
                System.Xml.XmlNode nutzdatenBlockNode = doc.CreateElement("Nutzdatenblock");
                datenTeilNode.AppendChild(nutzdatenBlockNode);

                // NutzdatenHeader
                System.Xml.XmlNode nutzdatenHeader = doc.CreateElement("NutzdatenHeader");
                // As with the TransferHeader, the header reaches the block only through this
                // attribute call. The default "11" guarantees it is attached.
                SetAttributValue(ref nutzdatenBlockNode, ref nutzdatenHeader, doc.CreateAttribute("version"), nutzdatenBlock.Value.NutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften["version"].Wert, "11");
                SetTagValue(ref nutzdatenHeader, doc.CreateElement("NutzdatenTicket"), nutzdatenBlock.Value.NutzdatenHeader.Felder["NutzdatenTicket"].Wert);

                System.Xml.XmlNode nutzdatenEmpfaenger = doc.CreateElement("Empfaenger");
                // The default "L" makes this call always attach Empfaenger to the header, right
                // after NutzdatenTicket. The SetTagValue and AppendChild calls that follow
                // re-append the same node. A node already in the tree is moved, not duplicated, so
                // it stays last and there is only one Empfaenger.
                SetAttributValue(ref nutzdatenHeader, ref nutzdatenEmpfaenger, doc.CreateAttribute("id"), nutzdatenBlock.Value.NutzdatenHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert, "L");
                SetTagValue(ref nutzdatenHeader, nutzdatenEmpfaenger, nutzdatenBlock.Value.NutzdatenHeader.Felder["Empfaenger"].Wert);
                nutzdatenHeader.AppendChild(nutzdatenEmpfaenger);

                // Hersteller
                System.Xml.XmlNode nutzdatenHeaderHersteller = doc.CreateElement("Hersteller");
                nutzdatenHeader.AppendChild(nutzdatenHeaderHersteller);
                SetTagValue(ref nutzdatenHeaderHersteller, doc.CreateElement("ProduktName"), nutzdatenBlock.Value.NutzdatenHeader.Felder["Hersteller.ProduktName"].Wert);
                SetTagValue(ref nutzdatenHeaderHersteller, doc.CreateElement("ProduktVersion"), nutzdatenBlock.Value.NutzdatenHeader.Felder["Hersteller.ProduktVersion"].Wert);
                
                SetTagValue(ref nutzdatenHeader, doc.CreateElement("DatenLieferant"), nutzdatenBlock.Value.NutzdatenHeader.Felder["DatenLieferant"].Wert);

                // Same first-empty-slot rule as the TransferHeader Zusatz, read from this block's
                // own header fields.
                if (!String.IsNullOrEmpty(nutzdatenBlock.Value.NutzdatenHeader.Felder["Zusatz.Info", 1].Wert))
                {
                    System.Xml.XmlNode nutzdatenHeaderZusatz = doc.CreateElement("Zusatz");
                    nutzdatenHeader.AppendChild(nutzdatenHeaderZusatz);
                    for (int i = 1; !String.IsNullOrEmpty(nutzdatenBlock.Value.NutzdatenHeader.Felder["Zusatz.Info", i].Wert); i++)
                    {
                        SetTagValue(ref nutzdatenHeaderZusatz, doc.CreateElement("Info"), nutzdatenBlock.Value.NutzdatenHeader.Felder["Zusatz.Info", i].Wert);
                    }
                }

                // Nutzdaten
                System.Xml.XmlNode nutzdatenNode = doc.CreateElement("Nutzdaten");
                // Nutzdaten follows the header inside the block. It is attached even when the
                // block has no LStB entries.
                nutzdatenBlockNode.AppendChild(nutzdatenNode);

                // One Lohnsteuerbescheinigung per entry, in the enumeration order of LStBen.
                // Inside it the order is Anweisung, Dauer, Allgemein, Besteuerungsmerkmale,
                // Besteuerungsgrundlagen.
                foreach (KeyValuePair<string, LStB> nutzDatenLSTB in nutzdatenBlock.Value.Nutzdaten.LStBen)
                {
                    System.Xml.XmlNode lohnSteuerbescheinigung = doc.CreateElement("Lohnsteuerbescheinigung");
                    // These three attribute calls are what attach the element to Nutzdaten. Each
                    // one re-appends the same node, which keeps it last, and the defaults ensure
                    // it is attached even with an empty model.
                    SetAttributValue(ref nutzdatenNode, ref lohnSteuerbescheinigung, doc.CreateAttribute("art"), nutzDatenLSTB.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["art"].Wert, "ELStAM");
                    SetAttributValue(ref nutzdatenNode, ref lohnSteuerbescheinigung, doc.CreateAttribute("version"), nutzDatenLSTB.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["version"].Wert, "202301");
                    SetAttributValue(ref nutzdatenNode, ref lohnSteuerbescheinigung, doc.CreateAttribute("xmlns"), nutzDatenLSTB.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["xmlns"].Wert, "http://finkonsens.de/rms/elo/lstb/v202301");

                    System.Xml.XmlNode lstbAnweisung = doc.CreateElement("Anweisung");
                    // The default "Neu" attaches Anweisung as the first child. KmId and RefKmId
                    // are filled afterwards, and each is written only when non-empty.
                    SetAttributValue(ref lohnSteuerbescheinigung, ref lstbAnweisung, doc.CreateAttribute("art"), nutzDatenLSTB.Value.Felder["Anweisung"].Eigenschaften["art"].Wert, "Neu");

                    SetTagValue(ref lstbAnweisung, doc.CreateElement("KmId"), nutzDatenLSTB.Value.Felder["Anweisung.KmId"].Wert);
                    SetTagValue(ref lstbAnweisung, doc.CreateElement("RefKmId"), nutzDatenLSTB.Value.Felder["Anweisung.RefKmId"].Wert);

                    System.Xml.XmlNode lstbDauer = doc.CreateElement("Dauer");
                    // The jahr attribute has no default. If it is empty this call attaches
                    // nothing, and Dauer is still added by the explicit AppendChild after Anfang
                    // and Ende are set.
                    SetAttributValue(ref lohnSteuerbescheinigung, ref lstbDauer, doc.CreateAttribute("jahr"), nutzDatenLSTB.Value.Felder["Dauer"].Eigenschaften["jahr"].Wert);

                    SetTagValue(ref lstbDauer, doc.CreateElement("Anfang"), nutzDatenLSTB.Value.Felder["Dauer.Anfang"].Wert);
                    SetTagValue(ref lstbDauer, doc.CreateElement("Ende"), nutzDatenLSTB.Value.Felder["Dauer.Ende"].Wert);

                    lohnSteuerbescheinigung.AppendChild(lstbDauer);

                    // Allgemein is filled with ETIN, IdNr and Ordnungsmerkmal first. It is only
                    // attached to the Lohnsteuerbescheinigung after Person is complete.
                    System.Xml.XmlNode lstbAllgemein = doc.CreateElement("Allgemein");
                    SetTagValue(ref lstbAllgemein, doc.CreateElement("ETIN"), nutzDatenLSTB.Value.Felder["ETIN"].Wert);
                    SetTagValue(ref lstbAllgemein, doc.CreateElement("IdNr"), nutzDatenLSTB.Value.Felder["IdNr"].Wert);
                    SetTagValue(ref lstbAllgemein, doc.CreateElement("Ordnungsmerkmal"), nutzDatenLSTB.Value.Felder["Ordnungsmerkmal"].Wert);

                    // Person
                    System.Xml.XmlNode lstbPerson = doc.CreateElement("Person");
                    // With a geschlecht value, Person is attached here. Otherwise it is attached
                    // by the AppendChild after the address; in both cases it ends up after
                    // Ordnungsmerkmal.
                    SetAttributValue(ref lstbAllgemein, ref lstbPerson, doc.CreateAttribute("geschlecht"), nutzDatenLSTB.Value.Felder["Arbeitnehmer"].Eigenschaften["geschlecht"].Wert);

                    System.Xml.XmlNode lstbPersonFamilienname = doc.CreateElement("Familienname");
                    // Name and Vorname are written only as a pair. When either is empty, the
                    // Blockname form is used instead, provided its art attribute is set. If
                    // neither form applies, no name part is written.
                    if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert) && !String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert))
                    {
                        SetTagValue(ref lstbPersonFamilienname, doc.CreateElement("Name"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert);
                        SetTagValue(ref lstbPersonFamilienname, doc.CreateElement("Vorname"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert);
                        
                    }

                    else if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Eigenschaften["art"].Wert))
                    {
                        System.Xml.XmlNode lstbPersonFamilienameBlock = doc.CreateElement("Blockname");
                        SetAttributValue(ref lstbPersonFamilienname, ref lstbPersonFamilienameBlock, doc.CreateAttribute("art"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Eigenschaften["art"].Wert);
                        // The attribute call attaches Blockname even when its text is empty. This
                        // call then adds the text and re-appends the node, which leaves it in
                        // place.
                        SetTagValue(ref lstbPersonFamilienname, lstbPersonFamilienameBlock, nutzDatenLSTB.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Wert);    
                    }

                    SetTagValue(ref lstbPersonFamilienname, doc.CreateElement("Namensvorsatz"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Familienname.Namensvorsatz"].Wert);
                    SetTagValue(ref lstbPersonFamilienname, doc.CreateElement("Namenszusatz"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Familienname.Namenszusatz"].Wert);
                    SetTagValue(ref lstbPersonFamilienname, doc.CreateElement("Titel"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Familienname.Titel"].Wert);
                    // Familienname is always appended to Person, even when none of the name fields
                    // above produced a child.
                    lstbPerson.AppendChild(lstbPersonFamilienname);

                    System.Xml.XmlNode lstbPersonGeburtsname = doc.CreateElement("Geburtsname");
                    SetTagValue(ref lstbPersonGeburtsname, doc.CreateElement("Name"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Geburtsname.Name"].Wert);
                    SetTagValue(ref lstbPersonGeburtsname, doc.CreateElement("Namensvorsatz"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Geburtsname.Namensvorsatz"].Wert);
                    SetTagValue(ref lstbPersonGeburtsname, doc.CreateElement("Namenszusatz"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Geburtsname.Namenszusatz"].Wert);

                    // Geburtsname is only attached when at least one of its three fields has a
                    // value. This avoids an empty element.
                    if (lstbPersonGeburtsname.HasChildNodes)
                        lstbPerson.AppendChild(lstbPersonGeburtsname);

                    SetTagValue(ref lstbPerson, doc.CreateElement("Geburtsdatum"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Geburtsdatum"].Wert);

                    // Person Adresse
                    System.Xml.XmlNode lstbPersonAdresse = doc.CreateElement("Adresse");
                    // Street, house number, Ort and postcode are written only when Ort is set.
                    // Without Ort, only the Postfach part below can fill the address.
                    if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert))
                    {
                        SetTagValue(ref lstbPersonAdresse, doc.CreateElement("Str"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.Str"].Wert);
                        SetTagValue(ref lstbPersonAdresse, doc.CreateElement("Hausnummer"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.Hausnummer"].Wert);
                        SetTagValue(ref lstbPersonAdresse, doc.CreateElement("HNrZusatz"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.HNrZusatz"].Wert);
                        SetTagValue(ref lstbPersonAdresse, doc.CreateElement("Anschriftenzusatz"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.Anschriftenzusatz"].Wert);
                        SetTagValue(ref lstbPersonAdresse, doc.CreateElement("Ort"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert);

                        // A domestic PLZ takes precedence. AuslandsPLZ is used only when PLZ is
                        // empty and either its value or its laenderkennzeichen is set.
                        if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert))
                        {
                            SetTagValue(ref lstbPersonAdresse, doc.CreateElement("PLZ"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert);
                        }
                        else if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert) || !String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
                        {
                            System.Xml.XmlNode lstbArbeitnehmerAdresseAuslandsPLZ = doc.CreateElement("AuslandsPLZ");
                            SetAttributValue(ref lstbPersonAdresse, ref lstbArbeitnehmerAdresseAuslandsPLZ, doc.CreateAttribute("laenderkennzeichen"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert);
                            // SetTagValue appends AuslandsPLZ even when its text is empty, through
                            // its name check. As a result, an entry that has only a
                            // laenderkennzeichen still appears as an element with that attribute.
                            SetTagValue(ref lstbPersonAdresse, lstbArbeitnehmerAdresseAuslandsPLZ, nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert);
                            lstbPersonAdresse.AppendChild(lstbArbeitnehmerAdresseAuslandsPLZ);
                        }
                        
                    }

                    // The Postfach group is checked independently of Ort, so a Postfach-only
                    // address is possible. Its three tags are each written only when non-empty.
                    if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert))
                    {
                        SetTagValue(ref lstbPersonAdresse, doc.CreateElement("PostfachOrt"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.PostfachOrt"].Wert);
                        SetTagValue(ref lstbPersonAdresse, doc.CreateElement("Postfach"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert);
                        SetTagValue(ref lstbPersonAdresse, doc.CreateElement("PostfachPLZ"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.PostfachPLZ"].Wert);                           
                    }

                    // The employee address is attached only when it gained a child. This differs
                    // from the employer address further down, which is always attached.
                    if (lstbPersonAdresse.HasChildNodes)
                        lstbPerson.AppendChild(lstbPersonAdresse);
                    lstbAllgemein.AppendChild(lstbPerson);

                    lohnSteuerbescheinigung.AppendChild(lstbAllgemein);

                    // Besteuerungsmerkmale
                    System.Xml.XmlNode lstbBesteuerungsmerkmale = doc.CreateElement("Besteuerungsmerkmale");
                    // Up to 24 ELStAM slots are checked, and each is written only when gueltig_ab
                    // is set. Gaps do not stop the loop: with slots 1 and 3 set and 2 empty, two
                    // ELStAM elements are written, in the order 1 then 3.
                    for(int i = 1; i <= 24; i++)
                    {
                        if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["ELStAM", i].Eigenschaften["gueltig_ab"].Wert))
                        {
                            System.Xml.XmlNode lstbBesteuerungsmerkmaleELStAM = doc.CreateElement("ELStAM");
                            // This attribute call attaches the ELStAM element to
                            // Besteuerungsmerkmale immediately. Its children are added afterwards,
                            // and the AppendChild at the end of the slot only re-appends it in
                            // place.
                            SetAttributValue(ref lstbBesteuerungsmerkmale, ref lstbBesteuerungsmerkmaleELStAM, doc.CreateAttribute("gueltig_ab"), nutzDatenLSTB.Value.Felder["ELStAM", i].Eigenschaften["gueltig_ab"].Wert);


                            System.Xml.XmlNode lstbBesteuerungsmerkmaleELStAMSteuerklasse = doc.CreateElement("Steuerklasse");
                            // Steuerklasse is appended when it has text. The faktor call that
                            // follows appends it as well when faktor is non-empty, so the element
                            // appears if either one is set. When both are set, it is still written
                            // once.
                            SetTagValue(ref lstbBesteuerungsmerkmaleELStAM, lstbBesteuerungsmerkmaleELStAMSteuerklasse, nutzDatenLSTB.Value.Felder["Steuerklasse", i].Wert);
                            SetAttributValue(ref lstbBesteuerungsmerkmaleELStAM, ref lstbBesteuerungsmerkmaleELStAMSteuerklasse, doc.CreateAttribute("faktor"), nutzDatenLSTB.Value.Felder["Steuerklasse", i].Eigenschaften["faktor"].Wert);

                            if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Kinder", i].Wert))
                            {
                                SetTagValue(ref lstbBesteuerungsmerkmaleELStAM, doc.CreateElement("Kinder"), nutzDatenLSTB.Value.Felder["Kinder", i].Wert);
                            }

                            // Kirchensteuerabzug carries only attributes and no text. konfession
                            // gates it and attaches the element, and ehegkonfession is added only
                            // when non-empty.
                            if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Kirchensteuerabzug", i].Eigenschaften["konfession"].Wert))
                            {
                                System.Xml.XmlNode lstbBesteuerungsmerkmaleELStAMKirchensteuerabzug = doc.CreateElement("Kirchensteuerabzug");
                                SetAttributValue(ref lstbBesteuerungsmerkmaleELStAM, ref lstbBesteuerungsmerkmaleELStAMKirchensteuerabzug, doc.CreateAttribute("konfession"), nutzDatenLSTB.Value.Felder["Kirchensteuerabzug", i].Eigenschaften["konfession"].Wert);
                                SetAttributValue(ref lstbBesteuerungsmerkmaleELStAM, ref lstbBesteuerungsmerkmaleELStAMKirchensteuerabzug, doc.CreateAttribute("ehegkonfession"), nutzDatenLSTB.Value.Felder["Kirchensteuerabzug", i].Eigenschaften["ehegkonfession"].Wert);
                            }

                            // Steuerfreibetrag is gated on its jahr attribute. The monat, woche
                            // and tag attributes are each added only when they have a value.
                            if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["jahr"].Wert))
                            {
                                System.Xml.XmlNode lstbBesteuerungsmerkmaleELStAMSteuerfreibetrag = doc.CreateElement("Steuerfreibetrag");
                                SetAttributValue(ref lstbBesteuerungsmerkmaleELStAM, ref lstbBesteuerungsmerkmaleELStAMSteuerfreibetrag, doc.CreateAttribute("jahr"), nutzDatenLSTB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["jahr"].Wert);
                                SetAttributValue(ref lstbBesteuerungsmerkmaleELStAM, ref lstbBesteuerungsmerkmaleELStAMSteuerfreibetrag, doc.CreateAttribute("monat"), nutzDatenLSTB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["monat"].Wert);
                                SetAttributValue(ref lstbBesteuerungsmerkmaleELStAM, ref lstbBesteuerungsmerkmaleELStAMSteuerfreibetrag, doc.CreateAttribute("woche"), nutzDatenLSTB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["woche"].Wert);
                                SetAttributValue(ref lstbBesteuerungsmerkmaleELStAM, ref lstbBesteuerungsmerkmaleELStAMSteuerfreibetrag, doc.CreateAttribute("tag"), nutzDatenLSTB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["tag"].Wert);
                            }

                            // Same pattern as Steuerfreibetrag, using the Hinzurechnungsbetrag
                            // fields of the same slot index.
                            if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["jahr"].Wert))
                            {
                                System.Xml.XmlNode lstbBesteuerungsmerkmaleELStAMHinzurechnungsbetrag = doc.CreateElement("Hinzurechnungsbetrag");
                                SetAttributValue(ref lstbBesteuerungsmerkmaleELStAM, ref lstbBesteuerungsmerkmaleELStAMHinzurechnungsbetrag, doc.CreateAttribute("jahr"), nutzDatenLSTB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["jahr"].Wert);
                                SetAttributValue(ref lstbBesteuerungsmerkmaleELStAM, ref lstbBesteuerungsmerkmaleELStAMHinzurechnungsbetrag, doc.CreateAttribute("monat"), nutzDatenLSTB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["monat"].Wert);
                                SetAttributValue(ref lstbBesteuerungsmerkmaleELStAM, ref lstbBesteuerungsmerkmaleELStAMHinzurechnungsbetrag, doc.CreateAttribute("woche"), nutzDatenLSTB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["woche"].Wert);
                                SetAttributValue(ref lstbBesteuerungsmerkmaleELStAM, ref lstbBesteuerungsmerkmaleELStAMHinzurechnungsbetrag, doc.CreateAttribute("tag"), nutzDatenLSTB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["tag"].Wert);
                            }

                            lstbBesteuerungsmerkmale.AppendChild(lstbBesteuerungsmerkmaleELStAM);
                        }
                    }
                    // Besteuerungsmerkmale is attached even when no slot was filled. In that case
                    // it is an empty element.
                    lohnSteuerbescheinigung.AppendChild(lstbBesteuerungsmerkmale);

                    // Besteuerungsgrundlagen

                    System.Xml.XmlNode lstbBesteuerungsgrundlagen = doc.CreateElement("Besteuerungsgrundlagen");
                    // Each plain amount below is written only when non-empty. The order of these
                    // calls is the order of the elements in the output, so a new field has to be
                    // inserted at the matching position.
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("AnzahlU"), nutzDatenLSTB.Value.Felder["AnzahlU"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("BruttoArbLohn"), nutzDatenLSTB.Value.Felder["BruttoArbLohn"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("LSteuer"), nutzDatenLSTB.Value.Felder["LSteuer"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("Soli"), nutzDatenLSTB.Value.Felder["Soli"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("ArbnKiSteuer"), nutzDatenLSTB.Value.Felder["ArbnKiSteuer"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("EhegKiSteuer"), nutzDatenLSTB.Value.Felder["EhegKiSteuer"].Wert);

                    // Up to 12 VBez slots, each gated on jahr. The jahr call attaches the element,
                    // the other attributes follow when they are set, and the slot's own value
                    // becomes the text.
                    for (int i = 1; i <= 12; i++)
                    {
                        if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["VBez", i].Eigenschaften["jahr"].Wert))
                        {
                            System.Xml.XmlNode lstbBesteuerungsgrundlagenMonate = doc.CreateElement("VBez");
                            SetAttributValue(ref lstbBesteuerungsgrundlagen, ref lstbBesteuerungsgrundlagenMonate, doc.CreateAttribute("jahr"), nutzDatenLSTB.Value.Felder["VBez", i].Eigenschaften["jahr"].Wert);
                            SetAttributValue(ref lstbBesteuerungsgrundlagen, ref lstbBesteuerungsgrundlagenMonate, doc.CreateAttribute("beginn"), nutzDatenLSTB.Value.Felder["VBez", i].Eigenschaften["beginn"].Wert);
                            SetAttributValue(ref lstbBesteuerungsgrundlagen, ref lstbBesteuerungsgrundlagenMonate, doc.CreateAttribute("ende"), nutzDatenLSTB.Value.Felder["VBez", i].Eigenschaften["ende"].Wert);
                            SetAttributValue(ref lstbBesteuerungsgrundlagen, ref lstbBesteuerungsgrundlagenMonate, doc.CreateAttribute("bmgfreibetrag"), nutzDatenLSTB.Value.Felder["VBez", i].Eigenschaften["bmgfreibetrag"].Wert);
                            SetAttributValue(ref lstbBesteuerungsgrundlagen, ref lstbBesteuerungsgrundlagenMonate, doc.CreateAttribute("einmversbezug"), nutzDatenLSTB.Value.Felder["VBez", i].Eigenschaften["einmversbezug"].Wert);

                            // When the VBez value is empty, the element stays attached, carrying
                            // only its attributes.
                            SetTagValue(ref lstbBesteuerungsgrundlagen, lstbBesteuerungsgrundlagenMonate, nutzDatenLSTB.Value.Felder["VBez", i].Wert);
                        }
                    }

                    // Up to 12 slots, each written only when jahr is set. The slot value becomes
                    // the text and jahr becomes the attribute.
                    for (int i = 1; i <= 12; i++)
                    {
                        if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["ErmStVBezMKalJahr", i].Eigenschaften["jahr"].Wert))
                        {
                            System.Xml.XmlNode lstbBesteuerungsgrundlagenMonate = doc.CreateElement("ErmStVBezMKalJahr");
                            SetAttributValue(ref lstbBesteuerungsgrundlagen, ref lstbBesteuerungsgrundlagenMonate, doc.CreateAttribute("jahr"), nutzDatenLSTB.Value.Felder["ErmStVBezMKalJahr", i].Eigenschaften["jahr"].Wert);
                            SetTagValue(ref lstbBesteuerungsgrundlagen, lstbBesteuerungsgrundlagenMonate, nutzDatenLSTB.Value.Felder["ErmStVBezMKalJahr", i].Wert);
                            
                        }
                    }

                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("ErmStBetrMKalJahr"), nutzDatenLSTB.Value.Felder["ErmStBetrMKalJahr"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("LSteuerMKalJahr"), nutzDatenLSTB.Value.Felder["LSteuerMKalJahr"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("SoliMKalJahr"), nutzDatenLSTB.Value.Felder["SoliMKalJahr"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("KiSteuerArbnMKalJahr"), nutzDatenLSTB.Value.Felder["KiSteuerArbnMKalJahr"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("KiSteuerEhegMKalJahr"), nutzDatenLSTB.Value.Felder["KiSteuerEhegMKalJahr"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("KurzArbGeld"), nutzDatenLSTB.Value.Felder["KurzArbGeld"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("StFreiArbLohnDBA"), nutzDatenLSTB.Value.Felder["StFreiArbLohnDBA"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("StFreiArbLohnATE"), nutzDatenLSTB.Value.Felder["StFreiArbLohnATE"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("StFreiArbgLeistg"), nutzDatenLSTB.Value.Felder["StFreiArbgLeistg"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("PauschArbgLeistg"), nutzDatenLSTB.Value.Felder["PauschArbgLeistg"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("StPflichtArbLohnMKalJahr"), nutzDatenLSTB.Value.Felder["StPflichtArbLohnMKalJahr"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("StFreiVerpfleg"), nutzDatenLSTB.Value.Felder["StFreiVerpfleg"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("StFreiDopHaushalt"), nutzDatenLSTB.Value.Felder["StFreiDopHaushalt"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("ArbgAnteilRenVers"), nutzDatenLSTB.Value.Felder["ArbgAnteilRenVers"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("ArbgAnteilBerufsVers"), nutzDatenLSTB.Value.Felder["ArbgAnteilBerufsVers"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("ArbnAnteilRenVers"), nutzDatenLSTB.Value.Felder["ArbnAnteilRenVers"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("ArbnAnteilBerufsVers"), nutzDatenLSTB.Value.Felder["ArbnAnteilBerufsVers"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("StFreiGeKrankVers"), nutzDatenLSTB.Value.Felder["StFreiGeKrankVers"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("StFreiPrKrankVers"), nutzDatenLSTB.Value.Felder["StFreiPrKrankVers"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("StFreiGePflegeVers"), nutzDatenLSTB.Value.Felder["StFreiGePflegeVers"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("ArbnAnteilKrankVers"), nutzDatenLSTB.Value.Felder["ArbnAnteilKrankVers"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("ArbnAnteilPflegVers"), nutzDatenLSTB.Value.Felder["ArbnAnteilPflegVers"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("ArbnAnteilArblVers"), nutzDatenLSTB.Value.Felder["ArbnAnteilArblVers"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("BeitrPrKrankVers"), nutzDatenLSTB.Value.Felder["BeitrPrKrankVers"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("AusgezKinderGeld"), nutzDatenLSTB.Value.Felder["AusgezKinderGeld"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("FreibetragDbaTuerkei"), nutzDatenLSTB.Value.Felder["FreibetragDbaTuerkei"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("Grossbuchstaben"), nutzDatenLSTB.Value.Felder["Grossbuchstaben"].Wert);
                    
                    // Only two Kammerbeitrag slots are read, each gated on bundesland. A slot
                    // without bundesland is skipped, even if it has an amount.
                    for (int i = 1; i <= 2; i++)
                    {
                        if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Kammerbeitrag", i].Eigenschaften["bundesland"].Wert))
                        {
                            System.Xml.XmlNode lstbBesteuerungsgrundlagenKammerbetrag = doc.CreateElement("Kammerbeitrag");
                            SetAttributValue(ref lstbBesteuerungsgrundlagen, ref lstbBesteuerungsgrundlagenKammerbetrag, doc.CreateAttribute("bundesland"), nutzDatenLSTB.Value.Felder["Kammerbeitrag", i].Eigenschaften["bundesland"].Wert);
                            SetTagValue(ref lstbBesteuerungsgrundlagen, lstbBesteuerungsgrundlagenKammerbetrag, nutzDatenLSTB.Value.Felder["Kammerbeitrag",i].Wert);
                        }

                    }
                    
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("ArbnAnteilWBUmlage"), nutzDatenLSTB.Value.Felder["ArbnAnteilWBUmlage"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("ArbgAnteilZusatzVers"), nutzDatenLSTB.Value.Felder["ArbgAnteilZusatzVers"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("ArbnAnteilZusatzVers"), nutzDatenLSTB.Value.Felder["ArbnAnteilZusatzVers"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("AnzahlArbTag"), nutzDatenLSTB.Value.Felder["AnzahlArbTag"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, doc.CreateElement("StFreiFahrtKAusw"), nutzDatenLSTB.Value.Felder["StFreiFahrtKAusw"].Wert);

                    // Same pattern as ErmStVBezMKalJahr, for up to 12 slots. The loop is placed
                    // after the StFreiFahrtKAusw amount, and that position fixes where these
                    // elements appear.
                    for (int i = 1; i <= 12; i++)
                    {
                        if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["NErmStVBezMKalJahr", i].Eigenschaften["jahr"].Wert))
                        {
                            System.Xml.XmlNode lstbBesteuerungsgrundlagenSStVBez = doc.CreateElement("NErmStVBezMKalJahr");
                            SetAttributValue(ref lstbBesteuerungsgrundlagen, ref lstbBesteuerungsgrundlagenSStVBez, doc.CreateAttribute("jahr"), nutzDatenLSTB.Value.Felder["NErmStVBezMKalJahr", i].Eigenschaften["jahr"].Wert);
                            SetTagValue(ref lstbBesteuerungsgrundlagen, lstbBesteuerungsgrundlagenSStVBez, nutzDatenLSTB.Value.Felder["NErmStVBezMKalJahr", i].Wert);
                        }
                        
                    }

                    // Up to 10 named Wert entries, each written only when its name attribute is
                    // set. The name becomes the attribute and the slot value becomes the text.
                    for (int i = 1; i <= 10; i++)
                    {
                        if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Wert", i].Eigenschaften["name"].Wert))
                        {
                            System.Xml.XmlNode lstbBesteuerungsgrundlagenWert = doc.CreateElement("Wert");
                            SetAttributValue(ref lstbBesteuerungsgrundlagen, ref lstbBesteuerungsgrundlagenWert, doc.CreateAttribute("name"), nutzDatenLSTB.Value.Felder["Wert", i].Eigenschaften["name"].Wert);

                            SetTagValue(ref lstbBesteuerungsgrundlagen, lstbBesteuerungsgrundlagenWert, nutzDatenLSTB.Value.Felder["Wert", i].Wert);
                        }
                    }

                    // Same pattern for up to 10 named Text entries. They are written after all
                    // Wert entries.
                    for (int i = 1; i <= 10; i++)
                    {
                        if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Text", i].Eigenschaften["name"].Wert))
                        {
                            System.Xml.XmlNode lstbBesteuerungsgrundlagenText = doc.CreateElement("Text");
                            SetAttributValue(ref lstbBesteuerungsgrundlagen, ref lstbBesteuerungsgrundlagenText, doc.CreateAttribute("name"), nutzDatenLSTB.Value.Felder["Text", i].Eigenschaften["name"].Wert);

                            SetTagValue(ref lstbBesteuerungsgrundlagen, lstbBesteuerungsgrundlagenText, nutzDatenLSTB.Value.Felder["Text", i].Wert);
                        }
                    }

                    // Arbeitgeber

                    System.Xml.XmlNode lstbArbeitgeber = doc.CreateElement("Arbeitgeber");
                    // The model keys differ from the tag names. For example, Arbeitgeber.Name is
                    // written as ArbGName and Arbeitgeber.StNr as ArbGStNr.
                    SetTagValue(ref lstbArbeitgeber, doc.CreateElement("ArbGName"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Name"].Wert);
                    SetTagValue(ref lstbArbeitgeber, doc.CreateElement("ArbGFANr"), nutzDatenLSTB.Value.Felder["Arbeitgeber.FANr"].Wert);
                    SetTagValue(ref lstbArbeitgeber, doc.CreateElement("ArbGFAName"), nutzDatenLSTB.Value.Felder["Arbeitgeber.FAName"].Wert);
                    SetTagValue(ref lstbArbeitgeber, doc.CreateElement("ArbGStNr"), nutzDatenLSTB.Value.Felder["Arbeitgeber.StNr"].Wert);

                    // Arbeitgeber Adresse
                    System.Xml.XmlNode arbeitgeberAdresse = doc.CreateElement("Adresse");
                    // With Ort set, the street address and postcode are written first. The
                    // Postfach or GKPLZ part follows only when PostfachOrt is also set.
                    if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert))
                    {
                        SetTagValue(ref arbeitgeberAdresse, doc.CreateElement("Str"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.Str"].Wert);
                        SetTagValue(ref arbeitgeberAdresse, doc.CreateElement("Hausnummer"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.Hausnummer"].Wert);
                        SetTagValue(ref arbeitgeberAdresse, doc.CreateElement("HNrZusatz"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.HNrZusatz"].Wert);
                        SetTagValue(ref arbeitgeberAdresse, doc.CreateElement("Anschriftenzusatz"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.Anschriftenzusatz"].Wert);
                        SetTagValue(ref arbeitgeberAdresse, doc.CreateElement("Ort"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert);

                        if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert))
                        {
                            SetTagValue(ref arbeitgeberAdresse, doc.CreateElement("PLZ"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert);
                        }
                        else if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert) || !String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
                        {
                            System.Xml.XmlNode lstbArbeitgeberAdresseAuslandsPLZ = doc.CreateElement("AuslandsPLZ");
                            SetAttributValue(ref arbeitgeberAdresse, ref lstbArbeitgeberAdresseAuslandsPLZ, doc.CreateAttribute("laenderkennzeichen"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert);
                            SetTagValue(ref arbeitgeberAdresse, lstbArbeitgeberAdresseAuslandsPLZ, nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert);
                            arbeitgeberAdresse.AppendChild(lstbArbeitgeberAdresseAuslandsPLZ);
                        }

                        if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert))
                        {
                            SetTagValue(ref arbeitgeberAdresse, doc.CreateElement("PostfachOrt"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert);
                            // When PostfachOrt is set, a Postfach value selects Postfach and
                            // PostfachPLZ. Without a Postfach value, GKPLZ is written instead.
                            if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
                            {
                                SetTagValue(ref arbeitgeberAdresse, doc.CreateElement("Postfach"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert);
                                SetTagValue(ref arbeitgeberAdresse, doc.CreateElement("PostfachPLZ"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert);
                            }
                            else
                            {
                                SetTagValue(ref arbeitgeberAdresse, doc.CreateElement("GKPLZ"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert);
                            }

                        }
                        

                    }
                    else
                    {
                        // Without Ort, PostfachOrt is always offered, though it is omitted if
                        // empty. Either Postfach and PostfachPLZ or GKPLZ follows, with the same
                        // choice as in the branch above.
                        SetTagValue(ref arbeitgeberAdresse, doc.CreateElement("PostfachOrt"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert);
                        if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
                        {
                            SetTagValue(ref arbeitgeberAdresse, doc.CreateElement("Postfach"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert);
                            SetTagValue(ref arbeitgeberAdresse, doc.CreateElement("PostfachPLZ"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert);
                        }
                        else
                        {
                            SetTagValue(ref arbeitgeberAdresse, doc.CreateElement("GKPLZ"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert);
                        }                        
                    }

                    // The employer address is attached even when it has no children. Unlike the
                    // employee address, there is no HasChildNodes check here.
                    lstbArbeitgeber.AppendChild(arbeitgeberAdresse);
                    // Arbeitgeber becomes the last child of Besteuerungsgrundlagen, not of the
                    // Lohnsteuerbescheinigung. Besteuerungsgrundlagen is then the final element of
                    // the bescheinigung.
                    lstbBesteuerungsgrundlagen.AppendChild(lstbArbeitgeber);
                    lohnSteuerbescheinigung.AppendChild(lstbBesteuerungsgrundlagen);
                }
            }

            // The text is stored in _xmlString only when serialization produced something.
            // Otherwise the previous XMLString is kept and false is returned.
            if(doc.InnerXml.Length > 0)
            {
                _xmlString = doc.InnerXml;
                if(!String.IsNullOrEmpty(_xmlString))
                {
                    retVal = true;
                }
            }

            return retVal;
        }

        
        /// <summary>
        /// Sets the child's text from tagValue, or from defaultValue when tagValue is empty, and
        /// appends it to parentNode only if the text is then non-empty. For example, "" with
        /// default "LStB" writes LStB, while "" with no default writes nothing. Returns whether the
        /// child was appended. Null parent or child nodes do nothing and return false.
        /// </summary>
        private bool SetTagValue(ref System.Xml.XmlNode parentNode, System.Xml.XmlNode childNode, string tagValue, string defaultValue = null)
        {
            bool retVal = false;
            if (parentNode != null && childNode != null)
            {
                if (!String.IsNullOrEmpty(tagValue))
                {
                    // Setting InnerText replaces any existing text. Attributes added to the same
                    // node earlier stay in place.
                    childNode.InnerText = tagValue;
                } 
                else if (!String.IsNullOrEmpty(defaultValue))
                {
                    childNode.InnerText = defaultValue;
                }

                // AuslandsPLZ is the one element appended regardless of its text, so an element
                // carrying only attributes can still be emitted. Every other name is dropped when
                // its text is empty.
                if(childNode.Name == "AuslandsPLZ")
                {
                    parentNode.AppendChild(childNode);
                    retVal = true;
                }
                else if (!String.IsNullOrEmpty(childNode.InnerText))
                {
                    parentNode.AppendChild(childNode);
                    retVal = true;
                }

            }
            return retVal;
        }

        /// <summary>
        /// Sets the attribute from attributeValue, or from defaultValue when attributeValue is
        /// empty. When the result is non-empty, it adds the attribute to childNode and appends
        /// childNode to parentNode, so the call can attach a node to the tree. When both values are
        /// empty, nothing is attached and false is returned.
        /// </summary>
        private bool SetAttributValue(ref System.Xml.XmlNode parentNode, ref System.Xml.XmlNode childNode, System.Xml.XmlAttribute attribute, string attributeValue, string defaultValue = null)
        {
            bool retVal = false;
            if (parentNode != null && childNode != null && attribute != null)
            {
                if (!String.IsNullOrEmpty(attributeValue))
                {
                    attribute.Value = attributeValue;
                }
                else if (!String.IsNullOrEmpty(defaultValue))
                {
                    attribute.Value = defaultValue;
                }

                if (!String.IsNullOrEmpty(attribute.Value))
                {
                    // Adding an attribute with the same name again replaces the earlier one, so
                    // repeated calls do not create duplicate attributes.
                    childNode.Attributes.Append(attribute);
                    // If childNode is already in the tree, AppendChild moves it to the end of
                    // parentNode instead of copying it. Calling this several times for one node
                    // therefore keeps it last, which is the position it was already in when
                    // nothing else was appended in between.
                    parentNode.AppendChild(childNode);
                    retVal = true;
                }
            }
            return retVal;
        }

        /// <summary>
        /// The model CreateXML reads from. It must be assigned before CreateXML is called.
        /// </summary>
        public ElsterLib Elster
        {
            get { return _elster; }
            set { _elster = value; }
        }

        /// <summary>
        /// Filled by CreateXML. Because it also has a setter, a caller can overwrite it, and the
        /// next successful CreateXML call replaces that value.
        /// </summary>
        public string XMLString
        {
            get { return _xmlString; }
            set { _xmlString = value; }
        }
    }

    }
