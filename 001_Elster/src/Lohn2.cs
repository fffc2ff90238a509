/*
 * Builds an ELSTER XML request from the field values held in an ElsterLib object and keeps the
 * serialized result in a string. CreateXML creates the document, SetTransferHeader fills the
 * header and attaches the Elster root, and SetNutzdatenBlock emits one Nutzdatenblock per entry.
 * Each block gets its header from SetNutzdatenHeader and then a body from either SetNutzdaten or
 * SetDUeNutzdatenDatenabholung, chosen by _elster.Steuerart. The Elster property must be set
 * before CreateXML runs. Every element and attribute is written through two wrappers over
 * CommonMethods, each taking a field value and a default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Turns the ElsterLib model into XML. The six DUe Steuerarten checked below select which
    /// header texts and body elements appear.
    /// </summary>
    class Lohn2
    {
        /// <summary>
        /// Source of all field values and of Steuerart. CreateXML dereferences it without a null
        /// check, so it must be assigned through Elster first.
        /// </summary>
        private ElsterLib _elster;

        /// <summary>
        /// Result of the last CreateXML call, taken from the document's InnerXml.
        /// </summary>
        private String _xmlString;

        /// <summary>
        /// Returns true when serialization produced a non-empty string. The header is built before
        /// the data part, so the TransferHeader content is attached to Elster ahead of DatenTeil.
        /// The Elster root reaches the document inside SetTransferHeader, through SetXMLNS.
        /// </summary>
        public Boolean CreateXML()
        {
            bool blnRC = false;

            XmlDocument xmlDoc = new XmlDocument();
            XmlNode docNode = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
            xmlDoc.AppendChild(docNode);
            XmlNode elsterNode = xmlDoc.CreateElement("Elster");

            SetTransferHeader(ref xmlDoc, ref elsterNode);
            SetNutzdatenBlock(ref xmlDoc, ref elsterNode);

            // InnerXml includes the XML declaration appended above as well as the Elster tree.
            _xmlString = xmlDoc.InnerXml;
            if (!String.IsNullOrEmpty(_xmlString))
            {
                blnRC = true;
            }
            return blnRC;
        }

        /// <summary>
        /// Puts a plain xmlns attribute on Elster and appends Elster to the document as its root
        /// element. SetTransferHeader calls it first, so the root exists before any header content
        /// is added.
        /// </summary>
        private void SetXMLNS(ref XmlDocument doc, ref XmlNode elsterNode)
        {
            XmlAttribute attribute = doc.CreateAttribute("xmlns");
            attribute.Value = "http://www.elster.de/elsterxml/schema/v11";
            elsterNode.Attributes.Append(attribute);
            doc.AppendChild(elsterNode);
        }

        /// <summary>
        /// Writes the TransferHeader. The TransferHeader element is passed with elsterNode as
        /// parent to the version attribute call. No other line here appends it.
        /// </summary>
        private void SetTransferHeader(ref XmlDocument doc, ref XmlNode elsterNode)
        {
            SetXMLNS(ref doc, ref elsterNode);

            XmlNode TransferHeaderNode = doc.CreateElement("TransferHeader");

            // Reads the version from the TransferHeader field's "version" property, with "11"
            // passed as the default.
            SetAttributValue(ref elsterNode, ref TransferHeaderNode, doc.CreateAttribute("version"), _elster.TransferHeader.Felder["TransferHeader"].Eigenschaften["version"].Wert, "11");

            // The three registration types use the procedure default "ElsterLohn2" and the enum
            // name as DatenArt, for example "DUeAnmelden". The three retrieval types use
            // "ElsterDatenabholung" and "ElsterLohn2Daten". Any other Steuerart writes neither
            // element.
            if (_elster.Steuerart == ElsterLib.Steuerarten.DUeAnmelden || _elster.Steuerart == ElsterLib.Steuerarten.DUeAbmelden || _elster.Steuerart == ElsterLib.Steuerarten.DUeUmmelden)
            {
                SetTagValue(ref TransferHeaderNode, doc.CreateElement("Verfahren"), _elster.TransferHeader.Felder["Verfahren"].Wert, "ElsterLohn2");
                SetTagValue(ref TransferHeaderNode, doc.CreateElement("DatenArt"), _elster.TransferHeader.Felder["DatenArt"].Wert, _elster.Steuerart.ToString());
            }
            else if (_elster.Steuerart == ElsterLib.Steuerarten.DUeDatenAnfrage || _elster.Steuerart == ElsterLib.Steuerarten.DUeDatenAbholen || _elster.Steuerart == ElsterLib.Steuerarten.DUeDatenEmpfangsbestaetigung)
            {
                SetTagValue(ref TransferHeaderNode, doc.CreateElement("Verfahren"), _elster.TransferHeader.Felder["Verfahren"].Wert, "ElsterDatenabholung");
                SetTagValue(ref TransferHeaderNode, doc.CreateElement("DatenArt"), _elster.TransferHeader.Felder["DatenArt"].Wert, "ElsterLohn2Daten");
            }

            // Side effect on the shared ElsterLib: an empty TransferHandle field becomes "0". The
            // handle is stored on _elster and is not written into this XML.
            _elster.TransferHandle = string.IsNullOrEmpty(_elster.TransferHeader.Felder["TransferHandle"].Wert) ? "0" : _elster.TransferHeader.Felder["TransferHandle"].Wert;

            SetTagValue(ref TransferHeaderNode, doc.CreateElement("Vorgang"), _elster.TransferHeader.Felder["Vorgang"].Wert, "send-Auth");
            SetTagValue(ref TransferHeaderNode, doc.CreateElement("Testmerker"), _elster.TransferHeader.Felder["Testmerker"].Wert, null);

            // Empfaenger carries an id attribute (default "L") and a Ziel child element (default
            // "CS"). It is placed under TransferHeader through the attribute call.
            XmlNode EmpfaengerNode = doc.CreateElement("Empfaenger");
            SetAttributValue(ref TransferHeaderNode, ref EmpfaengerNode, doc.CreateAttribute("id"), _elster.TransferHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert, "L");
            SetTagValue(ref EmpfaengerNode, doc.CreateElement("Ziel"), _elster.TransferHeader.Felder["Empfaenger.Ziel"].Wert, "CS");

            SetTagValue(ref TransferHeaderNode, doc.CreateElement("HerstellerID"), _elster.TransferHeader.Felder["HerstellerID"].Wert, null);
            SetTagValue(ref TransferHeaderNode, doc.CreateElement("DatenLieferant"), _elster.TransferHeader.Felder["DatenLieferant"].Wert, null);

            // Datei has no attributes, so it is appended directly, and its three children are then
            // added to it.
            XmlNode DateiNode = doc.CreateElement("Datei");
            TransferHeaderNode.AppendChild(DateiNode);
            SetTagValue(ref DateiNode, doc.CreateElement("Verschluesselung"), _elster.TransferHeader.Felder["Datei.Verschluesselung"].Wert, "CMSEncryptedData");
            SetTagValue(ref DateiNode, doc.CreateElement("Kompression"), _elster.TransferHeader.Felder["Datei.Kompression"].Wert, "GZIP");
            SetTagValue(ref DateiNode, doc.CreateElement("TransportSchluessel"), _elster.TransferHeader.Felder["Datei.TransportSchluessel"].Wert, null);

            SetTagValue(ref TransferHeaderNode, doc.CreateElement("VersionClient"), _elster.TransferHeader.Felder["VersionClient"].Wert, null);

            // Zusatz.Info fields are read by index starting at 1 and stop at the first empty one.
            // With Info 1 = "a", 2 = "b" and 3 empty, two Info elements are written. If 2 is
            // empty, only one is written, even when 3 is set. Zusatz itself is created only when
            // index 1 has a value.
            String feldname = "Zusatz.Info";
            int i = 1;
            if (!String.IsNullOrEmpty(_elster.TransferHeader.Felder[feldname, i].Wert))
            {
                XmlNode ZusatzNode = doc.CreateElement("Zusatz");
                TransferHeaderNode.AppendChild(ZusatzNode);
                while (!String.IsNullOrEmpty(_elster.TransferHeader.Felder[feldname, i].Wert))
                {
                    SetTagValue(ref ZusatzNode, doc.CreateElement("Info"), _elster.TransferHeader.Felder[feldname, i].Wert, null);
                    i++;
                }
            }
        }

        /// <summary>
        /// Creates DatenTeil under Elster. It then adds one Nutzdatenblock per entry of
        /// NutzdatenBloecke, in the collection's enumeration order.
        /// </summary>
        private void SetNutzdatenBlock(ref XmlDocument doc, ref XmlNode elsterNode)
        {
            XmlNode DatenTeilNode = doc.CreateElement("DatenTeil");
            elsterNode.AppendChild(DatenTeilNode);

            foreach (System.Collections.Generic.KeyValuePair<string, NutzdatenBlock> nutzdatenBlock in _elster.Datenteil.NutzdatenBloecke)
            {
                XmlNode nutzdatenBlockNode = SetNutzdatenHeader(doc, DatenTeilNode, nutzdatenBlock);

                // Registration types get LStK request bodies and retrieval types get a
                // Datenabholung body. Any other Steuerart leaves the block with only its header.
                if (_elster.Steuerart == ElsterLib.Steuerarten.DUeAnmelden || _elster.Steuerart == ElsterLib.Steuerarten.DUeAbmelden || _elster.Steuerart == ElsterLib.Steuerarten.DUeUmmelden)
                {
                    SetNutzdaten(ref doc, ref nutzdatenBlockNode, nutzdatenBlock);
                }
                else if (_elster.Steuerart == ElsterLib.Steuerarten.DUeDatenAnfrage || _elster.Steuerart == ElsterLib.Steuerarten.DUeDatenAbholen || _elster.Steuerart == ElsterLib.Steuerarten.DUeDatenEmpfangsbestaetigung)
                {
                    SetDUeNutzdatenDatenabholung(ref doc, nutzdatenBlockNode, nutzdatenBlock);
                }

            }

        }

        /// <summary>
        /// Appends a Nutzdatenblock under DatenTeil, fills its NutzdatenHeader from the block's
        /// header fields, and returns the block so the caller can add the body after the header.
        /// </summary>
        private XmlNode SetNutzdatenHeader(XmlDocument doc, XmlNode datenTeilNode, System.Collections.Generic.KeyValuePair<string, NutzdatenBlock> nutzdatenBlock)
        {
            XmlNode nutzdatenBlockNode = doc.CreateElement("Nutzdatenblock");
            datenTeilNode.AppendChild(nutzdatenBlockNode);

            XmlNode nutzdatenHeaderNode = doc.CreateElement("NutzdatenHeader");
            SetAttributValue(ref nutzdatenBlockNode, ref nutzdatenHeaderNode, doc.CreateAttribute("version"), nutzdatenBlock.Value.NutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften["version"].Wert, "11");

            SetTagValue(ref nutzdatenHeaderNode, doc.CreateElement("NutzdatenTicket"), nutzdatenBlock.Value.NutzdatenHeader.Felder["NutzdatenTicket"].Wert, null);
            XmlNode empfaengerNode = doc.CreateElement("Empfaenger");
            SetAttributValue(ref nutzdatenHeaderNode, ref empfaengerNode, doc.CreateAttribute("id"), nutzdatenBlock.Value.NutzdatenHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert, "L");
            // Unlike the TransferHeader, this Empfaenger element receives the value as its own
            // text (default "CS") rather than through a Ziel child. It also carries the id
            // attribute set just above.
            SetTagValue(ref nutzdatenHeaderNode, empfaengerNode, nutzdatenBlock.Value.NutzdatenHeader.Felder["Empfaenger"].Wert, "CS");

            XmlNode herstellerNode = doc.CreateElement("Hersteller");
            nutzdatenHeaderNode.AppendChild(herstellerNode);
            SetTagValue(ref herstellerNode, doc.CreateElement("ProduktName"), nutzdatenBlock.Value.NutzdatenHeader.Felder["Hersteller.ProduktName"].Wert, null);
            SetTagValue(ref herstellerNode, doc.CreateElement("ProduktVersion"), nutzdatenBlock.Value.NutzdatenHeader.Felder["Hersteller.ProduktVersion"].Wert, null);

            SetTagValue(ref nutzdatenHeaderNode, doc.CreateElement("DatenLieferant"), nutzdatenBlock.Value.NutzdatenHeader.Felder["DatenLieferant"].Wert, null);

            // Same indexed Zusatz.Info walk as in the TransferHeader, stopping at the first empty
            // index, but read from this block's own header fields.
            String feldname = "Zusatz.Info";
            int i = 1;
            if (!String.IsNullOrEmpty(nutzdatenBlock.Value.NutzdatenHeader.Felder[feldname, i].Wert))
            {
                XmlNode ZusatzNode = doc.CreateElement("Zusatz");
                nutzdatenHeaderNode.AppendChild(ZusatzNode);
                while (!String.IsNullOrEmpty(nutzdatenBlock.Value.NutzdatenHeader.Felder[feldname, i].Wert))
                {
                    SetTagValue(ref ZusatzNode, doc.CreateElement("Info"), nutzdatenBlock.Value.NutzdatenHeader.Felder[feldname, i].Wert, null);
                    i++;
                }
            }

            return nutzdatenBlockNode;
        }

        /// <summary>
        /// Writes one request element under Nutzdaten for each LStK entry, followed by its
        /// Arbeitnehmer children. requestNode is replaced on every iteration, so each LStK produces
        /// its own request element.
        /// </summary>
        private void SetNutzdaten(ref XmlDocument doc, ref XmlNode nutzdatenBlockNode, System.Collections.Generic.KeyValuePair<string, NutzdatenBlock> nutzdatenBlock)
        {
            XmlNode nutzdatenNode = doc.CreateElement("Nutzdaten");
            nutzdatenBlockNode.AppendChild(nutzdatenNode);

            XmlNode requestNode = null;

            foreach (System.Collections.Generic.KeyValuePair<string, LStK> lstk in nutzdatenBlock.Value.Nutzdaten.LStKen)
            {
                if (_elster.Steuerart == ElsterLib.Steuerarten.DUeAnmelden)
                {
                    requestNode = doc.CreateElement("ArbeitnehmerAnmeldenRequest");
                    // The request element receives its namespace as a plain xmlns attribute. It is
                    // connected to nutzdatenNode only through these attribute calls.
                    SetAttributValue(ref nutzdatenNode, ref requestNode, doc.CreateAttribute("xmlns"), "http://finkonsens.de/lavendel/datenuebermittler/arbeitnehmeranmeldenrequest/v2", null);
                    // stnrAG is taken from the Arbeitgeber field when that field has a value.
                    // Otherwise it comes from the field named after the request element.
                    if (!String.IsNullOrEmpty(lstk.Value.Felder["Arbeitgeber"].Eigenschaften["stnrAG"].Wert))
                    {
                        SetAttributValue(ref nutzdatenNode, ref requestNode, doc.CreateAttribute("stnrAG"), lstk.Value.Felder["Arbeitgeber"].Eigenschaften["stnrAG"].Wert, null);
                    }
                    else
                    {
                        SetAttributValue(ref nutzdatenNode, ref requestNode, doc.CreateAttribute("stnrAG"), lstk.Value.Felder["ArbeitnehmerAnmeldenRequest"].Eigenschaften["stnrAG"].Wert, null);
                    }
                }
                else if (_elster.Steuerart == ElsterLib.Steuerarten.DUeAbmelden)
                {
                    requestNode = doc.CreateElement("ArbeitnehmerAbmeldenRequest");
                    SetAttributValue(ref nutzdatenNode, ref requestNode, doc.CreateAttribute("xmlns"), "http://finkonsens.de/lavendel/datenuebermittler/arbeitnehmerabmeldenrequest/v2", null);
                    if (!String.IsNullOrEmpty(lstk.Value.Felder["Arbeitgeber"].Eigenschaften["stnrAG"].Wert))
                    {
                        SetAttributValue(ref nutzdatenNode, ref requestNode, doc.CreateAttribute("stnrAG"), lstk.Value.Felder["Arbeitgeber"].Eigenschaften["stnrAG"].Wert, null);
                    }
                    else
                    {
                        SetAttributValue(ref nutzdatenNode, ref requestNode, doc.CreateAttribute("stnrAG"), lstk.Value.Felder["ArbeitnehmerAbmeldenRequest"].Eigenschaften["stnrAG"].Wert, null);
                    }
                }
                else if (_elster.Steuerart == ElsterLib.Steuerarten.DUeUmmelden)
                {
					requestNode = doc.CreateElement("DatenuebermittlerWechselRequest");
					SetAttributValue(ref nutzdatenNode, ref requestNode, doc.CreateAttribute("xmlns"), "http://finkonsens.de/lavendel/datenuebermittler/datenuebermittlerwechselrequest/v2", null);
					// For a change of data provider, the stnrAG test on Arbeitgeber also decides
					// the source of refDatumAG, so both attributes always come from the same
					// field.
					if (!String.IsNullOrEmpty(lstk.Value.Felder["Arbeitgeber"].Eigenschaften["stnrAG"].Wert))
					{
						SetAttributValue(ref nutzdatenNode, ref requestNode, doc.CreateAttribute("refDatumAG"), lstk.Value.Felder["Arbeitgeber"].Eigenschaften["refDatumAG"].Wert, null);
						SetAttributValue(ref nutzdatenNode, ref requestNode, doc.CreateAttribute("stnrAG"), lstk.Value.Felder["Arbeitgeber"].Eigenschaften["stnrAG"].Wert, null);
					}
					else
					{
						SetAttributValue(ref nutzdatenNode, ref requestNode, doc.CreateAttribute("refDatumAG"), lstk.Value.Felder["DatenuebermittlerWechselRequest"].Eigenschaften["refDatumAG"].Wert, null);
						SetAttributValue(ref nutzdatenNode, ref requestNode, doc.CreateAttribute("stnrAG"), lstk.Value.Felder["DatenuebermittlerWechselRequest"].Eigenschaften["stnrAG"].Wert, null);
					}
				}

				// The element name depends on Steuerart: ArbeitnehmerAn, ArbeitnehmerAb or
				// ArbeitnehmerUm. This method is only called for these three types, so nodeName is
				// never left empty here.
				string feldname = "Arbeitnehmer";
                string nodeName = string.Empty;
                if (_elster.Steuerart == ElsterLib.Steuerarten.DUeAnmelden)
                {
                    nodeName = "ArbeitnehmerAn";
                }
                else if (_elster.Steuerart == ElsterLib.Steuerarten.DUeAbmelden)
                {
                    nodeName = "ArbeitnehmerAb";
                }
                else if (_elster.Steuerart == ElsterLib.Steuerarten.DUeUmmelden)
                {
                    nodeName = "ArbeitnehmerUm";
                }
                int i = 1;
                // Walks Arbeitnehmer fields by index from 1 while either idnr or gebdat is
                // non-empty. Entry 1 with idnr only and entry 2 with gebdat only yield two
                // elements. If entry 3 is fully empty, the loop ends there.
                while (!String.IsNullOrEmpty(lstk.Value.Felder[feldname, i].Eigenschaften["idnr"].Wert) || !String.IsNullOrEmpty(lstk.Value.Felder[feldname, i].Eigenschaften["gebdat"].Wert))
                {
                    // All seven attributes are passed for every Steuerart, each with a null
                    // default. The employee element is linked to requestNode only through these
                    // calls.
                    XmlNode arbeitnehmerNode = doc.CreateElement(nodeName);
                    SetAttributValue(ref requestNode, ref arbeitnehmerNode, doc.CreateAttribute("idnr"), lstk.Value.Felder[feldname, i].Eigenschaften["idnr"].Wert, null);
                    SetAttributValue(ref requestNode, ref arbeitnehmerNode, doc.CreateAttribute("abmeldeDatum"), lstk.Value.Felder[feldname, i].Eigenschaften["abmeldeDatum"].Wert, null);
                    SetAttributValue(ref requestNode, ref arbeitnehmerNode, doc.CreateAttribute("gebdat"), lstk.Value.Felder[feldname, i].Eigenschaften["gebdat"].Wert, null);
                    SetAttributValue(ref requestNode, ref arbeitnehmerNode, doc.CreateAttribute("istHauptarbeitgeber"), lstk.Value.Felder[feldname, i].Eigenschaften["istHauptarbeitgeber"].Wert, null);
                    SetAttributValue(ref requestNode, ref arbeitnehmerNode, doc.CreateAttribute("gewuenschterFreibertag"), lstk.Value.Felder[feldname, i].Eigenschaften["gewuenschterFreibertag"].Wert, null);
                    SetAttributValue(ref requestNode, ref arbeitnehmerNode, doc.CreateAttribute("beschaeftigungsbeginn"), lstk.Value.Felder[feldname, i].Eigenschaften["beschaeftigungsbeginn"].Wert, null);
                    SetAttributValue(ref requestNode, ref arbeitnehmerNode, doc.CreateAttribute("refDatumAG"), lstk.Value.Felder[feldname, i].Eigenschaften["refDatumAG"].Wert, null);

                    i++;
                }
            }


        }

        /// <summary>
        /// Appends Nutzdaten and a Datenabholung element with a version attribute. It then adds one
        /// child, chosen by Steuerart: Anfrage, Abholung or Empfangsbestaetigung.
        /// </summary>
        private void SetDUeNutzdatenDatenabholung(ref XmlDocument doc, XmlNode nutzdatenBlockNode, System.Collections.Generic.KeyValuePair<string, NutzdatenBlock> nutzdatenBlock)
        {
            XmlNode nutzdatenNode = doc.CreateElement("Nutzdaten");
            nutzdatenBlockNode.AppendChild(nutzdatenNode);

            XmlElement datenabholungNode = doc.CreateElement("Datenabholung");
            // The ref parameters of SetAttributValue require a variable typed exactly XmlNode, so
            // the XmlElement is passed through this variable.
            XmlNode nutzdatenNothelferNode = datenabholungNode;
            nutzdatenNothelferNode = datenabholungNode;
            // The version comes from the Datenabholung field's own Wert rather than from a
            // property, with "7" passed as the default.
            SetAttributValue(ref nutzdatenNode, ref nutzdatenNothelferNode, doc.CreateAttribute("version"), nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Datenabholung"].Wert, "7");

            if (_elster.Steuerart == ElsterLib.Steuerarten.DUeDatenAnfrage)
            {
                // A data request carries the restriction (default "alle"), the von/bis range, max,
                // a request ticket and the employer tax number. Only the restriction has a
                // default.
                XmlNode anfrageNode = doc.CreateElement("Anfrage");
                SetAttributValue(ref nutzdatenNothelferNode, ref anfrageNode, doc.CreateAttribute("einschraenkung"), nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Anfrage"].Eigenschaften["einschraenkung"].Wert, "alle");
                SetAttributValue(ref nutzdatenNothelferNode, ref anfrageNode, doc.CreateAttribute("von"), nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Anfrage"].Eigenschaften["von"].Wert, null);
                SetAttributValue(ref nutzdatenNothelferNode, ref anfrageNode, doc.CreateAttribute("bis"), nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Anfrage"].Eigenschaften["bis"].Wert, null);
                SetAttributValue(ref nutzdatenNothelferNode, ref anfrageNode, doc.CreateAttribute("max"), nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Anfrage"].Eigenschaften["max"].Wert, null);
                SetAttributValue(ref nutzdatenNothelferNode, ref anfrageNode, doc.CreateAttribute("anforderungsticket"), nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Anfrage"].Eigenschaften["anforderungsticket"].Wert, null);
                SetAttributValue(ref nutzdatenNothelferNode, ref anfrageNode, doc.CreateAttribute("agstnr"), nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Anfrage"].Eigenschaften["agstnr"].Wert, null);
            }
            else if (_elster.Steuerart == ElsterLib.Steuerarten.DUeDatenAbholen)
            {
                // A retrieval names the item by id. metadaten is passed with "false" as its
                // default.
                XmlNode abholungNode = doc.CreateElement("Abholung");
                SetAttributValue(ref nutzdatenNothelferNode, ref abholungNode, doc.CreateAttribute("id"), nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Abholung"].Eigenschaften["id"].Wert, null);
                SetAttributValue(ref nutzdatenNothelferNode, ref abholungNode, doc.CreateAttribute("metadaten"), nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Abholung"].Eigenschaften["metadaten"].Wert, "false");
            }
            else if (_elster.Steuerart == ElsterLib.Steuerarten.DUeDatenEmpfangsbestaetigung)
            {
                // A receipt confirmation only carries the id of the confirmed item.
                XmlNode empfangsbestaetigungNode = doc.CreateElement("Empfangsbestaetigung");
                SetAttributValue(ref nutzdatenNothelferNode, ref empfangsbestaetigungNode, doc.CreateAttribute("id"), nutzdatenBlock.Value.Nutzdaten.Datenabholung.Felder["Empfangsbestaetigung"].Eigenschaften["id"].Wert, null);
            }

        }

        /// <summary>
        /// Delegates to a fresh CommonMethods instance on each call and returns its result. The
        /// boolean is ignored by every caller in this class.
        /// </summary>
        private Boolean SetTagValue(ref XmlNode parentNode, XmlNode childNode, String tagValue, String defaultValue)
        {
            CommonMethods cm = new CommonMethods();
            return cm.SetTagValue(ref parentNode, childNode, tagValue, defaultValue);
        }

        /// <summary>
        /// Same delegation for attributes. parentNode and childNode are passed by ref together, and
        /// the shown callers rely on this call to place the child under the parent.
        /// </summary>
        private Boolean SetAttributValue(ref XmlNode parentNode, ref XmlNode childNode, XmlAttribute attribute, string attributeValue, string defaultValue)
        {
            CommonMethods cm = new CommonMethods();
            return cm.SetAttributValue(ref parentNode, ref childNode, attribute, attributeValue, defaultValue);
        }

        /// <summary>
        /// Must be assigned before CreateXML. A null value makes the first header access throw a
        /// NullReferenceException.
        /// </summary>
        public ElsterLib Elster
        {
            get { return _elster; }
            set { _elster = value; }
        }

        /// <summary>
        /// Holds the string produced by the last CreateXML call. A later call overwrites anything
        /// set here.
        /// </summary>
        public String XMLString
        {
            get { return _xmlString; }
            set { _xmlString = value; }
        }
    }
}
