/*
 * Builds an XML document with an Elster root from the field collections of an ElsterLib object and
 * keeps its markup as a string. CreateXML writes the TransferHeader first. It then writes a
 * DatenTeil holding one Nutzdatenblock per data block and one Kontrollmitteilung per LStB record
 * in that block. GenAdresse, GenKommNode and GenReferenzNode build the repeated address, contact
 * and reference subtrees. Most values pass through SetTagValue or SetAttributValue, which use a
 * default when a value is empty and append a node only once it has content. The Elster property
 * must be set before CreateXML runs, and the output is read back through XMLString.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Xml;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Holds one input model and the last generated markup. CreateXML reads _elster and writes
    /// _xmlString, so the two properties frame each run: set Elster, call CreateXML, then read
    /// XMLString.
    /// </summary>
    class LStB_2026
    {
        #region Attribute

        /// <summary>
        /// Source model for every field lookup. It must be non-null before CreateXML, because the
        /// first TransferHeader lookup dereferences it with no null check.
        /// </summary>
        ElsterLib _elster;
        /// <summary>
        /// Markup from the last run whose serialized document was non-empty. It keeps its earlier
        /// value when CreateXML throws, and it can also be overwritten directly through XMLString.
        /// </summary>
        string _xmlString;

        #endregion

        /// <summary>
        /// Builds a new XmlDocument top-down. Nodes are attached to their parents early and keep
        /// collecting children through the shared references. AppendChild always adds at the end,
        /// so the order of the calls is the element order in the output, and moving a call reorders
        /// the XML. Nothing here catches exceptions, so anything thrown by a field lookup reaches
        /// the caller and _xmlString stays unchanged. Returns true only after the markup has been
        /// stored.
        /// </summary>
        public bool CreateXML()
        {
            // Stays false unless the final check finds serialized markup.
            bool blnSuccess = false;

            // A new document on every call, so a repeated call never carries over nodes from an
            // earlier run.
            XmlDocument doc = new XmlDocument();

            // Create the XML Declaration, and append it to the document
            XmlNode node = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            // Appending the declaration before the root keeps it as the first child, which is
            // where it must appear in the serialized text.
            doc.AppendChild(node);

            // Create Elster Node
            XmlNode rootNode = doc.CreateElement("Elster");
            // The root namespace is written as a plain attribute with a fixed value; unlike the
            // other namespaces further down, it is not read from the field model.
            XmlAttribute attrib = doc.CreateAttribute("xmlns");
            attrib.Value = "http://www.elster.de/elsterxml/schema/v11";
            // Element nodes expose an attribute collection, so in practice the namespace attribute
            // is always added here.
            if (rootNode.Attributes != null)
            {
                rootNode.Attributes.Append(attrib);
            }
            // The root is attached before its children exist. TransferHeader and DatenTeil are
            // appended to it later and appear in that order.
            doc.AppendChild(rootNode);

            // Create TransferHeader
            XmlNode transferHeaderNode = doc.CreateElement("TransferHeader");
            // TransferHeader reaches the root only through this call. SetAttributValue appends the
            // child to the parent once the attribute has a value, and the default keeps the value
            // from being empty. Because the header is attached from here on, the tag values below
            // are appended into a node that is already in the tree.
            SetAttributValue(ref rootNode, ref transferHeaderNode, doc.CreateAttribute("version"), _elster.TransferHeader.Felder["TransferHeader"].Eigenschaften["version"].Wert, "11");

            // Verfahren
            SetTagValue(ref transferHeaderNode, doc.CreateElement("Verfahren"), _elster.TransferHeader.Felder["Verfahren"].Wert, "ElsterKMV");

            // Datenart
            SetTagValue(ref transferHeaderNode, doc.CreateElement("DatenArt"), _elster.TransferHeader.Felder["Datenart"].Wert, "LSTMitteilung");

            // Vorgang
            SetTagValue(ref transferHeaderNode, doc.CreateElement("Vorgang"), _elster.TransferHeader.Felder["Vorgang"].Wert, "send-Auth");

            // Testmerker
            SetTagValue(ref transferHeaderNode, doc.CreateElement("Testmerker"), _elster.TransferHeader.Felder["Testmerker"].Wert, null);

            // SigUser
            XmlNode nodeSigUser = doc.CreateElement("SigUser");

            // SigUser and its empty Sig child are always written and take no data from the model.
            XmlNode nodeSig = doc.CreateElement("Sig");
            nodeSigUser.AppendChild(nodeSig);

            // Appended after the optional Testmerker, so SigUser comes before HerstellerID and
            // DatenLieferant whatever the field values are.
            transferHeaderNode.AppendChild(nodeSigUser);

            // HerstellerID
            SetTagValue(ref transferHeaderNode, doc.CreateElement("HerstellerID"), _elster.TransferHeader.Felder["HerstellerID"].Wert, null);

            // DatenLieferant
            SetTagValue(ref transferHeaderNode, doc.CreateElement("DatenLieferant"), _elster.TransferHeader.Felder["DatenLieferant"].Wert, null);

            // Datei
            XmlNode dateiNode = doc.CreateElement("Datei");
            // Datei is attached before its children are filled; the three appends that follow land
            // inside it through the shared reference.
            transferHeaderNode.AppendChild(dateiNode);

            // Each Datei child falls back to a fixed default when its field is empty, so these
            // elements normally appear even with an empty model.
            SetTagValue(ref dateiNode, doc.CreateElement("Verschluesselung"), _elster.TransferHeader.Felder["Datei.Verschluesselung"].Wert, "CMSEncryptedData");
            SetTagValue(ref dateiNode, doc.CreateElement("Kompression"), _elster.TransferHeader.Felder["Datei.Kompression"].Wert, "GZIP");
            // The default for the transport key is the public key held by the ElsterLib object. If
            // both the field and that key are empty, TransportSchluessel is left out.
            SetTagValue(ref dateiNode, doc.CreateElement("TransportSchluessel"), _elster.TransferHeader.Felder["Datei.TransportSchluessel"].Wert, _elster.OeffentlicherSchlussel);
            
            // VersionClient
            SetTagValue(ref transferHeaderNode, doc.CreateElement("VersionClient"), _elster.TransferHeader.Felder["VersionClient"].Wert, null);

            // Zusatz
            string strPrefix = null;
            // strPrefix and intIndex are shared by every repeating-group scan in this method. Each
            // scan resets both first, because the previous scan leaves intIndex one past its last
            // filled entry.
            int intIndex = 0;

            strPrefix = "Zusatz.Info";
            intIndex = 1;

            // The Zusatz wrapper is created only when entry 1 has a value, so no empty Zusatz
            // element is produced.
            if (!string.IsNullOrEmpty(_elster.TransferHeader.Felder[strPrefix, intIndex].Wert))
            {
                XmlNode nodeZusatz = doc.CreateElement("Zusatz");
                transferHeaderNode.AppendChild(nodeZusatz);

                // Entries are read at index 1, 2, 3 and so on up to the first empty Wert. Example:
                // Info 1 and 2 filled, 3 empty and 4 filled gives two Info elements, and entry 4
                // is never read. The scan relies on the two-argument indexer returning an entry
                // with an empty Wert, rather than failing, past the last one.
                while (!string.IsNullOrEmpty(_elster.TransferHeader.Felder[strPrefix, intIndex].Wert))
                {
                    // The loop condition guarantees a non-empty value, so SetTagValue always
                    // appends here and the Info elements keep index order.
                    SetTagValue(ref nodeZusatz, doc.CreateElement("Info"), _elster.TransferHeader.Felder[strPrefix, intIndex].Wert, null);
                    intIndex++;
                }
            }

            /* ************************************************************************* */

            // DatenTeil
            XmlNode datenTeilNode = doc.CreateElement("DatenTeil");
            // DatenTeil is appended after the finished TransferHeader, making it the second child
            // of the root.
            rootNode.AppendChild(datenTeilNode);

            // One Nutzdatenblock per entry, in the enumeration order of the collection; the string
            // key of each entry is not written to the XML.
            foreach (KeyValuePair<string, NutzdatenBlock> nutzdatenBlock in _elster.Datenteil.NutzdatenBloecke)
            {
                // Nutzdatenblock
                XmlNode nutzdatenblockNode = doc.CreateElement("Nutzdatenblock");
                // The block is attached at once; its header and Nutzdaten are built into it
                // afterwards.
                datenTeilNode.AppendChild(nutzdatenblockNode);

                // NutzdatenHeader
                XmlNode nodeNutzdatenHeader = doc.CreateElement("NutzdatenHeader");
                // NutzdatenHeader is attached only through this call. With the default it always
                // is, and it comes before Nutzdaten because Nutzdaten is appended after the header
                // is complete.
                SetAttributValue(ref nutzdatenblockNode, ref nodeNutzdatenHeader, doc.CreateAttribute("version"), nutzdatenBlock.Value.NutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften["version"].Wert, "11");

                // NutzdatenTicket
                SetTagValue(ref nodeNutzdatenHeader, doc.CreateElement("NutzdatenTicket"), nutzdatenBlock.Value.NutzdatenHeader.Felder["NutzdatenTicket"].Wert, null);

                // Empfaenger
                XmlNode nodeEmpfaenger = doc.CreateElement("Empfaenger");
                // The id attribute has a default, so this call always attaches Empfaenger to the
                // header, even when the recipient text below is empty.
                SetAttributValue(ref nodeNutzdatenHeader, ref nodeEmpfaenger, doc.CreateAttribute("id"), nutzdatenBlock.Value.NutzdatenHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert, "L");
                // Sets the recipient text. When the text is empty, Empfaenger stays attached
                // through the attribute call, with no text.
                SetTagValue(ref nodeNutzdatenHeader, nodeEmpfaenger, nutzdatenBlock.Value.NutzdatenHeader.Felder["Empfaenger"].Wert, null);
                // AppendChild moves a node that is already under the header to the last position.
                // Empfaenger is already last, so nothing changes.
                nodeNutzdatenHeader.AppendChild(nodeEmpfaenger);

                // Hersteller
                XmlNode nodeHersteller = doc.CreateElement("Hersteller");
                // Hersteller is appended whatever its fields hold, so it appears as an empty
                // element when neither ProduktName nor ProduktVersion has a value.
                nodeNutzdatenHeader.AppendChild(nodeHersteller);

                // Produktname
                SetTagValue(ref nodeHersteller, doc.CreateElement("ProduktName"), nutzdatenBlock.Value.NutzdatenHeader.Felder["Hersteller.ProduktName"].Wert, null);

                // Produktversion
                SetTagValue(ref nodeHersteller, doc.CreateElement("ProduktVersion"), nutzdatenBlock.Value.NutzdatenHeader.Felder["Hersteller.ProduktVersion"].Wert, null);

                // DatenLieferant
                SetTagValue(ref nodeNutzdatenHeader, doc.CreateElement("DatenLieferant"), nutzdatenBlock.Value.NutzdatenHeader.Felder["DatenLieferant"].Wert, null);

                // Zusatz
                strPrefix = "Zusatz.Info";
                // Same index scan as the TransferHeader Zusatz, but over this block's header
                // fields, and it writes into a Zusatz inside NutzdatenHeader.
                intIndex = 1;

                // Checking entry 1 first keeps an empty Zusatz wrapper out of the header.
                if (!string.IsNullOrEmpty(nutzdatenBlock.Value.NutzdatenHeader.Felder[strPrefix, intIndex].Wert))
                {
                    XmlNode zusatzNode = doc.CreateElement("Zusatz");
                    nodeNutzdatenHeader.AppendChild(zusatzNode);

                    while (!string.IsNullOrEmpty(nutzdatenBlock.Value.NutzdatenHeader.Felder[strPrefix, intIndex].Wert))
                    {
                        SetTagValue(ref zusatzNode, doc.CreateElement("Info"), nutzdatenBlock.Value.NutzdatenHeader.Felder[strPrefix, intIndex].Wert, null);
                        intIndex++;
                    }
                }

                /* ************************************************************************* */

                // Nutzdaten
                XmlNode nodeNutzdaten = doc.CreateElement("Nutzdaten");
                // Nutzdaten is appended after the header's children are complete, so it is the
                // last child of the block.
                nutzdatenblockNode.AppendChild(nodeNutzdaten);

                // Each LStB entry becomes one Kontrollmitteilung. Its children are built in order:
                // Anweisung, Verfasser, an optional Auftragnehmer, an optional BetroffenerFall,
                // LST and OriginalXML.
                foreach (KeyValuePair<string, LStB> lstb in nutzdatenBlock.Value.Nutzdaten.LStBen)
                {
                    // Kontrollmitteilung
                    XmlNode nodeKontrollmitteilung = doc.CreateElement("Kontrollmitteilung");
                    // The first call attaches Kontrollmitteilung to Nutzdaten with the namespace
                    // default. The second adds the version and appends the node again, which only
                    // keeps it at the end where it already is.
                    SetAttributValue(ref nodeNutzdaten, ref nodeKontrollmitteilung, doc.CreateAttribute("xmlns"), lstb.Value.Felder["Kontrollmitteilung"].Eigenschaften["xmlns"].Wert, "http://finkonsens.de/rms/kmv/km/v7");
                    SetAttributValue(ref nodeNutzdaten, ref nodeKontrollmitteilung, doc.CreateAttribute("version"), lstb.Value.Felder["Kontrollmitteilung"].Eigenschaften["version"].Wert, "7");

                    // Anweisung
                    XmlNode nodeAnweisung = doc.CreateElement("Anweisung");
                    // art has a default, so Anweisung is always attached as the first child of
                    // Kontrollmitteilung. KmId, RefKmId and KorrekturGrund are then added only
                    // when they have values.
                    SetAttributValue(ref nodeKontrollmitteilung, ref nodeAnweisung, doc.CreateAttribute("art"), lstb.Value.Felder["Anweisung"].Eigenschaften["art"].Wert, "Neu");

                    // KmId
                    SetTagValue(ref nodeAnweisung, doc.CreateElement("KmId"), lstb.Value.Felder["Anweisung.KmId"].Wert, null);

                    // RefKmId
                    SetTagValue(ref nodeAnweisung, doc.CreateElement("RefKmId"), lstb.Value.Felder["Anweisung.RefKmId"].Wert, null);

                    // KorrekturGrund
                    SetTagValue(ref nodeAnweisung, doc.CreateElement("KorrekturGrund"), lstb.Value.Felder["Anweisung.KorrekturGrund"].Wert, null);

                    // Verfasser
                    XmlNode nodeVerfasser = doc.CreateElement("Verfasser");
                    // Verfasser is always attached through its namespace default and comes right
                    // after Anweisung.
                    SetAttributValue(ref nodeKontrollmitteilung, ref nodeVerfasser, doc.CreateAttribute("xmlns"), lstb.Value.Felder["Verfasser"].Eigenschaften["xmlns"].Wert, "http://finkonsens.de/rms/kmv/base/v7");

                    // Name
                    SetTagValue(ref nodeVerfasser, doc.CreateElement("Name"), lstb.Value.Felder["Verfasser.Name"].Wert, null);

                    // VerfasserAdresse
                    XmlNode nodeVerfasserAdresse_tmp = doc.CreateElement("VerfasserAdresse");
                    // A null attribut makes GenAdresse write StrAdresse directly into
                    // VerfasserAdresse, with no Adresse wrapper in between.
                    GenAdresse(lstb, "Verfasser", ref nodeVerfasserAdresse_tmp, ref doc, null, 1);

                    // VerfasserAdresse is attached even when GenAdresse found no address fields,
                    // so it can appear as an empty element.
                    nodeVerfasser.AppendChild(nodeVerfasserAdresse_tmp);

                    // Kommunikation
                    GenKommNode(lstb, "Verfasser", ref nodeVerfasser, ref doc);

                    // Bearbeiter
                    XmlNode nodeVerfasserBearbeiter;
                    // Bearbeiter is built only when a name exists at index 1. Kennzeichnung and
                    // Komm inside it are then added only if they have content.
                    if (lstb.Value.Felder.ExistItem("Verfasser.Bearbeiter.Name", 1))
                    {
                        nodeVerfasserBearbeiter = doc.CreateElement("Bearbeiter");

                        // Name
                        SetTagValue(ref nodeVerfasserBearbeiter, doc.CreateElement("Name"), lstb.Value.Felder["Verfasser.Bearbeiter.Name"].Wert, null);

                        // Kennzeichnung
                        SetTagValue(ref nodeVerfasserBearbeiter, doc.CreateElement("Kennzeichnung"), lstb.Value.Felder["Verfasser.Bearbeiter.Kennzeichnung"].Wert, null);

                        // Kommunikation
                        GenKommNode(lstb, "Verfasser.Bearbeiter", ref nodeVerfasserBearbeiter, ref doc);

                        // Appended after the Verfasser Komm, so Bearbeiter follows Name,
                        // VerfasserAdresse and Komm under Verfasser.
                        nodeVerfasser.AppendChild(nodeVerfasserBearbeiter);
                    }

                    // Referenz
                    GenReferenzNode(lstb, "Verfasser.Referenz", ref nodeVerfasser, ref doc);

                    // Ordnungsbegriff
                    XmlNode nodeVerfasserOrdnungsbegriff = doc.CreateElement("Ordnungsbegriff");
                    // Ordnungsbegriff is attached by whichever call gives it content: the art
                    // attribute here or the text on the next line. With both empty it never
                    // reaches Verfasser. With both set, the second append only keeps it at the
                    // end.
                    SetAttributValue(ref nodeVerfasser, ref nodeVerfasserOrdnungsbegriff, doc.CreateAttribute("art"), lstb.Value.Felder["Verfasser.Ordnungsbegriff"].Eigenschaften["art"].Wert, null);
                    // Must come after the attribute call, because that call would move an element
                    // already attached by its text to the end anyway; the order keeps both calls
                    // pointing at the same final position.
                    SetTagValue(ref nodeVerfasser, nodeVerfasserOrdnungsbegriff, lstb.Value.Felder["Verfasser.Ordnungsbegriff"].Wert, null);

                    // VerfasserInfo
                    strPrefix = "Verfasser.VerfasserInfo";
                    intIndex = 1;

                    // Each VerfasserInfo is appended straight to Verfasser, so consecutive entries
                    // sit side by side without a wrapper.
                    if (!string.IsNullOrEmpty(lstb.Value.Felder[strPrefix, intIndex].Wert))
                    {
                        while (!string.IsNullOrEmpty(lstb.Value.Felder[strPrefix, intIndex].Wert))
                        {
                            XmlNode nodeVerfasserInfo = doc.CreateElement("VerfasserInfo");
                            // typ may be empty. The element is then attached by the text call
                            // below, which always succeeds inside this loop because the loop
                            // condition requires a value.
                            SetAttributValue(ref nodeVerfasser, ref nodeVerfasserInfo, doc.CreateAttribute("typ"), lstb.Value.Felder[strPrefix, intIndex].Eigenschaften["typ"].Wert, null);
                            SetTagValue(ref nodeVerfasser, nodeVerfasserInfo, lstb.Value.Felder[strPrefix, intIndex].Wert, null);

                            intIndex++;
                        }
                    }

                    // Auftragnehmer
                    XmlNode nodeAuftragnehmer;
                    // The whole Auftragnehmer subtree depends on a name at index 1. Without it,
                    // none of the Auftragnehmer fields are read, including its address and
                    // contacts.
                    if (lstb.Value.Felder.ExistItem("Auftragnehmer.Name", 1))
                    {
                        nodeAuftragnehmer = doc.CreateElement("Auftragnehmer");
                        // The namespace default attaches Auftragnehmer to Kontrollmitteilung after
                        // Verfasser.
                        SetAttributValue(ref nodeKontrollmitteilung, ref nodeAuftragnehmer, doc.CreateAttribute("xmlns"), lstb.Value.Felder["Auftragnehmer"].Eigenschaften["xmlns"].Wert, "http://finkonsens.de/rms/kmv/base/v7");

                        // Name
                        SetTagValue(ref nodeAuftragnehmer, doc.CreateElement("Name"), lstb.Value.Felder["Auftragnehmer.Name"].Wert, null);

                        // AuftragnehmerAdresse
                        XmlNode nodeAuftragnehmerAdresse_tmp = doc.CreateElement("AuftragnehmerAdresse");
                        // As for Verfasser, a null attribut places StrAdresse directly inside
                        // AuftragnehmerAdresse.
                        GenAdresse(lstb, "Auftragnehmer", ref nodeAuftragnehmerAdresse_tmp, ref doc, null, 1);

                        // Attached even when empty, as with VerfasserAdresse.
                        nodeAuftragnehmer.AppendChild(nodeAuftragnehmerAdresse_tmp);

                        // Kommunikation
                        GenKommNode(lstb, "Auftragnehmer", ref nodeAuftragnehmer, ref doc);

                        // Bearbeiter
                        XmlNode nodeAuftragnehmerBearbeiter;
                        // Same rule as the Verfasser Bearbeiter: a name at index 1 is required
                        // before anything else is read.
                        if (lstb.Value.Felder.ExistItem("Auftragnehmer.Bearbeiter.Name", 1))
                        {
                            nodeAuftragnehmerBearbeiter = doc.CreateElement("Bearbeiter");

                            // Name
                            SetTagValue(ref nodeAuftragnehmerBearbeiter, doc.CreateElement("Name"), lstb.Value.Felder["Auftragnehmer.Bearbeiter.Name"].Wert, null);

                            // Kennzeichnung
                            SetTagValue(ref nodeAuftragnehmerBearbeiter, doc.CreateElement("Kennzeichnung"), lstb.Value.Felder["Auftragnehmer.Bearbeiter.Kennzeichnung"].Wert, null);

                            // Kommunikation
                            GenKommNode(lstb, "Auftragnehmer.Bearbeiter", ref nodeAuftragnehmerBearbeiter, ref doc);

                            // Appended after the Auftragnehmer Komm, so it follows the contact
                            // block.
                            nodeAuftragnehmer.AppendChild(nodeAuftragnehmerBearbeiter);
                        }

                        // Referenz
                        GenReferenzNode(lstb, "Auftragnehmer.Referenz", ref nodeAuftragnehmer, ref doc);

                        // Ordnungsbegriff
                        XmlNode nodeAuftragnehmerOrdnungsbegriff = doc.CreateElement("Ordnungsbegriff");
                        // As with the Verfasser Ordnungsbegriff, either the art attribute or the
                        // text on the next line attaches the element, and with both empty it is
                        // dropped.
                        SetAttributValue(ref nodeAuftragnehmer, ref nodeAuftragnehmerOrdnungsbegriff, doc.CreateAttribute("art"), lstb.Value.Felder["Auftragnehmer.Ordnungsbegriff"].Eigenschaften["art"].Wert, null);
                        SetTagValue(ref nodeAuftragnehmer, nodeAuftragnehmerOrdnungsbegriff, lstb.Value.Felder["Auftragnehmer.Ordnungsbegriff"].Wert, null);

                        // AuftragnehmerInfo
                        strPrefix = "Auftragnehmer.AuftragnehmerInfo";
                        intIndex = 1;

                        // Scans AuftragnehmerInfo 1, 2, ... up to the first empty Wert, writing
                        // each entry as a sibling under Auftragnehmer.
                        if (!string.IsNullOrEmpty(lstb.Value.Felder[strPrefix, intIndex].Wert))
                        {
                            while (!string.IsNullOrEmpty(lstb.Value.Felder[strPrefix, intIndex].Wert))
                            {
                                XmlNode nodeAuftragnehmerInfo = doc.CreateElement("AuftragnehmerInfo");
                                // When typ is empty, the text call that follows still attaches the
                                // element, because the loop only runs for non-empty values.
                                SetAttributValue(ref nodeAuftragnehmer, ref nodeAuftragnehmerInfo, doc.CreateAttribute("typ"), lstb.Value.Felder[strPrefix, intIndex].Eigenschaften["typ"].Wert, null);
                                SetTagValue(ref nodeAuftragnehmer, nodeAuftragnehmerInfo, lstb.Value.Felder[strPrefix, intIndex].Wert, null);

                                intIndex++;
                            }
                        }
                    }

                    // BetroffenerFall
                    XmlNode nodeBetroffenerFall;
                    // BetroffenerFall is built when a Zeitraum or a Meldejahr entry exists at
                    // index 1. Other BetroffenerFall fields on their own do not cause it to be
                    // written.
                    if (lstb.Value.Felder.ExistItem("BetroffenerFall.Zeitraum", 1) || lstb.Value.Felder.ExistItem("BetroffenerFall.Meldejahr", 1))
                    {
                        nodeBetroffenerFall = doc.CreateElement("BetroffenerFall");
                        // Always attached through the namespace default, after Verfasser and any
                        // Auftragnehmer.
                        SetAttributValue(ref nodeKontrollmitteilung, ref nodeBetroffenerFall, doc.CreateAttribute("xmlns"), lstb.Value.Felder["BetroffenerFall"].Eigenschaften["xmlns"].Wert, "http://finkonsens.de/rms/kmv/base/v7");

                        // Vztr
                        SetTagValue(ref nodeBetroffenerFall, doc.CreateElement("Vztr"), lstb.Value.Felder["BetroffenerFall.Vztr"].Wert, null);

                        // Meldejahr
                        SetTagValue(ref nodeBetroffenerFall, doc.CreateElement("Meldejahr"), lstb.Value.Felder["BetroffenerFall.Meldejahr"].Wert, null);

                        // Zeitpunkt
                        SetTagValue(ref nodeBetroffenerFall, doc.CreateElement("Zeitpunkt"), lstb.Value.Felder["BetroffenerFall.Zeitpunkt"].Wert, null);

                        // Zeitraum
                        if (lstb.Value.Felder.ExistItem("BetroffenerFall.Zeitraum", 1))
                        {
                            // Zeitraum is attached only through its von and bis attributes. If
                            // both are empty, the element is dropped even though the Zeitraum item
                            // exists.
                            XmlNode nodeZeitraum = doc.CreateElement("Zeitraum");
                            // Only a non-empty von attaches Zeitraum here; bis on the next line
                            // attaches it on its own when von is empty.
                            SetAttributValue(ref nodeBetroffenerFall, ref nodeZeitraum, doc.CreateAttribute("von"), lstb.Value.Felder["BetroffenerFall.Zeitraum"].Eigenschaften["von"].Wert, null);
                            SetAttributValue(ref nodeBetroffenerFall, ref nodeZeitraum, doc.CreateAttribute("bis"), lstb.Value.Felder["BetroffenerFall.Zeitraum"].Eigenschaften["bis"].Wert, null);
                        }

                        // Steuerfall
                        XmlNode nodeSteuerfall = doc.CreateElement("Steuerfall");

                        // Ordnungsbegriff
                        XmlNode nodeOrdnungsbegriff = doc.CreateElement("Ordnungsbegriff");
                        // Text first, then the art attribute. Either one attaches Ordnungsbegriff
                        // to Steuerfall, and the second call only keeps it at the end of a node
                        // where it is the only child so far.
                        SetTagValue(ref nodeSteuerfall, nodeOrdnungsbegriff, lstb.Value.Felder["BetroffenerFall.Ordnungsbegriff"].Wert, null);
                        SetAttributValue(ref nodeSteuerfall, ref nodeOrdnungsbegriff, doc.CreateAttribute("art"), lstb.Value.Felder["BetroffenerFall.Ordnungsbegriff"].Eigenschaften["art"].Wert, null);

                        // BetroffenePerson
                        XmlNode nodeBetroffenePerson = doc.CreateElement("BetroffenePerson");

                        // NatPers
                        XmlNode nodeNatPers = doc.CreateElement("NatPers");
                        // Each of these attribute calls appends NatPers to BetroffenePerson once
                        // an attribute has a value. The unconditional append after them attaches
                        // it anyway, so NatPers is present even with no attributes.
                        SetAttributValue(ref nodeBetroffenePerson, ref nodeNatPers, doc.CreateAttribute("geschlecht"), lstb.Value.Felder["BetroffenerFall.NatPers"].Eigenschaften["geschlecht"].Wert, null);
                        SetAttributValue(ref nodeBetroffenePerson, ref nodeNatPers, doc.CreateAttribute("idNr"), lstb.Value.Felder["BetroffenerFall.NatPers"].Eigenschaften["idNr"].Wert, null);
                        SetAttributValue(ref nodeBetroffenePerson, ref nodeNatPers, doc.CreateAttribute("auskunftssperre"), lstb.Value.Felder["BetroffenerFall.NatPers"].Eigenschaften["auskunftssperre"].Wert, null);
                        SetAttributValue(ref nodeBetroffenePerson, ref nodeNatPers, doc.CreateAttribute("nationalitaet"), lstb.Value.Felder["BetroffenerFall.NatPers"].Eigenschaften["nationalitaet"].Wert, null);
                        SetAttributValue(ref nodeBetroffenePerson, ref nodeNatPers, doc.CreateAttribute("w-IdNr"), lstb.Value.Felder["BetroffenerFall.NatPers"].Eigenschaften["w-IdNr"].Wert, null);
                        // AppendChild on a node that is already a child moves it instead of
                        // copying it, so NatPers is not duplicated.
                        nodeBetroffenePerson.AppendChild(nodeNatPers);

                        // Name
                        SetTagValue(ref nodeNatPers, doc.CreateElement("Name"), lstb.Value.Felder["BetroffenerFall.NatPers.Name"].Wert, null);

                        // Vorname
                        SetTagValue(ref nodeNatPers, doc.CreateElement("Vorname"), lstb.Value.Felder["BetroffenerFall.NatPers.Vorname"].Wert, null);

                        // Blockname
                        XmlNode nodeBlockname = doc.CreateElement("Blockname");
                        SetTagValue(ref nodeNatPers, nodeBlockname, lstb.Value.Felder["BetroffenerFall.NatPers.Blockname"].Wert, null);
                        // Blockname is attached by its text or by its art attribute, whichever has
                        // content; the second call only moves it to the end of NatPers, where it
                        // already sits.
                        SetAttributValue(ref nodeNatPers, ref nodeBlockname, doc.CreateAttribute("art"), lstb.Value.Felder["BetroffenerFall.NatPers.Blockname"].Eigenschaften["art"].Wert, null);

                        // NamensVorsatz
                        SetTagValue(ref nodeNatPers, doc.CreateElement("NamensVorsatz"), lstb.Value.Felder["BetroffenerFall.NatPers.NamensVorsatz"].Wert, null);
                        
                        // NamensZusatz
                        SetTagValue(ref nodeNatPers, doc.CreateElement("NamensZusatz"), lstb.Value.Felder["BetroffenerFall.NatPers.NamensZusatz"].Wert, null);

                        // Titel
                        SetTagValue(ref nodeNatPers, doc.CreateElement("Titel"), lstb.Value.Felder["BetroffenerFall.NatPers.Titel"].Wert, null);

                        // Geburtsdaten
                        XmlNode nodeGeburtsdaten = doc.CreateElement("Geburtsdaten");
                        // Geburtsdaten is attached to NatPers only through this attribute call.
                        // Its Geburtsname, Ort, StaatISO and Land children therefore reach the
                        // output only when gebDat has a value.
                        SetAttributValue(ref nodeNatPers, ref nodeGeburtsdaten, doc.CreateAttribute("gebDat"), lstb.Value.Felder["BetroffenerFall.NatPers.Geburtsdaten"].Eigenschaften["gebDat"].Wert, null);

                        // Geburtsname
                        XmlNode nodeGeburtsname = doc.CreateElement("Geburtsname");

                        // Name
                        SetTagValue(ref nodeGeburtsname, doc.CreateElement("Name"), lstb.Value.Felder["BetroffenerFall.NatPers.Geburtsdaten.Name"].Wert, null);

                        // NamensVorsatz
                        SetTagValue(ref nodeGeburtsname, doc.CreateElement("NamensVorsatz"), lstb.Value.Felder["BetroffenerFall.NatPers.Geburtsdaten.NamensVorsatz"].Wert, null);

                        // NamensZusatz
                        SetTagValue(ref nodeGeburtsname, doc.CreateElement("NamensZusatz"), lstb.Value.Felder["BetroffenerFall.NatPers.Geburtsdaten.NamensZusatz"].Wert, null);

                        // Geburtsname is added only when at least one of its three name parts was
                        // written, which keeps an empty element out. It is placed before Ort
                        // because Ort is appended later.
                        if (nodeGeburtsname.HasChildNodes)
                            nodeGeburtsdaten.AppendChild(nodeGeburtsname);

                        // Ort
                        SetTagValue(ref nodeGeburtsdaten, doc.CreateElement("Ort"), lstb.Value.Felder["BetroffenerFall.NatPers.Geburtsdaten.Ort"].Wert, null);

                        // StaatISO
                        SetTagValue(ref nodeGeburtsdaten, doc.CreateElement("StaatISO"), lstb.Value.Felder["BetroffenerFall.NatPers.Geburtsdaten.StaatISO"].Wert, null);

                        // Land
                        SetTagValue(ref nodeGeburtsdaten, doc.CreateElement("Land"), lstb.Value.Felder["BetroffenerFall.NatPers.Geburtsdaten.Land"].Wert, null);

                        // FamStand
                        strPrefix = "BetroffenerFall.NatPers.FamStand";
                        // strPrefix serves as a stem here: entry n reads Familienstand,
                        // Ereigniszeitpunkt, FamilienstandBeginn and FamilienstandEnde, each at
                        // index n.
                        intIndex = 1;

                        // The scan is keyed on Familienstand alone. An entry whose Familienstand
                        // is empty ends the loop even if its dates are set, and later entries are
                        // not read.
                        if (!string.IsNullOrEmpty(lstb.Value.Felder[strPrefix + ".Familienstand", intIndex].Wert))
                        {
                            while (!string.IsNullOrEmpty(lstb.Value.Felder[strPrefix + ".Familienstand", intIndex].Wert))
                            {
                                XmlNode nodeFamStand = doc.CreateElement("FamStand");

                                // Ereigniszeitpunkt
                                SetTagValue(ref nodeFamStand, doc.CreateElement("Ereigniszeitpunkt"), lstb.Value.Felder[strPrefix + ".Ereigniszeitpunkt", intIndex].Wert, null);

                                // Familienstand
                                SetTagValue(ref nodeFamStand, doc.CreateElement("Familienstand"), lstb.Value.Felder[strPrefix + ".Familienstand", intIndex].Wert, null);

                                // FamilienstandBeginn
                                SetTagValue(ref nodeFamStand, doc.CreateElement("FamilienstandBeginn"), lstb.Value.Felder[strPrefix + ".FamilienstandBeginn", intIndex].Wert, null);

                                // FamilienstandEnde
                                SetTagValue(ref nodeFamStand, doc.CreateElement("FamilienstandEnde"), lstb.Value.Felder[strPrefix + ".FamilienstandEnde", intIndex].Wert, null);

                                // Appended on every pass; the loop condition ensures that at least
                                // Familienstand is inside.
                                nodeNatPers.AppendChild(nodeFamStand);

                                intIndex++;
                            }
                        }

                        // AuswanderDat
                        SetTagValue(ref nodeNatPers, doc.CreateElement("AuswanderDat"), lstb.Value.Felder["BetroffenerFall.NatPers.AuswanderDat"].Wert, null);

                        // SterbeDat
                        SetTagValue(ref nodeNatPers, doc.CreateElement("SterbeDat"), lstb.Value.Felder["BetroffenerFall.NatPers.SterbeDat"].Wert, null);

                        // PersonInfo
                        strPrefix = "BetroffenerFall.NatPers.PersonInfo";
                        intIndex = 1;

                        // PersonInfo entries 1, 2, ... up to the first empty Wert, each a sibling
                        // under NatPers after SterbeDat.
                        if (!string.IsNullOrEmpty(lstb.Value.Felder[strPrefix, intIndex].Wert))
                        {
                            while (!string.IsNullOrEmpty(lstb.Value.Felder[strPrefix, intIndex].Wert))
                            {
                                XmlNode nodePersonInfo = doc.CreateElement("PersonInfo");
                                // When typ is empty, the text call below still attaches
                                // PersonInfo, because the loop only runs for entries with a value.
                                SetAttributValue(ref nodeNatPers, ref nodePersonInfo, doc.CreateAttribute("typ"), lstb.Value.Felder[strPrefix, intIndex].Eigenschaften["typ"].Wert, null);
                                SetTagValue(ref nodeNatPers, nodePersonInfo, lstb.Value.Felder[strPrefix, intIndex].Wert, null);

                                intIndex++;
                            }
                        }

                        // Religion
                        strPrefix = "BetroffenerFall.NatPers.Religion";
                        intIndex = 1;

                        // Religion entries are scanned with ExistItem instead of by Wert, because
                        // a Religion element carries its data in the schluessel attribute and in
                        // child dates rather than in its own text.
                        if (lstb.Value.Felder.ExistItem(strPrefix, intIndex))
                        {
                            while (lstb.Value.Felder.ExistItem(strPrefix, intIndex))
                            {
                                XmlNode nodeReligion = doc.CreateElement("Religion");
                                // Religion reaches NatPers only through this call, so an entry
                                // with an empty schluessel is left out together with its dates.
                                // The dates are appended into the node afterwards through the same
                                // reference.
                                SetAttributValue(ref nodeNatPers, ref nodeReligion, doc.CreateAttribute("schluessel"), lstb.Value.Felder["BetroffenerFall.NatPers.Religion", intIndex].Eigenschaften["schluessel"].Wert, null);

                                // BeginnDatum
                                SetTagValue(ref nodeReligion, doc.CreateElement("BeginnDatum"), lstb.Value.Felder["BetroffenerFall.NatPers.Religion.BeginnDatum", intIndex].Wert, null);

                                // EndeDatum
                                SetTagValue(ref nodeReligion, doc.CreateElement("EndeDatum"), lstb.Value.Felder["BetroffenerFall.NatPers.Religion.EndeDatum", intIndex].Wert, null);

                                // Ereigniszeitpunkt
                                SetTagValue(ref nodeReligion, doc.CreateElement("Ereigniszeitpunkt"), lstb.Value.Felder["BetroffenerFall.NatPers.Religion.Ereigniszeitpunkt", intIndex].Wert, null);

                                intIndex++;
                            }
                        }

                        // EhegIdNr
                        SetTagValue(ref nodeNatPers, doc.CreateElement("EhegIdNr"), lstb.Value.Felder["BetroffenerFall.NatPers.EhegIdNr"].Wert, null);

                        // Adresse
                        GenAdresse(lstb, "BetroffenerFall.Adresse", ref nodeBetroffenePerson, ref doc, "letztBekannteAdr", 1);

                        // InfoAdresse
                        strPrefix = "BetroffenerFall.InfoAdresse";
                        intIndex = 1;

                        // InfoAdresse entries n = 1, 2, ... are read while the InfoAdresse item
                        // exists at n; they are placed after the main Adresse written just above.
                        if (lstb.Value.Felder.ExistItem(strPrefix, intIndex))
                        {
                            while (lstb.Value.Felder.ExistItem(strPrefix, intIndex))
                            {
                                XmlNode nodeInfoAdresse = doc.CreateElement("InfoAdresse");

                                // InfoAdresse is attached only here, so it appears only when its
                                // typ has a value. Otherwise the address built into it below is
                                // not part of the output.
                                SetAttributValue(ref nodeBetroffenePerson, ref nodeInfoAdresse, doc.CreateAttribute("typ"), lstb.Value.Felder["BetroffenerFall.InfoAdresse", intIndex].Eigenschaften["typ"].Wert, null);

                                // An empty attribut makes GenAdresse wrap the fields in an Adresse
                                // element with no attribute. intIndex picks entry n of every
                                // address field under the InfoAdresse prefix.
                                GenAdresse(lstb, "BetroffenerFall.InfoAdresse", ref nodeInfoAdresse, ref doc, "", intIndex);

                                intIndex++;
                            }
                        }

                        // BetroffenePerson goes into Steuerfall after all its children are built,
                        // and comes after the Ordnungsbegriff of Steuerfall.
                        nodeSteuerfall.AppendChild(nodeBetroffenePerson);

                        // Steuerfall follows Vztr, Meldejahr, Zeitpunkt and Zeitraum in
                        // BetroffenerFall and comes before EmpfaengerFA and the lists below.
                        nodeBetroffenerFall.AppendChild(nodeSteuerfall);

                        // Empfaenger FA
                        SetTagValue(ref nodeBetroffenerFall, doc.CreateElement("EmpfaengerFA"), lstb.Value.Felder["BetroffenerFall.EmpfaengerFA"].Wert, null);

                        // Steuerarten
                        strPrefix = "BetroffenerFall.Steuerart";
                        intIndex = 1;

                        // Steuerart entries 1, 2, ... up to the first empty value; each is a plain
                        // text element appended straight to BetroffenerFall.
                        if (!string.IsNullOrEmpty(lstb.Value.Felder[strPrefix, intIndex].Wert))
                        {
                            while (!string.IsNullOrEmpty(lstb.Value.Felder[strPrefix, intIndex].Wert))
                            {
                                XmlNode nodeSteuerart = doc.CreateElement("Steuerart");
                                // The text is non-empty inside the loop, so each Steuerart is
                                // always appended.
                                SetTagValue(ref nodeBetroffenerFall, nodeSteuerart, lstb.Value.Felder[strPrefix, intIndex].Wert, null);

                                intIndex++;
                            }
                        }

                        // ZusatzInfo
                        strPrefix = "BetroffenerFall.ZusatzInfo";
                        intIndex = 1;

                        // ZusatzInfo entries follow the Steuerart elements and use the same
                        // first-empty stop.
                        if (!string.IsNullOrEmpty(lstb.Value.Felder[strPrefix, intIndex].Wert))
                        {
                            while (!string.IsNullOrEmpty(lstb.Value.Felder[strPrefix, intIndex].Wert))
                            {
                                XmlNode nodeZusatzInfo = doc.CreateElement("ZusatzInfo");
                                // An empty typ leaves the attribute off; the text call that
                                // follows still attaches the element.
                                SetAttributValue(ref nodeBetroffenerFall, ref nodeZusatzInfo, doc.CreateAttribute("typ"), lstb.Value.Felder[strPrefix, intIndex].Eigenschaften["typ"].Wert, null);
                                SetTagValue(ref nodeBetroffenerFall, nodeZusatzInfo, lstb.Value.Felder[strPrefix, intIndex].Wert, null);

                                intIndex++;
                            }
                        }
                    }

                    // LST
                    XmlNode nodeLST = doc.CreateElement("LST");
                    // LST is attached to Kontrollmitteilung by the first of these calls, because
                    // the namespace default guarantees a value. Each further attribute call
                    // appends it again, which leaves it at the end where it already is.
                    SetAttributValue(ref nodeKontrollmitteilung, ref nodeLST, doc.CreateAttribute("xmlns"), lstb.Value.Felder["LST"].Eigenschaften["xmlns"].Wert, "http://finkonsens.de/rms/kmv/lst/v2");
                    SetAttributValue(ref nodeKontrollmitteilung, ref nodeLST, doc.CreateAttribute("xmlns:xsi"), lstb.Value.Felder["LST"].Eigenschaften["xmlns"].Wert, "http://www.w3.org/2001/XMLSchema-instance");
                    SetAttributValue(ref nodeKontrollmitteilung, ref nodeLST, doc.CreateAttribute("version"), lstb.Value.Felder["LST"].Eigenschaften["version"].Wert, "2");

                    // Besteuerungsgrundlage
                    XmlNode nodeBesteuerungsgrundlage = doc.CreateElement("Besteuerungsgrundlage");

                    // AnzahlU
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("AnzahlU"), lstb.Value.Felder["Besteuerungsgrundlage.AnzahlU"].Wert, null);

                    // BruttoArbLohn
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("BruttoArbLohn"), lstb.Value.Felder["Besteuerungsgrundlage.BruttoArbLohn"].Wert, null);

                    // LSteuer
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("LSteuer"), lstb.Value.Felder["Besteuerungsgrundlage.LSteuer"].Wert, null);

                    // Soli
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("Soli"), lstb.Value.Felder["Besteuerungsgrundlage.Soli"].Wert, null);

                    // ArbnKiSteuer
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("ArbnKiSteuer"), lstb.Value.Felder["Besteuerungsgrundlage.ArbnKiSteuer"].Wert, null);

                    // EhegKiSteuer
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("EhegKiSteuer"), lstb.Value.Felder["Besteuerungsgrundlage.EhegKiSteuer"].Wert, null);

                    // VBez
                    strPrefix = "Besteuerungsgrundlage.VBez";
                    intIndex = 1;

                    // VBez entries 1, 2, ... up to the first empty text. Each becomes a text
                    // element with up to five attributes, written after EhegKiSteuer.
                    if (!string.IsNullOrEmpty(lstb.Value.Felder[strPrefix, intIndex].Wert))
                    {
                        while (!string.IsNullOrEmpty(lstb.Value.Felder[strPrefix, intIndex].Wert))
                        {
                            XmlNode nodeVBez = doc.CreateElement("VBez");
                            // The text is non-empty in the loop, so this call attaches VBez. The
                            // attribute calls that follow only add the attributes that have values
                            // and keep VBez last.
                            SetTagValue(ref nodeBesteuerungsgrundlage, nodeVBez, lstb.Value.Felder["Besteuerungsgrundlage.VBez", intIndex].Wert, null);
                            // Empty attributes are simply omitted; they never detach an element
                            // that the text call already attached.
                            SetAttributValue(ref nodeBesteuerungsgrundlage, ref nodeVBez, doc.CreateAttribute("jahr"), lstb.Value.Felder["Besteuerungsgrundlage.VBez", intIndex].Eigenschaften["jahr"].Wert, null);
                            SetAttributValue(ref nodeBesteuerungsgrundlage, ref nodeVBez, doc.CreateAttribute("beginn"), lstb.Value.Felder["Besteuerungsgrundlage.VBez", intIndex].Eigenschaften["beginn"].Wert, null);
                            SetAttributValue(ref nodeBesteuerungsgrundlage, ref nodeVBez, doc.CreateAttribute("ende"), lstb.Value.Felder["Besteuerungsgrundlage.VBez", intIndex].Eigenschaften["ende"].Wert, null);
                            SetAttributValue(ref nodeBesteuerungsgrundlage, ref nodeVBez, doc.CreateAttribute("bmgfreibetrag"), lstb.Value.Felder["Besteuerungsgrundlage.VBez", intIndex].Eigenschaften["bmgfreibetrag"].Wert, null);
                            SetAttributValue(ref nodeBesteuerungsgrundlage, ref nodeVBez, doc.CreateAttribute("einmversbezug"), lstb.Value.Felder["Besteuerungsgrundlage.VBez", intIndex].Eigenschaften["einmversbezug"].Wert, null);

                            intIndex++;
                        }
                    }

                    // ErmStVBezMKalJahr
                    strPrefix = "Besteuerungsgrundlage.ErmStVBezMKalJahr";
                    intIndex = 1;

                    // ErmStVBezMKalJahr entries use the same pattern: text first, then an optional
                    // jahr attribute, stopping at the first empty text.
                    if (!string.IsNullOrEmpty(lstb.Value.Felder[strPrefix, intIndex].Wert))
                    {
                        while (!string.IsNullOrEmpty(lstb.Value.Felder[strPrefix, intIndex].Wert))
                        {
                            XmlNode nodeErmStVBezMKalJahr = doc.CreateElement("ErmStVBezMKalJahr");
                            SetTagValue(ref nodeBesteuerungsgrundlage, nodeErmStVBezMKalJahr, lstb.Value.Felder["Besteuerungsgrundlage.ErmStVBezMKalJahr", intIndex].Wert, null);
                            // With jahr empty, the element stays in place with no attribute.
                            SetAttributValue(ref nodeBesteuerungsgrundlage, ref nodeErmStVBezMKalJahr, doc.CreateAttribute("jahr"), lstb.Value.Felder["Besteuerungsgrundlage.ErmStVBezMKalJahr", intIndex].Eigenschaften["jahr"].Wert, null);

                            intIndex++;
                        }
                    }

                    // ErmStBetrMKalJahr
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("ErmStBetrMKalJahr"), lstb.Value.Felder["Besteuerungsgrundlage.ErmStBetrMKalJahr"].Wert, null);

                    // LeistungenProgVorbeh
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("LeistungenProgVorbeh"), lstb.Value.Felder["Besteuerungsgrundlage.LeistungenProgVorbeh"].Wert, null);

                    // KurzArbGeld
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("KurzArbGeld"), lstb.Value.Felder["Besteuerungsgrundlage.KurzArbGeld"].Wert, null);

                    // StFreiArbLohnDBA
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("StFreiArbLohnDBA"), lstb.Value.Felder["Besteuerungsgrundlage.StFreiArbLohnDBA"].Wert, null);

                    // StFreiArbLohnATE
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("StFreiArbLohnATE"), lstb.Value.Felder["Besteuerungsgrundlage.StFreiArbLohnATE"].Wert, null);

                    // StFreiArbgLeistg
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("StFreiArbgLeistg"), lstb.Value.Felder["Besteuerungsgrundlage.StFreiArbgLeistg"].Wert, null);

                    // PauschArbgLeistg
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("PauschArbgLeistg"), lstb.Value.Felder["Besteuerungsgrundlage.PauschArbgLeistg"].Wert, null);

                    // StFreiVerpfleg
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("StFreiVerpfleg"), lstb.Value.Felder["Besteuerungsgrundlage.StFreiVerpfleg"].Wert, null);

                    // StFreiDopHaushalt
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("StFreiDopHaushalt"), lstb.Value.Felder["Besteuerungsgrundlage.StFreiDopHaushalt"].Wert, null);

                    // ArbgAnteilRenVers
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("ArbgAnteilRenVers"), lstb.Value.Felder["Besteuerungsgrundlage.ArbgAnteilRenVers"].Wert, null);

                    // ArbgAnteilBerufsVers
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("ArbgAnteilBerufsVers"), lstb.Value.Felder["Besteuerungsgrundlage.ArbgAnteilBerufsVers"].Wert, null);

                    // ArbnAnteilRenVers
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("ArbnAnteilRenVers"), lstb.Value.Felder["Besteuerungsgrundlage.ArbnAnteilRenVers"].Wert, null);

                    // ArbnAnteilBerufsVers
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("ArbnAnteilBerufsVers"), lstb.Value.Felder["Besteuerungsgrundlage.ArbnAnteilBerufsVers"].Wert, null);

                    // StFreiGeKrankVers
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("StFreiGeKrankVers"), lstb.Value.Felder["Besteuerungsgrundlage.StFreiGeKrankVers"].Wert, null);

                    // StFreiPrKrankVers
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("StFreiPrKrankVers"), lstb.Value.Felder["Besteuerungsgrundlage.StFreiPrKrankVers"].Wert, null);

                    // StFreiGePflegeVers
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("StFreiGePflegeVers"), lstb.Value.Felder["Besteuerungsgrundlage.StFreiGePflegeVers"].Wert, null);

                    // ArbnAnteilKrankVers
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("ArbnAnteilKrankVers"), lstb.Value.Felder["Besteuerungsgrundlage.ArbnAnteilKrankVers"].Wert, null);

                    // ArbnAnteilPflegVers
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("ArbnAnteilPflegVers"), lstb.Value.Felder["Besteuerungsgrundlage.ArbnAnteilPflegVers"].Wert, null);

                    // ArbnAnteilArblVers
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("ArbnAnteilArblVers"), lstb.Value.Felder["Besteuerungsgrundlage.ArbnAnteilArblVers"].Wert, null);

                    // BeitrPrKrankVers
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("BeitrPrKrankVers"), lstb.Value.Felder["Besteuerungsgrundlage.BeitrPrKrankVers"].Wert, null);

                    // FreibetragDbaTuerkei
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("FreibetragDbaTuerkei"), lstb.Value.Felder["Besteuerungsgrundlage.FreibetragDbaTuerkei"].Wert, null);

                    // Grossbuchstaben
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("Grossbuchstaben"), lstb.Value.Felder["Besteuerungsgrundlage.Grossbuchstaben"].Wert, null);

                    // Kammerbeitrag
                    strPrefix = "Besteuerungsgrundlage.Kammerbeitrag";
                    intIndex = 1;

                    // Kammerbeitrag entries come after Grossbuchstaben, each with its text and an
                    // optional bundesland attribute.
                    if (!string.IsNullOrEmpty(lstb.Value.Felder[strPrefix, intIndex].Wert))
                    {
                        while (!string.IsNullOrEmpty(lstb.Value.Felder[strPrefix, intIndex].Wert))
                        {
                            XmlNode nodeKammerbeitrag = doc.CreateElement("Kammerbeitrag");
                            SetTagValue(ref nodeBesteuerungsgrundlage, nodeKammerbeitrag, lstb.Value.Felder["Besteuerungsgrundlage.Kammerbeitrag", intIndex].Wert, null);
                            // An empty bundesland leaves the attribute off, and the element
                            // remains attached through its text.
                            SetAttributValue(ref nodeBesteuerungsgrundlage, ref nodeKammerbeitrag, doc.CreateAttribute("bundesland"), lstb.Value.Felder["Besteuerungsgrundlage.Kammerbeitrag", intIndex].Eigenschaften["bundesland"].Wert, null);

                            intIndex++;
                        }
                    }

                    // ArbnAnteilWBUmlage
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("ArbnAnteilWBUmlage"), lstb.Value.Felder["Besteuerungsgrundlage.ArbnAnteilWBUmlage"].Wert, null);

                    // ArbgAnteilZusatzVers
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("ArbgAnteilZusatzVers"), lstb.Value.Felder["Besteuerungsgrundlage.ArbgAnteilZusatzVers"].Wert, null);

                    // ArbnAnteilZusatzVers
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("ArbnAnteilZusatzVers"), lstb.Value.Felder["Besteuerungsgrundlage.ArbnAnteilZusatzVers"].Wert, null);

                    // AnzahlArbTag
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("AnzahlArbTag"), lstb.Value.Felder["Besteuerungsgrundlage.AnzahlArbTag"].Wert, null);

                    // StFreiFahrtKAusw
                    SetTagValue(ref nodeBesteuerungsgrundlage, doc.CreateElement("StFreiFahrtKAusw"), lstb.Value.Felder["Besteuerungsgrundlage.StFreiFahrtKAusw"].Wert, null);

                    // NErmStVBezMKalJahr
                    strPrefix = "Besteuerungsgrundlage.NErmStVBezMKalJahr";
                    intIndex = 1;

                    // NErmStVBezMKalJahr follows StFreiFahrtKAusw and is scanned the same way as
                    // ErmStVBezMKalJahr.
                    if (!string.IsNullOrEmpty(lstb.Value.Felder[strPrefix, intIndex].Wert))
                    {
                        while (!string.IsNullOrEmpty(lstb.Value.Felder[strPrefix, intIndex].Wert))
                        {
                            XmlNode nodeNErmStVBezMKalJahr = doc.CreateElement("NErmStVBezMKalJahr");
                            SetTagValue(ref nodeBesteuerungsgrundlage, nodeNErmStVBezMKalJahr, lstb.Value.Felder["Besteuerungsgrundlage.NErmStVBezMKalJahr", intIndex].Wert, null);
                            SetAttributValue(ref nodeBesteuerungsgrundlage, ref nodeNErmStVBezMKalJahr, doc.CreateAttribute("jahr"), lstb.Value.Felder["Besteuerungsgrundlage.NErmStVBezMKalJahr", intIndex].Eigenschaften["jahr"].Wert, null);

                            intIndex++;
                        }
                    }

                    // Wert
                    strPrefix = "Besteuerungsgrundlage.Wert";
                    intIndex = 1;

                    // Wert entries come near the end of Besteuerungsgrundlage; each carries an
                    // optional name attribute.
                    if (!string.IsNullOrEmpty(lstb.Value.Felder[strPrefix, intIndex].Wert))
                    {
                        while (!string.IsNullOrEmpty(lstb.Value.Felder[strPrefix, intIndex].Wert))
                        {
                            XmlNode nodeWert = doc.CreateElement("Wert");
                            SetTagValue(ref nodeBesteuerungsgrundlage, nodeWert, lstb.Value.Felder["Besteuerungsgrundlage.Wert", intIndex].Wert, null);
                            // With name empty the element stays attached through its text and
                            // carries no attribute.
                            SetAttributValue(ref nodeBesteuerungsgrundlage, ref nodeWert, doc.CreateAttribute("name"), lstb.Value.Felder["Besteuerungsgrundlage.Wert", intIndex].Eigenschaften["name"].Wert, null);

                            intIndex++;
                        }
                    }

                    // Text
                    strPrefix = "Besteuerungsgrundlage.Text";
                    intIndex = 1;

                    // Text entries are the last repeating group in Besteuerungsgrundlage and are
                    // scanned to the first empty text.
                    if (!string.IsNullOrEmpty(lstb.Value.Felder[strPrefix, intIndex].Wert))
                    {
                        while (!string.IsNullOrEmpty(lstb.Value.Felder[strPrefix, intIndex].Wert))
                        {
                            XmlNode nodeText = doc.CreateElement("Text");
                            SetTagValue(ref nodeBesteuerungsgrundlage, nodeText, lstb.Value.Felder["Besteuerungsgrundlage.Text", intIndex].Wert, null);
                            SetAttributValue(ref nodeBesteuerungsgrundlage, ref nodeText, doc.CreateAttribute("name"), lstb.Value.Felder["Besteuerungsgrundlage.Text", intIndex].Eigenschaften["name"].Wert, null);

                            intIndex++;
                        }
                    }

                    // Besteuerungsgrundlage is appended to LST after all its children, even when
                    // none of them had a value.
                    nodeLST.AppendChild(nodeBesteuerungsgrundlage);

                    // Besteuerungsmerkmale
                    XmlNode nodeBesteuerungsmerkmale = doc.CreateElement("Besteuerungsmerkmale");

                    // ELStAM
                    for (int i = 1; i <= 24; i++)
                    {
                        // Unlike the scans above, this loop checks every index from 1 to 24 and
                        // skips gaps. Example: gueltig_ab set at 1 and 3 only gives ELStAM
                        // elements for 1 and 3. The same index i picks Steuerklasse, Kinder and
                        // the other fields of that entry.
                        if (!string.IsNullOrEmpty(lstb.Value.Felder["ELStAM", i].Eigenschaften["gueltig_ab"].Wert))
                        {
                            XmlNode nodeELStAM = doc.CreateElement("ELStAM");
                            // gueltig_ab is known to be non-empty here, so this call attaches
                            // ELStAM to Besteuerungsmerkmale before its children are filled.
                            SetAttributValue(ref nodeBesteuerungsmerkmale, ref nodeELStAM, doc.CreateAttribute("gueltig_ab"), lstb.Value.Felder["ELStAM", i].Eigenschaften["gueltig_ab"].Wert, null);

                            // Steuerklasse
                            XmlNode nodeSteuerklasse = doc.CreateElement("Steuerklasse");
                            // Steuerklasse is attached by its text or by the faktor attribute on
                            // the next line, whichever has a value.
                            SetTagValue(ref nodeELStAM, nodeSteuerklasse, lstb.Value.Felder["Steuerklasse", i].Wert, null);
                            SetAttributValue(ref nodeELStAM, ref nodeSteuerklasse, doc.CreateAttribute("faktor"), lstb.Value.Felder["Steuerklasse", i].Eigenschaften["faktor"].Wert, null);

                            // Kinder
                            if (!string.IsNullOrEmpty(lstb.Value.Felder["Kinder", i].Wert))
                            {
                                SetTagValue(ref nodeELStAM, doc.CreateElement("Kinder"), lstb.Value.Felder["Kinder", i].Wert, null);
                            }

                            // Kirchensteuerabzug
                            if (!string.IsNullOrEmpty(lstb.Value.Felder["Kirchensteuerabzug", i].Eigenschaften["konfession"].Wert))
                            {
                                // Kirchensteuerabzug has no text and exists only through its two
                                // attributes. It is skipped entirely when konfession is empty,
                                // even if ehegkonfession is set.
                                XmlNode nodekirchensteuerabzug = doc.CreateElement("Kirchensteuerabzug");
                                SetAttributValue(ref nodeELStAM, ref nodekirchensteuerabzug, doc.CreateAttribute("konfession"), lstb.Value.Felder["Kirchensteuerabzug", i].Eigenschaften["konfession"].Wert, null);
                                SetAttributValue(ref nodeELStAM, ref nodekirchensteuerabzug, doc.CreateAttribute("ehegkonfession"), lstb.Value.Felder["Kirchensteuerabzug", i].Eigenschaften["ehegkonfession"].Wert, null);
                            }

                            // Steuerfreibetrag
                            if (!string.IsNullOrEmpty(lstb.Value.Felder["Steuerfreibetrag", i].Eigenschaften["jahr"].Wert))
                            {
                                // Steuerfreibetrag depends on jahr: monat, woche and tag are
                                // written only alongside a jahr value, and any of them may be
                                // missing.
                                XmlNode nodeSteuerfreibetrag = doc.CreateElement("Steuerfreibetrag");
                                SetAttributValue(ref nodeELStAM, ref nodeSteuerfreibetrag, doc.CreateAttribute("jahr"), lstb.Value.Felder["Steuerfreibetrag", i].Eigenschaften["jahr"].Wert, null);
                                SetAttributValue(ref nodeELStAM, ref nodeSteuerfreibetrag, doc.CreateAttribute("monat"), lstb.Value.Felder["Steuerfreibetrag", i].Eigenschaften["monat"].Wert, null);
                                SetAttributValue(ref nodeELStAM, ref nodeSteuerfreibetrag, doc.CreateAttribute("woche"), lstb.Value.Felder["Steuerfreibetrag", i].Eigenschaften["woche"].Wert, null);
                                SetAttributValue(ref nodeELStAM, ref nodeSteuerfreibetrag, doc.CreateAttribute("tag"), lstb.Value.Felder["Steuerfreibetrag", i].Eigenschaften["tag"].Wert, null);
                            }

                            // Hinzurechnungsbetrag
                            if (!string.IsNullOrEmpty(lstb.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["jahr"].Wert))
                            {
                                // Same rule as Steuerfreibetrag: without jahr, the other three
                                // amounts are not written.
                                XmlNode nodeHinzurechnungsbetrag = doc.CreateElement("Hinzurechnungsbetrag");
                                SetAttributValue(ref nodeELStAM, ref nodeHinzurechnungsbetrag, doc.CreateAttribute("jahr"), lstb.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["jahr"].Wert, null);
                                SetAttributValue(ref nodeELStAM, ref nodeHinzurechnungsbetrag, doc.CreateAttribute("monat"), lstb.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["monat"].Wert, null);
                                SetAttributValue(ref nodeELStAM, ref nodeHinzurechnungsbetrag, doc.CreateAttribute("woche"), lstb.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["woche"].Wert, null);
                                SetAttributValue(ref nodeELStAM, ref nodeHinzurechnungsbetrag, doc.CreateAttribute("tag"), lstb.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["tag"].Wert, null);
                            }

                            // BeitrPkv
                            if (!string.IsNullOrEmpty(lstb.Value.Felder["BeitrPkv", i].Wert))
                            {
                                // Written only when BeitrPkv has a value, after the optional
                                // Hinzurechnungsbetrag.
                                SetTagValue(ref nodeELStAM, doc.CreateElement("BeitrPkv"), lstb.Value.Felder["BeitrPkv", i].Wert, null);
                            }

                            // BeitrPkvBasis
                            if (!string.IsNullOrEmpty(lstb.Value.Felder["BeitrPkvBasis", i].Wert))
                            {
                                SetTagValue(ref nodeELStAM, doc.CreateElement("BeitrPkvBasis"), lstb.Value.Felder["BeitrPkvBasis", i].Wert, null);
                            }

                            // ELStAM was already attached through gueltig_ab. This append moves it
                            // to the end of Besteuerungsmerkmale, where it already is.
                            nodeBesteuerungsmerkmale.AppendChild(nodeELStAM);
                        }
                    }
                    // Besteuerungsmerkmale is added after Besteuerungsgrundlage even when no
                    // ELStAM entry qualified. OriginalXML text is then escaped by InnerText, not
                    // inserted as markup.
                    nodeLST.AppendChild(nodeBesteuerungsmerkmale);

                    // OriginalXML
                    SetTagValue(ref nodeKontrollmitteilung, doc.CreateElement("OriginalXML"), lstb.Value.Felder["Kontrollmitteilung.OriginalXML"].Wert, null);
                }
            }

            // InnerXml serializes the declaration and every attached node. Nodes that were created
            // but never attached are not in it.
            if (doc.InnerXml.Length > 0)
            {
                // The declaration names UTF-8, but the result is a .NET string; the byte encoding
                // is set only when a caller writes it out.
                _xmlString = doc.InnerXml;

                if (!string.IsNullOrEmpty(_xmlString))
                {
                    // Success means only that non-empty markup was stored; the content is not
                    // checked against any schema here.
                    blnSuccess = true;
                }
            }

            return blnSuccess;
        }

        /// <summary>
        /// Writes one address for entry idx of the fields under preFix. Whether Hausnummer or PLZ
        /// exists, whether any Postfach field exists, and whether either GK field exists decide
        /// which blocks are built; with none of them, nothing is appended. attribut picks the
        /// wrapper: null puts StrAdresse straight under parentNode, an empty string wraps it in
        /// Adresse with no attribute, and any other name adds that attribute from the preFix entry.
        /// </summary>
        private void GenAdresse(KeyValuePair<string, LStB> lstb, string preFix, ref XmlNode parentNode, ref XmlDocument doc, string attribut, int idx)
        {
            // StrAdresse
            bool blnHausNr = lstb.Value.Felder.ExistItem(preFix + ".StrAdresse.Hausnummer", idx);
            bool blnPLZ = lstb.Value.Felder.ExistItem(preFix + ".StrAdresse.PLZ", idx);
            // Only Hausnummer and PLZ trigger the street block. Ort, Str, HNrZusatz or
            // Adressergaenzung on their own are not written.
            bool blnStrAdr = blnHausNr | blnPLZ;

            // PostfachAdresse
            bool blnAdrPF = lstb.Value.Felder.ExistItem(preFix + ".PostfachAdresse.Postfach", idx);
            bool blnAdrPFPLZ = lstb.Value.Felder.ExistItem(preFix + ".PostfachAdresse.PostfachPLZ", idx);
            bool blnAdrPFOrt = lstb.Value.Felder.ExistItem(preFix + ".PostfachAdresse.PostfachOrt", idx);
            // Any one of the three Postfach items is enough to build the PostfachAdresse block.
            bool blnPFAdr = blnAdrPF | blnAdrPFPLZ | blnAdrPFOrt;
            
            // GKAdresse
            bool blnGKPLZ = lstb.Value.Felder.ExistItem(preFix + ".GKAdresse.GKPLZ", idx);
            bool blnGKOrt = lstb.Value.Felder.ExistItem(preFix + ".GKAdresse.GKOrt", idx);
            // Either GK item is enough to build the GKAdresse block.
            bool blnGKAdr = blnGKPLZ | blnGKOrt;

            // With no trigger at all, parentNode is left unchanged; callers that attached an empty
            // container beforehand keep it empty.
            if (blnStrAdr | blnPFAdr | blnGKAdr)
            {
                XmlNode nodeAdresse = null;

                // A null attribut means no Adresse wrapper at all, unlike an empty string, which
                // still creates one.
                if (attribut != null)
                {
                    // Create Adresse
                    nodeAdresse = doc.CreateElement("Adresse");

                    // Letzte bekannte Adresse
                    if (!string.IsNullOrEmpty(attribut))
                    {
                        // If the attribute has a value, this call already attaches the wrapper to
                        // parentNode; the append at the end only moves it to the last position.
                        SetAttributValue(ref parentNode, ref nodeAdresse, doc.CreateAttribute(attribut), lstb.Value.Felder[preFix, idx].Eigenschaften[attribut].Wert, null);
                    }
                }

                // Create StrAdresse
                XmlNode nodeStrAdresse = doc.CreateElement("StrAdresse");

                // StrAdresse is created in every case, but gets its own street fields only when
                // Hausnummer or PLZ exists.
                if (blnStrAdr)
                {
                    // Hausnummer
                    SetTagValue(ref nodeStrAdresse, doc.CreateElement("Hausnummer"), lstb.Value.Felder[preFix + ".StrAdresse.Hausnummer", idx].Wert, null);

                    // HNrZusatz
                    SetTagValue(ref nodeStrAdresse, doc.CreateElement("HNrZusatz"), lstb.Value.Felder[preFix + ".StrAdresse.HNrZusatz", idx].Wert, null);

                    // Adressergaenzung
                    SetTagValue(ref nodeStrAdresse, doc.CreateElement("Adressergaenzung"), lstb.Value.Felder[preFix + ".StrAdresse.Adressergaenzung", idx].Wert, null);

                    // Ort
                    SetTagValue(ref nodeStrAdresse, doc.CreateElement("Ort"), lstb.Value.Felder[preFix + ".StrAdresse.Ort", idx].Wert, null);

                    // Str
                    SetTagValue(ref nodeStrAdresse, doc.CreateElement("Str"), lstb.Value.Felder[preFix + ".StrAdresse.Str", idx].Wert, null);

                    // PLZ
                    SetTagValue(ref nodeStrAdresse, doc.CreateElement("PLZ"), lstb.Value.Felder[preFix + ".StrAdresse.PLZ", idx].Wert, null);
                }

                // PostfachAdresse is nested inside the StrAdresse element, not beside it. So
                // StrAdresse is the container even when no street fields were written. Example:
                // Postfach fields alone give parentNode, then StrAdresse, then PostfachAdresse.
                if (blnPFAdr)
                {
                    // Create PostfachAdresse
                    XmlNode nodePostfachAdresse = doc.CreateElement("PostfachAdresse");

                    // Postfach
                    SetTagValue(ref nodePostfachAdresse, doc.CreateElement("Postfach"), lstb.Value.Felder[preFix + ".PostfachAdresse.Postfach", idx].Wert, null);

                    // PostfachPLZ
                    SetTagValue(ref nodePostfachAdresse, doc.CreateElement("PostfachPLZ"), lstb.Value.Felder[preFix + ".PostfachAdresse.PostfachPLZ", idx].Wert, null);

                    // PostfachOrt
                    SetTagValue(ref nodePostfachAdresse, doc.CreateElement("PostfachOrt"), lstb.Value.Felder[preFix + ".PostfachAdresse.PostfachOrt", idx].Wert, null);

                    // Placed after any street fields inside StrAdresse.
                    nodeStrAdresse.AppendChild(nodePostfachAdresse);
                }

                // GKAdresse also goes inside StrAdresse, after any PostfachAdresse.
                if (blnGKAdr)
                {
                    // Create GKAdresse
                    XmlNode nodeGKAdresse = doc.CreateElement("GKAdresse");

                    // GKPLZ
                    SetTagValue(ref nodeGKAdresse, doc.CreateElement("GKPLZ"), lstb.Value.Felder[preFix + ".GKAdresse.GKPLZ", idx].Wert, null);

                    // GKOrt
                    SetTagValue(ref nodeGKAdresse, doc.CreateElement("GKOrt"), lstb.Value.Felder[preFix + ".GKAdresse.GKOrt", idx].Wert, null);

                    // Appended last, so the order inside StrAdresse is street fields, then
                    // PostfachAdresse, then GKAdresse.
                    nodeStrAdresse.AppendChild(nodeGKAdresse);
                }

                // A wrapper exists only when attribut was non-null; StrAdresse then goes inside
                // it.
                if (nodeAdresse != null)
                {
                    nodeAdresse.AppendChild(nodeStrAdresse);
                    parentNode.AppendChild(nodeAdresse);
                }
                else
                {
                    // No wrapper requested, so StrAdresse is appended directly to parentNode.
                    parentNode.AppendChild(nodeStrAdresse);
                }
            }
        }

        /// <summary>
        /// Builds one Komm element under parentNode when a Tel, Fax, EMail or Web item exists at
        /// index 1 for preFix. Tel and Fax keep their numbers in attributes, so those scans run
        /// while entry n has any properties; the EMail and Web scans run while entry n has a Wert.
        /// Komm is appended only after all four groups are filled, so it follows whatever
        /// parentNode already holds.
        /// </summary>
        private void GenKommNode(KeyValuePair<string, LStB> lstb, string preFix, ref XmlNode parentNode, ref XmlDocument doc)
        {
            bool blnTel = lstb.Value.Felder.ExistItem(preFix + ".Komm.Tel", 1);
            bool blnFax = lstb.Value.Felder.ExistItem(preFix + ".Komm.Fax", 1);
            bool blnMail = lstb.Value.Felder.ExistItem(preFix + ".Komm.EMail", 1);
            bool blnWeb = lstb.Value.Felder.ExistItem(preFix + ".Komm.Web", 1);

            // Komm is appended as soon as one of the four items exists at index 1, even if the
            // scans below end up writing nothing into it.
            if (blnTel | blnFax | blnMail | blnWeb)
            {
                XmlNode nodeKomm = doc.CreateElement("Komm");

                string strFieldname;
                int intIndex;

                // Tel
                strFieldname = preFix + ".Komm.Tel";
                intIndex = 1;

                // The scan stops at the first entry with no properties; entries after a gap are
                // not read.
                if (lstb.Value.Felder[strFieldname, intIndex].Eigenschaften.Count > 0)
                {
                    while (lstb.Value.Felder[strFieldname, intIndex].Eigenschaften.Count > 0)
                    {
                        XmlNode nodeTel = doc.CreateElement("Tel");
                        // Tel is attached to Komm by the first attribute call that has a value.
                        // With all four attributes empty, that Tel entry is dropped.
                        SetAttributValue(ref nodeKomm, ref nodeTel, doc.CreateAttribute("intVorw"), lstb.Value.Felder[strFieldname, intIndex].Eigenschaften["intVorw"].Wert, null);
                        SetAttributValue(ref nodeKomm, ref nodeTel, doc.CreateAttribute("natVorw"), lstb.Value.Felder[strFieldname, intIndex].Eigenschaften["natVorw"].Wert, null);
                        SetAttributValue(ref nodeKomm, ref nodeTel, doc.CreateAttribute("rufNr"), lstb.Value.Felder[strFieldname, intIndex].Eigenschaften["rufNr"].Wert, null);
                        SetAttributValue(ref nodeKomm, ref nodeTel, doc.CreateAttribute("durchwahlNr"), lstb.Value.Felder[strFieldname, intIndex].Eigenschaften["durchwahlNr"].Wert, null);

                        // FreiDefTel n is appended to Komm itself, directly after Tel n, not
                        // inside Tel. The children therefore alternate Tel, FreiDefTel for each
                        // entry.
                        SetTagValue(ref nodeKomm, doc.CreateElement("FreiDefTel"), lstb.Value.Felder[preFix + ".Komm.FreiDefTel", intIndex].Wert, null);

                        intIndex++;
                    }
                }

                // Fax
                strFieldname = preFix + ".Komm.Fax";
                intIndex = 1;

                // Fax entries use the same property-count stop as Tel.
                if (lstb.Value.Felder[strFieldname, intIndex].Eigenschaften.Count > 0)
                {
                    while (lstb.Value.Felder[strFieldname, intIndex].Eigenschaften.Count > 0)
                    {
                        XmlNode nodeFax = doc.CreateElement("Fax");
                        SetAttributValue(ref nodeKomm, ref nodeFax, doc.CreateAttribute("intVorw"), lstb.Value.Felder[strFieldname, intIndex].Eigenschaften["intVorw"].Wert, null);
                        SetAttributValue(ref nodeKomm, ref nodeFax, doc.CreateAttribute("natVorw"), lstb.Value.Felder[strFieldname, intIndex].Eigenschaften["natVorw"].Wert, null);
                        SetAttributValue(ref nodeKomm, ref nodeFax, doc.CreateAttribute("rufNr"), lstb.Value.Felder[strFieldname, intIndex].Eigenschaften["rufNr"].Wert, null);
                        SetAttributValue(ref nodeKomm, ref nodeFax, doc.CreateAttribute("durchwahlNr"), lstb.Value.Felder[strFieldname, intIndex].Eigenschaften["durchwahlNr"].Wert, null);

                        // FreiDefFax n follows Fax n as a sibling inside Komm, in the same way as
                        // FreiDefTel.
                        SetTagValue(ref nodeKomm, doc.CreateElement("FreiDefFax"), lstb.Value.Felder[preFix + ".Komm.FreiDefFax", intIndex].Wert, null);

                        intIndex++;
                    }
                }

                // EMail
                strFieldname = preFix + ".Komm.EMail";
                intIndex = 1;

                // EMail entries carry their value as text, so this scan stops at the first empty
                // Wert instead.
                if (!string.IsNullOrEmpty(lstb.Value.Felder[strFieldname, intIndex].Wert))
                {
                    while (!string.IsNullOrEmpty(lstb.Value.Felder[strFieldname, intIndex].Wert))
                    {
                        XmlNode nodeEMail = doc.CreateElement("EMail");
                        SetTagValue(ref nodeKomm, nodeEMail, lstb.Value.Felder[strFieldname, intIndex].Wert, null);

                        intIndex++;
                    }
                }

                // Web
                strFieldname = preFix + ".Komm.Web";
                intIndex = 1;

                // Web entries follow all EMail elements and use the same stop rule.
                if (!string.IsNullOrEmpty(lstb.Value.Felder[strFieldname, intIndex].Wert))
                {
                    while (!string.IsNullOrEmpty(lstb.Value.Felder[strFieldname, intIndex].Wert))
                    {
                        XmlNode nodeWeb = doc.CreateElement("Web");
                        SetTagValue(ref nodeKomm, nodeWeb, lstb.Value.Felder[strFieldname, intIndex].Wert, null);

                        intIndex++;
                    }
                }

                // Appended once, after Tel, Fax, EMail and Web have been written in that order.
                parentNode.AppendChild(nodeKomm);
            }
        }

        /// <summary>
        /// Adds a Referenz under parentNode only when an Aktenzeichen item exists at index 1 for
        /// preFix. StNr and the IDM numbers are then read with the one-argument indexer and written
        /// only if they have values.
        /// </summary>
        private void GenReferenzNode(KeyValuePair<string, LStB> lstb, string preFix, ref XmlNode parentNode, ref XmlDocument doc)
        {
            // Without an Aktenzeichen, no other Referenz field is read, even when StNr or IdNr is
            // set.
            if (lstb.Value.Felder.ExistItem(preFix + ".Aktenzeichen", 1))
            {
                XmlNode nodeReferenz = doc.CreateElement("Referenz");

                // Aktenzeichen
                SetTagValue(ref nodeReferenz, doc.CreateElement("Aktenzeichen"), lstb.Value.Felder[preFix + ".Aktenzeichen"].Wert, null);

                // StNr
                SetTagValue(ref nodeReferenz, doc.CreateElement("StNr"), lstb.Value.Felder[preFix + ".StNr"].Wert, null);

                // IDM
                XmlNode nodeIDM = doc.CreateElement("IDM");
                SetTagValue(ref nodeIDM, doc.CreateElement("IdNr"), lstb.Value.Felder[preFix + ".IDM.IdNr"].Wert, null);
                SetTagValue(ref nodeIDM, doc.CreateElement("W-IdNr"), lstb.Value.Felder[preFix + ".IDM.W-IdNr"].Wert, null);

                // IDM is appended even when both IdNr and W-IdNr are empty, so it can appear as an
                // empty element.
                nodeReferenz.AppendChild(nodeIDM);

                // Referenz follows whatever parentNode already holds; callers place it after
                // Bearbeiter and before Ordnungsbegriff.
                parentNode.AppendChild(nodeReferenz);
            }
        }

        /// <summary>
        /// Sets childNode's text to tagValue, or to defaultValue when tagValue is null or empty,
        /// and appends it to parentNode when the text is then non-empty. Returns whether it
        /// appended. If both values are empty, the node's existing text is left as is, and a node
        /// attached earlier by an attribute stays attached. For a node already in the tree,
        /// AppendChild moves it to the end of parentNode.
        /// </summary>
        private bool SetTagValue(ref XmlNode parentNode, XmlNode childNode, string tagValue, string defaultValue)
        {
            bool blnSuccess = false;

            if (parentNode != null && childNode != null)
            {
                // Fill childNode
                if (!string.IsNullOrEmpty(tagValue))
                {
                    // Setting InnerText replaces any child nodes with a single text node and
                    // leaves attributes untouched; markup characters are escaped when serialized.
                    childNode.InnerText = tagValue;
                }
                else if (!string.IsNullOrEmpty(defaultValue))
                {
                    childNode.InnerText = defaultValue;
                }

                // Append childNode to parentNode
                if (childNode.Name == "AuslandsPLZ")
                {
                    // This element name is appended even when its text is empty.
                    parentNode.AppendChild(childNode);
                    blnSuccess = true;
                }
                else if (!string.IsNullOrEmpty(childNode.InnerText))
                {
                    // Returns true only when a non-empty text made the node part of the tree.
                    parentNode.AppendChild(childNode);
                    blnSuccess = true;
                }
            }

            return blnSuccess;
        }

        /// <summary>
        /// Sets the attribute to attributeValue, or to defaultValue when that is null or empty.
        /// Only if the result is non-empty does it add the attribute to childNode and append
        /// childNode to parentNode. For many elements this is the only way into the tree: a default
        /// guarantees attachment, while an element linked only through an empty attribute is never
        /// attached. Each successful call moves the child to the end of parentNode.
        /// </summary>
        private bool SetAttributValue(ref XmlNode parentNode, ref XmlNode childNode, XmlAttribute attribute, string attributeValue, string defaultValue)
        {
            bool blnSuccess = false;

            // A null argument makes the call do nothing and return false.
            if (parentNode != null && childNode != null && attribute != null)
            {
                // Fill attribut
                if (!string.IsNullOrEmpty(attributeValue))
                {
                    // A freshly created attribute starts with an empty value, so without a value
                    // or a default the check below fails and nothing is attached.
                    attribute.Value = attributeValue;
                }
                else if (!string.IsNullOrEmpty(defaultValue))
                {
                    attribute.Value = defaultValue;
                }

                // Append attribute to childNode and append childNode to parentNode
                if (!string.IsNullOrEmpty(attribute.Value))
                {
                    // XmlAttributeCollection.Append replaces any attribute of the same name
                    // already on the element, so repeating a name leaves only one copy.
                    childNode.Attributes.Append(attribute);
                    // Appending a child already under parentNode moves it to the last position, so
                    // sibling order follows the last successful call.
                    parentNode.AppendChild(childNode);
                    blnSuccess = true;
                }
            }

            return blnSuccess;
        }

        // Properties
        public ElsterLib Elster
        {
            // Returns the instance last assigned; CreateXML reads from it without copying.
            get
            {
                return _elster;
            }
            set
            {
                _elster = value;
            }
        }

        public string XMLString
        {
            get
            {
                return _xmlString;
            }
            // A value set here is replaced by the next CreateXML run that produces markup.
            set
            {
                _xmlString = value;
            }
        }
    }
}
