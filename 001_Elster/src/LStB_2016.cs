/*
 * Builds one XML message in Elster layout, holding Lohnsteuerbescheinigung elements, from the
 * field values held in an ElsterLib object, and keeps the result as a string. CreateXML first
 * writes the TransferHeader. It then walks every payload block and every certificate inside it,
 * creating elements in the order they must appear. SetTagValue and SetAttributValue decide for
 * each value whether a node gets filled and attached, so empty fields mostly drop out, while some
 * containers are attached regardless. Elster must be assigned before CreateXML runs, and the
 * output is read from XMLString afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Windows.Forms;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Each CreateXML call builds a fresh XmlDocument, so calling it again replaces _xmlString
    /// instead of adding to it; the helpers only touch the nodes passed to them.
    /// </summary>
    class LStB_2016
    {
        /// <summary>
        /// Source of every written value, read through Felder lookups on TransferHeader, Datenteil
        /// and each payload block; it must be non-null before CreateXML, because the first header
        /// lookup dereferences it.
        /// </summary>
        private ElsterLib _elster;
        /// <summary>
        /// Serialized result of the last CreateXML run that reached its end; it stays as it was if
        /// the method stops early on an exception.
        /// </summary>
        private string _xmlString;

        /// <summary>
        /// Returns true when the finished document serialized to a non-empty string, which is then
        /// stored in _xmlString. AppendChild always adds at the end, so the output order of sibling
        /// elements is exactly the order of the calls below, and moving a call changes the XML.
        /// </summary>
        public bool CreateXML()
        {
            //Lohnsteuerbescheinigung_2016.xml erstellen
            bool weiter;
            // Shared 1-based index for the two Zusatz.Info loops; it is reset to 1 before each
            // loop.
            int i;
            string fieldName;
            // Result flag; it only becomes true in the serialization step at the end.
            weiter = false;
            i = 0;

            XmlDocument doc = new XmlDocument();

            // The declaration becomes the document's first child; despite the variable name, the
            // Elster element appended next is the document element.
            XmlNode xmlRootNode = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc.AppendChild(xmlRootNode);

            XmlNode elsterNode = doc.CreateElement("Elster");
            // The default namespace is added as an ordinary attribute value, while the elements
            // below are created with plain names and no namespace argument.
            XmlAttribute attribute = doc.CreateAttribute("xmlns");
            attribute.Value = "http://www.elster.de/elsterxml/schema/v11";
            elsterNode.Attributes.Append(attribute);
            doc.AppendChild(elsterNode);

            XmlNode transferHeaderNode = doc.CreateElement("TransferHeader");
            // This call both sets version and attaches TransferHeader to Elster. The default is
            // non-empty, so the attribute is always filled and TransferHeader is always attached;
            // every child added afterwards goes straight into the live tree.
            SetAttributValue(ref elsterNode, ref transferHeaderNode, doc.CreateAttribute("version"), _elster.TransferHeader.Felder["TransferHeader"].Eigenschaften["version"].Wert, "11");
            // Header fields fall back to a fixed default when their Wert is empty; fields given a
            // null default are left out entirely when empty, because SetTagValue only attaches
            // nodes that have text.
            SetTagValue(ref transferHeaderNode, doc.CreateElement("Verfahren"), _elster.TransferHeader.Felder["Verfahren"].Wert, "ElsterLohn");
            SetTagValue(ref transferHeaderNode, doc.CreateElement("DatenArt"), _elster.TransferHeader.Felder["Datenart"].Wert, "LStB");
            SetTagValue(ref transferHeaderNode, doc.CreateElement("Vorgang"), _elster.TransferHeader.Felder["Vorgang"].Wert, "send-Auth");
            SetTagValue(ref transferHeaderNode, doc.CreateElement("Testmerker"), _elster.TransferHeader.Felder["Testmerker"].Wert, null);
            // SigUser with an empty Sig child is attached unconditionally; nothing in this method
            // fills it.
            XmlNode sigUserNode = doc.CreateElement("SigUser");
            XmlNode sigNode = doc.CreateElement("Sig");
            sigUserNode.AppendChild(sigNode);
            transferHeaderNode.AppendChild(sigUserNode);
            SetTagValue(ref transferHeaderNode, doc.CreateElement("HerstellerID"), _elster.TransferHeader.Felder["HerstellerID"].Wert, null);
            SetTagValue(ref transferHeaderNode, doc.CreateElement("DatenLieferant"), _elster.TransferHeader.Felder["DatenLieferant"].Wert, null);
            // Datei is attached first and filled afterwards; each of its three children appears as
            // long as either the field or its default has text.
            XmlNode dateiNode = doc.CreateElement("Datei");
            transferHeaderNode.AppendChild(dateiNode);
            SetTagValue(ref dateiNode, doc.CreateElement("Verschluesselung"), _elster.TransferHeader.Felder["Datei.Verschluesselung"].Wert, "CMSEncryptedData");
            SetTagValue(ref dateiNode, doc.CreateElement("Kompression"), _elster.TransferHeader.Felder["Datei.Kompression"].Wert, "GZIP");
            // When the header field is empty the text comes from _elster.OeffentlicherSchlussel;
            // if that is empty too, the element is dropped.
            SetTagValue(ref dateiNode, doc.CreateElement("TransportSchluessel"), _elster.TransferHeader.Felder["Datei.TransportSchluessel"].Wert, _elster.OeffentlicherSchlussel);
            SetTagValue(ref transferHeaderNode, doc.CreateElement("VersionClient"), _elster.TransferHeader.Felder["VersionClient"].Wert, null);
            // Zusatz.Info values are looked up by name plus a 1-based index, and the Zusatz
            // wrapper is created only if index 1 has a value.
            fieldName = "Zusatz.Info";
            i = 1;
            if (!string.IsNullOrEmpty(_elster.TransferHeader.Felder[fieldName, i].Wert))
            {
                XmlNode zusatzNodeTH = doc.CreateElement("Zusatz");
                transferHeaderNode.AppendChild(zusatzNodeTH);
                // The loop stops at the first empty index, so values after a gap are not written:
                // with 1 and 2 filled, 3 empty and 4 filled, two Info elements come out. It ends
                // only once some index yields an empty value.
                while (!string.IsNullOrEmpty(_elster.TransferHeader.Felder[fieldName, i].Wert))
                {
                    SetTagValue(ref zusatzNodeTH, doc.CreateElement("Info"), _elster.TransferHeader.Felder[fieldName, i].Wert, null);
                    i++;
                }
            }
            // DatenTeil is attached even when there are no payload blocks, which leaves it empty.
            XmlNode datenTeilNode = doc.CreateElement("DatenTeil");
            elsterNode.AppendChild(datenTeilNode);
            // Emits one Nutzdatenblock per entry, in the collection's enumeration order.
            foreach (KeyValuePair<string, NutzdatenBlock> nutzdatenBlock in _elster.Datenteil.NutzdatenBloecke)
            {
                XmlNode nutzdatenblockNode = doc.CreateElement("Nutzdatenblock");
                datenTeilNode.AppendChild(nutzdatenblockNode);
                XmlNode nutzdatenHeaderNode = doc.CreateElement("NutzdatenHeader");
                // Attaches NutzdatenHeader to the block; its version defaults the same way as in
                // the transfer header, so the header is always attached here.
                SetAttributValue(ref nutzdatenblockNode, ref nutzdatenHeaderNode, doc.CreateAttribute("version"), nutzdatenBlock.Value.NutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften["version"].Wert, "11");
                SetTagValue(ref nutzdatenHeaderNode, doc.CreateElement("NutzdatenTicket"), nutzdatenBlock.Value.NutzdatenHeader.Felder["NutzdatenTicket"].Wert, null);
                // The transferHeaderNode variable is reused for the Empfaenger element; the real
                // TransferHeader is already in the tree, so reassigning the variable neither moves
                // nor changes it.
                transferHeaderNode = doc.CreateElement("Empfaenger");
                SetAttributValue(ref nutzdatenHeaderNode, ref transferHeaderNode, doc.CreateAttribute("id"), nutzdatenBlock.Value.NutzdatenHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert, "L");
                // The id default means the call above has already attached Empfaenger after
                // NutzdatenTicket; this sets its text, and re-attaching moves the node to the end
                // it already holds, so it appears once.
                SetTagValue(ref nutzdatenHeaderNode, transferHeaderNode, nutzdatenBlock.Value.NutzdatenHeader.Felder["Empfaenger"].Wert, null);
                nutzdatenHeaderNode.AppendChild(transferHeaderNode);
                // Hersteller is attached before its children and stays even when both product
                // fields are empty.
                XmlNode herstellerNode = doc.CreateElement("Hersteller");
                nutzdatenHeaderNode.AppendChild(herstellerNode);
                SetTagValue(ref herstellerNode, doc.CreateElement("ProduktName"), nutzdatenBlock.Value.NutzdatenHeader.Felder["Hersteller.ProduktName"].Wert, null);
                SetTagValue(ref herstellerNode, doc.CreateElement("ProduktVersion"), nutzdatenBlock.Value.NutzdatenHeader.Felder["Hersteller.ProduktVersion"].Wert, null);
                SetTagValue(ref nutzdatenHeaderNode, doc.CreateElement("DatenLieferant"), nutzdatenBlock.Value.NutzdatenHeader.Felder["DatenLieferant"].Wert, null);
                fieldName = "Zusatz.Info";
                i = 1;
                // Follows the same first-gap rule as the transfer-header Zusatz, but reads from
                // this block's NutzdatenHeader.
                if (!string.IsNullOrEmpty(nutzdatenBlock.Value.NutzdatenHeader.Felder[fieldName, i].Wert))
                {
                    XmlNode zusatzNodeNH = doc.CreateElement("Zusatz");
                    nutzdatenHeaderNode.AppendChild(zusatzNodeNH);
                    while (!string.IsNullOrEmpty(nutzdatenBlock.Value.NutzdatenHeader.Felder[fieldName, i].Wert))
                    {
                        SetTagValue(ref zusatzNodeNH, doc.CreateElement("Info"), nutzdatenBlock.Value.NutzdatenHeader.Felder[fieldName, i].Wert, null);
                        i++;
                    }
                }
                // Nutzdaten is appended after NutzdatenHeader, so the header stays first inside
                // the block.
                XmlNode nutzdatenNode = doc.CreateElement("Nutzdaten");
                nutzdatenblockNode.AppendChild(nutzdatenNode);
                // Emits one Lohnsteuerbescheinigung element per certificate entry in this block.
                foreach (KeyValuePair<string, LStB> lStB in nutzdatenBlock.Value.Nutzdaten.LStBen)
                {
                    XmlNode lStBNode = doc.CreateElement("Lohnsteuerbescheinigung");
                    // The first of these three calls attaches the certificate element to
                    // Nutzdaten; the next two add attributes and re-attach it at the end it
                    // already occupies. Every attribute has a default, so all three are always
                    // present.
                    SetAttributValue(ref nutzdatenNode, ref lStBNode, doc.CreateAttribute("art"), lStB.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["art"].Wert, "ELStAM");
                    SetAttributValue(ref nutzdatenNode, ref lStBNode, doc.CreateAttribute("version"), lStB.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["version"].Wert, "201601");
                    SetAttributValue(ref nutzdatenNode, ref lStBNode, doc.CreateAttribute("xmlns"), lStB.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["xmlns"].Wert, "http://www.elsterlohn.de/2016-01/XMLSchema");
                    XmlNode anweisungNode = doc.CreateElement("Anweisung");
                    // Anweisung is always attached because art has a default; KmId and RefKmId are
                    // then left out when empty.
                    SetAttributValue(ref lStBNode, ref anweisungNode, doc.CreateAttribute("art"), lStB.Value.Felder["Anweisung"].Eigenschaften["art"].Wert, "Neu");
                    SetTagValue(ref anweisungNode, doc.CreateElement("KmId"), lStB.Value.Felder["Anweisung.KmId"].Wert, null);
                    SetTagValue(ref anweisungNode, doc.CreateElement("RefKmId"), lStB.Value.Felder["Anweisung.RefKmId"].Wert, null);
                    XmlNode dauerElement = doc.CreateElement("Dauer");
                    // There is no default here, so this call attaches Dauer only when jahr is set;
                    // the AppendChild after Anfang and Ende attaches it regardless, so Dauer
                    // always appears, possibly without jahr or children.
                    SetAttributValue(ref lStBNode, ref dauerElement, doc.CreateAttribute("jahr"), lStB.Value.Felder["Dauer"].Eigenschaften["jahr"].Wert, null);
                    SetTagValue(ref dauerElement, doc.CreateElement("Anfang"), lStB.Value.Felder["Dauer.Anfang"].Wert, null);
                    SetTagValue(ref dauerElement, doc.CreateElement("Ende"), lStB.Value.Felder["Dauer.Ende"].Wert, null);
                    lStBNode.AppendChild(dauerElement);
                    // Allgemein is filled while detached and joins the certificate only after
                    // Person is complete.
                    XmlNode allgemeinNode = doc.CreateElement("Allgemein");
                    SetTagValue(ref allgemeinNode, doc.CreateElement("ETIN"), lStB.Value.Felder["ETIN"].Wert, null);
                    SetTagValue(ref allgemeinNode, doc.CreateElement("IdNr"), lStB.Value.Felder["IdNr"].Wert, null);
                    SetTagValue(ref allgemeinNode, doc.CreateElement("Ordnungsmerkmal"), lStB.Value.Felder["Ordnungsmerkmal"].Wert, null);
                    XmlNode personNode = doc.CreateElement("Person");
                    // Person gets a geschlecht attribute only if one is set; the attach done here
                    // is repeated unconditionally once the person parts are built, so Person
                    // always appears.
                    SetAttributValue(ref allgemeinNode, ref personNode, doc.CreateAttribute("geschlecht"), lStB.Value.Felder["Arbeitnehmer"].Eigenschaften["geschlecht"].Wert, null);
                    // Familienname is attached unconditionally later on, even if none of its parts
                    // has text.
                    XmlNode familiennameElement = doc.CreateElement("Familienname");
                    // Name and Vorname are written only as a pair. If either is empty, the
                    // Blockname form is used instead, picked by whether its art attribute is set;
                    // with neither form, Familienname holds only the optional prefix, suffix and
                    // title.
                    if (!string.IsNullOrEmpty(lStB.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert) && !string.IsNullOrEmpty(lStB.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert))
                    {
                        SetTagValue(ref familiennameElement, doc.CreateElement("Name"), lStB.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert, null);
                        SetTagValue(ref familiennameElement, doc.CreateElement("Vorname"), lStB.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert, null);
                    }
                    else if (!string.IsNullOrEmpty(lStB.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Eigenschaften["art"].Wert))
                    {
                        XmlNode blocknameElement = doc.CreateElement("Blockname");
                        SetAttributValue(ref familiennameElement, ref blocknameElement, doc.CreateAttribute("art"), lStB.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Eigenschaften["art"].Wert, null);
                        // The attribute call has already attached Blockname, and this sets its
                        // text; an empty value leaves Blockname in place with only art.
                        SetTagValue(ref familiennameElement, blocknameElement, lStB.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Wert, null);
                    }
                    SetTagValue(ref familiennameElement, doc.CreateElement("Namensvorsatz"), lStB.Value.Felder["Arbeitnehmer.Familienname.Namensvorsatz"].Wert, null);
                    SetTagValue(ref familiennameElement, doc.CreateElement("Namenszusatz"), lStB.Value.Felder["Arbeitnehmer.Familienname.Namenszusatz"].Wert, null);
                    SetTagValue(ref familiennameElement, doc.CreateElement("Titel"), lStB.Value.Felder["Arbeitnehmer.Familienname.Titel"].Wert, null);
                    personNode.AppendChild(familiennameElement);
                    // Geburtsname is built detached so it can be dropped when it ends up empty.
                    XmlNode geburtsnameElement = doc.CreateElement("Geburtsname");
                    SetTagValue(ref geburtsnameElement, doc.CreateElement("Name"), lStB.Value.Felder["Arbeitnehmer.Geburtsname.Name"].Wert, null);
                    SetTagValue(ref geburtsnameElement, doc.CreateElement("Namensvorsatz"), lStB.Value.Felder["Arbeitnehmer.Geburtsname.Namensvorsatz"].Wert, null);
                    SetTagValue(ref geburtsnameElement, doc.CreateElement("Namenszusatz"), lStB.Value.Felder["Arbeitnehmer.Geburtsname.Namenszusatz"].Wert, null);
                    // Geburtsname is kept only when at least one of its three parts had text.
                    if (geburtsnameElement.HasChildNodes)
                        personNode.AppendChild(geburtsnameElement);
                    SetTagValue(ref personNode, doc.CreateElement("Geburtsdatum"), lStB.Value.Felder["Arbeitnehmer.Geburtsdatum"].Wert, null);
                    XmlNode adresseElement = doc.CreateElement("Adresse");
                    // Street parts are written only when Ort is filled; an address with Str but no
                    // Ort gets none of them.
                    if (!string.IsNullOrEmpty(lStB.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert))
                    {
                        SetTagValue(ref adresseElement, doc.CreateElement("Str"), lStB.Value.Felder["Arbeitnehmer.Adresse.Str"].Wert, null);
                        SetTagValue(ref adresseElement, doc.CreateElement("Hausnummer"), lStB.Value.Felder["Arbeitnehmer.Adresse.Hausnummer"].Wert, null);
                        SetTagValue(ref adresseElement, doc.CreateElement("HNrZusatz"), lStB.Value.Felder["Arbeitnehmer.Adresse.HNrZusatz"].Wert, null);
                        SetTagValue(ref adresseElement, doc.CreateElement("Anschriftenzusatz"), lStB.Value.Felder["Arbeitnehmer.Adresse.Anschriftenzusatz"].Wert, null);
                        SetTagValue(ref adresseElement, doc.CreateElement("Ort"), lStB.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert, null);
                        // A domestic PLZ wins; AuslandsPLZ is used only when PLZ is empty and
                        // either its value or its laenderkennzeichen attribute is present.
                        if (!string.IsNullOrEmpty(lStB.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert))
                        {
                            SetTagValue(ref adresseElement, doc.CreateElement("PLZ"), lStB.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert, null);
                        }
                        else if (!string.IsNullOrEmpty(lStB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert) || !string.IsNullOrEmpty(lStB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
                        {
                            XmlNode auslandsPlzElement = doc.CreateElement("AuslandsPLZ");
                            SetAttributValue(ref adresseElement, ref auslandsPlzElement, doc.CreateAttribute("laenderkennzeichen"), lStB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert, null);
                            // SetTagValue attaches AuslandsPLZ even with empty text, and the
                            // AppendChild after it attaches the node once more. In this branch
                            // AuslandsPLZ is therefore always present, with or without text and
                            // attribute.
                            SetTagValue(ref adresseElement, auslandsPlzElement, lStB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert, null);
                            adresseElement.AppendChild(auslandsPlzElement);
                        }
                    }
                    // The employee's Postfach data does not depend on Ort and is triggered by
                    // Postfach alone; PostfachOrt and PostfachPLZ are then each added only if
                    // filled.
                    if (!string.IsNullOrEmpty(lStB.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert))
                    {
                        SetTagValue(ref adresseElement, doc.CreateElement("PostfachOrt"), lStB.Value.Felder["Arbeitnehmer.Adresse.PostfachOrt"].Wert, null);
                        SetTagValue(ref adresseElement, doc.CreateElement("Postfach"), lStB.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert, null);
                        SetTagValue(ref adresseElement, doc.CreateElement("PostfachPLZ"), lStB.Value.Felder["Arbeitnehmer.Adresse.PostfachPLZ"].Wert, null);
                    }
                    // Adresse is dropped when neither the street branch nor the Postfach branch
                    // produced a child.
                    if (adresseElement.HasChildNodes)
                        personNode.AppendChild(adresseElement);
                    allgemeinNode.AppendChild(personNode);
                    lStBNode.AppendChild(allgemeinNode);
                    // Besteuerungsmerkmale is always attached to the certificate, even when no
                    // ELStAM slot is used.
                    XmlNode besteuerungsmerkmaleNode = doc.CreateElement("Besteuerungsmerkmale");
                    // Scans the fixed slots 1 to 24 and, unlike the Zusatz loops, skips empty
                    // slots instead of stopping: with slots 1 and 3 filled, two ELStAM elements
                    // come out.
                    for (int j = 1; j <= 24; j++)
                    {
                        // A slot counts only when gueltig_ab is set; the same value attaches
                        // ELStAM, so every emitted entry carries it.
                        if (!string.IsNullOrEmpty(lStB.Value.Felder["ELStAM", j].Eigenschaften["gueltig_ab"].Wert))
                        {
                            XmlNode elStAMElement = doc.CreateElement("ELStAM");
                            SetAttributValue(ref besteuerungsmerkmaleNode, ref elStAMElement, doc.CreateAttribute("gueltig_ab"), lStB.Value.Felder["ELStAM", j].Eigenschaften["gueltig_ab"].Wert, null);
                            XmlNode steuerklasseElement = doc.CreateElement("Steuerklasse");
                            // Steuerklasse is attached when it has text, and the faktor call
                            // attaches it again when faktor is set. It is the last child at that
                            // point, so order is unchanged; an empty class with faktor set yields
                            // an empty Steuerklasse carrying only faktor.
                            SetTagValue(ref elStAMElement, steuerklasseElement, lStB.Value.Felder["Steuerklasse", j].Wert, null);
                            SetAttributValue(ref elStAMElement, ref steuerklasseElement, doc.CreateAttribute("faktor"), lStB.Value.Felder["Steuerklasse", j].Eigenschaften["faktor"].Wert, null);
                            // Kinder is written only when its slot has a value.
                            if (!string.IsNullOrEmpty(lStB.Value.Felder["Kinder", j].Wert))
                            {
                                SetTagValue(ref elStAMElement, doc.CreateElement("Kinder"), lStB.Value.Felder["Kinder", j].Wert, null);
                            }
                            // Kirchensteuerabzug depends on konfession alone; ehegkonfession is
                            // added only when set, re-attaching the same last child without
                            // reordering.
                            if (!string.IsNullOrEmpty(lStB.Value.Felder["Kirchensteuerabzug", j].Eigenschaften["konfession"].Wert))
                            {
                                XmlNode kirchensteuerAbzugElement = doc.CreateElement("Kirchensteuerabzug");
                                SetAttributValue(ref elStAMElement, ref kirchensteuerAbzugElement, doc.CreateAttribute("konfession"), lStB.Value.Felder["Kirchensteuerabzug", j].Eigenschaften["konfession"].Wert, null);
                                SetAttributValue(ref elStAMElement, ref kirchensteuerAbzugElement, doc.CreateAttribute("ehegkonfession"), lStB.Value.Felder["Kirchensteuerabzug", j].Eigenschaften["ehegkonfession"].Wert, null);
                            }
                            // Steuerfreibetrag is attached by its jahr attribute, and monat, woche
                            // and tag are optional extras. For example, jahr and monat set with
                            // woche and tag empty gives one element with two attributes.
                            if (!string.IsNullOrEmpty(lStB.Value.Felder["Steuerfreibetrag", j].Eigenschaften["jahr"].Wert))
                            {
                                XmlNode steuerfreibetragElement = doc.CreateElement("Steuerfreibetrag");
                                SetAttributValue(ref elStAMElement, ref steuerfreibetragElement, doc.CreateAttribute("jahr"), lStB.Value.Felder["Steuerfreibetrag", j].Eigenschaften["jahr"].Wert, null);
                                SetAttributValue(ref elStAMElement, ref steuerfreibetragElement, doc.CreateAttribute("monat"), lStB.Value.Felder["Steuerfreibetrag", j].Eigenschaften["monat"].Wert, null);
                                SetAttributValue(ref elStAMElement, ref steuerfreibetragElement, doc.CreateAttribute("woche"), lStB.Value.Felder["Steuerfreibetrag", j].Eigenschaften["woche"].Wert, null);
                                SetAttributValue(ref elStAMElement, ref steuerfreibetragElement, doc.CreateAttribute("tag"), lStB.Value.Felder["Steuerfreibetrag", j].Eigenschaften["tag"].Wert, null);
                            }
                            // Follows the Steuerfreibetrag pattern, keyed on this slot's
                            // Hinzurechnungsbetrag jahr.
                            if (!string.IsNullOrEmpty(lStB.Value.Felder["Hinzurechnungsbetrag", j].Eigenschaften["jahr"].Wert))
                            {
                                XmlNode hinzurechnungsbetragElement = doc.CreateElement("Hinzurechnungsbetrag");
                                SetAttributValue(ref elStAMElement, ref hinzurechnungsbetragElement, doc.CreateAttribute("jahr"), lStB.Value.Felder["Hinzurechnungsbetrag", j].Eigenschaften["jahr"].Wert, null);
                                SetAttributValue(ref elStAMElement, ref hinzurechnungsbetragElement, doc.CreateAttribute("monat"), lStB.Value.Felder["Hinzurechnungsbetrag", j].Eigenschaften["monat"].Wert, null);
                                SetAttributValue(ref elStAMElement, ref hinzurechnungsbetragElement, doc.CreateAttribute("woche"), lStB.Value.Felder["Hinzurechnungsbetrag", j].Eigenschaften["woche"].Wert, null);
                                SetAttributValue(ref elStAMElement, ref hinzurechnungsbetragElement, doc.CreateAttribute("tag"), lStB.Value.Felder["Hinzurechnungsbetrag", j].Eigenschaften["tag"].Wert, null);
                            }
                            // ELStAM was already attached by its gueltig_ab attribute, and its
                            // parts went into ELStAM itself, so this moves it to the end it
                            // already holds.
                            besteuerungsmerkmaleNode.AppendChild(elStAMElement);
                        }
                    }
                    lStBNode.AppendChild(besteuerungsmerkmaleNode);
                    // Amounts are copied as text straight from Felder, with no formatting or
                    // number checks here, and each empty amount is left out.
                    XmlNode besteuerungsgrundlagenNode = doc.CreateElement("Besteuerungsgrundlagen");
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("AnzahlU"), lStB.Value.Felder["AnzahlU"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("BruttoArbLohn"), lStB.Value.Felder["BruttoArbLohn"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("LSteuer"), lStB.Value.Felder["LSteuer"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("Soli"), lStB.Value.Felder["Soli"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("ArbnKiSteuer"), lStB.Value.Felder["ArbnKiSteuer"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("EhegKiSteuer"), lStB.Value.Felder["EhegKiSteuer"].Wert, null);
                    // VBez slots 1 to 12 are emitted when jahr is set, the other four attributes
                    // being optional; empty slots are skipped.
                    for (int j = 1; j <= 12; j++)
                    {
                        if (!string.IsNullOrEmpty(lStB.Value.Felder["VBez", j].Eigenschaften["jahr"].Wert))
                        {
                            XmlNode vBezElement = doc.CreateElement("VBez");
                            SetAttributValue(ref besteuerungsgrundlagenNode, ref vBezElement, doc.CreateAttribute("jahr"), lStB.Value.Felder["VBez", j].Eigenschaften["jahr"].Wert, null);
                            SetAttributValue(ref besteuerungsgrundlagenNode, ref vBezElement, doc.CreateAttribute("beginn"), lStB.Value.Felder["VBez", j].Eigenschaften["beginn"].Wert, null);
                            SetAttributValue(ref besteuerungsgrundlagenNode, ref vBezElement, doc.CreateAttribute("ende"), lStB.Value.Felder["VBez", j].Eigenschaften["ende"].Wert, null);
                            SetAttributValue(ref besteuerungsgrundlagenNode, ref vBezElement, doc.CreateAttribute("bmgfreibetrag"), lStB.Value.Felder["VBez", j].Eigenschaften["bmgfreibetrag"].Wert, null);
                            SetAttributValue(ref besteuerungsgrundlagenNode, ref vBezElement, doc.CreateAttribute("einmversbezug"), lStB.Value.Felder["VBez", j].Eigenschaften["einmversbezug"].Wert, null);
                            // Sets the VBez text after the attributes; an empty value leaves the
                            // element attached with attributes only.
                            SetTagValue(ref besteuerungsgrundlagenNode, vBezElement, lStB.Value.Felder["VBez", j].Wert, null);
                        }
                    }
                    for (int j = 1; j <= 12; j++)
                    {
                        // Same jahr-driven rule as VBez, with a single attribute and the slot's
                        // value as text.
                        if (!string.IsNullOrEmpty(lStB.Value.Felder["ErmStVBezMKalJahr", j].Eigenschaften["jahr"].Wert))
                        {
                            XmlNode ermStVBezMKalJahrElement = doc.CreateElement("ErmStVBezMKalJahr");
                            SetAttributValue(ref besteuerungsgrundlagenNode, ref ermStVBezMKalJahrElement, doc.CreateAttribute("jahr"), lStB.Value.Felder["ErmStVBezMKalJahr", j].Eigenschaften["jahr"].Wert, null);
                            SetTagValue(ref besteuerungsgrundlagenNode, ermStVBezMKalJahrElement, lStB.Value.Felder["ErmStVBezMKalJahr", j].Wert, null);
                        }
                    }
                    // Each of the following elements appears only when its field has text, in this
                    // fixed order.
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("ErmStBetrMKalJahr"), lStB.Value.Felder["ErmStBetrMKalJahr"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("LSteuerMKalJahr"), lStB.Value.Felder["LSteuerMKalJahr"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("SoliMKalJahr"), lStB.Value.Felder["SoliMKalJahr"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("KiSteuerArbnMKalJahr"), lStB.Value.Felder["KiSteuerArbnMKalJahr"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("KiSteuerEhegMKalJahr"), lStB.Value.Felder["KiSteuerEhegMKalJahr"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("KurzArbGeld"), lStB.Value.Felder["KurzArbGeld"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("StFreiArbLohnDBA"), lStB.Value.Felder["StFreiArbLohnDBA"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("StFreiArbLohnATE"), lStB.Value.Felder["StFreiArbLohnATE"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("StFreiArbgLeistg"), lStB.Value.Felder["StFreiArbgLeistg"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("PauschArbgLeistg"), lStB.Value.Felder["PauschArbgLeistg"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("StPflichtArbLohnMKalJahr"), lStB.Value.Felder["StPflichtArbLohnMKalJahr"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("StFreiVerpfleg"), lStB.Value.Felder["StFreiVerpfleg"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("StFreiDopHaushalt"), lStB.Value.Felder["StFreiDopHaushalt"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("ArbgAnteilRenVers"), lStB.Value.Felder["ArbgAnteilRenVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("ArbgAnteilBerufsVers"), lStB.Value.Felder["ArbgAnteilBerufsVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("ArbnAnteilRenVers"), lStB.Value.Felder["ArbnAnteilRenVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("ArbnAnteilBerufsVers"), lStB.Value.Felder["ArbnAnteilBerufsVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("StFreiGeKrankVers"), lStB.Value.Felder["StFreiGeKrankVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("StFreiPrKrankVers"), lStB.Value.Felder["StFreiPrKrankVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("StFreiGePflegeVers"), lStB.Value.Felder["StFreiGePflegeVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("ArbnAnteilKrankVers"), lStB.Value.Felder["ArbnAnteilKrankVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("ArbnAnteilPflegVers"), lStB.Value.Felder["ArbnAnteilPflegVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("ArbnAnteilArblVers"), lStB.Value.Felder["ArbnAnteilArblVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("BeitrPrKrankVers"), lStB.Value.Felder["BeitrPrKrankVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("AusgezKinderGeld"), lStB.Value.Felder["AusgezKinderGeld"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("FreibetragDbaTuerkei"), lStB.Value.Felder["FreibetragDbaTuerkei"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("Grossbuchstaben"), lStB.Value.Felder["Grossbuchstaben"].Wert, null);
                    // Only two Kammerbeitrag slots exist, each selected by whether bundesland is
                    // set.
                    for (int j = 1; j <= 2; j++)
                    {
                        if (!string.IsNullOrEmpty(lStB.Value.Felder["Kammerbeitrag", j].Eigenschaften["bundesland"].Wert))
                        {
                            XmlNode kammerbeitragElement = doc.CreateElement("Kammerbeitrag");
                            SetAttributValue(ref besteuerungsgrundlagenNode, ref kammerbeitragElement, doc.CreateAttribute("bundesland"), lStB.Value.Felder["Kammerbeitrag", j].Eigenschaften["bundesland"].Wert, null);
                            SetTagValue(ref besteuerungsgrundlagenNode, kammerbeitragElement, lStB.Value.Felder["Kammerbeitrag", j].Wert, null);
                        }
                    }
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("ArbnAnteilWBUmlage"), lStB.Value.Felder["ArbnAnteilWBUmlage"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("ArbgAnteilZusatzVers"), lStB.Value.Felder["ArbgAnteilZusatzVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("ArbnAnteilZusatzVers"), lStB.Value.Felder["ArbnAnteilZusatzVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("AnzahlArbTag"), lStB.Value.Felder["AnzahlArbTag"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("StFreiFahrtKAusw"), lStB.Value.Felder["StFreiFahrtKAusw"].Wert, null);
                    // NErmStVBezMKalJahr uses the same jahr rule over 12 slots.
                    for (int j = 1; j <= 12; j++)
                    {
                        if (!string.IsNullOrEmpty(lStB.Value.Felder["NErmStVBezMKalJahr", j].Eigenschaften["jahr"].Wert))
                        {
                            XmlNode nErmStVBezMKalJahrElement = doc.CreateElement("NErmStVBezMKalJahr");
                            SetAttributValue(ref besteuerungsgrundlagenNode, ref nErmStVBezMKalJahrElement, doc.CreateAttribute("jahr"), lStB.Value.Felder["NErmStVBezMKalJahr", j].Eigenschaften["jahr"].Wert, null);
                            SetTagValue(ref besteuerungsgrundlagenNode, nErmStVBezMKalJahrElement, lStB.Value.Felder["NErmStVBezMKalJahr", j].Wert, null);
                        }
                    }
                    SetTagValue(ref besteuerungsgrundlagenNode, doc.CreateElement("StFreiArbgZuschBerufsVers"), lStB.Value.Felder["StFreiArbgZuschBerufsVers"].Wert, null);
                    // Up to 10 named Wert slots are emitted, each only when its name attribute is
                    // set; the Text slots below follow the same rule.
                    for (int j = 1; j <= 10; j++)
                    {
                        if (!string.IsNullOrEmpty(lStB.Value.Felder["Wert", j].Eigenschaften["name"].Wert))
                        {
                            XmlNode wertElement = doc.CreateElement("Wert");
                            SetAttributValue(ref besteuerungsgrundlagenNode, ref wertElement, doc.CreateAttribute("name"), lStB.Value.Felder["Wert", j].Eigenschaften["name"].Wert, null);
                            SetTagValue(ref besteuerungsgrundlagenNode, wertElement, lStB.Value.Felder["Wert", j].Wert, null);
                        }
                    }
                    for (int j = 1; j <= 10; j++)
                    {
                        if (!string.IsNullOrEmpty(lStB.Value.Felder["Text", j].Eigenschaften["name"].Wert))
                        {
                            XmlNode textElement = doc.CreateElement("Text");
                            SetAttributValue(ref besteuerungsgrundlagenNode, ref textElement, doc.CreateAttribute("name"), lStB.Value.Felder["Text", j].Eigenschaften["name"].Wert, null);
                            SetTagValue(ref besteuerungsgrundlagenNode, textElement, lStB.Value.Felder["Text", j].Wert, null);
                        }
                    }
                    // Arbeitgeber is nested inside Besteuerungsgrundlagen, not directly under the
                    // certificate, and its tag names differ from the Felder keys, as ArbGName
                    // comes from Arbeitgeber.Name.
                    XmlNode arbeitgeberElement = doc.CreateElement("Arbeitgeber");
                    SetTagValue(ref arbeitgeberElement, doc.CreateElement("ArbGName"), lStB.Value.Felder["Arbeitgeber.Name"].Wert, null);
                    SetTagValue(ref arbeitgeberElement, doc.CreateElement("ArbGFANr"), lStB.Value.Felder["Arbeitgeber.FANr"].Wert, null);
                    SetTagValue(ref arbeitgeberElement, doc.CreateElement("ArbGFAName"), lStB.Value.Felder["Arbeitgeber.FAName"].Wert, null);
                    SetTagValue(ref arbeitgeberElement, doc.CreateElement("ArbGStNr"), lStB.Value.Felder["Arbeitgeber.StNr"].Wert, null);
                    XmlNode adresseArbeitgeberElement = doc.CreateElement("Adresse");
                    // With Ort filled, the street address is written and Postfach data is
                    // optional, triggered by PostfachOrt; without Ort, only the Postfach or GKPLZ
                    // form is attempted.
                    if (!string.IsNullOrEmpty(lStB.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert))
                    {
                        SetTagValue(ref adresseArbeitgeberElement, doc.CreateElement("Str"), lStB.Value.Felder["Arbeitgeber.Adresse.Str"].Wert, null);
                        SetTagValue(ref adresseArbeitgeberElement, doc.CreateElement("Hausnummer"), lStB.Value.Felder["Arbeitgeber.Adresse.Hausnummer"].Wert, null);
                        SetTagValue(ref adresseArbeitgeberElement, doc.CreateElement("HNrZusatz"), lStB.Value.Felder["Arbeitgeber.Adresse.HNrZusatz"].Wert, null);
                        SetTagValue(ref adresseArbeitgeberElement, doc.CreateElement("Anschriftenzusatz"), lStB.Value.Felder["Arbeitgeber.Adresse.Anschriftenzusatz"].Wert, null);
                        SetTagValue(ref adresseArbeitgeberElement, doc.CreateElement("Ort"), lStB.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert, null);
                        if (!string.IsNullOrEmpty(lStB.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert))
                        {
                            SetTagValue(ref adresseArbeitgeberElement, doc.CreateElement("PLZ"), lStB.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert, null);
                        }
                        else if (!string.IsNullOrEmpty(lStB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert) || !string.IsNullOrEmpty(lStB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
                        {
                            XmlNode auslandsPlzElement = doc.CreateElement("AuslandsPLZ");
                            SetAttributValue(ref adresseArbeitgeberElement, ref auslandsPlzElement, doc.CreateAttribute("laenderkennzeichen"), lStB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert, null);
                            SetTagValue(ref adresseArbeitgeberElement, auslandsPlzElement, lStB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert, null);
                            adresseArbeitgeberElement.AppendChild(auslandsPlzElement);
                        }
                        if (!string.IsNullOrEmpty(lStB.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert))
                        {
                            SetTagValue(ref adresseArbeitgeberElement, doc.CreateElement("PostfachOrt"), lStB.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);
                            // Here a filled Postfach selects Postfach plus PostfachPLZ, otherwise
                            // GKPLZ is used, so the two forms never appear together.
                            if (!string.IsNullOrEmpty(lStB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
                            {
                                SetTagValue(ref adresseArbeitgeberElement, doc.CreateElement("Postfach"), lStB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
                                SetTagValue(ref adresseArbeitgeberElement, doc.CreateElement("PostfachPLZ"), lStB.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
                            }
                            else
                            {
                                SetTagValue(ref adresseArbeitgeberElement, doc.CreateElement("GKPLZ"), lStB.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
                            }
                        }
                    }
                    else
                    {
                        // Without Ort, PostfachOrt is always attempted and an empty Postfach
                        // switches to GKPLZ; each element still drops out when its value is empty.
                        SetTagValue(ref adresseArbeitgeberElement, doc.CreateElement("PostfachOrt"), lStB.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);
                        if (!string.IsNullOrEmpty(lStB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
                        {
                            SetTagValue(ref adresseArbeitgeberElement, doc.CreateElement("Postfach"), lStB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
                            SetTagValue(ref adresseArbeitgeberElement, doc.CreateElement("PostfachPLZ"), lStB.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
                        }
                        else
                        {
                            SetTagValue(ref adresseArbeitgeberElement, doc.CreateElement("GKPLZ"), lStB.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
                        }
                    }
                    // Unlike the employee address, the employer Adresse is attached even when it
                    // has no children.
                    arbeitgeberElement.AppendChild(adresseArbeitgeberElement);
                    besteuerungsgrundlagenNode.AppendChild(arbeitgeberElement);
                    // Besteuerungsgrundlagen, including Arbeitgeber, is attached last, after
                    // Besteuerungsmerkmale.
                    lStBNode.AppendChild(besteuerungsgrundlagenNode);
                }
            }
            // The XML declaration alone makes InnerXml non-empty, so this branch runs whenever
            // execution gets this far.
            if (doc.InnerXml.Length > 0)
            {
                // InnerXml gives the whole document, declaration included, as one string.
                _xmlString = doc.InnerXml;
                if (!string.IsNullOrEmpty(_xmlString))
                {
                    weiter = true;
                }
            }
            // Returns false only when serialization produced no text; the only other way out is an
            // exception, in which case no value is returned at all.
            return weiter;
        }

        /// <summary>
        /// Fills childNode's text from tagValue, or from defaultValue when tagValue is empty, then
        /// attaches it only if it has text, so optional fields vanish when empty. A node already
        /// under parentNode is moved to its end when attached and left in place otherwise. The
        /// result tells whether it attached; CreateXML ignores it. Example: tagValue empty with
        /// default GZIP gives text GZIP and an attach.
        /// </summary>
        private bool SetTagValue(ref XmlNode parentNode, XmlNode childNode, string tagValue, string defaultValue)
        {
            bool weiter = false;
            // A null parent or child makes the call a no-op that returns false.
            if (parentNode != null && childNode != null)
            {
                // A non-empty tagValue always wins over the default; with both empty the node's
                // existing text stays untouched.
                if (!string.IsNullOrEmpty(tagValue))
                {
                    childNode.InnerText = tagValue;
                }
                else if (!string.IsNullOrEmpty(defaultValue))
                {
                    childNode.InnerText = defaultValue;
                }
                // The check is by element name, so any node named AuslandsPLZ is attached even
                // without text.
                if (childNode.Name == "AuslandsPLZ")
                {
                    parentNode.AppendChild(childNode);
                    weiter = true;
                }
                else if (!string.IsNullOrEmpty(childNode.InnerText))
                {
                    // Re-attaching a child that is already under parentNode moves it to the end
                    // rather than duplicating it.
                    parentNode.AppendChild(childNode);
                    weiter = true;
                }
            }
            return weiter;
        }

        /// <summary>
        /// Sets the attribute from attributeValue, or from defaultValue when that is empty, and
        /// only if the result is non-empty adds it to childNode and attaches childNode to
        /// parentNode. Otherwise nothing changes, so a container whose attribute has no value and
        /// no default stays detached unless the caller appends it separately.
        /// </summary>
        private bool SetAttributValue(ref XmlNode parentNode, ref XmlNode childNode, XmlAttribute attribute, string attributeValue, string defaultValue)
        {
            bool weiter = false;
            // Any null argument makes the call a no-op that returns false.
            if (parentNode != null && childNode != null && attribute != null)
            {
                if (!string.IsNullOrEmpty(attributeValue))
                {
                    attribute.Value = attributeValue;
                }
                else if (!string.IsNullOrEmpty(defaultValue))
                {
                    attribute.Value = defaultValue;
                }
                // Tests the attribute's own value; a fresh attribute from CreateAttribute starts
                // empty, so only the two inputs can make this true.
                if (!string.IsNullOrEmpty(attribute.Value))
                {
                    // Repeated calls for the same child re-attach it; while it is parentNode's
                    // last child, its position does not change.
                    childNode.Attributes.Append(attribute);
                    parentNode.AppendChild(childNode);
                    weiter = true;
                }
            }
            return weiter;
        }

        /// <summary>
        /// Must be assigned before CreateXML runs; it supplies every field value and the fallback
        /// key text.
        /// </summary>
        public ElsterLib Elster
        {
            get { return _elster; }
            set { _elster = value; }
        }

        /// <summary>
        /// Filled by CreateXML; a caller can overwrite it, and the next CreateXML run that reaches
        /// its end replaces it again.
        /// </summary>
        public string XMLString
        {
            get { return _xmlString; }
            set { _xmlString = value; }
        }
    }
}
