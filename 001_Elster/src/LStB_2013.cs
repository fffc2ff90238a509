/*
 * Builds a wage-tax certificate submission as an XML document from the field values held by an
 * ElsterLib object, then stores the serialized text. CreateXML reads the library object's
 * TransferHeader first. It then walks every NutzdatenBlock in its Datenteil and every LStB inside
 * each block, creating elements in output order. Two helpers, SetTagValue and SetAttributValue,
 * take a value or a fallback default and attach the node only when something non-empty results, so
 * absent fields drop out of the output. The Elster property must be assigned before CreateXML
 * runs. Afterwards XMLString returns the result, which it shares with its setter through the
 * _xmlString field.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Objekt für die Erstellung der XML-Datei für das ELSTER2013 Verfahren
    /// </summary>
    class LStB_2013
    {
        /// <summary>
        /// Source of every field value, set through the Elster property. CreateXML dereferences it
        /// without a null check, so calling CreateXML before assigning it throws a
        /// NullReferenceException.
        /// </summary>
        private ElsterLib _elster;
        /// <summary>
        /// Serialized document text written by CreateXML and exposed through XMLString. It keeps
        /// its previous value if CreateXML ends before the assignment.
        /// </summary>
        private string _xmlString;

        /// <summary>
        /// Erstellt die XML-Datei für das ELSTER2013 Verfahren
        /// </summary>
        /// <returns></returns>
        public bool CreateXML()
        {
            bool erg = false;
            // i and key are shared by two Zusatz.Info loops, one for the transfer header and one
            // per Nutzdatenblock. Each loop resets both before use.
            int i = 0;
            string key = string.Empty;

            // Erstellung des XML Dokuments
            XmlDocument xmlDoc = new XmlDocument();

            // Erstellung des XmlDeclaration
            XmlNode declaration = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);

            // The declaration has to be the document's first child, so it is appended before the
            // root element.
            xmlDoc.AppendChild(declaration);


            // Erstellung der Wurzel Elster
            XmlNode node = xmlDoc.CreateElement("Elster");
            // Declares the default namespace through a plain attribute named xmlns on the root
            // element.
            XmlAttribute nodeAttribute = xmlDoc.CreateAttribute("xmlns");

            nodeAttribute.Value = "http://www.elster.de/elsterxml/schema/v11";
            node.Attributes.Append(nodeAttribute);
            // node holds the root only until the block loop reuses the variable for each
            // Empfaenger element. Every append to the root (TransferHeader here, DatenTeil further
            // down) therefore has to happen before that reuse.
            xmlDoc.AppendChild(node);



            // Erstellung des TransferHeader
            XmlNode transferHeaderNode = xmlDoc.CreateElement("TransferHeader");

            // SetAttributValue also appends TransferHeader to the root. The default "11"
            // guarantees a non-empty version, so the header is always attached even when the field
            // is empty. Children added afterwards still appear because they go into the same,
            // already attached node object.
            SetAttributValue(ref node, ref transferHeaderNode, xmlDoc.CreateAttribute("version"), _elster.TransferHeader.Felder["TransferHeader"].Eigenschaften["version"].Wert, "11");
            // A field value always wins over the default. The element is written with the default
            // text only when the field value is null or empty.
            SetTagValue(ref transferHeaderNode, xmlDoc.CreateElement("Verfahren"), _elster.TransferHeader.Felder["Verfahren"].Wert, "ElsterLohn");
            SetTagValue(ref transferHeaderNode, xmlDoc.CreateElement("DatenArt"), _elster.TransferHeader.Felder["Datenart"].Wert, "LStB");
            SetTagValue(ref transferHeaderNode, xmlDoc.CreateElement("Vorgang"), _elster.TransferHeader.Felder["Vorgang"].Wert, "send-Auth");
            // With a null default, Testmerker is left out entirely when its field is empty, since
            // SetTagValue appends only elements that end up with text.
            SetTagValue(ref transferHeaderNode, xmlDoc.CreateElement("Testmerker"), _elster.TransferHeader.Felder["Testmerker"].Wert, null);
            
            // SigUser and its Sig child are always written empty; no field feeds them.
            XmlNode sigUserNode = xmlDoc.CreateElement("SigUser");
            XmlNode sigNode = xmlDoc.CreateElement("Sig");
            
            sigUserNode.AppendChild(sigNode);
            transferHeaderNode.AppendChild(sigUserNode);
            // HerstellerID and DatenLieferant have no default, so each appears only when its field
            // holds a value.
            SetTagValue(ref transferHeaderNode, xmlDoc.CreateElement("HerstellerID"), _elster.TransferHeader.Felder["HerstellerID"].Wert, null);
            SetTagValue(ref transferHeaderNode, xmlDoc.CreateElement("DatenLieferant"), _elster.TransferHeader.Felder["DatenLieferant"].Wert, null);

            // Datei is attached first and filled afterwards. Its children are still included
            // because they are added to the already attached node object.
            XmlNode dateiNode = xmlDoc.CreateElement("Datei");
            transferHeaderNode.AppendChild(dateiNode);
            // Verschluesselung and Kompression fall back to fixed defaults, so both are always
            // present inside Datei.
            SetTagValue(ref dateiNode, xmlDoc.CreateElement("Verschluesselung"), _elster.TransferHeader.Felder["Datei.Verschluesselung"].Wert, "CMSEncryptedData");
            SetTagValue(ref dateiNode, xmlDoc.CreateElement("Kompression"), _elster.TransferHeader.Felder["Datei.Kompression"].Wert, "GZIP");
            // When the TransportSchluessel field is empty, the OeffentlicherSchlussel property of
            // the library object supplies the text. If both are empty, the element is left out.
            SetTagValue(ref dateiNode, xmlDoc.CreateElement("TransportSchluessel"), _elster.TransferHeader.Felder["Datei.TransportSchluessel"].Wert, _elster.OeffentlicherSchlussel);
            
            SetTagValue(ref transferHeaderNode, xmlDoc.CreateElement("VersionClient"), _elster.TransferHeader.Felder["VersionClient"].Wert, null);

            // Collects numbered Zusatz.Info entries starting at index 1. The probe outside the
            // loop decides whether a Zusatz wrapper is written at all, so an empty first entry
            // yields no Zusatz element.
            key = "Zusatz.Info";
            i = 1;
            if (!string.IsNullOrEmpty(_elster.TransferHeader.Felder[key, i].Wert))
            {
                XmlNode zusatzNode = xmlDoc.CreateElement("Zusatz");
                transferHeaderNode.AppendChild(zusatzNode);

                // Stops at the first index with an empty value and ignores any later entries.
                // Example: values at 1 and 2 and an empty one at 3 give two Info elements, even if
                // index 4 holds a value. No upper bound applies here, unlike the numbered loops in
                // the certificate section.
                while (!string.IsNullOrEmpty(_elster.TransferHeader.Felder[key, i].Wert))
                {
                    SetTagValue(ref zusatzNode, xmlDoc.CreateElement("Info"), _elster.TransferHeader.Felder[key, i].Wert, null);
                    i++;
                }

            }



            // Erstellung des Datenteils
            XmlNode datenTeilNode = xmlDoc.CreateElement("DatenTeil");
            // Must run while node still refers to the root; once the loop below starts, node
            // points at an Empfaenger element.
            node.AppendChild(datenTeilNode);
            


            // Anlage der mehrfachen Nutzdatenblöcke
            foreach (KeyValuePair<string, NutzdatenBlock> nbBloecke in _elster.Datenteil.NutzdatenBloecke)
            {
                XmlNode nbBlockNode = xmlDoc.CreateElement("Nutzdatenblock");
                datenTeilNode.AppendChild(nbBlockNode);


                // Erstellung des NutzdatenHeaders
                XmlNode nutzdatenHeaderNode = xmlDoc.CreateElement("NutzdatenHeader");

                // As with TransferHeader, the default version "11" makes this call always attach
                // NutzdatenHeader to the block.
                SetAttributValue(ref nbBlockNode, ref nutzdatenHeaderNode, xmlDoc.CreateAttribute("version"), nbBloecke.Value.NutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften["version"].Wert, "11");
                // NutzdatenTicket has no default and is left out when empty.
                SetTagValue(ref nutzdatenHeaderNode, xmlDoc.CreateElement("NutzdatenTicket"), nbBloecke.Value.NutzdatenHeader.Felder["NutzdatenTicket"].Wert, null);

                // node is reused here for Empfaenger, which is why the root-level appends come
                // before the loop.
                node = xmlDoc.CreateElement("Empfaenger");
                // The id attribute falls back to "L". Because the attribute is therefore always
                // set, this call already appends Empfaenger to the header.
                SetAttributValue(ref nutzdatenHeaderNode, ref node, xmlDoc.CreateAttribute("id"), nbBloecke.Value.NutzdatenHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert, "L");
                // This call and the explicit AppendChild that follows append Empfaenger again.
                // AppendChild on a node that is already a child first removes it from its current
                // place. These calls therefore only move it to the end of the header, where it
                // already is, and it appears once.
                SetTagValue(ref nutzdatenHeaderNode, node, nbBloecke.Value.NutzdatenHeader.Felder["Empfaenger"].Wert, null);
                nutzdatenHeaderNode.AppendChild(node);

                // Hersteller is attached before it is filled, so it is written even when both
                // product fields are empty.
                XmlNode herstellerNode = xmlDoc.CreateElement("Hersteller");
                nutzdatenHeaderNode.AppendChild(herstellerNode);
                SetTagValue(ref herstellerNode, xmlDoc.CreateElement("ProduktName"), nbBloecke.Value.NutzdatenHeader.Felder["Hersteller.ProduktName"].Wert, null);
                SetTagValue(ref herstellerNode, xmlDoc.CreateElement("ProduktVersion"), nbBloecke.Value.NutzdatenHeader.Felder["Hersteller.ProduktVersion"].Wert, null);

                SetTagValue(ref nutzdatenHeaderNode, xmlDoc.CreateElement("DatenLieferant"), nbBloecke.Value.NutzdatenHeader.Felder["DatenLieferant"].Wert, null);

                // Reads the same numbered Zusatz.Info collection from each block's own
                // NutzdatenHeader. key and i are reset because the earlier loop left i past its
                // last entry.
                key = "Zusatz.Info";
                i = 1;
                if (!string.IsNullOrEmpty(nbBloecke.Value.NutzdatenHeader.Felder[key, i].Wert))
                {
                    XmlNode zusatzNode = xmlDoc.CreateElement("Zusatz");
                    nutzdatenHeaderNode.AppendChild(zusatzNode);

                    while (!string.IsNullOrEmpty(nbBloecke.Value.NutzdatenHeader.Felder[key, i].Wert))
                    {
                        SetTagValue(ref zusatzNode, xmlDoc.CreateElement("Info"), nbBloecke.Value.NutzdatenHeader.Felder[key, i].Wert, null);
                        i++;
                    }
                }


                // Erstellung der Nutzdaten
                XmlNode nutzdatenNode = xmlDoc.CreateElement("Nutzdaten");
                // Nutzdaten is attached right after the header so it follows NutzdatenHeader
                // within the block.
                nbBlockNode.AppendChild(nutzdatenNode);

                // Anlage der mehrfachen Bescheinigengen Blöcke
                foreach (KeyValuePair<string, LStB> bescheinigungen in nbBloecke.Value.Nutzdaten.LStBen)
                {
                    XmlNode bescheinigungNode = xmlDoc.CreateElement("Lohnsteuerbescheinigung");

                    // All three attributes have non-empty defaults, so each call appends the
                    // certificate element to Nutzdaten. The repeated appends leave it there once,
                    // at the end, and its children are added to the same node object afterwards.
                    SetAttributValue(ref nutzdatenNode, ref bescheinigungNode, xmlDoc.CreateAttribute("art"), bescheinigungen.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["art"].Wert, "LSTK");
                    SetAttributValue(ref nutzdatenNode, ref bescheinigungNode, xmlDoc.CreateAttribute("version"), bescheinigungen.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["version"].Wert, "201301");
                    SetAttributValue(ref nutzdatenNode, ref bescheinigungNode, xmlDoc.CreateAttribute("xmlns"), bescheinigungen.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["xmlns"].Wert, "http://www.elsterlohn.de/2013-01/XMLSchema");

                    // Dauer is attached by the jahr call when jahr is set and unconditionally by
                    // the AppendChild below. It is therefore written even when all its fields are
                    // empty.
                    XmlNode dauerNode = xmlDoc.CreateElement("Dauer");
                    SetAttributValue(ref bescheinigungNode, ref dauerNode, xmlDoc.CreateAttribute("jahr"), bescheinigungen.Value.Felder["Dauer"].Eigenschaften["jahr"].Wert, null);
                    SetTagValue(ref dauerNode, xmlDoc.CreateElement("Anfang"), bescheinigungen.Value.Felder["Dauer.Anfang"].Wert, null);
                    SetTagValue(ref dauerNode, xmlDoc.CreateElement("Ende"), bescheinigungen.Value.Felder["Dauer.Ende"].Wert, null);
                    bescheinigungNode.AppendChild(dauerNode);

                    // Allgemein collects ETIN, IdNr and Ordnungsmerkmal first and receives Person
                    // last. Allgemein itself is appended to the certificate only after the address
                    // logic.
                    XmlNode allgemeinNode = xmlDoc.CreateElement("Allgemein");
                    SetTagValue(ref allgemeinNode, xmlDoc.CreateElement("ETIN"), bescheinigungen.Value.Felder["ETIN"].Wert, null);
                    SetTagValue(ref allgemeinNode, xmlDoc.CreateElement("IdNr"), bescheinigungen.Value.Felder["IdNr"].Wert, null);
                    SetTagValue(ref allgemeinNode, xmlDoc.CreateElement("Ordnungsmerkmal"), bescheinigungen.Value.Felder["Ordnungsmerkmal"].Wert, null);

                    XmlNode personNode = xmlDoc.CreateElement("Person");
                    // When geschlecht is set, this call attaches Person to Allgemein early. The
                    // explicit AppendChild further down attaches it in any case, so either way it
                    // ends up after the identification elements.
                    SetAttributValue(ref allgemeinNode, ref personNode, xmlDoc.CreateAttribute("geschlecht"), bescheinigungen.Value.Felder["Arbeitnehmer"].Eigenschaften["geschlecht"].Wert, null);

                    // Familienname is appended to Person even when all five name parts are empty.
                    XmlNode familienNameNode = xmlDoc.CreateElement("Familienname");
                    SetTagValue(ref familienNameNode, xmlDoc.CreateElement("Name"), bescheinigungen.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert, null);
                    SetTagValue(ref familienNameNode, xmlDoc.CreateElement("Vorname"), bescheinigungen.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert, null);
                    SetTagValue(ref familienNameNode, xmlDoc.CreateElement("Namensvorsatz"), bescheinigungen.Value.Felder["Arbeitnehmer.Familienname.Namensvorsatz"].Wert, null);
                    SetTagValue(ref familienNameNode, xmlDoc.CreateElement("Namenszusatz"), bescheinigungen.Value.Felder["Arbeitnehmer.Familienname.Namenszusatz"].Wert, null);
                    SetTagValue(ref familienNameNode, xmlDoc.CreateElement("Titel"), bescheinigungen.Value.Felder["Arbeitnehmer.Familienname.Titel"].Wert, null);
                    personNode.AppendChild(familienNameNode);

                    // Geburtsname is written only when at least one part has text. HasChildNodes
                    // detects this because SetTagValue adds only non-empty parts.
                    XmlNode geburtsNameNode = xmlDoc.CreateElement("Geburtsname");
                    SetTagValue(ref geburtsNameNode, xmlDoc.CreateElement("Name"), bescheinigungen.Value.Felder["Arbeitnehmer.Geburtsname.Name"].Wert, null);
                    SetTagValue(ref geburtsNameNode, xmlDoc.CreateElement("Namensvorsatz"), bescheinigungen.Value.Felder["Arbeitnehmer.Geburtsname.Namensvorsatz"].Wert, null);
                    SetTagValue(ref geburtsNameNode, xmlDoc.CreateElement("Namenszusatz"), bescheinigungen.Value.Felder["Arbeitnehmer.Geburtsname.Namenszusatz"].Wert, null);
                    if (geburtsNameNode.HasChildNodes)
                        personNode.AppendChild(geburtsNameNode);

                    // Geburtsdatum follows the name elements and is left out when empty.
                    SetTagValue(ref personNode, xmlDoc.CreateElement("Geburtsdatum"), bescheinigungen.Value.Felder["Arbeitnehmer.Geburtsdatum"].Wert, null);

                    // The street address is written only when Ort has a value. Without Ort, the
                    // street, house number and postal code fields are ignored even if they are
                    // filled.
                    XmlNode adresseNode = xmlDoc.CreateElement("Adresse");
                    if (!string.IsNullOrEmpty(bescheinigungen.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert))
                    {
                        SetTagValue(ref adresseNode, xmlDoc.CreateElement("Str"), bescheinigungen.Value.Felder["Arbeitnehmer.Adresse.Str"].Wert, null);
                        SetTagValue(ref adresseNode, xmlDoc.CreateElement("Hausnummer"), bescheinigungen.Value.Felder["Arbeitnehmer.Adresse.Hausnummer"].Wert, null);
                        SetTagValue(ref adresseNode, xmlDoc.CreateElement("HNrZusatz"), bescheinigungen.Value.Felder["Arbeitnehmer.Adresse.HNrZusatz"].Wert, null);
                        SetTagValue(ref adresseNode, xmlDoc.CreateElement("Anschriftenzusatz"), bescheinigungen.Value.Felder["Arbeitnehmer.Adresse.Anschriftenzusatz"].Wert, null);
                        SetTagValue(ref adresseNode, xmlDoc.CreateElement("Ort"), bescheinigungen.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert, null);
                        // A domestic PLZ takes precedence. AuslandsPLZ is considered only when PLZ
                        // is empty, and then only if its value or its laenderkennzeichen attribute
                        // is set.
                        if (!string.IsNullOrEmpty(bescheinigungen.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert))
                        {
                            SetTagValue(ref adresseNode, xmlDoc.CreateElement("PLZ"), bescheinigungen.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert, null);
                        }
                        else if (!string.IsNullOrEmpty(bescheinigungen.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert)
                                    || !string.IsNullOrEmpty(bescheinigungen.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
                        {
                            XmlNode auslandsPLZNode = xmlDoc.CreateElement("AuslandsPLZ");
                            // This call attaches AuslandsPLZ when laenderkennzeichen is set.
                            // SetTagValue then attaches it regardless of text through its special
                            // case for that element name, and the AppendChild only moves it. An
                            // empty value with a set laenderkennzeichen thus still yields an
                            // AuslandsPLZ element carrying just the attribute.
                            SetAttributValue(ref adresseNode, ref auslandsPLZNode, xmlDoc.CreateAttribute("laenderkennzeichen"), bescheinigungen.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert, null);
                            SetTagValue(ref adresseNode, auslandsPLZNode, bescheinigungen.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert, null);
                            adresseNode.AppendChild(auslandsPLZNode);
                        }
                    }

                    // The post box trio is keyed on Postfach alone and does not depend on Ort. An
                    // address can therefore hold both street and post box parts, or only the post
                    // box parts.
                    if (!string.IsNullOrEmpty(bescheinigungen.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert))
                    {
                        SetTagValue(ref adresseNode, xmlDoc.CreateElement("PostfachOrt"), bescheinigungen.Value.Felder["Arbeitnehmer.Adresse.PostfachOrt"].Wert, null);
                        SetTagValue(ref adresseNode, xmlDoc.CreateElement("Postfach"), bescheinigungen.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert, null);
                        SetTagValue(ref adresseNode, xmlDoc.CreateElement("PostfachPLZ"), bescheinigungen.Value.Felder["Arbeitnehmer.Adresse.PostfachPLZ"].Wert, null);
                    }

                    // Adresse is attached only when one of the branches above added a child.
                    if (adresseNode.HasChildNodes)
                        personNode.AppendChild(adresseNode);
                    allgemeinNode.AppendChild(personNode);
                    bescheinigungNode.AppendChild(allgemeinNode);


                    // Besteuerungsmerkmale
                    XmlNode besteuerungsmerkmaleNode = xmlDoc.CreateElement("Besteuerungsmerkmale");
                    // Writes at most 12 numbered ELStAM entries, starting at index 1. The loop
                    // ends at the first index whose gueltig_ab attribute is empty, so a gap hides
                    // all later entries. Example: entries 1 and 2 set and entry 3 empty give two
                    // ELStAM elements.
                    for (int j = 1; j <= 12; j++)
                    {
                        if (string.IsNullOrEmpty(bescheinigungen.Value.Felder["ELStAM", j].Eigenschaften["gueltig_ab"].Wert))
                        {
                            break;
                        }

                        XmlNode elstamNode = xmlDoc.CreateElement("ELStAM");
                        // gueltig_ab is known to be non-empty here, so this call always attaches
                        // ELStAM to Besteuerungsmerkmale. The AppendChild at the end of the
                        // iteration only moves it to the end, where it already is.
                        SetAttributValue(ref besteuerungsmerkmaleNode, ref elstamNode, xmlDoc.CreateAttribute("gueltig_ab"), bescheinigungen.Value.Felder["ELStAM", j].Eigenschaften["gueltig_ab"].Wert, null);

                        XmlNode steuerklasseNode = xmlDoc.CreateElement("Steuerklasse");
                        // Steuerklasse is appended when it has text. The faktor call appends it
                        // again when faktor is set, which also covers a Steuerklasse with a faktor
                        // attribute but no text.
                        SetTagValue(ref elstamNode, steuerklasseNode, bescheinigungen.Value.Felder["Steuerklasse", j].Wert, null);
                        SetAttributValue(ref elstamNode, ref steuerklasseNode, xmlDoc.CreateAttribute("faktor"), bescheinigungen.Value.Felder["Steuerklasse", j].Eigenschaften["faktor"].Wert, null);

                        // Kinder is written only when it has a value; there is no default.
                        if (!string.IsNullOrEmpty(bescheinigungen.Value.Felder["Kinder", j].Wert))
                        {
                            SetTagValue(ref elstamNode, xmlDoc.CreateElement("Kinder"), bescheinigungen.Value.Felder["Kinder", j].Wert, null);
                        }

                        // Kirchensteuerabzug consists only of attributes and is attached by the
                        // konfession call. An ehegkonfession with konfession empty therefore
                        // writes nothing.
                        if (!string.IsNullOrEmpty(bescheinigungen.Value.Felder["Kirchensteuerabzug", j].Eigenschaften["konfession"].Wert))
                        {
                            XmlNode kirchensteuerbabzugNode = xmlDoc.CreateElement("Kirchensteuerabzug");
                            SetAttributValue(ref elstamNode, ref kirchensteuerbabzugNode, xmlDoc.CreateAttribute("konfession"), bescheinigungen.Value.Felder["Kirchensteuerabzug", j].Eigenschaften["konfession"].Wert, null);
                            SetAttributValue(ref elstamNode, ref kirchensteuerbabzugNode, xmlDoc.CreateAttribute("ehegkonfession"), bescheinigungen.Value.Felder["Kirchensteuerabzug", j].Eigenschaften["ehegkonfession"].Wert, null);
                        }

                        // Steuerfreibetrag is keyed on its jahr attribute. monat, woche and tag
                        // are added only alongside it, and each is left out when empty.
                        if (!string.IsNullOrEmpty(bescheinigungen.Value.Felder["Steuerfreibetrag", j].Eigenschaften["jahr"].Wert))
                        {
                            XmlNode steuerfreibetragNode = xmlDoc.CreateElement("Steuerfreibetrag");
                            SetAttributValue(ref elstamNode, ref steuerfreibetragNode, xmlDoc.CreateAttribute("jahr"), bescheinigungen.Value.Felder["Steuerfreibetrag", j].Eigenschaften["jahr"].Wert, null);
                            SetAttributValue(ref elstamNode, ref steuerfreibetragNode, xmlDoc.CreateAttribute("monat"), bescheinigungen.Value.Felder["Steuerfreibetrag", j].Eigenschaften["monat"].Wert, null);
                            SetAttributValue(ref elstamNode, ref steuerfreibetragNode, xmlDoc.CreateAttribute("woche"), bescheinigungen.Value.Felder["Steuerfreibetrag", j].Eigenschaften["woche"].Wert, null);
                            SetAttributValue(ref elstamNode, ref steuerfreibetragNode, xmlDoc.CreateAttribute("tag"), bescheinigungen.Value.Felder["Steuerfreibetrag", j].Eigenschaften["tag"].Wert, null);
                        }

                        // Hinzurechnungsbetrag follows the same rule: jahr decides whether it
                        // exists, and the other period attributes are added only when non-empty.
                        if (!string.IsNullOrEmpty(bescheinigungen.Value.Felder["Hinzurechnungsbetrag", j].Eigenschaften["jahr"].Wert))
                        {
                            XmlNode hinzurechnungsbetragNode = xmlDoc.CreateElement("Hinzurechnungsbetrag");
                            SetAttributValue(ref elstamNode, ref hinzurechnungsbetragNode, xmlDoc.CreateAttribute("jahr"), bescheinigungen.Value.Felder["Hinzurechnungsbetrag", j].Eigenschaften["jahr"].Wert, null);
                            SetAttributValue(ref elstamNode, ref hinzurechnungsbetragNode, xmlDoc.CreateAttribute("monat"), bescheinigungen.Value.Felder["Hinzurechnungsbetrag", j].Eigenschaften["monat"].Wert, null);
                            SetAttributValue(ref elstamNode, ref hinzurechnungsbetragNode, xmlDoc.CreateAttribute("woche"), bescheinigungen.Value.Felder["Hinzurechnungsbetrag", j].Eigenschaften["woche"].Wert, null);
                            SetAttributValue(ref elstamNode, ref hinzurechnungsbetragNode, xmlDoc.CreateAttribute("tag"), bescheinigungen.Value.Felder["Hinzurechnungsbetrag", j].Eigenschaften["tag"].Wert, null);
                        }

                        besteuerungsmerkmaleNode.AppendChild(elstamNode);
                    }
                    // Besteuerungsmerkmale is appended even when no ELStAM entry exists, producing
                    // an empty element.
                    bescheinigungNode.AppendChild(besteuerungsmerkmaleNode);


                    // Besteuerungsgrundlagen
                    XmlNode besteuerungsgrundlagenNode = xmlDoc.CreateElement("Besteuerungsgrundlagen");

                    // Child order in Besteuerungsgrundlagen follows the order of these calls, and
                    // empty amounts are left out. Moving a call therefore changes the element
                    // order in the output.
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("AnzahlU"), bescheinigungen.Value.Felder["AnzahlU"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("BruttoArbLohn"), bescheinigungen.Value.Felder["BruttoArbLohn"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("LSteuer"), bescheinigungen.Value.Felder["LSteuer"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("Soli"), bescheinigungen.Value.Felder["Soli"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("ArbnKiSteuer"), bescheinigungen.Value.Felder["ArbnKiSteuer"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("EhegKiSteuer"), bescheinigungen.Value.Felder["EhegKiSteuer"].Wert, null);

                    // Writes up to 12 VBez entries and stops at the first empty jahr. Each entry
                    // is attached by its jahr attribute call and then given text. With an empty
                    // value it stays in the output as an element with attributes only.
                    for (int j = 1; j <= 12; j++)
                    {
                        if (string.IsNullOrEmpty(bescheinigungen.Value.Felder["VBez", j].Eigenschaften["jahr"].Wert))
                        {
                            break;
                        }

                        XmlNode vBezNode = xmlDoc.CreateElement("VBez");
                        SetAttributValue(ref besteuerungsgrundlagenNode, ref vBezNode, xmlDoc.CreateAttribute("jahr"), bescheinigungen.Value.Felder["VBez", j].Eigenschaften["jahr"].Wert, null);
                        SetAttributValue(ref besteuerungsgrundlagenNode, ref vBezNode, xmlDoc.CreateAttribute("beginn"), bescheinigungen.Value.Felder["VBez", j].Eigenschaften["beginn"].Wert, null);
                        SetAttributValue(ref besteuerungsgrundlagenNode, ref vBezNode, xmlDoc.CreateAttribute("ende"), bescheinigungen.Value.Felder["VBez", j].Eigenschaften["ende"].Wert, null);
                        SetAttributValue(ref besteuerungsgrundlagenNode, ref vBezNode, xmlDoc.CreateAttribute("bmgfreibetrag"), bescheinigungen.Value.Felder["VBez", j].Eigenschaften["bmgfreibetrag"].Wert, null);
                        SetAttributValue(ref besteuerungsgrundlagenNode, ref vBezNode, xmlDoc.CreateAttribute("einmversbezug"), bescheinigungen.Value.Felder["VBez", j].Eigenschaften["einmversbezug"].Wert, null);
                        SetTagValue(ref besteuerungsgrundlagenNode, vBezNode, bescheinigungen.Value.Felder["VBez", j].Wert, null);
                    }

                    // Writes up to 12 ErmStVBezMKalJahr entries and stops at the first empty jahr.
                    // The jahr call attaches each one, so it appears even without text.
                    for (int j = 1; j <= 12; j++)
                    {
                        if (string.IsNullOrEmpty(bescheinigungen.Value.Felder["ErmStVBezMKalJahr", j].Eigenschaften["jahr"].Wert))
                        {
                            break;
                        }

                        XmlNode ermStVBezMKalJahrNode = xmlDoc.CreateElement("ErmStVBezMKalJahr");
                        SetAttributValue(ref besteuerungsgrundlagenNode, ref ermStVBezMKalJahrNode, xmlDoc.CreateAttribute("jahr"), bescheinigungen.Value.Felder["ErmStVBezMKalJahr", j].Eigenschaften["jahr"].Wert, null);
                        SetTagValue(ref besteuerungsgrundlagenNode, ermStVBezMKalJahrNode, bescheinigungen.Value.Felder["ErmStVBezMKalJahr", j].Wert, null);
                    }

                    // These single amounts follow the numbered VBez groups in the output.
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("ErmStBetrMKalJahr"), bescheinigungen.Value.Felder["ErmStBetrMKalJahr"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("LSteuerMKalJahr"), bescheinigungen.Value.Felder["LSteuerMKalJahr"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("SoliMKalJahr"), bescheinigungen.Value.Felder["SoliMKalJahr"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("KiSteuerArbnMKalJahr"), bescheinigungen.Value.Felder["KiSteuerArbnMKalJahr"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("KiSteuerEhegMKalJahr"), bescheinigungen.Value.Felder["KiSteuerEhegMKalJahr"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("KurzArbGeld"), bescheinigungen.Value.Felder["KurzArbGeld"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("StFreiArbLohnDBA"), bescheinigungen.Value.Felder["StFreiArbLohnDBA"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("StFreiArbLohnATE"), bescheinigungen.Value.Felder["StFreiArbLohnATE"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("StFreiArbgLeistg"), bescheinigungen.Value.Felder["StFreiArbgLeistg"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("PauschArbgLeistg"), bescheinigungen.Value.Felder["PauschArbgLeistg"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("StPflichtArbLohnMKalJahr"), bescheinigungen.Value.Felder["StPflichtArbLohnMKalJahr"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("StFreiVerpfleg"), bescheinigungen.Value.Felder["StFreiVerpfleg"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("StFreiDopHaushalt"), bescheinigungen.Value.Felder["StFreiDopHaushalt"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("ArbgAnteilRenVers"), bescheinigungen.Value.Felder["ArbgAnteilRenVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("ArbgAnteilBerufsVers"), bescheinigungen.Value.Felder["ArbgAnteilBerufsVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("ArbnAnteilRenVers"), bescheinigungen.Value.Felder["ArbnAnteilRenVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("ArbnAnteilBerufsVers"), bescheinigungen.Value.Felder["ArbnAnteilBerufsVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("StFreiGeKrankVers"), bescheinigungen.Value.Felder["StFreiGeKrankVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("StFreiPrKrankVers"), bescheinigungen.Value.Felder["StFreiPrKrankVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("StFreiGePflegeVers"), bescheinigungen.Value.Felder["StFreiGePflegeVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("ArbnAnteilKrankVers"), bescheinigungen.Value.Felder["ArbnAnteilKrankVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("ArbnAnteilPflegVers"), bescheinigungen.Value.Felder["ArbnAnteilPflegVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("ArbnAnteilArblVers"), bescheinigungen.Value.Felder["ArbnAnteilArblVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("BeitrPrKrankVers"), bescheinigungen.Value.Felder["BeitrPrKrankVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("AusgezKinderGeld"), bescheinigungen.Value.Felder["AusgezKinderGeld"].Wert, null);
                    // Grossbuchstaben is handled like the amounts: it is written only when its
                    // field has text.
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("Grossbuchstaben"), bescheinigungen.Value.Felder["Grossbuchstaben"].Wert, null);

                    // Writes at most two Kammerbeitrag entries and stops at the first empty
                    // bundesland. The element is created before that test and is never attached
                    // when the loop breaks.
                    for (int j = 1; j <= 2; j++)
                    {
                        XmlNode kammerBeitragNode = xmlDoc.CreateElement("Kammerbeitrag");
                        if (string.IsNullOrEmpty(bescheinigungen.Value.Felder["Kammerbeitrag", j].Eigenschaften["bundesland"].Wert))
                        {
                            break;
                        }
                        SetAttributValue(ref besteuerungsgrundlagenNode, ref kammerBeitragNode, xmlDoc.CreateAttribute("bundesland"), bescheinigungen.Value.Felder["Kammerbeitrag", j].Eigenschaften["bundesland"].Wert, null);
                        SetTagValue(ref besteuerungsgrundlagenNode, kammerBeitragNode, bescheinigungen.Value.Felder["Kammerbeitrag", j].Wert, null);
                    }

                    // These amounts sit between the Kammerbeitrag entries and the
                    // NErmStVBezMKalJahr group in the output.
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("ArbnAnteilWBUmlage"), bescheinigungen.Value.Felder["ArbnAnteilWBUmlage"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("ArbgAnteilZusatzVers"), bescheinigungen.Value.Felder["ArbgAnteilZusatzVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("ArbnAnteilZusatzVers"), bescheinigungen.Value.Felder["ArbnAnteilZusatzVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("AnzahlArbTag"), bescheinigungen.Value.Felder["AnzahlArbTag"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("StFreiFahrtKAusw"), bescheinigungen.Value.Felder["StFreiFahrtKAusw"].Wert, null);

                    // Writes up to 12 NErmStVBezMKalJahr entries, using the same first-empty-jahr
                    // stop rule as ErmStVBezMKalJahr above.
                    for (int j = 1; j <= 12; j++)
                    {
                        XmlNode nErmStVBezMKalJahrNode = xmlDoc.CreateElement("NErmStVBezMKalJahr");
                        if (string.IsNullOrEmpty(bescheinigungen.Value.Felder["NErmStVBezMKalJahr", j].Eigenschaften["jahr"].Wert))
                        {
                            break;
                        }
                        SetAttributValue(ref besteuerungsgrundlagenNode, ref nErmStVBezMKalJahrNode, xmlDoc.CreateAttribute("jahr"), bescheinigungen.Value.Felder["NErmStVBezMKalJahr", j].Eigenschaften["jahr"].Wert, null);
                        SetTagValue(ref besteuerungsgrundlagenNode, nErmStVBezMKalJahrNode, bescheinigungen.Value.Felder["NErmStVBezMKalJahr", j].Wert, null);
                    }

                    // StFreiArbgZuschBerufsVers is written before the free-form Wert and Text
                    // entries.
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDoc.CreateElement("StFreiArbgZuschBerufsVers"), bescheinigungen.Value.Felder["StFreiArbgZuschBerufsVers"].Wert, null);

                    // Writes up to 10 named Wert entries and stops at the first empty name. The
                    // name attribute attaches each element, and text is added when present.
                    for (int j = 1; j <= 10; j++)
                    {
                        XmlNode wertNode = xmlDoc.CreateElement("Wert");
                        if (string.IsNullOrEmpty(bescheinigungen.Value.Felder["Wert", j].Eigenschaften["name"].Wert))
                        {
                            break;
                        }
                        SetAttributValue(ref besteuerungsgrundlagenNode, ref wertNode, xmlDoc.CreateAttribute("name"), bescheinigungen.Value.Felder["Wert", j].Eigenschaften["name"].Wert, null);
                        SetTagValue(ref besteuerungsgrundlagenNode, wertNode, bescheinigungen.Value.Felder["Wert", j].Wert, null);
                    }

                    // Text entries follow the same rule as Wert: up to 10, stopping at the first
                    // empty name, each attached through its name attribute.
                    for (int j = 1; j <= 10; j++)
                    {
                        XmlNode textNode = xmlDoc.CreateElement("Text");
                        if (string.IsNullOrEmpty(bescheinigungen.Value.Felder["Text", j].Eigenschaften["name"].Wert))
                        {
                            break;
                        }
                        SetAttributValue(ref besteuerungsgrundlagenNode, ref textNode, xmlDoc.CreateAttribute("name"), bescheinigungen.Value.Felder["Text", j].Eigenschaften["name"].Wert, null);
                        SetTagValue(ref besteuerungsgrundlagenNode, textNode, bescheinigungen.Value.Felder["Text", j].Wert, null);
                    }




                    // Arbeitgeber
                    XmlNode arbeitgeberNode = xmlDoc.CreateElement("Arbeitgeber");
                    // Employer data is built as a child of Besteuerungsgrundlagen, not of the
                    // certificate itself, and is attached after all the tax amounts.
                    SetTagValue(ref arbeitgeberNode, xmlDoc.CreateElement("ArbGName"), bescheinigungen.Value.Felder["Arbeitgeber.Name"].Wert, null);
                    SetTagValue(ref arbeitgeberNode, xmlDoc.CreateElement("ArbGFANr"), bescheinigungen.Value.Felder["Arbeitgeber.FANr"].Wert, null);
                    SetTagValue(ref arbeitgeberNode, xmlDoc.CreateElement("ArbGFAName"), bescheinigungen.Value.Felder["Arbeitgeber.FAName"].Wert, null);
                    SetTagValue(ref arbeitgeberNode, xmlDoc.CreateElement("ArbGStNr"), bescheinigungen.Value.Felder["Arbeitgeber.StNr"].Wert, null);

                    // Adresse is always appended to Arbeitgeber, even when every branch below
                    // leaves it empty.
                    XmlNode arblAdresseNode = xmlDoc.CreateElement("Adresse");
                    // With Ort set, the street address is written, and post box data follows only
                    // when PostfachOrt is set. Without Ort, the else branch writes only post box
                    // or GKPLZ data.
                    if (!string.IsNullOrEmpty(bescheinigungen.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert))
                    {
                        SetTagValue(ref arblAdresseNode, xmlDoc.CreateElement("Str"), bescheinigungen.Value.Felder["Arbeitgeber.Adresse.Str"].Wert, null);
                        SetTagValue(ref arblAdresseNode, xmlDoc.CreateElement("Hausnummer"), bescheinigungen.Value.Felder["Arbeitgeber.Adresse.Hausnummer"].Wert, null);
                        SetTagValue(ref arblAdresseNode, xmlDoc.CreateElement("HNrZusatz"), bescheinigungen.Value.Felder["Arbeitgeber.Adresse.HNrZusatz"].Wert, null);
                        SetTagValue(ref arblAdresseNode, xmlDoc.CreateElement("Anschriftenzusatz"), bescheinigungen.Value.Felder["Arbeitgeber.Adresse.Anschriftenzusatz"].Wert, null);
                        SetTagValue(ref arblAdresseNode, xmlDoc.CreateElement("Ort"), bescheinigungen.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert, null);
                        if (!string.IsNullOrEmpty(bescheinigungen.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert))
                        {
                            // Domestic PLZ takes precedence over AuslandsPLZ, as in the employee
                            // address.
                            SetTagValue(ref arblAdresseNode, xmlDoc.CreateElement("PLZ"), bescheinigungen.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert, null);
                        }
                        else if (!string.IsNullOrEmpty(bescheinigungen.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert)
                                    || !string.IsNullOrEmpty(bescheinigungen.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
                        {
                            XmlNode auslandsPLZNode = xmlDoc.CreateElement("AuslandsPLZ");
                            // AuslandsPLZ is attached through the same attribute-then-text
                            // sequence as in the employee address, so an entry with only
                            // laenderkennzeichen still appears.
                            SetAttributValue(ref arblAdresseNode, ref auslandsPLZNode, xmlDoc.CreateAttribute("laenderkennzeichen"), bescheinigungen.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert, null);
                            SetTagValue(ref arblAdresseNode, auslandsPLZNode, bescheinigungen.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert, null);
                            arblAdresseNode.AppendChild(auslandsPLZNode);
                        }

                        // Postfach decides between Postfach plus PostfachPLZ on one side and GKPLZ
                        // on the other. Example: PostfachOrt set, Postfach empty and GKPLZ set
                        // give PostfachOrt followed by GKPLZ.
                        if (!string.IsNullOrEmpty(bescheinigungen.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert))
                        {
                            SetTagValue(ref arblAdresseNode, xmlDoc.CreateElement("PostfachOrt"), bescheinigungen.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);
                            if (!string.IsNullOrEmpty(bescheinigungen.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
                            {
                                SetTagValue(ref arblAdresseNode, xmlDoc.CreateElement("Postfach"), bescheinigungen.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
                                SetTagValue(ref arblAdresseNode, xmlDoc.CreateElement("PostfachPLZ"), bescheinigungen.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
                            }
                            else
                            {
                                SetTagValue(ref arblAdresseNode, xmlDoc.CreateElement("GKPLZ"), bescheinigungen.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
                            }
                        }
                    }
                    else
                    {
                        // PostfachOrt is appended only if it is non-empty, but the Postfach or
                        // GKPLZ choice below runs either way.
                        SetTagValue(ref arblAdresseNode, xmlDoc.CreateElement("PostfachOrt"), bescheinigungen.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);
                        if (!string.IsNullOrEmpty(bescheinigungen.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
                        {
                            SetTagValue(ref arblAdresseNode, xmlDoc.CreateElement("Postfach"), bescheinigungen.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
                            SetTagValue(ref arblAdresseNode, xmlDoc.CreateElement("PostfachPLZ"), bescheinigungen.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
                        }
                        else
                        {
                            SetTagValue(ref arblAdresseNode, xmlDoc.CreateElement("GKPLZ"), bescheinigungen.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
                        }
                    }
                    arbeitgeberNode.AppendChild(arblAdresseNode);

                    besteuerungsgrundlagenNode.AppendChild(arbeitgeberNode);
                    // The certificate is already attached to Nutzdaten, so adding
                    // Besteuerungsgrundlagen here completes it in place.
                    bescheinigungNode.AppendChild(besteuerungsgrundlagenNode);

                }
            }

            // Wenn die XML String vorhanden ist wird diese gesichert
            if (xmlDoc.InnerXml.Length > 0)
            {
                // InnerXml serializes the whole document, declaration included, without
                // indentation.
                _xmlString = xmlDoc.InnerXml;
                if (!string.IsNullOrEmpty(_xmlString))
                {
                    erg = true;
                }
            }

            return erg;
        }

        /// <summary>
        /// Setzt den InnerText in dem ChildNode und hängt den ChildNode an dem ParrentNode
        /// Die default Werte werden gesetzt, wenn der Übergabeparameter tagValue leer ist
        /// </summary>
        /// <param name="parentNode"></param>
        /// <param name="childNode"></param>
        /// <param name="tagValue"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        private bool SetTagValue(ref XmlNode parentNode, XmlNode childNode, string tagValue, string defaultValue)
        {
            // Returns true only when the child was appended. A non-empty tagValue wins over
            // defaultValue. When both are empty, the child keeps its current text, which is empty
            // for a freshly created element, so it is not appended.
            bool erg = false;
            if (parentNode != null && childNode != null)
            {
                if (!string.IsNullOrEmpty(tagValue))
                {
                    childNode.InnerText = tagValue;
                }
                else if (!string.IsNullOrEmpty(defaultValue))
                {
                    childNode.InnerText = defaultValue;
                }

                // AuslandsPLZ is the one element appended regardless of text, so a foreign postal
                // code carrying only its laenderkennzeichen attribute is still written.
                if (childNode.Name == "AuslandsPLZ")
                {
                    parentNode.AppendChild(childNode);
                    erg = true;
                }
                else if(!string.IsNullOrEmpty(childNode.InnerText))
                {
                    // Appending a node that is already a child of parentNode moves it to the end,
                    // so callers may use this after SetAttributValue has attached the same node.
                    // The method never removes anything, so a node attached earlier stays attached
                    // even when no text results.
                    parentNode.AppendChild(childNode);
                    erg = true;
                }
            }
            return erg;
        }

        /// <summary>
        /// Setzt den Wert in dem Attribut, hängt das Attribut an dem ChildNode und den ChildNode an dem ParrentNode
        /// Die default Werte werden gesetzt, wenn der Übergabeparameter attributeValue leer ist
        /// </summary>
        /// <param name="parentNode"></param>
        /// <param name="childNode"></param>
        /// <param name="attribute"></param>
        /// <param name="attributeValue"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        private bool SetAttributValue(ref XmlNode parentNode, ref XmlNode childNode, XmlAttribute attribute, string attributeValue, string defaultValue)
        {
            // Returns true only when the attribute received a value and the child was attached.
            // childNode is a ref parameter, so callers must pass a variable, which is why these
            // nodes are held in locals.
            bool erg = false;
            if (parentNode != null && childNode != null && attribute != null)
            {
                if (!string.IsNullOrEmpty(attributeValue))
                {
                    // Precedence matches SetTagValue: the supplied value first, then the default.
                    // With both empty, the freshly created attribute stays empty and nothing is
                    // appended.
                    attribute.Value = attributeValue;
                }
                else if (!string.IsNullOrEmpty(defaultValue))
                {
                    attribute.Value = defaultValue;
                }

                if (!string.IsNullOrEmpty(attribute.Value))
                {
                    // The child is attached to the parent as a side effect of setting its
                    // attribute. Any later append of the same node only moves it to the end of
                    // that parent.
                    childNode.Attributes.Append(attribute);
                    parentNode.AppendChild(childNode);
                    erg = true;
                }
            }
            return erg;
        }

        #region Properties

        /// <summary>
        /// Übergabe des Elster Objektes
        /// </summary>
        public ElsterLib Elster
        {
            get { return _elster; }
            // Must be assigned before CreateXML, which reads every field value through this
            // object.
            set { _elster = value; }
        }

        /// <summary>
        /// Übergabe der XML-Daten
        /// </summary>
        public string XMLString
        {
            // Holds the text produced by the last successful CreateXML, or null before any run.
            get { return _xmlString; }
            // The setter overwrites the stored text directly, and the next successful CreateXML
            // replaces it again.
            set { _xmlString = value; }
        }

        #endregion
    }
}
