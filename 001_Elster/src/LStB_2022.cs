/*
 * Builds an XML document with an Elster root from the field values held in an ElsterLib object,
 * and stores its serialized text for later retrieval. A caller assigns Elster, calls CreateXML,
 * and then reads XMLString; CreateXML dereferences the assigned object from its first header step,
 * so Elster must be set first. CreateXML walks the transfer header, then each data block and each
 * Lohnsteuerbescheinigung entry inside it, creating elements in a fixed order and handing each one
 * to SetTagValue or SetAttributValue. Those two helpers take a value or fall back to a default,
 * and attach the node only when it ends up with content, which is how optional elements are left
 * out.
 */
using System.Collections.Generic;
using System.Xml;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Holds only the source object and the last generated text; each CreateXML call starts from a
    /// new XmlDocument and overwrites _xmlString only at the end.
    /// </summary>
    class LStB_2022
    {
        /// <summary>
        /// Source of every field value; it is dereferenced without a null check, so it must be
        /// assigned through Elster before CreateXML runs.
        /// </summary>
        private ElsterLib _elster;
        /// <summary>
        /// Serialized output of the most recent CreateXML run that reached its end; it keeps its
        /// previous value, null at first, until then.
        /// </summary>
        private string _xmlString;

        /// <summary>
        /// Returns true once the document text has been stored in _xmlString. XmlNode.AppendChild
        /// moves a node that already has a parent to the end of the new parent's child list, so
        /// wherever a node is appended more than once, its last append decides its final position
        /// among its siblings.
        /// </summary>
        public bool CreateXML()
        {
            bool erfolg = false;
            // A fresh document per call, so nothing from an earlier run carries over into this
            // one.
            XmlDocument xmlDocument = new XmlDocument();

            // The declaration is appended first so that it precedes the root in the output; with a
            // null standalone argument, no standalone attribute is written.
            XmlNode declaration = xmlDocument.CreateXmlDeclaration("1.0", "UTF-8", null);
            xmlDocument.AppendChild(declaration);

            // Root element; the default namespace is attached to it as an ordinary xmlns
            // attribute.
            XmlNode ElsterNode = xmlDocument.CreateElement("Elster");
            XmlAttribute attribElster = xmlDocument.CreateAttribute("xmlns");
            attribElster.Value = "http://www.elster.de/elsterxml/schema/v11";
            // Attributes is null only for nodes that are not elements; CreateElement returns an
            // element, so this branch runs.
            if (ElsterNode.Attributes != null)
            {
                ElsterNode.Attributes.Append(attribElster);
            }
            xmlDocument.AppendChild(ElsterNode);

            // TransferHeader is not attached here: the SetAttributValue call below appends it to
            // the root once version has a value, and the default of 11 means that always happens.
            XmlNode transferHeaderNode = xmlDocument.CreateElement("TransferHeader");
            SetAttributValue(ref ElsterNode, ref transferHeaderNode, xmlDocument.CreateAttribute("version"), _elster.TransferHeader.Felder["TransferHeader"].Eigenschaften["version"].Wert, "11");
            // A SetTagValue call with a default always emits its element, filled with the field
            // value when that is set and with the default otherwise; an empty Verfahren field, for
            // example, yields Verfahren with the text ElsterLohn.
            SetTagValue(ref transferHeaderNode, xmlDocument.CreateElement("Verfahren"), _elster.TransferHeader.Felder["Verfahren"].Wert, "ElsterLohn");
            SetTagValue(ref transferHeaderNode, xmlDocument.CreateElement("DatenArt"), _elster.TransferHeader.Felder["Datenart"].Wert, "LStB");
            SetTagValue(ref transferHeaderNode, xmlDocument.CreateElement("Vorgang"), _elster.TransferHeader.Felder["Vorgang"].Wert, "send-Auth");
            // There is no default here, so Testmerker is left out entirely when its field is null
            // or empty.
            SetTagValue(ref transferHeaderNode, xmlDocument.CreateElement("Testmerker"), _elster.TransferHeader.Felder["Testmerker"].Wert, null);

            // SigUser with an empty Sig child is always emitted and takes no value from the
            // fields.
            XmlNode sigUserNode = xmlDocument.CreateElement("SigUser");
            XmlNode sigNode = xmlDocument.CreateElement("Sig");
            sigUserNode.AppendChild(sigNode);
            transferHeaderNode.AppendChild(sigUserNode);

            // HerstellerID and DatenLieferant have no defaults and are dropped when empty; they
            // follow SigUser because SigUser was appended first.
            SetTagValue(ref transferHeaderNode, xmlDocument.CreateElement("HerstellerID"), _elster.TransferHeader.Felder["HerstellerID"].Wert, null);
            SetTagValue(ref transferHeaderNode, xmlDocument.CreateElement("DatenLieferant"), _elster.TransferHeader.Felder["DatenLieferant"].Wert, null);

            // Datei is attached before its children are filled; they still land inside it because
            // they are appended to the same node object afterwards.
            XmlNode dateiNode = xmlDocument.CreateElement("Datei");
            transferHeaderNode.AppendChild(dateiNode);
            // Verschluesselung and Kompression fall back to fixed defaults, so both are always
            // present.
            SetTagValue(ref dateiNode, xmlDocument.CreateElement("Verschluesselung"), _elster.TransferHeader.Felder["Datei.Verschluesselung"].Wert, "CMSEncryptedData");
            SetTagValue(ref dateiNode, xmlDocument.CreateElement("Kompression"), _elster.TransferHeader.Felder["Datei.Kompression"].Wert, "GZIP");
            // When the TransportSchluessel field is empty, the text falls back to
            // OeffentlicherSchlussel on the ElsterLib object; if that is empty as well, the
            // element is omitted.
            SetTagValue(ref dateiNode, xmlDocument.CreateElement("TransportSchluessel"), _elster.TransferHeader.Felder["Datei.TransportSchluessel"].Wert, _elster.OeffentlicherSchlussel);

            SetTagValue(ref transferHeaderNode, xmlDocument.CreateElement("VersionClient"), _elster.TransferHeader.Felder["VersionClient"].Wert, null);
            // b and i drive an indexed lookup into the header fields: Felder[b, i] is read for i =
            // 1, 2, 3 and so on.
            string b = "Zusatz.Info";
            int i = 1;
            // Zusatz is created only if the first Info entry has a value, so no empty Zusatz
            // element appears.
            if (!string.IsNullOrEmpty(_elster.TransferHeader.Felder[b, i].Wert))
            {
                XmlNode zusatzNode = xmlDocument.CreateElement("Zusatz");
                transferHeaderNode.AppendChild(zusatzNode);
                // Stops at the first index whose value is null or empty, so entries after a gap
                // are never reached; with Info 1 and 2 set and 3 empty, two Info elements are
                // written and i ends at 3.
                while (!string.IsNullOrEmpty(_elster.TransferHeader.Felder[b, i].Wert))
                {
                    SetTagValue(ref zusatzNode, xmlDocument.CreateElement("Info"), _elster.TransferHeader.Felder[b, i].Wert, null);
                    i++;
                }
            }

            // DatenTeil follows TransferHeader under the root because it is appended after the
            // header was attached.
            XmlNode datenTeilNode = xmlDocument.CreateElement("DatenTeil");
            ElsterNode.AppendChild(datenTeilNode);
            // One Nutzdatenblock element per entry, in the collection's enumeration order; the
            // entry keys themselves are not written.
            foreach (KeyValuePair<string, NutzdatenBlock> nutzdatenblocke in _elster.Datenteil.NutzdatenBloecke)
            {
                XmlNode nutzdatenBlockNode = xmlDocument.CreateElement("Nutzdatenblock");
                datenTeilNode.AppendChild(nutzdatenBlockNode);
                XmlNode nutzdatenHeaderNode = xmlDocument.CreateElement("NutzdatenHeader");
                // Attaches NutzdatenHeader to its block with version defaulting to 11, so the
                // header is always present and comes before the Nutzdaten element appended further
                // down.
                SetAttributValue(ref nutzdatenBlockNode, ref nutzdatenHeaderNode, xmlDocument.CreateAttribute("version"), nutzdatenblocke.Value.NutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften["version"].Wert, "11");
                // Omitted when the ticket field is empty, since there is no default.
                SetTagValue(ref nutzdatenHeaderNode, xmlDocument.CreateElement("NutzdatenTicket"), nutzdatenblocke.Value.NutzdatenHeader.Felder["NutzdatenTicket"].Wert, null);
                XmlNode empfaengerNode = xmlDocument.CreateElement("Empfaenger");
                // Because id defaults to L, this call always attaches Empfaenger to the header;
                // the following SetTagValue and AppendChild calls move the same node to the end
                // again, which leaves exactly one Empfaenger, placed after NutzdatenTicket.
                SetAttributValue(ref nutzdatenHeaderNode, ref empfaengerNode, xmlDocument.CreateAttribute("id"), nutzdatenblocke.Value.NutzdatenHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert, "L");
                SetTagValue(ref nutzdatenHeaderNode, empfaengerNode, nutzdatenblocke.Value.NutzdatenHeader.Felder["Empfaenger"].Wert, null);
                nutzdatenHeaderNode.AppendChild(empfaengerNode);
                // Hersteller is appended unconditionally, so it is emitted even when both product
                // fields are empty.
                XmlNode herstellerNode = xmlDocument.CreateElement("Hersteller");
                nutzdatenHeaderNode.AppendChild(herstellerNode);
                SetTagValue(ref herstellerNode, xmlDocument.CreateElement("ProduktName"), nutzdatenblocke.Value.NutzdatenHeader.Felder["Hersteller.ProduktName"].Wert, null);
                SetTagValue(ref herstellerNode, xmlDocument.CreateElement("ProduktVersion"), nutzdatenblocke.Value.NutzdatenHeader.Felder["Hersteller.ProduktVersion"].Wert, null);
                SetTagValue(ref nutzdatenHeaderNode, xmlDocument.CreateElement("DatenLieferant"), nutzdatenblocke.Value.NutzdatenHeader.Felder["DatenLieferant"].Wert, null);
                // i must be reset here, because the transfer header loop, and each earlier block,
                // left it pointing past the last Info entry.
                b = "Zusatz.Info";
                i = 1;
                if (!string.IsNullOrEmpty(nutzdatenblocke.Value.NutzdatenHeader.Felder[b, i].Wert))
                {
                    XmlNode zusatzNode = xmlDocument.CreateElement("Zusatz");
                    nutzdatenHeaderNode.AppendChild(zusatzNode);
                    while (!string.IsNullOrEmpty(nutzdatenblocke.Value.NutzdatenHeader.Felder[b, i].Wert))
                    {
                        SetTagValue(ref zusatzNode, xmlDocument.CreateElement("Info"), nutzdatenblocke.Value.NutzdatenHeader.Felder[b, i].Wert, null);
                        i++;
                    }
                }

                // Nutzdaten is attached after the header, so it follows NutzdatenHeader inside the
                // block; it is emitted even if the block holds no entries.
                XmlNode nutzdatenNode = xmlDocument.CreateElement("Nutzdaten");
                nutzdatenBlockNode.AppendChild(nutzdatenNode);

                // One Lohnsteuerbescheinigung element per entry; every node below is built fresh
                // for each iteration.
                foreach (KeyValuePair<string, LStB> lohnsteuerbescheinigungen in nutzdatenblocke.Value.Nutzdaten.LStBen)
                {
                    XmlNode lohnsteuerbescheinigungNode = xmlDocument.CreateElement("Lohnsteuerbescheinigung");
                    // The first of these three calls attaches the element to Nutzdaten, since art
                    // defaults to ELStAM; the next two add version and xmlns attributes and
                    // re-append the same node, which keeps it in place as the last child.
                    SetAttributValue(ref nutzdatenNode, ref lohnsteuerbescheinigungNode, xmlDocument.CreateAttribute("art"), lohnsteuerbescheinigungen.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["art"].Wert, "ELStAM");
                    SetAttributValue(ref nutzdatenNode, ref lohnsteuerbescheinigungNode, xmlDocument.CreateAttribute("version"), lohnsteuerbescheinigungen.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["version"].Wert, "202201");
                    SetAttributValue(ref nutzdatenNode, ref lohnsteuerbescheinigungNode, xmlDocument.CreateAttribute("xmlns"), lohnsteuerbescheinigungen.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["xmlns"].Wert, "http://finkonsens.de/rms/elo/lstb/v202201");

                    // Anweisung is always attached because its art attribute defaults to Neu; KmId
                    // and RefKmId are added only when their fields are set.
                    XmlNode anweisungNode = xmlDocument.CreateElement("Anweisung");
                    SetAttributValue(ref lohnsteuerbescheinigungNode, ref anweisungNode, xmlDocument.CreateAttribute("art"), lohnsteuerbescheinigungen.Value.Felder["Anweisung"].Eigenschaften["art"].Wert, "Neu");
                    SetTagValue(ref anweisungNode, xmlDocument.CreateElement("KmId"), lohnsteuerbescheinigungen.Value.Felder["Anweisung.KmId"].Wert, null);
                    SetTagValue(ref anweisungNode, xmlDocument.CreateElement("RefKmId"), lohnsteuerbescheinigungen.Value.Felder["Anweisung.RefKmId"].Wert, null);
                    // Dauer is attached by the attribute call when jahr is set, and in any case by
                    // the AppendChild after its children, so it appears even with no jahr, Anfang
                    // or Ende.
                    XmlNode dauerNode = xmlDocument.CreateElement("Dauer");
                    SetAttributValue(ref lohnsteuerbescheinigungNode, ref dauerNode, xmlDocument.CreateAttribute("jahr"), lohnsteuerbescheinigungen.Value.Felder["Dauer"].Eigenschaften["jahr"].Wert, null);
                    SetTagValue(ref dauerNode, xmlDocument.CreateElement("Anfang"), lohnsteuerbescheinigungen.Value.Felder["Dauer.Anfang"].Wert, null);
                    SetTagValue(ref dauerNode, xmlDocument.CreateElement("Ende"), lohnsteuerbescheinigungen.Value.Felder["Dauer.Ende"].Wert, null);
                    lohnsteuerbescheinigungNode.AppendChild(dauerNode);

                    // Allgemein collects ETIN, IdNr, Ordnungsmerkmal and Person, and is attached
                    // to the entry only after Person is complete.
                    XmlNode allgemeinNode = xmlDocument.CreateElement("Allgemein");
                    SetTagValue(ref allgemeinNode, xmlDocument.CreateElement("ETIN"), lohnsteuerbescheinigungen.Value.Felder["ETIN"].Wert, null);
                    SetTagValue(ref allgemeinNode, xmlDocument.CreateElement("IdNr"), lohnsteuerbescheinigungen.Value.Felder["IdNr"].Wert, null);
                    SetTagValue(ref allgemeinNode, xmlDocument.CreateElement("Ordnungsmerkmal"), lohnsteuerbescheinigungen.Value.Felder["Ordnungsmerkmal"].Wert, null);

                    XmlNode personNode = xmlDocument.CreateElement("Person");
                    // Person is attached to Allgemein here only if geschlecht is set; the
                    // AppendChild after the address attaches it either way and leaves it after
                    // Ordnungsmerkmal.
                    SetAttributValue(ref allgemeinNode, ref personNode, xmlDocument.CreateAttribute("geschlecht"), lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer"].Eigenschaften["geschlecht"].Wert, null);
                    XmlNode familiennameNode = xmlDocument.CreateElement("Familienname");
                    // Name and Vorname are written as a pair only when both are set; otherwise a
                    // Blockname is used if its art is set, and if neither applies Familienname
                    // gets only Namensvorsatz, Namenszusatz and Titel, where those are set.
                    if (!string.IsNullOrEmpty(lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert) && !string.IsNullOrEmpty(lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert))
                    {
                        SetTagValue(ref familiennameNode, xmlDocument.CreateElement("Name"), lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert, null);
                        SetTagValue(ref familiennameNode, xmlDocument.CreateElement("Vorname"), lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert, null);
                    }
                    else if (!string.IsNullOrEmpty(lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Eigenschaften["art"].Wert))
                    {
                        // SetAttributValue attaches Blockname because art was just checked to be
                        // non-empty; SetTagValue then sets its text and re-appends it in the same
                        // place.
                        XmlNode blocknameNode = xmlDocument.CreateElement("Blockname");
                        SetAttributValue(ref familiennameNode, ref blocknameNode, xmlDocument.CreateAttribute("art"), lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Eigenschaften["art"].Wert, null);
                        SetTagValue(ref familiennameNode, blocknameNode, lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Wert, null);
                    }
                    SetTagValue(ref familiennameNode, xmlDocument.CreateElement("Namensvorsatz"), lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Familienname.Namensvorsatz"].Wert, null);
                    SetTagValue(ref familiennameNode, xmlDocument.CreateElement("Namenszusatz"), lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Familienname.Namenszusatz"].Wert, null);
                    SetTagValue(ref familiennameNode, xmlDocument.CreateElement("Titel"), lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Familienname.Titel"].Wert, null);
                    // Familienname is always attached to Person, even if none of its parts were
                    // set.
                    personNode.AppendChild(familiennameNode);

                    XmlNode geburtsnameNode = xmlDocument.CreateElement("Geburtsname");
                    SetTagValue(ref geburtsnameNode, xmlDocument.CreateElement("Name"), lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Geburtsname.Name"].Wert, null);
                    SetTagValue(ref geburtsnameNode, xmlDocument.CreateElement("Namensvorsatz"), lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Geburtsname.Namensvorsatz"].Wert, null);
                    SetTagValue(ref geburtsnameNode, xmlDocument.CreateElement("Namenszusatz"), lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Geburtsname.Namenszusatz"].Wert, null);
                    // Unlike Familienname, Geburtsname is dropped when none of its three parts
                    // produced a child.
                    if (geburtsnameNode.HasChildNodes)
                        personNode.AppendChild(geburtsnameNode);

                    SetTagValue(ref personNode, xmlDocument.CreateElement("Geburtsdatum"), lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Geburtsdatum"].Wert, null);
                    // The employee address is assembled in a detached node and attached only if it
                    // received at least one child.
                    XmlNode letzteadresseNode = xmlDocument.CreateElement("Adresse");
                    // Street-address parts are written only when Ort is set; an empty Ort
                    // suppresses Str, Hausnummer and the rest even if they hold values.
                    if (!string.IsNullOrEmpty(lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert))
                    {
                        SetTagValue(ref letzteadresseNode, xmlDocument.CreateElement("Str"), lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Adresse.Str"].Wert, null);
                        SetTagValue(ref letzteadresseNode, xmlDocument.CreateElement("Hausnummer"), lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Adresse.Hausnummer"].Wert, null);
                        SetTagValue(ref letzteadresseNode, xmlDocument.CreateElement("HNrZusatz"), lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Adresse.HNrZusatz"].Wert, null);
                        SetTagValue(ref letzteadresseNode, xmlDocument.CreateElement("Anschriftenzusatz"), lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Adresse.Anschriftenzusatz"].Wert, null);
                        SetTagValue(ref letzteadresseNode, xmlDocument.CreateElement("Ort"), lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert, null);
                        // A domestic PLZ takes precedence; AuslandsPLZ is considered only when PLZ
                        // is empty, and then if either its text or its laenderkennzeichen is set.
                        if (!string.IsNullOrEmpty(lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert))
                        {
                            SetTagValue(ref letzteadresseNode, xmlDocument.CreateElement("PLZ"), lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert, null);
                        }
                        else if (!string.IsNullOrEmpty(lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert) || !string.IsNullOrEmpty(lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
                        {
                            // AuslandsPLZ is the one element SetTagValue attaches even with empty
                            // text, so a laenderkennzeichen alone still produces it; the attribute
                            // call, SetTagValue and AppendChild all target the same parent and
                            // leave a single node at the end.
                            XmlNode auslandsplzNode = xmlDocument.CreateElement("AuslandsPLZ");
                            SetAttributValue(ref letzteadresseNode, ref auslandsplzNode, xmlDocument.CreateAttribute("laenderkennzeichen"), lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert, null);
                            SetTagValue(ref letzteadresseNode, auslandsplzNode, lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert, null);
                            letzteadresseNode.AppendChild(auslandsplzNode);
                        }
                    }
                    // The post-box part depends only on Postfach, not on Ort, so this address may
                    // consist of post-box elements alone.
                    if (!string.IsNullOrEmpty(lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert))
                    {
                        SetTagValue(ref letzteadresseNode, xmlDocument.CreateElement("PostfachOrt"), lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Adresse.PostfachOrt"].Wert, null);
                        SetTagValue(ref letzteadresseNode, xmlDocument.CreateElement("Postfach"), lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert, null);
                        SetTagValue(ref letzteadresseNode, xmlDocument.CreateElement("PostfachPLZ"), lohnsteuerbescheinigungen.Value.Felder["Arbeitnehmer.Adresse.PostfachPLZ"].Wert, null);
                    }
                    if (letzteadresseNode.HasChildNodes)
                        personNode.AppendChild(letzteadresseNode);
                    allgemeinNode.AppendChild(personNode);
                    lohnsteuerbescheinigungNode.AppendChild(allgemeinNode);

                    // Besteuerungsmerkmale is attached even if no ELStAM slot qualifies, in which
                    // case it stays empty.
                    XmlNode besteuerungsmerkmaleNode = xmlDocument.CreateElement("Besteuerungsmerkmale");
                    // Slots 1 to 24 are checked independently, so gaps are allowed: with
                    // gueltig_ab set for slots 1 and 3 only, two ELStAM elements are written, in
                    // slot order.
                    for (int m = 1; m <= 24; m++)
                    {
                        if (!string.IsNullOrEmpty(lohnsteuerbescheinigungen.Value.Felder["ELStAM", m].Eigenschaften["gueltig_ab"].Wert))
                        {
                            // The gueltig_ab call attaches ELStAM at once, since the value was
                            // just checked; the AppendChild at the end of this block only
                            // re-appends it in place.
                            XmlNode elStAMNode = xmlDocument.CreateElement("ELStAM");
                            SetAttributValue(ref besteuerungsmerkmaleNode, ref elStAMNode, xmlDocument.CreateAttribute("gueltig_ab"), lohnsteuerbescheinigungen.Value.Felder["ELStAM", m].Eigenschaften["gueltig_ab"].Wert, null);

                            // Steuerklasse is attached if either its text or its faktor attribute
                            // is set, and left out when both are empty.
                            XmlNode steuerklasseNode = xmlDocument.CreateElement("Steuerklasse");
                            SetTagValue(ref elStAMNode, steuerklasseNode, lohnsteuerbescheinigungen.Value.Felder["Steuerklasse", m].Wert, null);
                            SetAttributValue(ref elStAMNode, ref steuerklasseNode, xmlDocument.CreateAttribute("faktor"), lohnsteuerbescheinigungen.Value.Felder["Steuerklasse", m].Eigenschaften["faktor"].Wert, null);
                            if (!string.IsNullOrEmpty(lohnsteuerbescheinigungen.Value.Felder["Kinder", m].Wert))
                            {
                                SetTagValue(ref elStAMNode, xmlDocument.CreateElement("Kinder"), lohnsteuerbescheinigungen.Value.Felder["Kinder", m].Wert, null);
                            }
                            // Kirchensteuerabzug is keyed on konfession: once that is set the
                            // element is attached, and ehegkonfession is added only if it also has
                            // a value.
                            if (!string.IsNullOrEmpty(lohnsteuerbescheinigungen.Value.Felder["Kirchensteuerabzug", m].Eigenschaften["konfession"].Wert))
                            {
                                XmlNode kirchensteuerabzugNode = xmlDocument.CreateElement("Kirchensteuerabzug");
                                SetAttributValue(ref elStAMNode, ref kirchensteuerabzugNode, xmlDocument.CreateAttribute("konfession"), lohnsteuerbescheinigungen.Value.Felder["Kirchensteuerabzug", m].Eigenschaften["konfession"].Wert, null);
                                SetAttributValue(ref elStAMNode, ref kirchensteuerabzugNode, xmlDocument.CreateAttribute("ehegkonfession"), lohnsteuerbescheinigungen.Value.Felder["Kirchensteuerabzug", m].Eigenschaften["ehegkonfession"].Wert, null);
                            }
                            // Steuerfreibetrag requires jahr, and monat, woche and tag are each
                            // added only when set; Hinzurechnungsbetrag below follows the same
                            // rule.
                            if (!string.IsNullOrEmpty(lohnsteuerbescheinigungen.Value.Felder["Steuerfreibetrag", m].Eigenschaften["jahr"].Wert))
                            {
                                XmlNode steuerfreibetragNode = xmlDocument.CreateElement("Steuerfreibetrag");
                                SetAttributValue(ref elStAMNode, ref steuerfreibetragNode, xmlDocument.CreateAttribute("jahr"), lohnsteuerbescheinigungen.Value.Felder["Steuerfreibetrag", m].Eigenschaften["jahr"].Wert, null);
                                SetAttributValue(ref elStAMNode, ref steuerfreibetragNode, xmlDocument.CreateAttribute("monat"), lohnsteuerbescheinigungen.Value.Felder["Steuerfreibetrag", m].Eigenschaften["monat"].Wert, null);
                                SetAttributValue(ref elStAMNode, ref steuerfreibetragNode, xmlDocument.CreateAttribute("woche"), lohnsteuerbescheinigungen.Value.Felder["Steuerfreibetrag", m].Eigenschaften["woche"].Wert, null);
                                SetAttributValue(ref elStAMNode, ref steuerfreibetragNode, xmlDocument.CreateAttribute("tag"), lohnsteuerbescheinigungen.Value.Felder["Steuerfreibetrag", m].Eigenschaften["tag"].Wert, null);
                            }
                            if (!string.IsNullOrEmpty(lohnsteuerbescheinigungen.Value.Felder["Hinzurechnungsbetrag", m].Eigenschaften["jahr"].Wert))
                            {
                                XmlNode hinzurechnungsbetragNode = xmlDocument.CreateElement("Hinzurechnungsbetrag");
                                SetAttributValue(ref elStAMNode, ref hinzurechnungsbetragNode, xmlDocument.CreateAttribute("jahr"), lohnsteuerbescheinigungen.Value.Felder["Hinzurechnungsbetrag", m].Eigenschaften["jahr"].Wert, null);
                                SetAttributValue(ref elStAMNode, ref hinzurechnungsbetragNode, xmlDocument.CreateAttribute("monat"), lohnsteuerbescheinigungen.Value.Felder["Hinzurechnungsbetrag", m].Eigenschaften["monat"].Wert, null);
                                SetAttributValue(ref elStAMNode, ref hinzurechnungsbetragNode, xmlDocument.CreateAttribute("woche"), lohnsteuerbescheinigungen.Value.Felder["Hinzurechnungsbetrag", m].Eigenschaften["woche"].Wert, null);
                                SetAttributValue(ref elStAMNode, ref hinzurechnungsbetragNode, xmlDocument.CreateAttribute("tag"), lohnsteuerbescheinigungen.Value.Felder["Hinzurechnungsbetrag", m].Eigenschaften["tag"].Wert, null);
                            }
                            besteuerungsmerkmaleNode.AppendChild(elStAMNode);
                        }
                    }
                    lohnsteuerbescheinigungNode.AppendChild(besteuerungsmerkmaleNode);

                    // Besteuerungsgrundlagen is filled while detached and attached to the entry
                    // last; each amount element appears only if its field is non-empty, in the
                    // fixed order of the calls.
                    XmlNode besteuerungsgrundlagenNode = xmlDocument.CreateElement("Besteuerungsgrundlagen");
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("AnzahlU"), lohnsteuerbescheinigungen.Value.Felder["AnzahlU"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("BruttoArbLohn"), lohnsteuerbescheinigungen.Value.Felder["BruttoArbLohn"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("LSteuer"), lohnsteuerbescheinigungen.Value.Felder["LSteuer"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("Soli"), lohnsteuerbescheinigungen.Value.Felder["Soli"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("ArbnKiSteuer"), lohnsteuerbescheinigungen.Value.Felder["ArbnKiSteuer"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("EhegKiSteuer"), lohnsteuerbescheinigungen.Value.Felder["EhegKiSteuer"].Wert, null);
                    // Up to 12 VBez slots, each gated on its jahr attribute; the text is set after
                    // the attributes, which works because setting InnerText replaces child nodes
                    // but leaves attributes untouched.
                    for (int n = 1; n <= 12; n++)
                    {
                        if (!string.IsNullOrEmpty(lohnsteuerbescheinigungen.Value.Felder["VBez", n].Eigenschaften["jahr"].Wert))
                        {
                            XmlNode vBezNode = xmlDocument.CreateElement("VBez");
                            SetAttributValue(ref besteuerungsgrundlagenNode, ref vBezNode, xmlDocument.CreateAttribute("jahr"), lohnsteuerbescheinigungen.Value.Felder["VBez", n].Eigenschaften["jahr"].Wert, null);
                            SetAttributValue(ref besteuerungsgrundlagenNode, ref vBezNode, xmlDocument.CreateAttribute("beginn"), lohnsteuerbescheinigungen.Value.Felder["VBez", n].Eigenschaften["beginn"].Wert, null);
                            SetAttributValue(ref besteuerungsgrundlagenNode, ref vBezNode, xmlDocument.CreateAttribute("ende"), lohnsteuerbescheinigungen.Value.Felder["VBez", n].Eigenschaften["ende"].Wert, null);
                            SetAttributValue(ref besteuerungsgrundlagenNode, ref vBezNode, xmlDocument.CreateAttribute("bmgfreibetrag"), lohnsteuerbescheinigungen.Value.Felder["VBez", n].Eigenschaften["bmgfreibetrag"].Wert, null);
                            SetAttributValue(ref besteuerungsgrundlagenNode, ref vBezNode, xmlDocument.CreateAttribute("einmversbezug"), lohnsteuerbescheinigungen.Value.Felder["VBez", n].Eigenschaften["einmversbezug"].Wert, null);
                            SetTagValue(ref besteuerungsgrundlagenNode, vBezNode, lohnsteuerbescheinigungen.Value.Felder["VBez", n].Wert, null);
                        }
                    }
                    // The same independent slot scan for ErmStVBezMKalJahr, keyed on jahr.
                    for (int n = 1; n <= 12; n++)
                    {
                        if (!string.IsNullOrEmpty(lohnsteuerbescheinigungen.Value.Felder["ErmStVBezMKalJahr", n].Eigenschaften["jahr"].Wert))
                        {
                            XmlNode ermStVBezMKalJahrNode = xmlDocument.CreateElement("ErmStVBezMKalJahr");
                            SetAttributValue(ref besteuerungsgrundlagenNode, ref ermStVBezMKalJahrNode, xmlDocument.CreateAttribute("jahr"), lohnsteuerbescheinigungen.Value.Felder["ErmStVBezMKalJahr", n].Eigenschaften["jahr"].Wert, null);
                            SetTagValue(ref besteuerungsgrundlagenNode, ermStVBezMKalJahrNode, lohnsteuerbescheinigungen.Value.Felder["ErmStVBezMKalJahr", n].Wert, null);
                        }
                    }
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("ErmStBetrMKalJahr"), lohnsteuerbescheinigungen.Value.Felder["ErmStBetrMKalJahr"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("LSteuerMKalJahr"), lohnsteuerbescheinigungen.Value.Felder["LSteuerMKalJahr"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("SoliMKalJahr"), lohnsteuerbescheinigungen.Value.Felder["SoliMKalJahr"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("KiSteuerArbnMKalJahr"), lohnsteuerbescheinigungen.Value.Felder["KiSteuerArbnMKalJahr"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("KiSteuerEhegMKalJahr"), lohnsteuerbescheinigungen.Value.Felder["KiSteuerEhegMKalJahr"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("KurzArbGeld"), lohnsteuerbescheinigungen.Value.Felder["KurzArbGeld"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("StFreiArbLohnDBA"), lohnsteuerbescheinigungen.Value.Felder["StFreiArbLohnDBA"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("StFreiArbLohnATE"), lohnsteuerbescheinigungen.Value.Felder["StFreiArbLohnATE"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("StFreiArbgLeistg"), lohnsteuerbescheinigungen.Value.Felder["StFreiArbgLeistg"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("PauschArbgLeistg"), lohnsteuerbescheinigungen.Value.Felder["PauschArbgLeistg"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("StPflichtArbLohnMKalJahr"), lohnsteuerbescheinigungen.Value.Felder["StPflichtArbLohnMKalJahr"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("StFreiVerpfleg"), lohnsteuerbescheinigungen.Value.Felder["StFreiVerpfleg"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("StFreiDopHaushalt"), lohnsteuerbescheinigungen.Value.Felder["StFreiDopHaushalt"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("ArbgAnteilRenVers"), lohnsteuerbescheinigungen.Value.Felder["ArbgAnteilRenVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("ArbgAnteilBerufsVers"), lohnsteuerbescheinigungen.Value.Felder["ArbgAnteilBerufsVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("ArbnAnteilRenVers"), lohnsteuerbescheinigungen.Value.Felder["ArbnAnteilRenVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("ArbnAnteilBerufsVers"), lohnsteuerbescheinigungen.Value.Felder["ArbnAnteilBerufsVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("StFreiGeKrankVers"), lohnsteuerbescheinigungen.Value.Felder["StFreiGeKrankVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("StFreiPrKrankVers"), lohnsteuerbescheinigungen.Value.Felder["StFreiPrKrankVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("StFreiGePflegeVers"), lohnsteuerbescheinigungen.Value.Felder["StFreiGePflegeVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("ArbnAnteilKrankVers"), lohnsteuerbescheinigungen.Value.Felder["ArbnAnteilKrankVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("ArbnAnteilPflegVers"), lohnsteuerbescheinigungen.Value.Felder["ArbnAnteilPflegVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("ArbnAnteilArblVers"), lohnsteuerbescheinigungen.Value.Felder["ArbnAnteilArblVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("BeitrPrKrankVers"), lohnsteuerbescheinigungen.Value.Felder["BeitrPrKrankVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("AusgezKinderGeld"), lohnsteuerbescheinigungen.Value.Felder["AusgezKinderGeld"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("FreibetragDbaTuerkei"), lohnsteuerbescheinigungen.Value.Felder["FreibetragDbaTuerkei"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("Grossbuchstaben"), lohnsteuerbescheinigungen.Value.Felder["Grossbuchstaben"].Wert, null);
                    // At most two Kammerbeitrag entries, each written only when bundesland is set.
                    for (int n = 1; n <= 2; n++)
                    {
                        if (!string.IsNullOrEmpty(lohnsteuerbescheinigungen.Value.Felder["Kammerbeitrag", n].Eigenschaften["bundesland"].Wert))
                        {
                            XmlNode kammerbeitragNode = xmlDocument.CreateElement("Kammerbeitrag");
                            SetAttributValue(ref besteuerungsgrundlagenNode, ref kammerbeitragNode, xmlDocument.CreateAttribute("bundesland"), lohnsteuerbescheinigungen.Value.Felder["Kammerbeitrag", n].Eigenschaften["bundesland"].Wert, null);
                            SetTagValue(ref besteuerungsgrundlagenNode, kammerbeitragNode, lohnsteuerbescheinigungen.Value.Felder["Kammerbeitrag", n].Wert, null);
                        }
                    }
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("ArbnAnteilWBUmlage"), lohnsteuerbescheinigungen.Value.Felder["ArbnAnteilWBUmlage"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("ArbgAnteilZusatzVers"), lohnsteuerbescheinigungen.Value.Felder["ArbgAnteilZusatzVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("ArbnAnteilZusatzVers"), lohnsteuerbescheinigungen.Value.Felder["ArbnAnteilZusatzVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("AnzahlArbTag"), lohnsteuerbescheinigungen.Value.Felder["AnzahlArbTag"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagenNode, xmlDocument.CreateElement("StFreiFahrtKAusw"), lohnsteuerbescheinigungen.Value.Felder["StFreiFahrtKAusw"].Wert, null);
                    // Twelve NErmStVBezMKalJahr slots, scanned like the VBez slots above.
                    for (int n = 1; n <= 12; n++)
                    {
                        if (!string.IsNullOrEmpty(lohnsteuerbescheinigungen.Value.Felder["NErmStVBezMKalJahr", n].Eigenschaften["jahr"].Wert))
                        {
                            XmlNode nermStVBezMKalJahrNode = xmlDocument.CreateElement("NErmStVBezMKalJahr");
                            SetAttributValue(ref besteuerungsgrundlagenNode, ref nermStVBezMKalJahrNode, xmlDocument.CreateAttribute("jahr"), lohnsteuerbescheinigungen.Value.Felder["NErmStVBezMKalJahr", n].Eigenschaften["jahr"].Wert, null);
                            SetTagValue(ref besteuerungsgrundlagenNode, nermStVBezMKalJahrNode, lohnsteuerbescheinigungen.Value.Felder["NErmStVBezMKalJahr", n].Wert, null);
                        }
                    }
                    // Up to ten Wert entries, each needing a name attribute; the Text loop below
                    // does the same for Text elements.
                    for (int n = 1; n <= 10; n++)
                    {
                        if (!string.IsNullOrEmpty(lohnsteuerbescheinigungen.Value.Felder["Wert", n].Eigenschaften["name"].Wert))
                        {
                            XmlNode wertNode = xmlDocument.CreateElement("Wert");
                            SetAttributValue(ref besteuerungsgrundlagenNode, ref wertNode, xmlDocument.CreateAttribute("name"), lohnsteuerbescheinigungen.Value.Felder["Wert", n].Eigenschaften["name"].Wert, null);
                            SetTagValue(ref besteuerungsgrundlagenNode, wertNode, lohnsteuerbescheinigungen.Value.Felder["Wert", n].Wert, null);
                        }
                    }
                    for (int n = 1; n <= 10; n++)
                    {
                        if (!string.IsNullOrEmpty(lohnsteuerbescheinigungen.Value.Felder["Text", n].Eigenschaften["name"].Wert))
                        {
                            XmlNode textNode = xmlDocument.CreateElement("Text");
                            SetAttributValue(ref besteuerungsgrundlagenNode, ref textNode, xmlDocument.CreateAttribute("name"), lohnsteuerbescheinigungen.Value.Felder["Text", n].Eigenschaften["name"].Wert, null);
                            SetTagValue(ref besteuerungsgrundlagenNode, textNode, lohnsteuerbescheinigungen.Value.Felder["Text", n].Wert, null);
                        }
                    }

                    // Arbeitgeber is built last and nested inside Besteuerungsgrundlagen; its four
                    // identification elements are each optional.
                    XmlNode arbeitgeberNode = xmlDocument.CreateElement("Arbeitgeber");
                    SetTagValue(ref arbeitgeberNode, xmlDocument.CreateElement("ArbGName"), lohnsteuerbescheinigungen.Value.Felder["Arbeitgeber.Name"].Wert, null);
                    SetTagValue(ref arbeitgeberNode, xmlDocument.CreateElement("ArbGFANr"), lohnsteuerbescheinigungen.Value.Felder["Arbeitgeber.FANr"].Wert, null);
                    SetTagValue(ref arbeitgeberNode, xmlDocument.CreateElement("ArbGFAName"), lohnsteuerbescheinigungen.Value.Felder["Arbeitgeber.FAName"].Wert, null);
                    SetTagValue(ref arbeitgeberNode, xmlDocument.CreateElement("ArbGStNr"), lohnsteuerbescheinigungen.Value.Felder["Arbeitgeber.StNr"].Wert, null);
                    // Unlike the employee address, this Adresse is attached even when it ends up
                    // without children.
                    XmlNode adresseNode = xmlDocument.CreateElement("Adresse");
                    // With Ort set, the street address is written and a post-box part is added
                    // only if PostfachOrt is set; without Ort, the post-box part is always
                    // attempted.
                    if (!string.IsNullOrEmpty(lohnsteuerbescheinigungen.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert))
                    {
                        SetTagValue(ref adresseNode, xmlDocument.CreateElement("Str"), lohnsteuerbescheinigungen.Value.Felder["Arbeitgeber.Adresse.Str"].Wert, null);
                        SetTagValue(ref adresseNode, xmlDocument.CreateElement("Hausnummer"), lohnsteuerbescheinigungen.Value.Felder["Arbeitgeber.Adresse.Hausnummer"].Wert, null);
                        SetTagValue(ref adresseNode, xmlDocument.CreateElement("HNrZusatz"), lohnsteuerbescheinigungen.Value.Felder["Arbeitgeber.Adresse.HNrZusatz"].Wert, null);
                        SetTagValue(ref adresseNode, xmlDocument.CreateElement("Anschriftenzusatz"), lohnsteuerbescheinigungen.Value.Felder["Arbeitgeber.Adresse.Anschriftenzusatz"].Wert, null);
                        SetTagValue(ref adresseNode, xmlDocument.CreateElement("Ort"), lohnsteuerbescheinigungen.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert, null);
                        if (!string.IsNullOrEmpty(lohnsteuerbescheinigungen.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert))
                        {
                            SetTagValue(ref adresseNode, xmlDocument.CreateElement("PLZ"), lohnsteuerbescheinigungen.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert, null);
                        }
                        else if (!string.IsNullOrEmpty(lohnsteuerbescheinigungen.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert) || !string.IsNullOrEmpty(lohnsteuerbescheinigungen.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
                        {
                            XmlNode auslandsPlzNode = xmlDocument.CreateElement("AuslandsPLZ");
                            SetAttributValue(ref adresseNode, ref auslandsPlzNode, xmlDocument.CreateAttribute("laenderkennzeichen"), lohnsteuerbescheinigungen.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert, null);
                            SetTagValue(ref adresseNode, auslandsPlzNode, lohnsteuerbescheinigungen.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert, null);
                            adresseNode.AppendChild(auslandsPlzNode);
                        }
                        // Postfach with PostfachPLZ is preferred; when Postfach is empty, GKPLZ is
                        // written instead, under the same PostfachOrt.
                        if (!string.IsNullOrEmpty(lohnsteuerbescheinigungen.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert))
                        {
                            SetTagValue(ref adresseNode, xmlDocument.CreateElement("PostfachOrt"), lohnsteuerbescheinigungen.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);
                            if (!string.IsNullOrEmpty(lohnsteuerbescheinigungen.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
                            {
                                SetTagValue(ref adresseNode, xmlDocument.CreateElement("Postfach"), lohnsteuerbescheinigungen.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
                                SetTagValue(ref adresseNode, xmlDocument.CreateElement("PostfachPLZ"), lohnsteuerbescheinigungen.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
                            }
                            else
                            {
                                SetTagValue(ref adresseNode, xmlDocument.CreateElement("GKPLZ"), lohnsteuerbescheinigungen.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
                            }
                        }
                    }
                    else
                    {
                        // Without Ort, PostfachOrt is tried directly and the same choice between
                        // Postfach and GKPLZ follows, with each element still omitted if its own
                        // field is empty.
                        SetTagValue(ref adresseNode, xmlDocument.CreateElement("PostfachOrt"), lohnsteuerbescheinigungen.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);
                        if (!string.IsNullOrEmpty(lohnsteuerbescheinigungen.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
                        {
                            SetTagValue(ref adresseNode, xmlDocument.CreateElement("Postfach"), lohnsteuerbescheinigungen.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
                            SetTagValue(ref adresseNode, xmlDocument.CreateElement("PostfachPLZ"), lohnsteuerbescheinigungen.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
                        }
                        else
                        {
                            SetTagValue(ref adresseNode, xmlDocument.CreateElement("GKPLZ"), lohnsteuerbescheinigungen.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
                        }
                    }
                    // Attaching in this order places Arbeitgeber after the Text entries and makes
                    // Besteuerungsgrundlagen the last child of the entry.
                    arbeitgeberNode.AppendChild(adresseNode);
                    besteuerungsgrundlagenNode.AppendChild(arbeitgeberNode);
                    lohnsteuerbescheinigungNode.AppendChild(besteuerungsgrundlagenNode);
                }
            }

            // The declaration and root are always appended, so InnerXml is non-empty whenever
            // execution gets here and the method returns true; _xmlString is replaced only at this
            // point.
            if (xmlDocument.InnerXml.Length > 0)
            {
                // InnerXml returns the whole document, declaration included, as a single string.
                _xmlString = xmlDocument.InnerXml;
                if (!string.IsNullOrEmpty(_xmlString))
                {
                    erfolg = true;
                }
            }

            return erfolg;
        }

        /// <summary>
        /// Sets the child's text to tagValue, or to defaultValue when tagValue is null or empty,
        /// and appends the child to parentNode only if that text is non-empty, except for
        /// AuslandsPLZ, which is appended regardless; it returns whether the append happened. For
        /// example, tagValue null and defaultValue GZIP give the text GZIP and true.
        /// </summary>
        private bool SetTagValue(ref XmlNode parentNode, XmlNode childNode, string tagValue, string defaultValue)
        {
            bool erfolg = false;
            // A null parent or child makes the call a no-op that returns false.
            if ((parentNode != null) && (childNode != null))
            {
                // When neither value is usable the text is left as it was, so a child whose text
                // was set earlier keeps it and is still appended.
                if (!string.IsNullOrEmpty(tagValue))
                {
                    childNode.InnerText = tagValue;
                }
                else if (!string.IsNullOrEmpty(defaultValue))
                {
                    childNode.InnerText = defaultValue;
                }
                // AuslandsPLZ may carry only a laenderkennzeichen attribute, so it is attached by
                // name without the text check.
                if (childNode.Name == "AuslandsPLZ")
                {
                    parentNode.AppendChild(childNode);
                    erfolg = true;
                }
                else if (!string.IsNullOrEmpty(childNode.InnerText))
                {
                    parentNode.AppendChild(childNode);
                    erfolg = true;
                }
            }
            return erfolg;
        }

        /// <summary>
        /// Puts attributeValue, or defaultValue when that is null or empty, into attribute; if the
        /// result is non-empty it adds the attribute to childNode, appends childNode to parentNode
        /// and returns true. Calling it several times for one child adds several attributes and
        /// re-appends the child each time, moving it to the end of parentNode's children.
        /// </summary>
        private bool SetAttributValue(ref XmlNode parentNode, ref XmlNode childNode, XmlAttribute attribute, string attributeValue, string defaultValue)
        {
            bool erfolg = false;
            // A fresh attribute from CreateAttribute has an empty value, so when both inputs are
            // empty nothing is added and false is returned.
            if ((parentNode != null) && (childNode != null) && (attribute != null))
            {
                if (!string.IsNullOrEmpty(attributeValue))
                {
                    attribute.Value = attributeValue;
                }
                else if (!string.IsNullOrEmpty(defaultValue))
                {
                    attribute.Value = defaultValue;
                }
                if (!string.IsNullOrEmpty(attribute.Value))
                {
                    // Every caller creates the attribute from the same document as childNode,
                    // which XmlAttributeCollection.Append requires.
                    childNode.Attributes.Append(attribute);
                    parentNode.AppendChild(childNode);
                    erfolg = true;
                }
            }
            return erfolg;
        }
        /// <summary>
        /// Must be assigned before CreateXML; the setter stores the reference as given.
        /// </summary>
        public ElsterLib Elster
        {
            get { return _elster; }
            set { _elster = value; }
        }

        /// <summary>
        /// Holds the output of the last completed CreateXML call; a value set here is replaced by
        /// the next CreateXML run.
        /// </summary>
        public string XMLString
        {
            get { return _xmlString; }
            set { _xmlString = value; }
        }
    }
}
