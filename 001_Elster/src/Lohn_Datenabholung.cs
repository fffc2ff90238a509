/*
 * Builds the XML request for the data-retrieval procedure from the field values held in an
 * ElsterLib instance and stores the text in XmlString. CreateXml drives the build. It creates the
 * declaration and the root element, has SetTransferHeader fill the transfer header and attach the
 * root to the document, then has SetNutzdatenBlock add one Nutzdatenblock per Datenteil entry.
 * Each block gets a header. For the three retrieval request kinds it also gets a Nutzdaten
 * section, whose inner element depends on Steuerart and on whether the Datenabholung version
 * selects the Postfach form. Every element and attribute write goes through two wrappers that pass
 * a value and a fallback literal to CommonMethods.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.Windows.Forms;
using System.Xml;

#endregion

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Used by assigning Elster, calling CreateXml and then reading XmlString. The only state is
    /// these two properties, so each CreateXml call builds a new XmlDocument and overwrites
    /// XmlString.
    /// </summary>
    class Lohn_Datenabholung
    {


        #region Properties

        /// <summary>
        /// Supplies every value written into the document, plus Steuerart, which chooses the
        /// branches. It must be assigned before CreateXml, because the builder dereferences it
        /// without a null check and would throw NullReferenceException. CreateXml also writes back
        /// to it by setting TransferHandle.
        /// </summary>
        public ElsterLib Elster
        {
            get;
            set;
        }

        /// <summary>
        /// Receives doc.InnerXml, so it holds the XML declaration followed by the Elster root
        /// element. It stays null until CreateXml has run.
        /// </summary>
        public string XmlString
        { get; set; }

        #endregion

        #region Constructors

        public Lohn_Datenabholung()
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Builds the whole document in a fixed order (declaration, root with transfer header, then
        /// DatenTeil) and reports success as XmlString being non-empty. The content is not checked
        /// against any schema.
        /// </summary>
        public bool CreateXml()
        {

            bool isSuccessfullyCreated = false;

            //Create an XML document object.
            XmlDocument doc = new XmlDocument();

            //Create new Xml declaration.
            XmlNode docNode = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            // The declaration is appended first because XmlDocument accepts it only ahead of the
            // document element.
            doc.AppendChild(docNode);

            //Create the root node.
            XmlNode elsterNode = doc.CreateElement("Elster");
            // Must run before SetNutzdatenBlock, because the root is attached to doc only inside
            // SetXmlns, which is reached through this call. Without it, DatenTeil would be built
            // under a detached node and InnerXml would hold only the declaration.
            SetTransferHeader(ref doc, ref elsterNode);

            //Create the Nutzdaten node.
            SetNutzdatenBlock(ref doc, ref elsterNode);

            //Save the document.
            XmlString = doc.InnerXml;
            if (!String.IsNullOrEmpty(XmlString))
            {
                isSuccessfullyCreated = true;
            }

            return isSuccessfullyCreated;
        }

        /// <summary>
        /// Sets the namespace as an attribute named xmlns on the root, then appends the root to the
        /// document. This appended root becomes the document element.
        /// </summary>
        private void SetXmlns(ref XmlDocument doc, ref XmlNode elsterNode)
        {
            XmlAttribute xmlns = doc.CreateAttribute("xmlns");
            xmlns.Value = "http://www.elster.de/elsterxml/schema/v11";
            // Add the attribute to the node.
            elsterNode.Attributes.Append(xmlns);
            doc.AppendChild(elsterNode);

        }

        /// <summary>
        /// Fills the TransferHeader element. Each value is read from Elster.TransferHeader.Felder
        /// by a dotted key that mirrors the element path, such as "Datei.Kompression" or
        /// "Empfaenger.Ziel". The literal passed last is the fallback handed to CommonMethods. The
        /// order of the calls fixes the order in which the child elements are built.
        /// </summary>
        private void SetTransferHeader(ref XmlDocument doc, ref XmlNode elsterNode)
        {

            // Set Elster xmlns attribute
            SetXmlns(ref doc, ref elsterNode);

            //TransferHeader
            XmlNode transferHeaderNode = doc.CreateElement("TransferHeader");
            // Sets the version attribute on TransferHeader and passes the root as its parent node,
            // with "11" as the fallback.
            SetAttributValue(
                ref elsterNode, ref transferHeaderNode,
                doc.CreateAttribute("version"),
                Elster.TransferHeader.Felder["TransferHeader"].Eigenschaften["version"].Wert,
                "11");
            // Setting the element "Verfahren"
            if (Elster.Steuerart == ElsterLib.Steuerarten.DUeDatenAnfrage
                || Elster.Steuerart == ElsterLib.Steuerarten.DUeDatenAbholen
                || Elster.Steuerart == ElsterLib.Steuerarten.DUeDatenEmpfangsbestaetigung)
            {
                SetTagValue(ref transferHeaderNode,
                    doc.CreateElement("Verfahren"),
                    Elster.TransferHeader.Felder["Verfahren"].Wert,
                    "ElsterDatenabholung");

                SetTagValue(ref transferHeaderNode, doc.CreateElement("DatenArt"),
                    Elster.TransferHeader.Felder["DatenArt"].Wert,
                    null);

            }

            // Stores the transfer handle on the shared Elster object, using "0" when the header
            // field is null or empty. For example, an empty field gives "0" and "4711" stays
            // "4711". Nothing in this method writes it as an element.
            Elster.TransferHandle = string.IsNullOrEmpty(Elster.TransferHeader.Felder["TransferHandle"].Wert) ? "0" : Elster.TransferHeader.Felder["TransferHandle"].Wert;

            SetTagValue(ref transferHeaderNode, doc.CreateElement("Vorgang"),
                Elster.TransferHeader.Felder["Vorgang"].Wert,
                "send-Auth");

            SetTagValue(ref transferHeaderNode, doc.CreateElement("Testmerker"),
                Elster.TransferHeader.Felder["Testmerker"].Wert,
                null);

            //Empfaenger
            XmlNode empfaengerNode = doc.CreateElement("Empfaenger");
            // Empfaenger first gets its id attribute (fallback "L") and then its Ziel child
            // element (fallback "CS").
            SetAttributValue(ref transferHeaderNode, ref empfaengerNode,
                doc.CreateAttribute("id"),
                Elster.TransferHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert,
                "L");

            SetTagValue(ref empfaengerNode, doc.CreateElement("Ziel"),
                Elster.TransferHeader.Felder["Empfaenger.Ziel"].Wert,
                "CS");

            SetTagValue(ref transferHeaderNode, doc.CreateElement("HerstellerID"),
                Elster.TransferHeader.Felder["HerstellerID"].Wert,
                null);

            SetTagValue(ref transferHeaderNode, doc.CreateElement("DatenLieferant"),
                Elster.TransferHeader.Felder["DatenLieferant"].Wert,
               null);

            // Datei is appended directly because it carries no value of its own, only the
            // Verschluesselung and Kompression children written below.
            XmlNode dateiNode = doc.CreateElement("Datei");
            transferHeaderNode.AppendChild(dateiNode);

            SetTagValue(ref dateiNode, doc.CreateElement("Verschluesselung"),
                Elster.TransferHeader.Felder["Datei.Verschluesselung"].Wert,
                "CMSEncryptedData");

            SetTagValue(ref dateiNode, doc.CreateElement("Kompression"),
                Elster.TransferHeader.Felder["Datei.Kompression"].Wert,
                "GZIP");

            SetTagValue(ref transferHeaderNode, doc.CreateElement("VersionClient"),
                Elster.TransferHeader.Felder["VersionClient"].Wert,
                null);

            // Optional Zusatz block. Entries are read as "Zusatz.Info" with the counter starting
            // at 1. Zusatz is created only when entry 1 has a value.
            string key = @"Zusatz.Info";
            int i = 1;
            if (!string.IsNullOrEmpty(Elster.TransferHeader.Felder[key, i].Wert))
            {
                XmlNode zusatzNode = doc.CreateElement("Zusatz");
                transferHeaderNode.AppendChild(zusatzNode);

                // Emits one Info element per consecutive non-empty entry and stops at the first
                // gap. If entries 1 and 2 are filled and 3 is empty, two Info elements are written
                // and any entry 4 is ignored.
                while (!string.IsNullOrEmpty(Elster.TransferHeader.Felder[key, i].Wert))
                {
                    SetTagValue(ref zusatzNode, doc.CreateElement("Info"),
                        Elster.TransferHeader.Felder[key, i].Wert,
                        null);
                    i++;
                }
            }
        }

        /// <summary>
        /// Creates a single DatenTeil under the root and then one Nutzdatenblock for each entry of
        /// NutzdatenBloecke, in the dictionary's enumeration order. With no entries, DatenTeil
        /// stays empty.
        /// </summary>
        private void SetNutzdatenBlock(ref XmlDocument doc, ref XmlNode elsterNode)
        {
            // Create the Datenteil node.
            XmlNode datenTeilNode = doc.CreateElement("DatenTeil");
            elsterNode.AppendChild(datenTeilNode);

            foreach (KeyValuePair<string, NutzdatenBlock> nutzdatenBlockEntry in Elster.Datenteil.NutzdatenBloecke)
            {
                XmlNode nutzdatenBlockNode = SetNutzdatenHeader(doc, datenTeilNode, nutzdatenBlockEntry);

                // Only the three retrieval kinds get a Nutzdaten section. For other kinds each
                // block ends after its header.
                if (Elster.Steuerart == ElsterLib.Steuerarten.DUeDatenAnfrage
                 || Elster.Steuerart == ElsterLib.Steuerarten.DUeDatenAbholen
                 || Elster.Steuerart == ElsterLib.Steuerarten.DUeDatenEmpfangsbestaetigung)
                {
                    SetDUeNutzdatenDatenabholung(ref doc, nutzdatenBlockNode, nutzdatenBlockEntry);
                }
            }
        }

        /// <summary>
        /// Creates the Nutzdatenblock, appends it to DatenTeil and fills its NutzdatenHeader from
        /// that entry's own header fields, not from the transfer header. It returns the block so
        /// the caller can add Nutzdaten to it.
        /// </summary>
        private XmlNode SetNutzdatenHeader(
            XmlDocument doc,
            XmlNode datenTeilNode,
            KeyValuePair<string, NutzdatenBlock> nutzdatenBlock)
        {
            XmlNode nutzdatenBlockNode = doc.CreateElement("Nutzdatenblock");
            datenTeilNode.AppendChild(nutzdatenBlockNode);

            XmlNode nutzdatenHeaderNode = doc.CreateElement("NutzdatenHeader");

            SetAttributValue(ref nutzdatenBlockNode, ref nutzdatenHeaderNode,
                doc.CreateAttribute("version"),
                nutzdatenBlock.Value.NutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften["version"].Wert,
                "11");

            SetTagValue(ref nutzdatenHeaderNode,
                doc.CreateElement("NutzdatenTicket"),
                nutzdatenBlock.Value.NutzdatenHeader.Felder["NutzdatenTicket"].Wert,
                null);

            XmlNode empfaengerNode = doc.CreateElement("Empfaenger");
            SetAttributValue(ref nutzdatenHeaderNode, ref empfaengerNode,
                doc.CreateAttribute("id"),
                nutzdatenBlock.Value.NutzdatenHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert,
                "L");

            // Writes the Empfaenger element, whose id attribute was set just above, with the
            // header's Empfaenger value as its text and "CS" as the fallback.
            SetTagValue(ref nutzdatenHeaderNode, empfaengerNode,
                nutzdatenBlock.Value.NutzdatenHeader.Felder["Empfaenger"].Wert,
                "CS");

            // Hersteller is appended directly as a container for ProduktName and ProduktVersion.
            XmlNode herstellerNode = doc.CreateElement("Hersteller");
            nutzdatenHeaderNode.AppendChild(herstellerNode);

            SetTagValue(ref herstellerNode,
                doc.CreateElement("ProduktName"),
                nutzdatenBlock.Value.NutzdatenHeader.Felder["Hersteller.ProduktName"].Wert,
                null);

            SetTagValue(ref herstellerNode, doc.CreateElement("ProduktVersion"),
                nutzdatenBlock.Value.NutzdatenHeader.Felder["Hersteller.ProduktVersion"].Wert,
                null);

            SetTagValue(ref nutzdatenHeaderNode, doc.CreateElement("DatenLieferant"),
                nutzdatenBlock.Value.NutzdatenHeader.Felder["DatenLieferant"].Wert, null);

            // Setting Zusatzfeld
            string key = @"Zusatz.Info";
            // Same consecutive Zusatz.Info scan as in the transfer header, but over this block's
            // header fields. Entry 1 must be non-empty for a Zusatz element to appear.
            int i = 1;
            if (!string.IsNullOrEmpty(nutzdatenBlock.Value.NutzdatenHeader.Felder[key, i].Wert))
            {
                XmlNode zusatzNode = doc.CreateElement("Zusatz");
                nutzdatenHeaderNode.AppendChild(zusatzNode);

                while (!string.IsNullOrEmpty(nutzdatenBlock.Value.NutzdatenHeader.Felder[key, i].Wert))
                {
                    SetTagValue(ref zusatzNode, doc.CreateElement("Info"),
                        nutzdatenBlock.Value.NutzdatenHeader.Felder[key, i].Wert,
                        null);
                    i++;
                }
            }

            return nutzdatenBlockNode;
        }

        /// <summary>
        /// Adds Nutzdaten and Datenabholung to one block. The Datenabholung field's value first
        /// selects the namespace/version pair and sets isPostfach. Steuerart then selects the
        /// request content: Anfrage, Abholung or Empfangsbestaetigung, each in a Postfach or plain
        /// form where one exists.
        /// </summary>
        private void SetDUeNutzdatenDatenabholung(
            ref XmlDocument doc, XmlNode nutzdatenBlockNode,
            KeyValuePair<string, NutzdatenBlock> nutzdatenBlock)
        {
            // Records the outcome of the version test so that the later Steuerart branches can
            // choose between the Postfach element names and the plain ones.
            bool isPostfach = false;

            XmlNode nutzdatenNode = doc.CreateElement("Nutzdaten");
            nutzdatenBlockNode.AppendChild(nutzdatenNode);

            XmlNode datenabholungNode = doc.CreateElement("Datenabholung");
            // The test is a substring match. An empty value, "31" and "310" all select the
            // Postfach form, while "18" falls to the next branch. When the value is empty, an
            // empty string is passed for version together with the fallback "31".
            if (String.IsNullOrEmpty(nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Datenabholung"].Wert)
                || nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Datenabholung"].Wert.Contains("31"))
            {
                isPostfach = true;
                SetAttributValue(ref nutzdatenNode, ref datenabholungNode,
                doc.CreateAttribute("xmlns"),
                nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["xmlns"].Wert,
                "http://finkonsens.de/elster/elsterdatenabholung/v3");

                SetAttributValue(ref nutzdatenNode, ref datenabholungNode,
                    doc.CreateAttribute("version"),
                    nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Datenabholung"].Wert,
                    "31");
            }
            else if (!String.IsNullOrEmpty(nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Datenabholung"].Wert))
            {
                // Reached for any non-empty value not containing "31". The block's own value is
                // passed as version, with "18" as the fallback.
                SetAttributValue(ref nutzdatenNode, ref datenabholungNode,
                    doc.CreateAttribute("xmlns"),
                    nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["xmlns"].Wert,
                    "http://finkonsens.de/elster/elsterdatenabholung/v2");

                SetAttributValue(ref nutzdatenNode, ref datenabholungNode,
                    doc.CreateAttribute("version"),
                    nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Datenabholung"].Wert,
                    "18");
            }
            else
            {
                SetAttributValue(ref nutzdatenNode, ref datenabholungNode,
                    doc.CreateAttribute("version"),
                    nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Datenabholung"].Wert,
                    "12");
            }



            // For a query, the Postfach form builds a PostfachAnfrage element and the plain form
            // builds an Anfrage element. Both read their attributes from Eigenschaften entries of
            // the same-named field.
            if (Elster.Steuerart == ElsterLib.Steuerarten.DUeDatenAnfrage)
            {
                if (isPostfach)
                {
                    XmlNode postfachAnfrageNode = doc.CreateElement("PostfachAnfrage");

                    // einschraenkung is the only PostfachAnfrage attribute with a fallback
                    // ("alle"). von, bis, max and the pagination id are passed with null.
                    SetAttributValue(ref datenabholungNode, ref postfachAnfrageNode,
                    doc.CreateAttribute("einschraenkung"),
                    nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["PostfachAnfrage"].Eigenschaften["einschraenkung"].Wert,
                    "alle");

                    SetAttributValue(ref datenabholungNode, ref postfachAnfrageNode,
                        doc.CreateAttribute("von"),
                        nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["PostfachAnfrage"].Eigenschaften["von"].Wert,                       null);

                    SetAttributValue(ref datenabholungNode, ref postfachAnfrageNode,
                        doc.CreateAttribute("bis"),
                        nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["PostfachAnfrage"].Eigenschaften["bis"].Wert,
                        null);
                    SetAttributValue(ref datenabholungNode, ref postfachAnfrageNode,
                        doc.CreateAttribute("max"),
                        nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["PostfachAnfrage"].Eigenschaften["max"].Wert,
                        null);
                    SetAttributValue(ref datenabholungNode, ref postfachAnfrageNode,
                        doc.CreateAttribute("paginierungLetzteBestId"),
                        nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["PostfachAnfrage"].Eigenschaften["paginierungletztebestid"].Wert,
                        null);

                    // Adds one DatenartBereitstellung child per consecutive
                    // "DatenartBereitstellung" entry, counting from 1.
                    string key = "DatenartBereitstellung";
                    int i = 1;
                    var theseFelder = nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder;

                    // An entry counts as present when either its value or its name property is
                    // non-empty. The loop stops at the first entry where both are empty. With
                    // names on entries 1 and 2 and nothing on entry 3, two children are written.
                    while (!String.IsNullOrEmpty(theseFelder[key,i].Wert)
                        || !String.IsNullOrEmpty(theseFelder[key, i].Eigenschaften["name"].Wert))
                    {
                        XmlNode datenartBereitstellungNode = doc.CreateElement("DatenartBereitstellung");
                        postfachAnfrageNode.AppendChild(datenartBereitstellungNode);

                        SetAttributValue(
                            ref postfachAnfrageNode, ref datenartBereitstellungNode,
                            doc.CreateAttribute("name"),
                            theseFelder[key, i].Eigenschaften["name"].Wert,
                            null);

                        i++;
                    }
                }
                else
                {
                    // The plain Anfrage carries the same range attributes as the Postfach form,
                    // plus anforderungsticket, agstnr, schemaversion and lieferticket. Again only
                    // einschraenkung has a fallback.
                    XmlNode anfrageNode = doc.CreateElement("Anfrage");

                    SetAttributValue(ref datenabholungNode, ref anfrageNode,
                    doc.CreateAttribute("einschraenkung"),
                    nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Anfrage"].Eigenschaften["einschraenkung"].Wert,
                    "alle");

                    SetAttributValue(ref datenabholungNode, ref anfrageNode,
                        doc.CreateAttribute("von"),
                        nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Anfrage"].Eigenschaften["von"].Wert,
                        null);

                    SetAttributValue(ref datenabholungNode, ref anfrageNode,
                       doc.CreateAttribute("bis"),
                       nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Anfrage"].Eigenschaften["bis"].Wert,
                       null);

                    SetAttributValue(ref datenabholungNode, ref anfrageNode,
                    doc.CreateAttribute("max"),
                    nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Anfrage"].Eigenschaften["max"].Wert,
                    null);

                    SetAttributValue(ref datenabholungNode, ref anfrageNode,
                        doc.CreateAttribute("anforderungsticket"),
                        nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Anfrage"].Eigenschaften["anforderungsticket"].Wert,
                        null);
                    SetAttributValue(ref datenabholungNode, ref anfrageNode,
                        doc.CreateAttribute("agstnr"),
                        nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Anfrage"].Eigenschaften["agstnr"].Wert,
                        null);
                    SetAttributValue(ref datenabholungNode, ref anfrageNode,
                        doc.CreateAttribute("schemaversion"),
                        nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Anfrage"].Eigenschaften["schemaversion"].Wert,
                        null);
                    SetAttributValue(ref datenabholungNode, ref anfrageNode,
                        doc.CreateAttribute("lieferticket"),
                        nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Anfrage"].Eigenschaften["lieferticket"].Wert,
                        null);

                }
            }
            else if (Elster.Steuerart == ElsterLib.Steuerarten.DUeDatenAbholen)
            {
                // A retrieval writes a single Abholung element whose only attribute is its id.
                XmlNode abholungNode = doc.CreateElement("Abholung");
                SetAttributValue(ref datenabholungNode, ref abholungNode,
                doc.CreateAttribute("id"),
                nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Abholung"].Eigenschaften["id"].Wert,
                null);

            }
            else if (Elster.Steuerart == ElsterLib.Steuerarten.DUeDatenEmpfangsbestaetigung)
            {
                // A Postfach confirmation builds PostfachBestaetigung with a Bereitstellungen
                // list. A plain confirmation writes one Empfangsbestaetigung element with an id.
                if (isPostfach)
                {
                    XmlNode postfachBestaetigungNode = doc.CreateElement("PostfachBestaetigung");
                    // Fingerprint is written only when its field has a value. It gets that value
                    // as text and a name attribute.
                    if (!String.IsNullOrEmpty(nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Fingerprint"].Wert))
                    {
                        XmlNode fingerprintNode = doc.CreateElement("Fingerprint");
                        SetTagValue(ref postfachBestaetigungNode, fingerprintNode,
                            nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Fingerprint"].Wert,
                            null);
                        SetAttributValue(ref postfachBestaetigungNode, ref fingerprintNode,
                            doc.CreateAttribute("name"),
                            nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Fingerprint"].Eigenschaften["name"].Wert,
                            null);
                        // AppendChild places Fingerprint under Datenabholung, moving it there if
                        // the calls above attached it elsewhere. Because this runs before
                        // PostfachBestaetigung is appended, Fingerprint comes first.
                        datenabholungNode.AppendChild(fingerprintNode);
                    }

                    datenabholungNode.AppendChild(postfachBestaetigungNode);

                    XmlNode bereitstellungenNode = doc.CreateElement("Bereitstellungen");
                    postfachBestaetigungNode.AppendChild(bereitstellungenNode);

                    string key = "Bereitstellung";
                    int i = 1;
                    // The Bereitstellung entries are read only from the nested
                    // DatenartBereitstellung entry looked up with "1", 1 at both levels. Entries
                    // stored under other keys are not read here.
                    var theseFelder =
                        nutzdatenBlock.Value.Nutzdaten.Datenabholung.DatenartBereitstellung["1",1]["1",1].Felder;

                    // Same scan as for DatenartBereitstellung, but keyed on the id property. Each
                    // present entry adds a Bereitstellung element carrying its id, and the loop
                    // stops at the first entry whose value and id are both empty.
                    while (!string.IsNullOrEmpty(theseFelder[key, i].Wert)
                        || !string.IsNullOrEmpty(theseFelder[key, i].Eigenschaften["id"].Wert))
                    {
                        XmlNode itemBereitstellungNode = doc.CreateElement(key);
                        bereitstellungenNode.AppendChild(itemBereitstellungNode);

                        SetAttributValue(ref bereitstellungenNode, ref itemBereitstellungNode,
                            doc.CreateAttribute("id"),
                            theseFelder[key,i].Eigenschaften["id"].Wert,
                            null);

                        i++;
                    }
                }
                else
                {
                    // The plain confirmation carries only the id taken from the
                    // Empfangsbestaetigung field, with no fallback.
                    XmlNode empfangsbestaetigungNode = doc.CreateElement("Empfangsbestaetigung");
                    SetAttributValue(ref datenabholungNode, ref empfangsbestaetigungNode,
                        doc.CreateAttribute("id"),
                        nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Empfangsbestaetigung"].Eigenschaften["id"].Wert,
                        null);
                }

            }
        }

        /// <summary>
        /// Creates a new CommonMethods for each call and forwards the parent, child, value and
        /// fallback to it. No caller in this class uses the returned bool.
        /// </summary>
        private bool SetTagValue(ref XmlNode parentNode, XmlNode childNode, string tagValue, string defaultValue)
        {
            CommonMethods cm = new CommonMethods();
            return cm.SetTagValue(ref parentNode, childNode, tagValue, defaultValue);
        }

        /// <summary>
        /// Attribute counterpart of SetTagValue. It hands the parent, the child that receives the
        /// attribute, the attribute, the value and the fallback to a new CommonMethods. The result
        /// is likewise ignored by every caller here.
        /// </summary>
        private bool SetAttributValue(ref XmlNode parentNode, ref XmlNode childNode, XmlAttribute attribute, string attributeValue, string defaultValue)
        {
            CommonMethods cm = new CommonMethods();
            return cm.SetAttributValue(ref parentNode, ref childNode, attribute, attributeValue, defaultValue);
        }

        #endregion



    }
}
