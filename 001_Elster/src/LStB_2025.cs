/*
 * Builds an ELSTER XML document as a string from the field values held in an ElsterLib instance: a
 * root Elster element holding a TransferHeader and a DatenTeil with one Nutzdatenblock per source
 * block, each holding a NutzdatenHeader and its Lohnsteuerbescheinigung elements. The caller
 * assigns Elster, calls CreateXML and then reads XMLString. CreateXML walks the source top-down
 * and creates elements in output order. Most optional content goes through two helpers:
 * SetTagValue attaches an element only when it ends up with text, and SetAttributValue attaches an
 * element only when its attribute gets a value, so blank source fields are left out rather than
 * written as empty tags.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using System.Windows.Forms;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Keeps one ElsterLib source and the last XML string built from it. CreateXML reads only from
    /// _elster and writes only _xmlString, so the same instance can rebuild the document after the
    /// source values change.
    /// </summary>
    class LStB_2025
    {
        /// <summary>
        /// Source of every value written. It must be assigned through Elster before CreateXML,
        /// because the first header lookup dereferences it without a null check.
        /// </summary>
        private ElsterLib _elster;
        /// <summary>
        /// Output of the last CreateXML call that produced text. A call that produces no text
        /// leaves it unchanged, so it can still hold the output of an earlier call.
        /// </summary>
        private string _xmlString;

        /// <summary>
        /// Returns true once the finished document has been serialized into _xmlString. Every
        /// element is created first and then attached, either by a helper or by an explicit
        /// AppendChild. AppendChild always places a node last under its parent, so the order of the
        /// calls below is the order of the elements in the output. Moving a call moves its element.
        /// </summary>
        public bool CreateXML()
        {
            var ret = false;

            // A new document is created on every call, so nothing from an earlier build carries
            // over into this one.
            XmlDocument doc = new XmlDocument();


            // The declaration is part of the document's InnerXml, so the string stored at the end
            // begins with it.
            XmlNode xmlNodeDeclaration = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc.AppendChild(xmlNodeDeclaration);

            XmlNode xmlNodeRoot = doc.CreateElement("Elster");
            // The default namespace is put on the root as a plain attribute named xmlns, with a
            // fixed value.
            XmlAttribute xmlNodeRootXmlns = doc.CreateAttribute("xmlns");
            xmlNodeRootXmlns.Value = "http://www.elster.de/elsterxml/schema/v11";
            if (xmlNodeRoot.Attributes != null)
            {
                xmlNodeRoot.Attributes.Append(xmlNodeRootXmlns);
            }

            doc.AppendChild(xmlNodeRoot);




            // TransferHeader is not appended directly: SetAttributValue attaches it to the root
            // together with its version attribute. The default "11" keeps that attribute
            // non-empty, so the header is attached even when the source property is blank.
            XmlNode xmlNodeTransferHeader = doc.CreateElement("TransferHeader");
            SetAttributValue(ref xmlNodeRoot, ref xmlNodeTransferHeader, doc.CreateAttribute("version"), _elster.TransferHeader.Felder["TransferHeader"].Eigenschaften["version"].Wert, "11");

            // Each header field falls back to its default when the source value is null or empty,
            // so Verfahren, DatenArt and Vorgang always appear.
            SetTagValue(ref xmlNodeTransferHeader, doc.CreateElement("Verfahren"), _elster.TransferHeader.Felder["Verfahren"].Wert, "ElsterLohn");
            SetTagValue(ref xmlNodeTransferHeader, doc.CreateElement("DatenArt"), _elster.TransferHeader.Felder["Datenart"].Wert, "LStB");
            SetTagValue(ref xmlNodeTransferHeader, doc.CreateElement("Vorgang"), _elster.TransferHeader.Felder["Vorgang"].Wert, "send-Auth");
            // Testmerker, HerstellerID, DatenLieferant and VersionClient have no default and are
            // left out entirely when blank.
            SetTagValue(ref xmlNodeTransferHeader, doc.CreateElement("Testmerker"), _elster.TransferHeader.Felder["Testmerker"].Wert, null);

            // SigUser with an empty Sig child is attached unconditionally, so it appears even
            // though it carries no content.
            var xmlNodeSigUser = doc.CreateElement("SigUser");
            var xmlNodeSig = doc.CreateElement("Sig");
            xmlNodeSigUser.AppendChild(xmlNodeSig);
            xmlNodeTransferHeader.AppendChild(xmlNodeSigUser);

            SetTagValue(ref xmlNodeTransferHeader, doc.CreateElement("HerstellerID"), _elster.TransferHeader.Felder["HerstellerID"].Wert, null);
            SetTagValue(ref xmlNodeTransferHeader, doc.CreateElement("DatenLieferant"), _elster.TransferHeader.Felder["DatenLieferant"].Wert, null);


            // Datei is attached before its children are built, so it is present even when they are
            // skipped. Verschluesselung and Kompression always appear through their defaults.
            // TransportSchluessel falls back to the instance's OeffentlicherSchlussel and is
            // dropped only when both values are empty.
            XmlNode xmlNodeDatei = doc.CreateElement("Datei");
            xmlNodeTransferHeader.AppendChild(xmlNodeDatei);
            SetTagValue(ref xmlNodeDatei, doc.CreateElement("Verschluesselung"), _elster.TransferHeader.Felder["Datei.Verschluesselung"].Wert, "CMSEncryptedData");
            SetTagValue(ref xmlNodeDatei, doc.CreateElement("Kompression"), _elster.TransferHeader.Felder["Datei.Kompression"].Wert, "GZIP");
            SetTagValue(ref xmlNodeDatei, doc.CreateElement("TransportSchluessel"), _elster.TransferHeader.Felder["Datei.TransportSchluessel"].Wert, _elster.OeffentlicherSchlussel);

            SetTagValue(ref xmlNodeTransferHeader, doc.CreateElement("VersionClient"), _elster.TransferHeader.Felder["VersionClient"].Wert, null);

            // Zusatz.Info entries are looked up by name plus a 1-based index. The Zusatz wrapper
            // is created only when index 1 has a value, so a header without entries gets no empty
            // Zusatz element.
            string fieldNameDataZusatz1 = "Zusatz.Info";
            int indexFieldZusatz = 1;
            if (!string.IsNullOrEmpty(_elster.TransferHeader.Felder[fieldNameDataZusatz1, indexFieldZusatz].Wert))
            {
                XmlNode xmlNodeZusatz = doc.CreateElement("Zusatz");
                xmlNodeTransferHeader.AppendChild(xmlNodeZusatz);
                // The loop stops at the first empty index, so entries after a gap are not written.
                // For example, with values at 1, 2 and 4, it writes two Info elements and ends
                // when index 3 is empty.
                while (!string.IsNullOrEmpty(_elster.TransferHeader.Felder[fieldNameDataZusatz1, indexFieldZusatz].Wert))
                {


                    SetTagValue(ref xmlNodeZusatz, doc.CreateElement("Info"), _elster.TransferHeader.Felder[fieldNameDataZusatz1, indexFieldZusatz].Wert, null);

                    indexFieldZusatz++;
                }
            }



            //{{ Daten

            var xmlNodeDatenTeil = doc.CreateElement("DatenTeil");
            // DatenTeil follows TransferHeader under the root. It receives one Nutzdatenblock per
            // entry of NutzdatenBloecke, in that collection's enumeration order.
            xmlNodeRoot.AppendChild(xmlNodeDatenTeil);






            // Each entry's Value supplies both the NutzdatenHeader and the Nutzdaten for its
            // block; only Value is read from the entry.
            foreach (var nutzDatenBlock in _elster.Datenteil.NutzdatenBloecke)
            {


                XmlNode xmlNodeNutzDatenBlock = doc.CreateElement("Nutzdatenblock");
                xmlNodeDatenTeil.AppendChild(xmlNodeNutzDatenBlock);


                #region Nutzdatenheaer

                // As with TransferHeader, SetAttributValue attaches the block header to the block,
                // and the version default "11" makes that attachment unconditional.
                XmlNode xmlNodeNutzenDatenHeader = doc.CreateElement("NutzdatenHeader");
                SetAttributValue(ref xmlNodeNutzDatenBlock, ref xmlNodeNutzenDatenHeader, doc.CreateAttribute("version"),
                   nutzDatenBlock.Value.NutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften["version"].Wert, "11");


                SetTagValue(ref xmlNodeNutzenDatenHeader, doc.CreateElement("NutzdatenTicket"), nutzDatenBlock.Value.NutzdatenHeader.Felder["NutzdatenTicket"].Wert, null);

                // xmlNodeRoot is reused here to hold the Empfaenger element. From this point on it
                // no longer refers to the Elster root, so code added later that needs the root
                // must keep its own reference to it.
                xmlNodeRoot = doc.CreateElement("Empfaenger");
                // The id attribute (default "L") attaches Empfaenger to the header. SetTagValue
                // then sets its text and re-appends it, and the explicit append finds it already
                // last. The element therefore appears once, after NutzdatenTicket.
                SetAttributValue(ref xmlNodeNutzenDatenHeader, ref xmlNodeRoot, doc.CreateAttribute("id"),
                    nutzDatenBlock.Value.NutzdatenHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert, "L");
                SetTagValue(ref xmlNodeNutzenDatenHeader, xmlNodeRoot, nutzDatenBlock.Value.NutzdatenHeader.Felder["Empfaenger"].Wert, null);
                xmlNodeNutzenDatenHeader.AppendChild(xmlNodeRoot);

                // Hersteller is attached before its children, so it appears as an empty element
                // when both product fields are blank.
                XmlNode xmlNodeHersteller = doc.CreateElement("Hersteller");
                xmlNodeNutzenDatenHeader.AppendChild(xmlNodeHersteller);
                SetTagValue(ref xmlNodeHersteller, doc.CreateElement("ProduktName"), nutzDatenBlock.Value.NutzdatenHeader.Felder["Hersteller.ProduktName"].Wert, null);
                SetTagValue(ref xmlNodeHersteller, doc.CreateElement("ProduktVersion"), nutzDatenBlock.Value.NutzdatenHeader.Felder["Hersteller.ProduktVersion"].Wert, null);


                SetTagValue(ref xmlNodeNutzenDatenHeader, doc.CreateElement("DatenLieferant"), nutzDatenBlock.Value.NutzdatenHeader.Felder["DatenLieferant"].Wert, null);


                // Both variables are reset because the transfer-header loop, and any earlier
                // block, leave indexFieldZusatz one past its last entry. Without the reset, this
                // block would start reading at that later index and skip its first entries.
                fieldNameDataZusatz1 = "Zusatz.Info";
                indexFieldZusatz = 1;
                if (!string.IsNullOrEmpty(nutzDatenBlock.Value.NutzdatenHeader.Felder[fieldNameDataZusatz1, indexFieldZusatz].Wert))
                {

                    XmlNode xmlNodeZusatz = doc.CreateElement("Zusatz");
                    xmlNodeNutzenDatenHeader.AppendChild(xmlNodeZusatz);

                    while (!string.IsNullOrEmpty(nutzDatenBlock.Value.NutzdatenHeader.Felder[fieldNameDataZusatz1, indexFieldZusatz].Wert))
                    {

                        SetTagValue(ref xmlNodeZusatz, doc.CreateElement("Info"), nutzDatenBlock.Value.NutzdatenHeader.Felder[fieldNameDataZusatz1, indexFieldZusatz].Wert, null);

                        indexFieldZusatz++;
                    }
                }
                #endregion



                #region Nutzdaten

                // Nutzdaten is attached before any certificate is added, so a block whose LStBen
                // is empty still contains an empty Nutzdaten element.
                XmlNode xmlNodeNutzdaten = doc.CreateElement("Nutzdaten");
                xmlNodeNutzDatenBlock.AppendChild(xmlNodeNutzdaten);

                // One Lohnsteuerbescheinigung element is built per LStBen entry, in the
                // collection's enumeration order; only the entry's Value is read.
                foreach (KeyValuePair<string, LStB> lStB in nutzDatenBlock.Value.Nutzdaten.LStBen)
                {

                    XmlNode xmlNodeLStB = doc.CreateElement("Lohnsteuerbescheinigung");


                    // All three calls attach the same element to Nutzdaten. The first call with a
                    // value attaches it, and later calls find it already last, so it is not
                    // duplicated. The xmlns default makes the first call succeed, so the element
                    // is attached even when every source property is empty.
                    SetAttributValue(ref xmlNodeNutzdaten, ref xmlNodeLStB, doc.CreateAttribute("xmlns"), lStB.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["xmlns"].Wert, "http://finkonsens.de/rms/elo/lstb/v202501");
                    SetAttributValue(ref xmlNodeNutzdaten, ref xmlNodeLStB, doc.CreateAttribute("version"), lStB.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["version"].Wert, "202501");
                    SetAttributValue(ref xmlNodeNutzdaten, ref xmlNodeLStB, doc.CreateAttribute("art"), lStB.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["art"].Wert, "ELStAM");



                    // Anweisung reaches the certificate only through its art attribute, and the
                    // default "Neu" guarantees that. KmId, RefKmId and KorrekturGrund are then
                    // added inside it only when they have text.
                    XmlNode xmlNodeLStBAntrag = doc.CreateElement("Anweisung");
                    SetAttributValue(ref xmlNodeLStB, ref xmlNodeLStBAntrag, doc.CreateAttribute("art"), lStB.Value.Felder["Anweisung"].Eigenschaften["art"].Wert, "Neu");

                    SetTagValue(ref xmlNodeLStBAntrag, doc.CreateElement("KmId"), lStB.Value.Felder["Anweisung.KmId"].Wert, null);
                    SetTagValue(ref xmlNodeLStBAntrag, doc.CreateElement("RefKmId"), lStB.Value.Felder["Anweisung.RefKmId"].Wert, null);
                    SetTagValue(ref xmlNodeLStBAntrag, doc.CreateElement("KorrekturGrund"), lStB.Value.Felder["Anweisung.KorrekturGrund"].Wert, null);

                    // Dauer is attached through its jahr attribute when that has a value. It is
                    // appended again after Anfang and Ende in any case, so it always appears,
                    // placed after Anweisung.
                    XmlNode xmlNodeLStBAntragDauer = doc.CreateElement("Dauer");
                    SetAttributValue(ref xmlNodeLStB, ref xmlNodeLStBAntragDauer, doc.CreateAttribute("jahr"), lStB.Value.Felder["Dauer"].Eigenschaften["jahr"].Wert, null);

                    SetTagValue(ref xmlNodeLStBAntragDauer, doc.CreateElement("Anfang"), lStB.Value.Felder["Dauer.Anfang"].Wert, null);
                    SetTagValue(ref xmlNodeLStBAntragDauer, doc.CreateElement("Ende"), lStB.Value.Felder["Dauer.Ende"].Wert, null);
                    xmlNodeLStB.AppendChild(xmlNodeLStBAntragDauer);

                    #region Allgemein
                    // Allgemein gathers IdNr, Ordnungsmerkmal and Person while still detached. It
                    // is appended to the certificate, after Dauer, only once Person is complete.
                    XmlNode xmlNodeAllgemein = doc.CreateElement("Allgemein");
                    SetTagValue(ref xmlNodeAllgemein, doc.CreateElement("IdNr"), lStB.Value.Felder["IdNr"].Wert, null);
                    SetTagValue(ref xmlNodeAllgemein, doc.CreateElement("Ordnungsmerkmal"), lStB.Value.Felder["Ordnungsmerkmal"].Wert, null);

                    XmlNode xmlNodePerson = doc.CreateElement("Person");
                    // When geschlecht has a value, this attaches Person to Allgemein early. The
                    // explicit append further down attaches Person in any case, so the attribute
                    // only decides whether geschlecht is written.
                    SetAttributValue(ref xmlNodeAllgemein, ref xmlNodePerson, doc.CreateAttribute("geschlecht"), lStB.Value.Felder["Arbeitnehmer"].Eigenschaften["geschlecht"].Wert, null);
                    XmlNode xmlNodePersonFamilienname = doc.CreateElement("Familienname");

                    // Name and Vorname are written only as a pair. If either is missing, the
                    // Blockname form is used instead, but only when its art attribute has a value.
                    // If neither case holds, Familienname carries only the optional parts below,
                    // or nothing at all.
                    if (!string.IsNullOrEmpty(lStB.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert) && !string.IsNullOrEmpty(lStB.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert))
                    {
                        SetTagValue(ref xmlNodePersonFamilienname, doc.CreateElement("Name"), lStB.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert, null);
                        SetTagValue(ref xmlNodePersonFamilienname, doc.CreateElement("Vorname"), lStB.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert, null);
                    }
                    else if (!string.IsNullOrEmpty(lStB.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Eigenschaften["art"].Wert))
                    {
                        // Blockname is attached through its art attribute, then its text is set
                        // and it is re-appended in place. A Blockname with art but no text still
                        // appears, with the attribute only.
                        XmlNode xmlNodeFamilienNameBlockName = doc.CreateElement("Blockname");
                        SetAttributValue(ref xmlNodePersonFamilienname, ref xmlNodeFamilienNameBlockName, doc.CreateAttribute("art"), lStB.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Eigenschaften["art"].Wert, null);
                        SetTagValue(ref xmlNodePersonFamilienname, xmlNodeFamilienNameBlockName, lStB.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Wert, null);
                    }

                    SetTagValue(ref xmlNodePersonFamilienname, doc.CreateElement("Namensvorsatz"), lStB.Value.Felder["Arbeitnehmer.Familienname.Namensvorsatz"].Wert, null);
                    SetTagValue(ref xmlNodePersonFamilienname, doc.CreateElement("Namenszusatz"), lStB.Value.Felder["Arbeitnehmer.Familienname.Namenszusatz"].Wert, null);
                    SetTagValue(ref xmlNodePersonFamilienname, doc.CreateElement("Titel"), lStB.Value.Felder["Arbeitnehmer.Familienname.Titel"].Wert, null);
                    // Familienname is attached unconditionally, so it appears even when all of its
                    // parts were blank.
                    xmlNodePerson.AppendChild(xmlNodePersonFamilienname);

                    // Geburtsname is built only when its Name has a value; its Namensvorsatz and
                    // Namenszusatz are ignored otherwise.
                    if (!string.IsNullOrEmpty(lStB.Value.Felder["Arbeitnehmer.Geburtsname.Name"].Wert))
                    {
                        XmlNode xmlNodePersonGeburtsname = doc.CreateElement("Geburtsname");
                        SetTagValue(ref xmlNodePersonGeburtsname, doc.CreateElement("Name"), lStB.Value.Felder["Arbeitnehmer.Geburtsname.Name"].Wert, null);
                        SetTagValue(ref xmlNodePersonGeburtsname, doc.CreateElement("Namensvorsatz"), lStB.Value.Felder["Arbeitnehmer.Geburtsname.Namensvorsatz"].Wert, null);
                        SetTagValue(ref xmlNodePersonGeburtsname, doc.CreateElement("Namenszusatz"), lStB.Value.Felder["Arbeitnehmer.Geburtsname.Namenszusatz"].Wert, null);
                        xmlNodePerson.AppendChild(xmlNodePersonGeburtsname);
                    }

                    SetTagValue(ref xmlNodePerson, doc.CreateElement("Geburtsdatum"), lStB.Value.Felder["Arbeitnehmer.Geburtsdatum"].Wert, null);

                    // Street fields are written only when Ort has a value. The postbox fields
                    // below are checked separately, so an address can hold either group, both, or
                    // neither.
                    XmlNode xmlNodePersonAdresse = doc.CreateElement("Adresse");
                    if (!string.IsNullOrEmpty(lStB.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert))
                    {
                        SetTagValue(ref xmlNodePersonAdresse, doc.CreateElement("Str"), lStB.Value.Felder["Arbeitnehmer.Adresse.Str"].Wert, null);
                        SetTagValue(ref xmlNodePersonAdresse, doc.CreateElement("Hausnummer"), lStB.Value.Felder["Arbeitnehmer.Adresse.Hausnummer"].Wert, null);
                        SetTagValue(ref xmlNodePersonAdresse, doc.CreateElement("HNrZusatz"), lStB.Value.Felder["Arbeitnehmer.Adresse.HNrZusatz"].Wert, null);
                        SetTagValue(ref xmlNodePersonAdresse, doc.CreateElement("Anschriftenzusatz"), lStB.Value.Felder["Arbeitnehmer.Adresse.Anschriftenzusatz"].Wert, null);
                        SetTagValue(ref xmlNodePersonAdresse, doc.CreateElement("Ort"), lStB.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert, null);
                        // A domestic PLZ takes precedence. AuslandsPLZ is used only when PLZ is
                        // empty and either its text or its laenderkennzeichen attribute is set.
                        if (!string.IsNullOrEmpty(lStB.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert))
                        {
                            SetTagValue(ref xmlNodePersonAdresse, doc.CreateElement("PLZ"), lStB.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert, null);
                        }
                        else if (!string.IsNullOrEmpty(lStB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert) || !string.IsNullOrEmpty(lStB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
                        {
                            // SetTagValue attaches any element named AuslandsPLZ even without
                            // text, so with only laenderkennzeichen set the element appears with
                            // the attribute and no content. The extra appends just leave it last.
                            XmlNode xmlNodePersonAdresseAuslandsPlz = doc.CreateElement("AuslandsPLZ");
                            SetAttributValue(ref xmlNodePersonAdresse, ref xmlNodePersonAdresseAuslandsPlz, doc.CreateAttribute("laenderkennzeichen"), lStB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert, null);
                            SetTagValue(ref xmlNodePersonAdresse, xmlNodePersonAdresseAuslandsPlz, lStB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert, null);
                            xmlNodePersonAdresse.AppendChild(xmlNodePersonAdresseAuslandsPlz);
                        }
                    }
                    // The Postfach value alone decides whether the postbox group is written;
                    // PostfachOrt and PostfachPLZ are each still skipped when blank.
                    if (!string.IsNullOrEmpty(lStB.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert))
                    {
                        SetTagValue(ref xmlNodePersonAdresse, doc.CreateElement("PostfachOrt"), lStB.Value.Felder["Arbeitnehmer.Adresse.PostfachOrt"].Wert, null);
                        SetTagValue(ref xmlNodePersonAdresse, doc.CreateElement("Postfach"), lStB.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert, null);
                        SetTagValue(ref xmlNodePersonAdresse, doc.CreateElement("PostfachPLZ"), lStB.Value.Felder["Arbeitnehmer.Adresse.PostfachPLZ"].Wert, null);
                    }
                    // An employee address with no child elements is dropped instead of being
                    // written empty.
                    if (xmlNodePersonAdresse.HasChildNodes)
                        xmlNodePerson.AppendChild(xmlNodePersonAdresse);
                    xmlNodeAllgemein.AppendChild(xmlNodePerson);
                    xmlNodeLStB.AppendChild(xmlNodeAllgemein);
                    #endregion

                    #region Besteuerungsmerkmale
                    XmlNode xmlNodeBesteuerungsmerkmale = doc.CreateElement("Besteuerungsmerkmale");


                    // Up to 24 indexed ELStAM entries are checked. An index whose gueltig_ab is
                    // empty is skipped and the loop continues, so unlike the Zusatz loops, gaps
                    // are allowed. For example, entries at 1 and 3 produce two ELStAM elements.
                    for (int x = 1; x <= 24; x++)
                    {
                        if (!string.IsNullOrEmpty(lStB.Value.Felder["ELStAM", x].Eigenschaften["gueltig_ab"].Wert))
                        {
                            // The gueltig_ab attribute, known to be non-empty from the check
                            // above, attaches ELStAM to Besteuerungsmerkmale at once. The children
                            // below are then added to the already attached element.
                            XmlNode xmlNodeELStAM = doc.CreateElement("ELStAM");
                            SetAttributValue(ref xmlNodeBesteuerungsmerkmale, ref xmlNodeELStAM, doc.CreateAttribute("gueltig_ab"), lStB.Value.Felder["ELStAM", x].Eigenschaften["gueltig_ab"].Wert, null);

                            XmlNode xmlNodeELStAMSteuerklasse = doc.CreateElement("Steuerklasse");
                            // Steuerklasse is attached when it has text or when faktor has a
                            // value. The faktor call after it only adds the attribute and keeps
                            // the element last.
                            SetTagValue(ref xmlNodeELStAM, xmlNodeELStAMSteuerklasse, lStB.Value.Felder["Steuerklasse", x].Wert, null);
                            SetAttributValue(ref xmlNodeELStAM, ref xmlNodeELStAMSteuerklasse, doc.CreateAttribute("faktor"), lStB.Value.Felder["Steuerklasse", x].Eigenschaften["faktor"].Wert, null);

                            if (!string.IsNullOrEmpty(lStB.Value.Felder["Kinder", x].Wert))
                            {
                                SetTagValue(ref xmlNodeELStAM, doc.CreateElement("Kinder"), lStB.Value.Felder["Kinder", x].Wert, null);
                            }

                            // Kirchensteuerabzug carries attributes only. konfession attaches it,
                            // and ehegkonfession is added only when set.
                            if (!string.IsNullOrEmpty(lStB.Value.Felder["Kirchensteuerabzug", x].Eigenschaften["konfession"].Wert))
                            {
                                XmlNode xmlNodeKirchensteuerAbzug = doc.CreateElement("Kirchensteuerabzug");
                                SetAttributValue(ref xmlNodeELStAM, ref xmlNodeKirchensteuerAbzug, doc.CreateAttribute("konfession"), lStB.Value.Felder["Kirchensteuerabzug", x].Eigenschaften["konfession"].Wert, null);
                                SetAttributValue(ref xmlNodeELStAM, ref xmlNodeKirchensteuerAbzug, doc.CreateAttribute("ehegkonfession"), lStB.Value.Felder["Kirchensteuerabzug", x].Eigenschaften["ehegkonfession"].Wert, null);
                            }

                            // Steuerfreibetrag and Hinzurechnungsbetrag follow the same pattern:
                            // the checked jahr attribute attaches the element, and monat, woche
                            // and tag are added only when they have values.
                            if (!string.IsNullOrEmpty(lStB.Value.Felder["Steuerfreibetrag", x].Eigenschaften["jahr"].Wert))
                            {
                                XmlNode xmlNodeSteuerfreibetrag = doc.CreateElement("Steuerfreibetrag");
                                SetAttributValue(ref xmlNodeELStAM, ref xmlNodeSteuerfreibetrag, doc.CreateAttribute("jahr"), lStB.Value.Felder["Steuerfreibetrag", x].Eigenschaften["jahr"].Wert, null);
                                SetAttributValue(ref xmlNodeELStAM, ref xmlNodeSteuerfreibetrag, doc.CreateAttribute("monat"), lStB.Value.Felder["Steuerfreibetrag", x].Eigenschaften["monat"].Wert, null);
                                SetAttributValue(ref xmlNodeELStAM, ref xmlNodeSteuerfreibetrag, doc.CreateAttribute("woche"), lStB.Value.Felder["Steuerfreibetrag", x].Eigenschaften["woche"].Wert, null);
                                SetAttributValue(ref xmlNodeELStAM, ref xmlNodeSteuerfreibetrag, doc.CreateAttribute("tag"), lStB.Value.Felder["Steuerfreibetrag", x].Eigenschaften["tag"].Wert, null);
                            }

                            if (!string.IsNullOrEmpty(lStB.Value.Felder["Hinzurechnungsbetrag", x].Eigenschaften["jahr"].Wert))
                            {
                                XmlNode xmlNodeHinzuRechnungsBetrag = doc.CreateElement("Hinzurechnungsbetrag");
                                SetAttributValue(ref xmlNodeELStAM, ref xmlNodeHinzuRechnungsBetrag, doc.CreateAttribute("jahr"), lStB.Value.Felder["Hinzurechnungsbetrag", x].Eigenschaften["jahr"].Wert, null);
                                SetAttributValue(ref xmlNodeELStAM, ref xmlNodeHinzuRechnungsBetrag, doc.CreateAttribute("monat"), lStB.Value.Felder["Hinzurechnungsbetrag", x].Eigenschaften["monat"].Wert, null);
                                SetAttributValue(ref xmlNodeELStAM, ref xmlNodeHinzuRechnungsBetrag, doc.CreateAttribute("woche"), lStB.Value.Felder["Hinzurechnungsbetrag", x].Eigenschaften["woche"].Wert, null);
                                SetAttributValue(ref xmlNodeELStAM, ref xmlNodeHinzuRechnungsBetrag, doc.CreateAttribute("tag"), lStB.Value.Felder["Hinzurechnungsbetrag", x].Eigenschaften["tag"].Wert, null);
                            }

                            // ELStAM is already attached by this point, so this append only leaves
                            // it as the last child.
                            xmlNodeBesteuerungsmerkmale.AppendChild(xmlNodeELStAM);
                        }
                    }
                    // Besteuerungsmerkmale is attached even when no index had a gueltig_ab, giving
                    // an empty element.
                    xmlNodeLStB.AppendChild(xmlNodeBesteuerungsmerkmale);
                    #endregion

                    #region Besteuerungsgrundlagen
                    // The children below are written in call order, each only when its value is
                    // non-empty, so reordering the calls reorders the output.
                    XmlNode xmlNodeBesteuerungsgrundlagen = doc.CreateElement("Besteuerungsgrundlagen");

                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("AnzahlU"), lStB.Value.Felder["AnzahlU"].Wert, null);
                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("BruttoArbLohn"), lStB.Value.Felder["BruttoArbLohn"].Wert, null);
                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("LSteuer"), lStB.Value.Felder["LSteuer"].Wert, null);
                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("Soli"), lStB.Value.Felder["Soli"].Wert, null);
                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("ArbnKiSteuer"), lStB.Value.Felder["ArbnKiSteuer"].Wert, null);
                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("EhegKiSteuer"), lStB.Value.Felder["EhegKiSteuer"].Wert, null);

                    // Indexed VBez entries are read up to 12, with gaps skipped. The checked jahr
                    // attribute attaches the element, and beginn, ende, bmgfreibetrag and
                    // einmversbezug are added when set. The text is set last, and an entry with
                    // attributes but no text is still written.
                    for (int x = 1; x <= 12; x++)
                    {
                        if (!string.IsNullOrEmpty(lStB.Value.Felder["VBez", x].Eigenschaften["jahr"].Wert))
                        {
                            XmlNode xmlNodeBesteuerungsgrundlagenVbez = doc.CreateElement("VBez");
                            SetAttributValue(ref xmlNodeBesteuerungsgrundlagen, ref xmlNodeBesteuerungsgrundlagenVbez, doc.CreateAttribute("jahr"), lStB.Value.Felder["VBez", x].Eigenschaften["jahr"].Wert, null);
                            SetAttributValue(ref xmlNodeBesteuerungsgrundlagen, ref xmlNodeBesteuerungsgrundlagenVbez, doc.CreateAttribute("beginn"), lStB.Value.Felder["VBez", x].Eigenschaften["beginn"].Wert, null);
                            SetAttributValue(ref xmlNodeBesteuerungsgrundlagen, ref xmlNodeBesteuerungsgrundlagenVbez, doc.CreateAttribute("ende"), lStB.Value.Felder["VBez", x].Eigenschaften["ende"].Wert, null);
                            SetAttributValue(ref xmlNodeBesteuerungsgrundlagen, ref xmlNodeBesteuerungsgrundlagenVbez, doc.CreateAttribute("bmgfreibetrag"), lStB.Value.Felder["VBez", x].Eigenschaften["bmgfreibetrag"].Wert, null);
                            SetAttributValue(ref xmlNodeBesteuerungsgrundlagen, ref xmlNodeBesteuerungsgrundlagenVbez, doc.CreateAttribute("einmversbezug"), lStB.Value.Felder["VBez", x].Eigenschaften["einmversbezug"].Wert, null);

                            SetTagValue(ref xmlNodeBesteuerungsgrundlagen, xmlNodeBesteuerungsgrundlagenVbez, lStB.Value.Felder["VBez", x].Wert, null);
                        }
                    }

                    // ErmStVBezMKalJahr, Kammerbeitrag, NErmStVBezMKalJahr, Wert and Text all use
                    // the VBez shape: the attribute tested in the if attaches the element, then
                    // SetTagValue fills in any text. Their index limits are 12, 2, 12, 10 and 10.
                    for (int x = 1; x <= 12; x++)
                    {
                        if (!string.IsNullOrEmpty(lStB.Value.Felder["ErmStVBezMKalJahr", x].Eigenschaften["jahr"].Wert))
                        {
                            XmlNode xmlNodeBesteuerungsgrundlagenErmStVBezMKalJahr = doc.CreateElement("ErmStVBezMKalJahr");
                            SetAttributValue(ref xmlNodeBesteuerungsgrundlagen, ref xmlNodeBesteuerungsgrundlagenErmStVBezMKalJahr, doc.CreateAttribute("jahr"), lStB.Value.Felder["ErmStVBezMKalJahr", x].Eigenschaften["jahr"].Wert, null);

                            SetTagValue(ref xmlNodeBesteuerungsgrundlagen, xmlNodeBesteuerungsgrundlagenErmStVBezMKalJahr, lStB.Value.Felder["ErmStVBezMKalJahr", x].Wert, null);
                        }
                    }

                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("ErmStBetrMKalJahr"), lStB.Value.Felder["ErmStBetrMKalJahr"].Wert, null);
                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("LeistungenProgVorbeh"), lStB.Value.Felder["LeistungenProgVorbeh"].Wert, null);
                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("KurzArbGeld"), lStB.Value.Felder["KurzArbGeld"].Wert, null);

                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("StFreiArbLohnDBA"), lStB.Value.Felder["StFreiArbLohnDBA"].Wert, null);
                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("StFreiArbLohnATE"), lStB.Value.Felder["StFreiArbLohnATE"].Wert, null);
                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("StFreiArbgLeistg"), lStB.Value.Felder["StFreiArbgLeistg"].Wert, null);

                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("PauschArbgLeistg"), lStB.Value.Felder["PauschArbgLeistg"].Wert, null);
                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("StFreiVerpfleg"), lStB.Value.Felder["StFreiVerpfleg"].Wert, null);
                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("StFreiDopHaushalt"), lStB.Value.Felder["StFreiDopHaushalt"].Wert, null);

                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("ArbgAnteilRenVers"), lStB.Value.Felder["ArbgAnteilRenVers"].Wert, null);
                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("ArbgAnteilBerufsVers"), lStB.Value.Felder["ArbgAnteilBerufsVers"].Wert, null);

                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("ArbnAnteilRenVers"), lStB.Value.Felder["ArbnAnteilRenVers"].Wert, null);
                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("ArbnAnteilBerufsVers"), lStB.Value.Felder["ArbnAnteilBerufsVers"].Wert, null);

                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("StFreiGeKrankVers"), lStB.Value.Felder["StFreiGeKrankVers"].Wert, null);
                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("StFreiPrKrankVers"), lStB.Value.Felder["StFreiPrKrankVers"].Wert, null);
                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("StFreiGePflegeVers"), lStB.Value.Felder["StFreiGePflegeVers"].Wert, null);
                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("ArbnAnteilKrankVers"), lStB.Value.Felder["ArbnAnteilKrankVers"].Wert, null);
                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("ArbnAnteilPflegVers"), lStB.Value.Felder["ArbnAnteilPflegVers"].Wert, null);

                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("ArbnAnteilArblVers"), lStB.Value.Felder["ArbnAnteilArblVers"].Wert, null);
                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("BeitrPrKrankVers"), lStB.Value.Felder["BeitrPrKrankVers"].Wert, null);

                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("FreibetragDbaTuerkei"), lStB.Value.Felder["FreibetragDbaTuerkei"].Wert, null);
                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("Grossbuchstaben"), lStB.Value.Felder["Grossbuchstaben"].Wert, null);

                    // Only indices 1 and 2 are read for Kammerbeitrag, each keyed by its
                    // bundesland attribute.
                    for (int x = 1; x <= 2; x++)
                    {
                        if (!string.IsNullOrEmpty(lStB.Value.Felder["Kammerbeitrag", x].Eigenschaften["bundesland"].Wert))
                        {
                            XmlNode xmlNodeBesteuerungsgrundlagenKammerbeitrag = doc.CreateElement("Kammerbeitrag");
                            SetAttributValue(ref xmlNodeBesteuerungsgrundlagen, ref xmlNodeBesteuerungsgrundlagenKammerbeitrag, doc.CreateAttribute("bundesland"), lStB.Value.Felder["Kammerbeitrag", x].Eigenschaften["bundesland"].Wert, null);

                            SetTagValue(ref xmlNodeBesteuerungsgrundlagen, xmlNodeBesteuerungsgrundlagenKammerbeitrag, lStB.Value.Felder["Kammerbeitrag", x].Wert, null);
                        }
                    }

                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("ArbnAnteilWBUmlage"), lStB.Value.Felder["ArbnAnteilWBUmlage"].Wert, null);

                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("ArbgAnteilZusatzVers"), lStB.Value.Felder["ArbgAnteilZusatzVers"].Wert, null);
                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("ArbnAnteilZusatzVers"), lStB.Value.Felder["ArbnAnteilZusatzVers"].Wert, null);

                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("AnzahlArbTag"), lStB.Value.Felder["AnzahlArbTag"].Wert, null);
                    SetTagValue(ref xmlNodeBesteuerungsgrundlagen, doc.CreateElement("StFreiFahrtKAusw"), lStB.Value.Felder["StFreiFahrtKAusw"].Wert, null);

                    for (int x = 1; x <= 12; x++)
                    {
                        if (!string.IsNullOrEmpty(lStB.Value.Felder["NErmStVBezMKalJahr", x].Eigenschaften["jahr"].Wert))
                        {
                            XmlNode xmlNodeBesteuerungsgrundlagenNErmStVBezMKalJahr = doc.CreateElement("NErmStVBezMKalJahr");
                            SetAttributValue(ref xmlNodeBesteuerungsgrundlagen, ref xmlNodeBesteuerungsgrundlagenNErmStVBezMKalJahr, doc.CreateAttribute("jahr"), lStB.Value.Felder["NErmStVBezMKalJahr", x].Eigenschaften["jahr"].Wert, null);

                            SetTagValue(ref xmlNodeBesteuerungsgrundlagen, xmlNodeBesteuerungsgrundlagenNErmStVBezMKalJahr, lStB.Value.Felder["NErmStVBezMKalJahr", x].Wert, null);
                        }
                    }

                    // Wert and Text entries are keyed by their name attribute. An entry with a
                    // name but no value is written as an element that has only that attribute.
                    for (int x = 1; x <= 10; x++)
                    {
                        if (!string.IsNullOrEmpty(lStB.Value.Felder["Wert", x].Eigenschaften["name"].Wert))
                        {
                            XmlNode xmlNodeBesteuerungsgrundlagenWert = doc.CreateElement("Wert");
                            SetAttributValue(ref xmlNodeBesteuerungsgrundlagen, ref xmlNodeBesteuerungsgrundlagenWert, doc.CreateAttribute("name"), lStB.Value.Felder["Wert", x].Eigenschaften["name"].Wert, null);

                            SetTagValue(ref xmlNodeBesteuerungsgrundlagen, xmlNodeBesteuerungsgrundlagenWert, lStB.Value.Felder["Wert", x].Wert, null);
                        }
                    }

                    for (int x = 1; x <= 10; x++)
                    {
                        if (!string.IsNullOrEmpty(lStB.Value.Felder["Text", x].Eigenschaften["name"].Wert))
                        {
                            XmlNode xmlNodeBesteuerungsgrundlagenText = doc.CreateElement("Text");
                            SetAttributValue(ref xmlNodeBesteuerungsgrundlagen, ref xmlNodeBesteuerungsgrundlagenText, doc.CreateAttribute("name"), lStB.Value.Felder["Text", x].Eigenschaften["name"].Wert, null);

                            SetTagValue(ref xmlNodeBesteuerungsgrundlagen, xmlNodeBesteuerungsgrundlagenText, lStB.Value.Felder["Text", x].Wert, null);
                        }
                    }

                    // The employer block reads fields with an Arbeitgeber. prefix into
                    // ArbG-prefixed element names. It is appended after every other
                    // Besteuerungsgrundlagen child.
                    XmlNode xmlNodeBesteuerungsgrundlagenArbeitsgeber = doc.CreateElement("Arbeitgeber");

                    SetTagValue(ref xmlNodeBesteuerungsgrundlagenArbeitsgeber, doc.CreateElement("ArbGName"), lStB.Value.Felder["Arbeitgeber.Name"].Wert, null);
                    SetTagValue(ref xmlNodeBesteuerungsgrundlagenArbeitsgeber, doc.CreateElement("ArbGFANr"), lStB.Value.Felder["Arbeitgeber.FANr"].Wert, null);
                    SetTagValue(ref xmlNodeBesteuerungsgrundlagenArbeitsgeber, doc.CreateElement("ArbGFAName"), lStB.Value.Felder["Arbeitgeber.FAName"].Wert, null);
                    SetTagValue(ref xmlNodeBesteuerungsgrundlagenArbeitsgeber, doc.CreateElement("ArbGStNr"), lStB.Value.Felder["Arbeitgeber.StNr"].Wert, null);

                    XmlNode xmlNodeBesteuerungsgrundlagenArbeitsgeberAdresse = doc.CreateElement("Adresse");
                    // When Ort is set, the street address is written first and may be followed by
                    // a postbox group. Without Ort, only the postbox group is tried.
                    if (!string.IsNullOrEmpty(lStB.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert))
                    {

                        SetTagValue(ref xmlNodeBesteuerungsgrundlagenArbeitsgeberAdresse, doc.CreateElement("Str"), lStB.Value.Felder["Arbeitgeber.Adresse.Str"].Wert, null);
                        SetTagValue(ref xmlNodeBesteuerungsgrundlagenArbeitsgeberAdresse, doc.CreateElement("Hausnummer"), lStB.Value.Felder["Arbeitgeber.Adresse.Hausnummer"].Wert, null);
                        SetTagValue(ref xmlNodeBesteuerungsgrundlagenArbeitsgeberAdresse, doc.CreateElement("HNrZusatz"), lStB.Value.Felder["Arbeitgeber.Adresse.HNrZusatz"].Wert, null);
                        SetTagValue(ref xmlNodeBesteuerungsgrundlagenArbeitsgeberAdresse, doc.CreateElement("Anschriftenzusatz"), lStB.Value.Felder["Arbeitgeber.Adresse.Anschriftenzusatz"].Wert, null);
                        SetTagValue(ref xmlNodeBesteuerungsgrundlagenArbeitsgeberAdresse, doc.CreateElement("Ort"), lStB.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert, null);

                        if (!string.IsNullOrEmpty(lStB.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert))
                        {
                            SetTagValue(ref xmlNodeBesteuerungsgrundlagenArbeitsgeberAdresse, doc.CreateElement("PLZ"),
                                lStB.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert, null);
                        }
                        else if (!string.IsNullOrEmpty(lStB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert) ||
                                 !string.IsNullOrEmpty(lStB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
                        {
                            XmlNode xmlNodePersonAdresseAuslandsPlz = doc.CreateElement("AuslandsPLZ");
                            SetAttributValue(ref xmlNodeBesteuerungsgrundlagenArbeitsgeberAdresse, ref xmlNodePersonAdresseAuslandsPlz, doc.CreateAttribute("laenderkennzeichen"),
                                lStB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert, null);
                            SetTagValue(ref xmlNodeBesteuerungsgrundlagenArbeitsgeberAdresse, xmlNodePersonAdresseAuslandsPlz, lStB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert, null);
                            xmlNodeBesteuerungsgrundlagenArbeitsgeberAdresse.AppendChild(xmlNodePersonAdresseAuslandsPlz);
                        }

                        // Inside the street branch, the postbox group is entered only when
                        // PostfachOrt has a value. Postfach then chooses between Postfach plus
                        // PostfachPLZ and GKPLZ, so the two forms never both appear.
                        if (!string.IsNullOrEmpty(lStB.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert))
                        {
                            SetTagValue(ref xmlNodeBesteuerungsgrundlagenArbeitsgeberAdresse, doc.CreateElement("PostfachOrt"),
                                lStB.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);
                            if (!string.IsNullOrEmpty(lStB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
                            {
                                SetTagValue(ref xmlNodeBesteuerungsgrundlagenArbeitsgeberAdresse, doc.CreateElement("Postfach"),
                                    lStB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
                                SetTagValue(ref xmlNodeBesteuerungsgrundlagenArbeitsgeberAdresse, doc.CreateElement("PostfachPLZ"),
                                    lStB.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
                            }
                            else
                            {
                                SetTagValue(ref xmlNodeBesteuerungsgrundlagenArbeitsgeberAdresse, doc.CreateElement("GKPLZ"),
                                    lStB.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
                            }

                        }
                    }
                    else
                    {

                        // Without Ort, PostfachOrt is written when set, and one of the two postbox
                        // forms is always attempted. If all of these fields are blank, the address
                        // ends up with no children.
                        SetTagValue(ref xmlNodeBesteuerungsgrundlagenArbeitsgeberAdresse, doc.CreateElement("PostfachOrt"),
                            lStB.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);
                        if (!string.IsNullOrEmpty(lStB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
                        {
                            SetTagValue(ref xmlNodeBesteuerungsgrundlagenArbeitsgeberAdresse, doc.CreateElement("Postfach"),
                                lStB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
                            SetTagValue(ref xmlNodeBesteuerungsgrundlagenArbeitsgeberAdresse, doc.CreateElement("PostfachPLZ"),
                                lStB.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
                        }
                        else
                        {
                            SetTagValue(ref xmlNodeBesteuerungsgrundlagenArbeitsgeberAdresse, doc.CreateElement("GKPLZ"),
                                lStB.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
                        }
                    }


                    // Unlike the employee address, the employer Adresse is attached even when it
                    // has no children.
                    xmlNodeBesteuerungsgrundlagenArbeitsgeber.AppendChild(xmlNodeBesteuerungsgrundlagenArbeitsgeberAdresse);

                    xmlNodeBesteuerungsgrundlagen.AppendChild(xmlNodeBesteuerungsgrundlagenArbeitsgeber);

                    xmlNodeLStB.AppendChild(xmlNodeBesteuerungsgrundlagen);

                    #endregion

                }

                #endregion
            }


            // The document's InnerXml includes the declaration and the root, so this string is the
            // complete document. _xmlString is overwritten only when text was produced.
            if (doc.InnerXml.Length > 0)
            {
                _xmlString = doc.InnerXml;

                if (!string.IsNullOrEmpty(_xmlString))
                {
                    ret = true;
                }

            }

            return ret;
        }

        /// <summary>
        /// Sets childNode's text from tagValue, or from defaultValue when tagValue is null or
        /// empty, then appends childNode to parentNode only if its text is non-empty. For example,
        /// an empty tagValue with default "GZIP" appends an element with the text GZIP, while two
        /// empty values append nothing and return false. Setting InnerText replaces child nodes but
        /// keeps attributes, so callers can add attributes before or after this call. An element
        /// named AuslandsPLZ is appended regardless of its text.
        /// </summary>
        private bool SetTagValue(ref XmlNode parentNode, XmlNode childNode, string tagValue, string defaultValue)
        {
            var ret = false;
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

                if (childNode.Name == "AuslandsPLZ")
                {
                    parentNode.AppendChild(childNode);
                    ret = true;
                }
                else if (!string.IsNullOrEmpty(childNode.InnerText))
                {
                    parentNode.AppendChild(childNode);
                    ret = true;
                }
            }
            return ret;
        }


        /// <summary>
        /// Sets the attribute's value from attributeValue, or from defaultValue, and only when the
        /// result is non-empty adds the attribute to childNode and appends childNode to parentNode.
        /// A call without a value therefore leaves both the attribute and the element detached,
        /// which is how optional attributes are skipped. If childNode is already the last child of
        /// parentNode, the append leaves it there. Returns whether anything was added.
        /// </summary>
        private bool SetAttributValue(ref XmlNode parentNode, ref XmlNode childNode, XmlAttribute attribute, string attributeValue, string defaultValue)
        {
            var ret = false;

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

                if (!string.IsNullOrEmpty(attribute.Value))
                {
                    childNode.Attributes.Append(attribute);
                    parentNode.AppendChild(childNode);
                    ret = true;
                }
            }

            return ret;
        }


        /// <summary>
        /// Must be assigned before CreateXML is called; the getter and setter pass the field
        /// through unchanged.
        /// </summary>
        public ElsterLib Elster {
            get { return _elster; }
            set { _elster = value; }
        }

        /// <summary>
        /// Holds the output of CreateXML. Assigning it directly replaces that output without
        /// building anything.
        /// </summary>
        public string XMLString
        {
            get { return _xmlString; }
            set { _xmlString = value; }
        }
    }

}
