/*
 * Turns the field values held by an ElsterLib model into one XML string. CreateXML walks the model
 * from the top down: the transfer header fields first, then every NutzdatenBlock entry, and inside
 * each block every LStB entry, writing one element per non-empty value. Almost every element goes
 * through SetTagValue or SetAttributValue. These fill in a value or its fallback and attach the
 * node to its parent only when the result is non-empty, so empty fields simply drop out of the
 * output. The Elster property must be set before CreateXML is called, and the result is read back
 * through XMLString afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Holds one input model and one output string; CreateXML is the only method that reads the
    /// first and writes the second.
    /// </summary>
    class LStB_2014
    {
        // Klassenvariablen
        private ElsterLib _elster;
        /// <summary>
        /// Serialized result of the last successful CreateXML run; a run that throws leaves the
        /// earlier value in place.
        /// </summary>
        private string _xmlString;

        /// <summary>
        /// Builds the whole document in memory and stores it in _xmlString. The order of the calls
        /// below fixes the order of sibling elements in the output, because each append goes to the
        /// end of its parent, so moving a call moves its element. Several nodes are passed to the
        /// helpers more than once. XmlNode.AppendChild moves a node that is already in the tree
        /// instead of copying it, so a repeat call just puts the same node at the end of the same
        /// parent again.
        /// </summary>
        public bool CreateXML()
        {
            // Variablen
            bool b_return = false;
            // Shared counter for the Zusatz.Info scans and for every numbered slot loop below;
            // each loop resets it before use, so no value carries over from one loop to the next.
            int i = 0;
            // Key of the numbered Zusatz.Info field, set again before each scan.
            string s_temp = string.Empty;

            // XML-Dokument erzeugen
            XmlDocument XmlDoc = new XmlDocument();

            // XML-Deklaration hinzufügen
            // <?xml version="1.0" encoding="UTF-8"?>
            XmlNode Declaration = XmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
            // Appended first so that InnerXml begins with the declaration; this also means
            // InnerXml is not empty once the method reaches its end.
            XmlDoc.AppendChild(Declaration);

            // Hauptelement "Elster" hinzufügen
            // <Elster xmlns="http://www.elster.de/elsterxml/schema/v11">
            XmlNode ElementElster = XmlDoc.CreateElement("Elster");
            // The namespace is added as a plain attribute named xmlns rather than through a
            // namespace-aware CreateElement overload, so the Elster node itself has an empty
            // NamespaceURI in the DOM.
            XmlAttribute attributeElster_xmlns = XmlDoc.CreateAttribute("xmlns");
            attributeElster_xmlns.Value = "http://www.elster.de/elsterxml/schema/v11";
            ElementElster.Attributes.Append(attributeElster_xmlns);
            // The root is attached before anything else, so every later node hangs under a node
            // that is already part of the document.
            XmlDoc.AppendChild(ElementElster);

            // HEADER-Elemente erzeugen
            XmlNode ElementTransferHeader = XmlDoc.CreateElement("TransferHeader");
            // TransferHeader is hung under the root here, before it has any children; the later
            // SetTagValue calls fill it in place. The fallback "11" makes the version attribute
            // non-empty in every case, so this call always attaches TransferHeader. The ref
            // arguments are never reassigned by the helpers.
            SetAttributValue(ref ElementElster, ref ElementTransferHeader, XmlDoc.CreateAttribute("version"), _elster.TransferHeader.Felder["TransferHeader"].Eigenschaften["version"].Wert, "11");
            // Each header value falls back to the given default when the model field is empty. For
            // example, an empty Verfahren field still yields Verfahren with the text "ElsterLohn",
            // while Testmerker below has no default and is left out entirely when empty.
            SetTagValue(ref ElementTransferHeader, XmlDoc.CreateElement("Verfahren"), _elster.TransferHeader.Felder["Verfahren"].Wert, "ElsterLohn");
            SetTagValue(ref ElementTransferHeader, XmlDoc.CreateElement("DatenArt"), _elster.TransferHeader.Felder["Datenart"].Wert, "LStB");
            SetTagValue(ref ElementTransferHeader, XmlDoc.CreateElement("Vorgang"), _elster.TransferHeader.Felder["Vorgang"].Wert, "send-Auth");
            SetTagValue(ref ElementTransferHeader, XmlDoc.CreateElement("Testmerker"), _elster.TransferHeader.Felder["Testmerker"].Wert, null);
            // SigUser with an empty Sig child is added unconditionally and directly, because
            // SetTagValue would drop an element that has no text.
            XmlNode ElementSigUser = XmlDoc.CreateElement("SigUser");
            XmlNode ElementSig = XmlDoc.CreateElement("Sig");
            ElementSigUser.AppendChild(ElementSig);
            ElementTransferHeader.AppendChild(ElementSigUser);
            SetTagValue(ref ElementTransferHeader, XmlDoc.CreateElement("HerstellerID"), _elster.TransferHeader.Felder["HerstellerID"].Wert, null);
            SetTagValue(ref ElementTransferHeader, XmlDoc.CreateElement("DatenLieferant"), _elster.TransferHeader.Felder["DatenLieferant"].Wert, null);
            // Datei is attached before its children, like TransferHeader, and stays in the header
            // even if all three children were dropped.
            XmlNode ElementDatei = XmlDoc.CreateElement("Datei");
            ElementTransferHeader.AppendChild(ElementDatei);
            // Verschluesselung and Kompression have fixed non-empty fallbacks, so both are always
            // written.
            SetTagValue(ref ElementDatei, XmlDoc.CreateElement("Verschluesselung"), _elster.TransferHeader.Felder["Datei.Verschluesselung"].Wert, "CMSEncryptedData");
            SetTagValue(ref ElementDatei, XmlDoc.CreateElement("Kompression"), _elster.TransferHeader.Felder["Datei.Kompression"].Wert, "GZIP");
            // When the model leaves TransportSchluessel empty, the key held in
            // OeffentlicherSchlussel is written instead; if that is empty too, the element is
            // omitted.
            SetTagValue(ref ElementDatei, XmlDoc.CreateElement("TransportSchluessel"), _elster.TransferHeader.Felder["Datei.TransportSchluessel"].Wert, _elster.OeffentlicherSchlussel);
            SetTagValue(ref ElementTransferHeader, XmlDoc.CreateElement("VersionClient"), _elster.TransferHeader.Felder["VersionClient"].Wert, null);
            // Zusatz.Info is a numbered field read through the two-argument indexer, starting at
            // slot 1.
            s_temp = "Zusatz.Info";
            i = 1;
            // Zusatz is created only when slot 1 has a value, so an empty slot 1 suppresses the
            // whole block even if later slots are filled.
            if (!string.IsNullOrEmpty(_elster.TransferHeader.Felder[s_temp, i].Wert))
            {
                XmlNode ElementZusatz = XmlDoc.CreateElement("Zusatz");
                ElementTransferHeader.AppendChild(ElementZusatz);
                // Reads slots 1, 2, 3 and so on, and stops at the first empty one. With slots 1
                // and 2 filled and slot 3 empty, two Info elements are written and slot 4 is never
                // read.
                while (!string.IsNullOrEmpty(_elster.TransferHeader.Felder[s_temp, i].Wert))
                {
                    // The loop condition already ensures the value is non-empty, so SetTagValue
                    // attaches every Info built here.
                    SetTagValue(ref ElementZusatz, XmlDoc.CreateElement("Info"), _elster.TransferHeader.Felder[s_temp, i].Wert, null);
                    i++;
                }
            }

            // DATEN-Element(e) erzeugen
            XmlNode ElementDatenTeil = XmlDoc.CreateElement("DatenTeil");
            // DatenTeil is always present, even when the model has no NutzdatenBloecke and the
            // loop below writes nothing.
            ElementElster.AppendChild(ElementDatenTeil);

            // Datenbloecke durchlaufen
            foreach (KeyValuePair<string, NutzdatenBlock> NutzdatenBlock in _elster.Datenteil.NutzdatenBloecke)
            {
                // One Nutzdatenblock is written per entry, in the order the collection enumerates
                // them; the keys are not used.
                XmlNode ElementNutzdatenblock = XmlDoc.CreateElement("Nutzdatenblock");
                ElementDatenTeil.AppendChild(ElementNutzdatenblock);

                // Declared ahead and assigned only after the header is complete, so Nutzdaten
                // follows NutzdatenHeader inside the block.
                XmlNode ElementNutzdaten;
                XmlNode ElementNutzdatenHeader = XmlDoc.CreateElement("NutzdatenHeader");
                // Same pattern as the transfer header: the "11" fallback guarantees the attribute,
                // so NutzdatenHeader is always attached to the block here.
                SetAttributValue(ref ElementNutzdatenblock, ref ElementNutzdatenHeader, XmlDoc.CreateAttribute("version"), NutzdatenBlock.Value.NutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften["version"].Wert, "11");
                SetTagValue(ref ElementNutzdatenHeader, XmlDoc.CreateElement("NutzdatenTicket"), NutzdatenBlock.Value.NutzdatenHeader.Felder["NutzdatenTicket"].Wert, null);
                // From here on the ElementTransferHeader variable holds the new Empfaenger node.
                // The TransferHeader node is unaffected because it already sits in the tree under
                // the root.
                ElementTransferHeader = XmlDoc.CreateElement("Empfaenger");
                // The "L" fallback guarantees the id attribute, so this call attaches Empfaenger.
                SetAttributValue(ref ElementNutzdatenHeader, ref ElementTransferHeader, XmlDoc.CreateAttribute("id"), NutzdatenBlock.Value.NutzdatenHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert, "L");
                // Adds the text if there is any. The explicit AppendChild that follows keeps
                // Empfaenger in the header even when its text is empty, and each of these calls
                // moves the same node to the end rather than duplicating it.
                SetTagValue(ref ElementNutzdatenHeader, ElementTransferHeader, NutzdatenBlock.Value.NutzdatenHeader.Felder["Empfaenger"].Wert, null);
                ElementNutzdatenHeader.AppendChild(ElementTransferHeader);
                // Hersteller is attached before its two children and stays in the header even if
                // both are empty.
                XmlNode ElementHersteller = XmlDoc.CreateElement("Hersteller");
                ElementNutzdatenHeader.AppendChild(ElementHersteller);
                // ProduktName and ProduktVersion have no fallbacks and are left out when empty.
                SetTagValue(ref ElementHersteller, XmlDoc.CreateElement("ProduktName"), NutzdatenBlock.Value.NutzdatenHeader.Felder["Hersteller.ProduktName"].Wert, null);
                SetTagValue(ref ElementHersteller, XmlDoc.CreateElement("ProduktVersion"), NutzdatenBlock.Value.NutzdatenHeader.Felder["Hersteller.ProduktVersion"].Wert, null);
                SetTagValue(ref ElementNutzdatenHeader, XmlDoc.CreateElement("DatenLieferant"), NutzdatenBlock.Value.NutzdatenHeader.Felder["DatenLieferant"].Wert, null);
                // Same Zusatz.Info scan as in the transfer header, but over this block's own
                // NutzdatenHeader fields.
                s_temp = "Zusatz.Info";
                i = 1;
                if (!string.IsNullOrEmpty(NutzdatenBlock.Value.NutzdatenHeader.Felder[s_temp, i].Wert))
                {
                    XmlNode ElementZusatz = XmlDoc.CreateElement("Zusatz");
                    ElementNutzdatenHeader.AppendChild(ElementZusatz);
                    while (!string.IsNullOrEmpty(NutzdatenBlock.Value.NutzdatenHeader.Felder[s_temp, i].Wert))
                    {
                        SetTagValue(ref ElementZusatz, XmlDoc.CreateElement("Info"), NutzdatenBlock.Value.NutzdatenHeader.Felder[s_temp, i].Wert, null);
                        i++;
                    }
                }
                // Appended after the header so that it follows NutzdatenHeader; it stays even when
                // the block has no LStBen entries.
                ElementNutzdaten = XmlDoc.CreateElement("Nutzdaten");
                ElementNutzdatenblock.AppendChild(ElementNutzdaten);

                // Datenobjekte durchlaufen
                foreach (KeyValuePair<string, LStB> LStB in NutzdatenBlock.Value.Nutzdaten.LStBen)
                {
                    // Lohnsteuerbescheinigung
                    XmlNode ElementLohnsteuerbescheinigung = XmlDoc.CreateElement("Lohnsteuerbescheinigung");
                    // All three calls attach the same Lohnsteuerbescheinigung node. Each has a
                    // non-empty fallback, so the node is always attached and ends up once under
                    // Nutzdaten, carrying all three attributes.
                    SetAttributValue(ref ElementNutzdaten, ref ElementLohnsteuerbescheinigung, XmlDoc.CreateAttribute("art"), LStB.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["art"].Wert, "ELStAM");
                    SetAttributValue(ref ElementNutzdaten, ref ElementLohnsteuerbescheinigung, XmlDoc.CreateAttribute("version"), LStB.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["version"].Wert, "201401");
                    SetAttributValue(ref ElementNutzdaten, ref ElementLohnsteuerbescheinigung, XmlDoc.CreateAttribute("xmlns"), LStB.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["xmlns"].Wert, "http://www.elsterlohn.de/2014-01/XMLSchema");

                    // Dauer
                    XmlNode ElementDauer = XmlDoc.CreateElement("Dauer");
                    // Dauer is attached here only when jahr is set.
                    SetAttributValue(ref ElementLohnsteuerbescheinigung, ref ElementDauer, XmlDoc.CreateAttribute("jahr"), LStB.Value.Felder["Dauer"].Eigenschaften["jahr"].Wert, null);
                    // Anfang and Ende are each optional, so Dauer may end up with one, both or
                    // neither.
                    SetTagValue(ref ElementDauer, XmlDoc.CreateElement("Anfang"), LStB.Value.Felder["Dauer.Anfang"].Wert, null);
                    SetTagValue(ref ElementDauer, XmlDoc.CreateElement("Ende"), LStB.Value.Felder["Dauer.Ende"].Wert, null);
                    // Attaches Dauer even when jahr was empty, so every certificate has a Dauer
                    // element, possibly with no attribute and no children.
                    ElementLohnsteuerbescheinigung.AppendChild(ElementDauer);

                    // Allgemein
                    XmlNode ElementAllgemein = XmlDoc.CreateElement("Allgemein");
                    // Allgemein is filled while it is still detached and is attached only after
                    // Person is complete.
                    SetTagValue(ref ElementAllgemein, XmlDoc.CreateElement("ETIN"), LStB.Value.Felder["ETIN"].Wert, null);
                    SetTagValue(ref ElementAllgemein, XmlDoc.CreateElement("IdNr"), LStB.Value.Felder["IdNr"].Wert, null);
                    SetTagValue(ref ElementAllgemein, XmlDoc.CreateElement("Ordnungsmerkmal"), LStB.Value.Felder["Ordnungsmerkmal"].Wert, null);
                    XmlNode ElementPerson = XmlDoc.CreateElement("Person");
                    // Person is attached here only when geschlecht is non-empty; it gets attached
                    // in any case further down.
                    SetAttributValue(ref ElementAllgemein, ref ElementPerson, XmlDoc.CreateAttribute("geschlecht"), LStB.Value.Felder["Arbeitnehmer"].Eigenschaften["geschlecht"].Wert, null);
                    XmlNode ElementFamilienname = XmlDoc.CreateElement("Familienname");
                    // Name and Vorname are written only as a pair. If either one is empty, both
                    // are skipped and the Blockname form is tried instead, keyed on its art
                    // property.
                    if (!string.IsNullOrEmpty(LStB.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert) && !string.IsNullOrEmpty(LStB.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert))
                    {
                        SetTagValue(ref ElementFamilienname, XmlDoc.CreateElement("Name"), LStB.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert, null);
                        SetTagValue(ref ElementFamilienname, XmlDoc.CreateElement("Vorname"), LStB.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert, null);
                    }
                    else if (!string.IsNullOrEmpty(LStB.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Eigenschaften["art"].Wert))
                    {
                        // The condition above guarantees the art attribute, so SetAttributValue
                        // attaches Blockname. SetTagValue then adds the text, and when the text is
                        // empty the node stays attached without text.
                        XmlNode ElementFamilienname_Blockname = XmlDoc.CreateElement("Blockname");
                        SetAttributValue(ref ElementFamilienname, ref ElementFamilienname_Blockname, XmlDoc.CreateAttribute("art"), LStB.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Eigenschaften["art"].Wert, null);
                        SetTagValue(ref ElementFamilienname, ElementFamilienname_Blockname, LStB.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Wert, null);
                    }
                    // These optional parts follow whichever name form was chosen. If neither form
                    // applied and all three are empty, Familienname is still attached to Person
                    // with no children.
                    SetTagValue(ref ElementFamilienname, XmlDoc.CreateElement("Namensvorsatz"), LStB.Value.Felder["Arbeitnehmer.Familienname.Namensvorsatz"].Wert, null);
                    SetTagValue(ref ElementFamilienname, XmlDoc.CreateElement("Namenszusatz"), LStB.Value.Felder["Arbeitnehmer.Familienname.Namenszusatz"].Wert, null);
                    SetTagValue(ref ElementFamilienname, XmlDoc.CreateElement("Titel"), LStB.Value.Felder["Arbeitnehmer.Familienname.Titel"].Wert, null);
                    ElementPerson.AppendChild(ElementFamilienname);
                    // Geburtsname is built detached and attached only if at least one of its three
                    // parts produced a child.
                    XmlNode ElementGeburtsname = XmlDoc.CreateElement("Geburtsname");
                    SetTagValue(ref ElementGeburtsname, XmlDoc.CreateElement("Name"), LStB.Value.Felder["Arbeitnehmer.Geburtsname.Name"].Wert, null);
                    SetTagValue(ref ElementGeburtsname, XmlDoc.CreateElement("Namensvorsatz"), LStB.Value.Felder["Arbeitnehmer.Geburtsname.Namensvorsatz"].Wert, null);
                    SetTagValue(ref ElementGeburtsname, XmlDoc.CreateElement("Namenszusatz"), LStB.Value.Felder["Arbeitnehmer.Geburtsname.Namenszusatz"].Wert, null);
                    if (ElementGeburtsname.HasChildNodes)
                        ElementPerson.AppendChild(ElementGeburtsname);
                    // Geburtsdatum comes after Familienname and Geburtsname and before Adresse
                    // purely because of the call order.
                    SetTagValue(ref ElementPerson, XmlDoc.CreateElement("Geburtsdatum"), LStB.Value.Felder["Arbeitnehmer.Geburtsdatum"].Wert, null);
                    XmlNode ElementAdresse = XmlDoc.CreateElement("Adresse");
                    // Street, city and postcode are written only when Ort is filled. Without Ort
                    // none of them appears, even if Str or PLZ hold values.
                    if (!string.IsNullOrEmpty(LStB.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert))
                    {
                        SetTagValue(ref ElementAdresse, XmlDoc.CreateElement("Str"), LStB.Value.Felder["Arbeitnehmer.Adresse.Str"].Wert, null);
                        SetTagValue(ref ElementAdresse, XmlDoc.CreateElement("Hausnummer"), LStB.Value.Felder["Arbeitnehmer.Adresse.Hausnummer"].Wert, null);
                        SetTagValue(ref ElementAdresse, XmlDoc.CreateElement("HNrZusatz"), LStB.Value.Felder["Arbeitnehmer.Adresse.HNrZusatz"].Wert, null);
                        SetTagValue(ref ElementAdresse, XmlDoc.CreateElement("Anschriftenzusatz"), LStB.Value.Felder["Arbeitnehmer.Adresse.Anschriftenzusatz"].Wert, null);
                        SetTagValue(ref ElementAdresse, XmlDoc.CreateElement("Ort"), LStB.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert, null);
                        // A domestic PLZ takes precedence. AuslandsPLZ is considered only when PLZ
                        // is empty and either its text or its laenderkennzeichen is set.
                        if (!string.IsNullOrEmpty(LStB.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert))
                        {
                            // Only the domestic postcode is written in this case; any AuslandsPLZ
                            // values are ignored.
                            SetTagValue(ref ElementAdresse, XmlDoc.CreateElement("PLZ"), LStB.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert, null);
                        }
                        else if (!string.IsNullOrEmpty(LStB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert) || !string.IsNullOrEmpty(LStB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
                        {
                            // AuslandsPLZ is the one element that SetTagValue attaches even
                            // without text, so it ends up in Adresse whether the text, the
                            // attribute or both are set. The extra AppendChild moves the same node
                            // and adds no second copy.
                            XmlNode ElementAuslandsPLZ = XmlDoc.CreateElement("AuslandsPLZ");
                            SetAttributValue(ref ElementAdresse, ref ElementAuslandsPLZ, XmlDoc.CreateAttribute("laenderkennzeichen"), LStB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert, null);
                            SetTagValue(ref ElementAdresse, ElementAuslandsPLZ, LStB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert, null);
                            ElementAdresse.AppendChild(ElementAuslandsPLZ);
                        }
                    }
                    // The Postfach group does not depend on Ort and is triggered by Postfach
                    // alone; PostfachOrt and PostfachPLZ are then written if they hold values.
                    if (!string.IsNullOrEmpty(LStB.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert))
                    {
                        SetTagValue(ref ElementAdresse, XmlDoc.CreateElement("PostfachOrt"), LStB.Value.Felder["Arbeitnehmer.Adresse.PostfachOrt"].Wert, null);
                        SetTagValue(ref ElementAdresse, XmlDoc.CreateElement("Postfach"), LStB.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert, null);
                        SetTagValue(ref ElementAdresse, XmlDoc.CreateElement("PostfachPLZ"), LStB.Value.Felder["Arbeitnehmer.Adresse.PostfachPLZ"].Wert, null);
                    }
                    // Adresse is attached only if either group above produced a child.
                    if (ElementAdresse.HasChildNodes)
                        ElementPerson.AppendChild(ElementAdresse);
                    // Attaches Person even when geschlecht was empty. Allgemein already holds
                    // ETIN, IdNr and Ordnungsmerkmal at this point, so Person lands after them
                    // either way.
                    ElementAllgemein.AppendChild(ElementPerson);
                    ElementLohnsteuerbescheinigung.AppendChild(ElementAllgemein);

                    // Besteuerungsmerkmale
                    XmlNode ElementBesteuerungsmerkmale = XmlDoc.CreateElement("Besteuerungsmerkmale");
                    // There are twelve fixed ELStAM slots, 1 to 12, and a slot is written when its
                    // gueltig_ab property is set. Unlike the Zusatz.Info scan, an empty slot does
                    // not stop the loop, so slots 1 and 5 alone give two ELStAM elements.
                    for (i = 1; i <= 12; i++)
                    {
                        if (!string.IsNullOrEmpty(LStB.Value.Felder["ELStAM", i].Eigenschaften["gueltig_ab"].Wert))
                        {
                            XmlNode ElementELStAM = XmlDoc.CreateElement("ELStAM");
                            // gueltig_ab is known to be non-empty here, so this call attaches
                            // ELStAM. The AppendChild at the end of the slot moves it once more to
                            // the end, where it already is.
                            SetAttributValue(ref ElementBesteuerungsmerkmale, ref ElementELStAM, XmlDoc.CreateAttribute("gueltig_ab"), LStB.Value.Felder["ELStAM", i].Eigenschaften["gueltig_ab"].Wert, null);
                            XmlNode ElementSteuerklasse = XmlDoc.CreateElement("Steuerklasse");
                            // Steuerklasse is attached by whichever of the two calls has a value.
                            // With text 3 and no faktor it carries text only; with both it carries
                            // text and the attribute; with neither it is omitted.
                            SetTagValue(ref ElementELStAM, ElementSteuerklasse, LStB.Value.Felder["Steuerklasse", i].Wert, null);
                            SetAttributValue(ref ElementELStAM, ref ElementSteuerklasse, XmlDoc.CreateAttribute("faktor"), LStB.Value.Felder["Steuerklasse", i].Eigenschaften["faktor"].Wert, null);
                            if (!string.IsNullOrEmpty(LStB.Value.Felder["Kinder", i].Wert))
                            {
                                SetTagValue(ref ElementELStAM, XmlDoc.CreateElement("Kinder"), LStB.Value.Felder["Kinder", i].Wert, null);
                            }
                            // Kirchensteuerabzug carries only attributes and no text. konfession
                            // gates the element, and ehegkonfession is added only when set.
                            if (!string.IsNullOrEmpty(LStB.Value.Felder["Kirchensteuerabzug", i].Eigenschaften["konfession"].Wert))
                            {
                                XmlNode ElementKirchensteuerabzug = XmlDoc.CreateElement("Kirchensteuerabzug");
                                SetAttributValue(ref ElementELStAM, ref ElementKirchensteuerabzug, XmlDoc.CreateAttribute("konfession"), LStB.Value.Felder["Kirchensteuerabzug", i].Eigenschaften["konfession"].Wert, null);
                                SetAttributValue(ref ElementELStAM, ref ElementKirchensteuerabzug, XmlDoc.CreateAttribute("ehegkonfession"), LStB.Value.Felder["Kirchensteuerabzug", i].Eigenschaften["ehegkonfession"].Wert, null);
                            }
                            // jahr gates the element, while monat, woche and tag are each added
                            // only when non-empty. An entry with only jahr and monat therefore
                            // gets exactly those two attributes.
                            if (!string.IsNullOrEmpty(LStB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["jahr"].Wert))
                            {
                                XmlNode ElementSteuerfreibetrag = XmlDoc.CreateElement("Steuerfreibetrag");
                                SetAttributValue(ref ElementELStAM, ref ElementSteuerfreibetrag, XmlDoc.CreateAttribute("jahr"), LStB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["jahr"].Wert, null);
                                SetAttributValue(ref ElementELStAM, ref ElementSteuerfreibetrag, XmlDoc.CreateAttribute("monat"), LStB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["monat"].Wert, null);
                                SetAttributValue(ref ElementELStAM, ref ElementSteuerfreibetrag, XmlDoc.CreateAttribute("woche"), LStB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["woche"].Wert, null);
                                SetAttributValue(ref ElementELStAM, ref ElementSteuerfreibetrag, XmlDoc.CreateAttribute("tag"), LStB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["tag"].Wert, null);
                            }
                            // Same rule as Steuerfreibetrag, applied to the Hinzurechnungsbetrag
                            // fields of the same slot.
                            if (!string.IsNullOrEmpty(LStB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["jahr"].Wert))
                            {
                                XmlNode ElementHinzurechnungsbetrag = XmlDoc.CreateElement("Hinzurechnungsbetrag");
                                SetAttributValue(ref ElementELStAM, ref ElementHinzurechnungsbetrag, XmlDoc.CreateAttribute("jahr"), LStB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["jahr"].Wert, null);
                                SetAttributValue(ref ElementELStAM, ref ElementHinzurechnungsbetrag, XmlDoc.CreateAttribute("monat"), LStB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["monat"].Wert, null);
                                SetAttributValue(ref ElementELStAM, ref ElementHinzurechnungsbetrag, XmlDoc.CreateAttribute("woche"), LStB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["woche"].Wert, null);
                                SetAttributValue(ref ElementELStAM, ref ElementHinzurechnungsbetrag, XmlDoc.CreateAttribute("tag"), LStB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["tag"].Wert, null);
                            }
                            ElementBesteuerungsmerkmale.AppendChild(ElementELStAM);
                        }
                    }
                    // Besteuerungsmerkmale is attached even when no slot was set, which leaves an
                    // empty element.
                    ElementLohnsteuerbescheinigung.AppendChild(ElementBesteuerungsmerkmale);

                    // Besteuerungsgrundlagen
                    XmlNode ElementBesteuerungsgrundlagen = XmlDoc.CreateElement("Besteuerungsgrundlagen");
                    // Each scalar here is written only when it is non-empty. The call order is the
                    // element order inside Besteuerungsgrundlagen, so a new field must be inserted
                    // at the position it should take.
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("AnzahlU"), LStB.Value.Felder["AnzahlU"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("BruttoArbLohn"), LStB.Value.Felder["BruttoArbLohn"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("LSteuer"), LStB.Value.Felder["LSteuer"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("Soli"), LStB.Value.Felder["Soli"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("ArbnKiSteuer"), LStB.Value.Felder["ArbnKiSteuer"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("EhegKiSteuer"), LStB.Value.Felder["EhegKiSteuer"].Wert, null);
                    // Up to twelve VBez slots are written, each gated on jahr, with the remaining
                    // attributes optional. A set jahr guarantees the node is attached even if its
                    // text is empty.
                    for (i = 1; i <= 12; i++)
                    {
                        if (!string.IsNullOrEmpty(LStB.Value.Felder["VBez", i].Eigenschaften["jahr"].Wert))
                        {
                            XmlNode ElementVBez = XmlDoc.CreateElement("VBez");
                            SetAttributValue(ref ElementBesteuerungsgrundlagen, ref ElementVBez, XmlDoc.CreateAttribute("jahr"), LStB.Value.Felder["VBez", i].Eigenschaften["jahr"].Wert, null);
                            SetAttributValue(ref ElementBesteuerungsgrundlagen, ref ElementVBez, XmlDoc.CreateAttribute("beginn"), LStB.Value.Felder["VBez", i].Eigenschaften["beginn"].Wert, null);
                            SetAttributValue(ref ElementBesteuerungsgrundlagen, ref ElementVBez, XmlDoc.CreateAttribute("ende"), LStB.Value.Felder["VBez", i].Eigenschaften["ende"].Wert, null);
                            SetAttributValue(ref ElementBesteuerungsgrundlagen, ref ElementVBez, XmlDoc.CreateAttribute("bmgfreibetrag"), LStB.Value.Felder["VBez", i].Eigenschaften["bmgfreibetrag"].Wert, null);
                            SetAttributValue(ref ElementBesteuerungsgrundlagen, ref ElementVBez, XmlDoc.CreateAttribute("einmversbezug"), LStB.Value.Felder["VBez", i].Eigenschaften["einmversbezug"].Wert, null);
                            // Adds the text if there is any. The attribute calls have already
                            // attached the node, so this call only moves it to the end, where it
                            // already sits.
                            SetTagValue(ref ElementBesteuerungsgrundlagen, ElementVBez, LStB.Value.Felder["VBez", i].Wert, null);
                        }
                    }
                    // Same slot pattern for ErmStVBezMKalJahr, with jahr as its only attribute.
                    for (i = 1; i <= 12; i++)
                    {
                        if (!string.IsNullOrEmpty(LStB.Value.Felder["ErmStVBezMKalJahr", i].Eigenschaften["jahr"].Wert))
                        {
                            XmlNode ElementErmStVBezMKalJahr = XmlDoc.CreateElement("ErmStVBezMKalJahr");
                            SetAttributValue(ref ElementBesteuerungsgrundlagen, ref ElementErmStVBezMKalJahr, XmlDoc.CreateAttribute("jahr"), LStB.Value.Felder["ErmStVBezMKalJahr", i].Eigenschaften["jahr"].Wert, null);
                            SetTagValue(ref ElementBesteuerungsgrundlagen, ElementErmStVBezMKalJahr, LStB.Value.Felder["ErmStVBezMKalJahr", i].Wert, null);
                        }
                    }
                    // These totals come after all numbered VBez and ErmStVBezMKalJahr slots in the
                    // output.
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("ErmStBetrMKalJahr"), LStB.Value.Felder["ErmStBetrMKalJahr"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("LSteuerMKalJahr"), LStB.Value.Felder["LSteuerMKalJahr"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("SoliMKalJahr"), LStB.Value.Felder["SoliMKalJahr"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("KiSteuerArbnMKalJahr"), LStB.Value.Felder["KiSteuerArbnMKalJahr"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("KiSteuerEhegMKalJahr"), LStB.Value.Felder["KiSteuerEhegMKalJahr"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("KurzArbGeld"), LStB.Value.Felder["KurzArbGeld"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("StFreiArbLohnDBA"), LStB.Value.Felder["StFreiArbLohnDBA"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("StFreiArbLohnATE"), LStB.Value.Felder["StFreiArbLohnATE"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("StFreiArbgLeistg"), LStB.Value.Felder["StFreiArbgLeistg"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("PauschArbgLeistg"), LStB.Value.Felder["PauschArbgLeistg"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("StPflichtArbLohnMKalJahr"), LStB.Value.Felder["StPflichtArbLohnMKalJahr"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("StFreiVerpfleg"), LStB.Value.Felder["StFreiVerpfleg"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("StFreiDopHaushalt"), LStB.Value.Felder["StFreiDopHaushalt"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("ArbgAnteilRenVers"), LStB.Value.Felder["ArbgAnteilRenVers"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("ArbgAnteilBerufsVers"), LStB.Value.Felder["ArbgAnteilBerufsVers"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("ArbnAnteilRenVers"), LStB.Value.Felder["ArbnAnteilRenVers"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("ArbnAnteilBerufsVers"), LStB.Value.Felder["ArbnAnteilBerufsVers"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("StFreiGeKrankVers"), LStB.Value.Felder["StFreiGeKrankVers"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("StFreiPrKrankVers"), LStB.Value.Felder["StFreiPrKrankVers"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("StFreiGePflegeVers"), LStB.Value.Felder["StFreiGePflegeVers"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("ArbnAnteilKrankVers"), LStB.Value.Felder["ArbnAnteilKrankVers"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("ArbnAnteilPflegVers"), LStB.Value.Felder["ArbnAnteilPflegVers"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("ArbnAnteilArblVers"), LStB.Value.Felder["ArbnAnteilArblVers"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("BeitrPrKrankVers"), LStB.Value.Felder["BeitrPrKrankVers"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("AusgezKinderGeld"), LStB.Value.Felder["AusgezKinderGeld"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("Grossbuchstaben"), LStB.Value.Felder["Grossbuchstaben"].Wert, null);
                    // Only two Kammerbeitrag slots are read, each gated on bundesland.
                    for (i = 1; i <= 2; i++)
                    {
                        if (!string.IsNullOrEmpty(LStB.Value.Felder["Kammerbeitrag", i].Eigenschaften["bundesland"].Wert))
                        {
                            XmlNode ElementKammerbeitrag = XmlDoc.CreateElement("Kammerbeitrag");
                            SetAttributValue(ref ElementBesteuerungsgrundlagen, ref ElementKammerbeitrag, XmlDoc.CreateAttribute("bundesland"), LStB.Value.Felder["Kammerbeitrag", i].Eigenschaften["bundesland"].Wert, null);
                            SetTagValue(ref ElementBesteuerungsgrundlagen, ElementKammerbeitrag, LStB.Value.Felder["Kammerbeitrag", i].Wert, null);
                        }
                    }
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("ArbnAnteilWBUmlage"), LStB.Value.Felder["ArbnAnteilWBUmlage"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("ArbgAnteilZusatzVers"), LStB.Value.Felder["ArbgAnteilZusatzVers"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("ArbnAnteilZusatzVers"), LStB.Value.Felder["ArbnAnteilZusatzVers"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("AnzahlArbTag"), LStB.Value.Felder["AnzahlArbTag"].Wert, null);
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("StFreiFahrtKAusw"), LStB.Value.Felder["StFreiFahrtKAusw"].Wert, null);
                    // NErmStVBezMKalJahr uses the same twelve-slot pattern as ErmStVBezMKalJahr
                    // but is placed after StFreiFahrtKAusw.
                    for (i = 1; i <= 12; i++)
                    {
                        if (!string.IsNullOrEmpty(LStB.Value.Felder["NErmStVBezMKalJahr", i].Eigenschaften["jahr"].Wert))
                        {
                            XmlNode ElementNErmStVBezMKalJahr = XmlDoc.CreateElement("NErmStVBezMKalJahr");
                            SetAttributValue(ref ElementBesteuerungsgrundlagen, ref ElementNErmStVBezMKalJahr, XmlDoc.CreateAttribute("jahr"), LStB.Value.Felder["NErmStVBezMKalJahr", i].Eigenschaften["jahr"].Wert, null);
                            SetTagValue(ref ElementBesteuerungsgrundlagen, ElementNErmStVBezMKalJahr, LStB.Value.Felder["NErmStVBezMKalJahr", i].Wert, null);
                        }
                    }
                    SetTagValue(ref ElementBesteuerungsgrundlagen, XmlDoc.CreateElement("StFreiArbgZuschBerufsVers"), LStB.Value.Felder["StFreiArbgZuschBerufsVers"].Wert, null);
                    // Ten generic Wert slots, gated on the name property; each becomes a Wert
                    // element with a name attribute and the slot value as text.
                    for (i = 1; i <= 10; i++)
                    {
                        if (!string.IsNullOrEmpty(LStB.Value.Felder["Wert", i].Eigenschaften["name"].Wert))
                        {
                            XmlNode ElementWert = XmlDoc.CreateElement("Wert");
                            SetAttributValue(ref ElementBesteuerungsgrundlagen, ref ElementWert, XmlDoc.CreateAttribute("name"), LStB.Value.Felder["Wert", i].Eigenschaften["name"].Wert, null);
                            SetTagValue(ref ElementBesteuerungsgrundlagen, ElementWert, LStB.Value.Felder["Wert", i].Wert, null);
                        }
                    }
                    // Ten Text slots, built the same way as the Wert slots.
                    for (i = 1; i <= 10; i++)
                    {
                        if (!string.IsNullOrEmpty(LStB.Value.Felder["Text", i].Eigenschaften["name"].Wert))
                        {
                            XmlNode ElementText = XmlDoc.CreateElement("Text");
                            SetAttributValue(ref ElementBesteuerungsgrundlagen, ref ElementText, XmlDoc.CreateAttribute("name"), LStB.Value.Felder["Text", i].Eigenschaften["name"].Wert, null);
                            SetTagValue(ref ElementBesteuerungsgrundlagen, ElementText, LStB.Value.Felder["Text", i].Wert, null);
                        }
                    }
                    // Arbeitgeber is built detached and is attached inside Besteuerungsgrundlagen
                    // at the end, so it follows all other children of that element.
                    XmlNode ElementArbeitgeber = XmlDoc.CreateElement("Arbeitgeber");
                    // The employer fields are read from keys prefixed Arbeitgeber but written
                    // under element names prefixed ArbG.
                    SetTagValue(ref ElementArbeitgeber, XmlDoc.CreateElement("ArbGName"), LStB.Value.Felder["Arbeitgeber.Name"].Wert, null);
                    SetTagValue(ref ElementArbeitgeber, XmlDoc.CreateElement("ArbGFANr"), LStB.Value.Felder["Arbeitgeber.FANr"].Wert, null);
                    SetTagValue(ref ElementArbeitgeber, XmlDoc.CreateElement("ArbGFAName"), LStB.Value.Felder["Arbeitgeber.FAName"].Wert, null);
                    SetTagValue(ref ElementArbeitgeber, XmlDoc.CreateElement("ArbGStNr"), LStB.Value.Felder["Arbeitgeber.StNr"].Wert, null);
                    XmlNode ElementArbeitgeberAdresse = XmlDoc.CreateElement("Adresse");
                    // The employer address has two shapes. With Ort set, it writes the street
                    // fields and a postcode, then the PostfachOrt group only if PostfachOrt is
                    // filled. Without Ort, it goes straight to the PostfachOrt group.
                    if (!string.IsNullOrEmpty(LStB.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert))
                    {
                        SetTagValue(ref ElementArbeitgeberAdresse, XmlDoc.CreateElement("Str"), LStB.Value.Felder["Arbeitgeber.Adresse.Str"].Wert, null);
                        SetTagValue(ref ElementArbeitgeberAdresse, XmlDoc.CreateElement("Hausnummer"), LStB.Value.Felder["Arbeitgeber.Adresse.Hausnummer"].Wert, null);
                        SetTagValue(ref ElementArbeitgeberAdresse, XmlDoc.CreateElement("HNrZusatz"), LStB.Value.Felder["Arbeitgeber.Adresse.HNrZusatz"].Wert, null);
                        SetTagValue(ref ElementArbeitgeberAdresse, XmlDoc.CreateElement("Anschriftenzusatz"), LStB.Value.Felder["Arbeitgeber.Adresse.Anschriftenzusatz"].Wert, null);
                        SetTagValue(ref ElementArbeitgeberAdresse, XmlDoc.CreateElement("Ort"), LStB.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert, null);
                        if (!string.IsNullOrEmpty(LStB.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert))
                        {
                            SetTagValue(ref ElementArbeitgeberAdresse, XmlDoc.CreateElement("PLZ"), LStB.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert, null);
                        }
                        else if (!string.IsNullOrEmpty(LStB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert) || !string.IsNullOrEmpty(LStB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
                        {
                            XmlNode ElementAuslandsPLZ = XmlDoc.CreateElement("AuslandsPLZ");
                            SetAttributValue(ref ElementArbeitgeberAdresse, ref ElementAuslandsPLZ, XmlDoc.CreateAttribute("laenderkennzeichen"), LStB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert, null);
                            SetTagValue(ref ElementArbeitgeberAdresse, ElementAuslandsPLZ, LStB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert, null);
                            ElementArbeitgeberAdresse.AppendChild(ElementAuslandsPLZ);
                        }
                        // Inside the PostfachOrt group, a filled Postfach yields Postfach and
                        // PostfachPLZ; otherwise GKPLZ is written instead. Each element is still
                        // written only when non-empty.
                        if (!string.IsNullOrEmpty(LStB.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert))
                        {
                            SetTagValue(ref ElementArbeitgeberAdresse, XmlDoc.CreateElement("PostfachOrt"), LStB.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);
                            if (!string.IsNullOrEmpty(LStB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
                            {
                                SetTagValue(ref ElementArbeitgeberAdresse, XmlDoc.CreateElement("Postfach"), LStB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
                                SetTagValue(ref ElementArbeitgeberAdresse, XmlDoc.CreateElement("PostfachPLZ"), LStB.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
                            }
                            else
                            {
                                SetTagValue(ref ElementArbeitgeberAdresse, XmlDoc.CreateElement("GKPLZ"), LStB.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
                            }
                        }
                    }
                    else
                    {
                        // Without Ort, PostfachOrt is attempted with no check and SetTagValue
                        // drops it if empty. Postfach and PostfachPLZ, or GKPLZ, then follow under
                        // the same rule.
                        SetTagValue(ref ElementArbeitgeberAdresse, XmlDoc.CreateElement("PostfachOrt"), LStB.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);
                        if (!string.IsNullOrEmpty(LStB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
                        {
                            SetTagValue(ref ElementArbeitgeberAdresse, XmlDoc.CreateElement("Postfach"), LStB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
                            SetTagValue(ref ElementArbeitgeberAdresse, XmlDoc.CreateElement("PostfachPLZ"), LStB.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
                        }
                        else
                        {
                            SetTagValue(ref ElementArbeitgeberAdresse, XmlDoc.CreateElement("GKPLZ"), LStB.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
                        }
                    }
                    // Adresse is attached even when empty, unlike the Arbeitnehmer address, which
                    // is attached only when it has children.
                    ElementArbeitgeber.AppendChild(ElementArbeitgeberAdresse);
                    ElementBesteuerungsgrundlagen.AppendChild(ElementArbeitgeber);
                    // Besteuerungsgrundlagen is attached last, after Dauer, Allgemein and
                    // Besteuerungsmerkmale.
                    ElementLohnsteuerbescheinigung.AppendChild(ElementBesteuerungsgrundlagen);
                }
            }

            // Xml-String erzeugen
            if (XmlDoc.InnerXml.Length > 0)
            {
                // InnerXml gives the whole document, declaration included, as one unindented
                // string. Because the declaration is always appended, this branch is taken
                // whenever the build finishes, and the method returns true. Any exception raised
                // while reading the model propagates instead of producing false.
                _xmlString = XmlDoc.InnerXml;

                if (!string.IsNullOrEmpty(_xmlString))
                {
                    b_return = true;
                }
            }

            // Rückgabe
            return b_return;
        }

        /// <summary>
        /// Gives childNode its text and attaches it to parentNode. The text is tagValue when
        /// non-empty, otherwise defaultValue when non-empty; otherwise the node's text is left as
        /// it was. The node is attached only when its resulting InnerText is non-empty, with one
        /// exception: a node named AuslandsPLZ is attached regardless, so it can carry just its
        /// attribute. For example, tagValue "" with defaultValue "GZIP" gives the text GZIP and
        /// attaches the node. Both values null leave it detached and return false, a result
        /// CreateXML ignores.
        /// </summary>
        private bool SetTagValue(ref XmlNode parentNode, XmlNode childNode, string tagValue, string defaultValue)
        {
            // Variablen
            bool b_result = false;

            // Xml-Element befüllen
            if ((parentNode != null) && (childNode != null))
            {
                if (!string.IsNullOrEmpty(tagValue))
                {
                    childNode.InnerText = tagValue;
                }
                else
                {
                    if (!string.IsNullOrEmpty(defaultValue))
                    {
                        childNode.InnerText = defaultValue;
                    }
                }
                if (childNode.Name == "AuslandsPLZ")
                {
                    parentNode.AppendChild(childNode);
                    b_result = true;
                }
                else
                {
                    // InnerText is read back from the node rather than from tagValue, so text the
                    // node already had also counts toward attaching it.
                    if (!string.IsNullOrEmpty(childNode.InnerText))
                    {
                        parentNode.AppendChild(childNode);
                        b_result = true;
                    }
                }
            }

            // Rückgabe
            return b_result;
        }

        /// <summary>
        /// Sets one attribute on childNode and attaches childNode to parentNode, both only when the
        /// chosen value is non-empty, with attributeValue tried first and defaultValue as the
        /// fallback. Because every successful call attaches childNode, callers can set several
        /// attributes on one node in a row: the first non-empty one attaches it, and later ones
        /// move it to the end of the same parent. If neither value is set, nothing changes, false
        /// is returned, and childNode stays detached unless the caller attaches it.
        /// </summary>
        private bool SetAttributValue(ref XmlNode parentNode, ref XmlNode childNode, XmlAttribute attribute, string attributeValue, string defaultValue)
        {
            // Variablen
            bool b_result = false;

            // Xml-Element befüllen
            if ((parentNode != null) && (childNode != null) && (attribute != null))
            {
                if (!string.IsNullOrEmpty(attributeValue))
                {
                    attribute.Value = attributeValue;
                }
                else
                {
                    if (!string.IsNullOrEmpty(defaultValue))
                    {
                        attribute.Value = defaultValue;
                    }
                }
                // The attribute's own Value is checked after assignment. A freshly created
                // attribute starts out empty, so it is non-empty only when one of the two values
                // was used.
                if (!string.IsNullOrEmpty(attribute.Value))
                {
                    childNode.Attributes.Append(attribute);
                    parentNode.AppendChild(childNode);
                    b_result = true;
                }
            }

            // Rückgabe
            return b_result;
        }

        // Eigenschaften
        public ElsterLib Elster
        {
            // No check is made here, so a null model is accepted and fails only when CreateXML
            // runs; replacing the model affects only the next CreateXML call.
            set
            {
                _elster = value;
            }
            get
            {
                return _elster;
            }
        }

        /// <summary>
        /// Exposes CreateXML's output. The setter lets a caller replace it, and the next successful
        /// CreateXML overwrites whatever was set.
        /// </summary>
        public string XMLString
        {
            set
            {
                _xmlString = value;
            }
            get
            {
                return _xmlString;
            }
        }
    }
}
