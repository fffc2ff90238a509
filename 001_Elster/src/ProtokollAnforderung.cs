/*
 * Builds the ELSTER XML text for a ProtokollAnforderung request from an ElsterLib object and
 * stores it in XMLString. CreateXML writes the TransferHeader from the ElsterLib header fields. It
 * then writes one Nutzdatenblock for each Datenteil entry, each with a header and one
 * ProtokollAnforderung element holding a TransferTicket. SetTagValue keeps an element only when
 * its field value or fallback gives it text. SetAttributValue sets an attribute the same way and
 * also attaches the element it belongs to. Elster must be assigned before CreateXML is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using Renlarex.Shared.Elster;
using System.Runtime.InteropServices;
 
namespace Renlarex.Shared.Elster
{
    [ComVisible(true)]
    [Guid("F5BE5B5B-89F4-4B30-B307-6450485AC034"), ComDefaultInterface(typeof(IProtokollAnforderung))]
    public class ProtokollAnforderung : IProtokollAnforderung
    {
        #region Fields
        private CommonMethods _commonMethods;
        private Felder _felder;
        private string _xmlString;
        /// <summary>
        /// CreateXML reads this object right away, so it must be set through the Elster property
        /// first; a null value leads to a NullReferenceException.
        /// </summary>
        private ElsterLib _elster;
        #endregion

        public ProtokollAnforderung()
        {
            _felder = new Felder();
            _commonMethods = new CommonMethods();
        }

        #region Methods

        public bool CreateXML()
        {
            bool result = false;
            int j = 0;
            XmlDocument xmlDoc = new XmlDocument();


            XmlNode declNode = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
            xmlDoc.AppendChild(declNode);


            XmlNode XmlStart = xmlDoc.CreateElement("Elster");
            XmlAttribute nameAttribut = xmlDoc.CreateAttribute("xmlns");
            nameAttribut.Value = "http://www.elster.de/elsterxml/schema/v11";
            XmlStart.Attributes.Append(nameAttribut);
            xmlDoc.AppendChild(XmlStart);

            //----------------------------------------
            //TransferHeader
            //----------------------------------------

            XmlNode TransferHeader = xmlDoc.CreateElement("TransferHeader");
            // The "11" fallback means the version attribute is always set, so this call always
            // attaches TransferHeader to the root before its children are filled in.
            SetAttributValue(ref XmlStart, ref TransferHeader, xmlDoc.CreateAttribute("version"), _elster.TransferHeader.Felder["TransferHeader"].Eigenschaften["version"].Wert, "11");
            SetTagValue(ref TransferHeader, xmlDoc.CreateElement("Verfahren"), _elster.TransferHeader.Felder["Verfahren"].Wert, "ElsterLohn");
            // The DatenArt and Vorgang fallbacks apply only when the field is null or empty; a
            // field value always wins.
            SetTagValue(ref TransferHeader, xmlDoc.CreateElement("DatenArt"), _elster.TransferHeader.Felder["Datenart"].Wert, "ProtokollAnforderung");
            SetTagValue(ref TransferHeader, xmlDoc.CreateElement("Vorgang"), _elster.TransferHeader.Felder["Vorgang"].Wert, "send-NoSig");
            SetTagValue(ref TransferHeader, xmlDoc.CreateElement("Testmerker"), _elster.TransferHeader.Felder["Testmerker"].Wert, null);

            // SigUser with an empty Sig child is always written.
            XmlNode SigUser = xmlDoc.CreateElement("SigUser");
            XmlNode SigUserSig = xmlDoc.CreateElement("Sig");
            SigUser.AppendChild(SigUserSig);
            TransferHeader.AppendChild(SigUser);

            // With null fallbacks, HerstellerID, DatenLieferant, TransportSchluessel and
            // VersionClient are omitted whenever their fields are empty.
            SetTagValue(ref TransferHeader, xmlDoc.CreateElement("HerstellerID"), _elster.TransferHeader.Felder["HerstellerID"].Wert, null);
            SetTagValue(ref TransferHeader, xmlDoc.CreateElement("DatenLieferant"), _elster.TransferHeader.Felder["DatenLieferant"].Wert, null);
            //Datei - Node
            XmlNode Datei = xmlDoc.CreateElement("Datei");
            TransferHeader.AppendChild(Datei);
            SetTagValue(ref Datei, xmlDoc.CreateElement("Verschluesselung"), _elster.TransferHeader.Felder["Datei.Verschluesselung"].Wert, "CMSEncryptedData");
            SetTagValue(ref Datei, xmlDoc.CreateElement("Kompression"), _elster.TransferHeader.Felder["Datei.Kompression"].Wert, "GZIP");
            SetTagValue(ref Datei, xmlDoc.CreateElement("TransportSchluessel"), _elster.TransferHeader.Felder["Datei.TransportSchluessel"].Wert, null);


            SetTagValue(ref TransferHeader, xmlDoc.CreateElement("VersionClient"), _elster.TransferHeader.Felder["VersionClient"].Wert, null);
            //Zusatz
            j = 1;
            // Info entries are read from index 1 upward until the first empty one. A gap ends the
            // list, so values stored after it are not written.
            if (!string.IsNullOrEmpty(_elster.TransferHeader.Felder["Zusatz.Info", j].Wert))
            {
                XmlNode Zusatz = xmlDoc.CreateElement("Zusatz");
                TransferHeader.AppendChild(Zusatz);
                for (; !string.IsNullOrEmpty(_elster.TransferHeader.Felder["Zusatz.Info", j].Wert); j++)
                {
                    SetTagValue(ref Zusatz, xmlDoc.CreateElement("Info"), _elster.TransferHeader.Felder["Zusatz.Info", j].Wert, "");

                }
            }

            //----------------------------------------
            //DatenTeil
            //----------------------------------------
            XmlNode DatenTeil = xmlDoc.CreateElement("DatenTeil");
            XmlStart.AppendChild(DatenTeil);
            //NutzdatenBlock

            foreach (KeyValuePair<String, NutzdatenBlock> nb in _elster.Datenteil.NutzdatenBloecke)
            {
                // One Nutzdatenblock is written for each NutzdatenBloecke entry, in enumeration
                // order; only the entry's value is used.
                XmlNode Nutzdatenblock = xmlDoc.CreateElement("Nutzdatenblock");
                DatenTeil.AppendChild(Nutzdatenblock);
                //NutzdatenHeader
                XmlNode NutzdatenHeader = xmlDoc.CreateElement("NutzdatenHeader");
                // Because the version fallback is never empty, this call always attaches
                // NutzdatenHeader as the block's first child.
                SetAttributValue(ref Nutzdatenblock, ref NutzdatenHeader, xmlDoc.CreateAttribute("version"), nb.Value.NutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften["version"].Wert, "11");
                SetTagValue(ref NutzdatenHeader, xmlDoc.CreateElement("NutzdatenTicket"), nb.Value.NutzdatenHeader.Felder["NutzdatenTicket"].Wert, null);
                //Empfaenger
                XmlNode Empfaenger = xmlDoc.CreateElement("Empfaenger");
                // The "L" fallback guarantees the id attribute, so Empfaenger is always attached.
                // The "CS" fallback on the next line means it always has text as well.
                SetAttributValue(ref NutzdatenHeader, ref Empfaenger, xmlDoc.CreateAttribute("id"), nb.Value.NutzdatenHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert, "L");
                SetTagValue(ref NutzdatenHeader, Empfaenger, nb.Value.NutzdatenHeader.Felder["Empfaenger"].Wert, "CS");
                // Appending a node that is already in the tree moves it rather than duplicating
                // it, so Empfaenger appears once.
                NutzdatenHeader.AppendChild(Empfaenger);
                //Hersteller
                XmlNode Hersteller = xmlDoc.CreateElement("Hersteller");
                NutzdatenHeader.AppendChild(Hersteller);
                SetTagValue(ref Hersteller, xmlDoc.CreateElement("ProduktName"), nb.Value.NutzdatenHeader.Felder["Hersteller.ProduktName"].Wert, null);
                SetTagValue(ref Hersteller, xmlDoc.CreateElement("ProduktVersion"), nb.Value.NutzdatenHeader.Felder["Hersteller.ProduktVersion"].Wert, null);
                SetTagValue(ref NutzdatenHeader, xmlDoc.CreateElement("DatenLieferant"), nb.Value.NutzdatenHeader.Felder["DatenLieferant"].Wert, null);
                //Zusatz
                j = 1;
                // j is reset to 1 so each block reads its own Info list from the start.
                if (!string.IsNullOrEmpty(nb.Value.NutzdatenHeader.Felder["Zusatz.Info", j].Wert))
                {
                    XmlNode z = xmlDoc.CreateElement("Zusatz");
                    NutzdatenHeader.AppendChild(z);
                    for (; !string.IsNullOrEmpty(nb.Value.NutzdatenHeader.Felder["Zusatz.Info", j].Wert); j++)
                    {
                        SetTagValue(ref z, xmlDoc.CreateElement("Info"), nb.Value.NutzdatenHeader.Felder["Zusatz.Info", j].Wert, "");
                    }
                }
                //Nutzdaten
                XmlNode Nutzdaten = xmlDoc.CreateElement("Nutzdaten");
                // Nutzdaten is appended after NutzdatenHeader, so it becomes the block's second
                // child.
                Nutzdatenblock.AppendChild(Nutzdaten);
                //ProtokollAnforderung
                XmlNode ProtokollAnforderung = xmlDoc.CreateElement("ProtokollAnforderung");
                // Each of these three calls appends ProtokollAnforderung to Nutzdatenblock, not to
                // Nutzdaten. The AppendChild after them moves it into Nutzdaten, because a node
                // has only one parent. Placing that line before these calls would let each of them
                // pull the node back out of Nutzdaten.
                SetAttributValue(ref Nutzdatenblock, ref ProtokollAnforderung, xmlDoc.CreateAttribute("xmlns"), nb.Value.Nutzdaten.ProtokollAnforderung.Felder["ProtokollAnforderung"].Eigenschaften["xmlns"].Wert, "http://www.elsterfachmethodik.de/protokollverfahren/version3/XMLSchema");
                SetAttributValue(ref Nutzdatenblock, ref ProtokollAnforderung, xmlDoc.CreateAttribute("version"), nb.Value.Nutzdaten.ProtokollAnforderung.Felder["ProtokollAnforderung"].Eigenschaften["version"].Wert, "3");
                SetAttributValue(ref Nutzdatenblock, ref ProtokollAnforderung, xmlDoc.CreateAttribute("protokollVersion"), nb.Value.Nutzdaten.ProtokollAnforderung.Felder["ProtokollAnforderung"].Eigenschaften["protokollVersion"].Wert, "4");
                // TransferTicket has no fallback, so the request carries no ticket element when
                // the field is empty.
                SetTagValue(ref ProtokollAnforderung, xmlDoc.CreateElement("TransferTicket"), nb.Value.Nutzdaten.ProtokollAnforderung.Felder["TransferTicket"].Wert, null);
                Nutzdaten.AppendChild(ProtokollAnforderung);


            }

            // InnerXml always includes the declaration and the root, so the result is true
            // whenever the method gets here.
            if (xmlDoc.InnerXml.Length > 0)
            {
                _xmlString = xmlDoc.InnerXml;

                if (!string.IsNullOrEmpty(_xmlString))
                {
                    result = true;
                }
            }


            return result;
        }

        /// <summary>
        /// Fills childNode from tagValue, or from defaultValue when tagValue is null or empty, and
        /// appends it only if it then has text. An empty-string fallback therefore acts like null.
        /// </summary>
        private bool SetTagValue(ref XmlNode parentNode, XmlNode childNode, string tagValue, string defaultValue)
        {
            bool result = false;
            if ((parentNode != null) && (childNode != null))
            {
                if (!string.IsNullOrEmpty(tagValue))
                {
                    childNode.InnerText = tagValue;
                }
                else if (!string.IsNullOrEmpty(defaultValue))
                {
                    childNode.InnerText = defaultValue;
                }

                if (!string.IsNullOrEmpty(childNode.InnerText))
                {
                    parentNode.AppendChild(childNode);
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Sets the attribute from attributeValue or defaultValue. When a value results, it also
        /// appends childNode to parentNode, moving it there if it already sits elsewhere in the
        /// tree.
        /// </summary>
        private bool SetAttributValue(ref XmlNode parentNode, ref XmlNode childNode, XmlAttribute attribute, string attributeValue, string defaultValue)
        {
            bool result = false;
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

                // With no value, neither the attribute nor the child is attached, and the method
                // returns false.
                if (!string.IsNullOrEmpty(attribute.Value))
                {
                    childNode.Attributes.Append(attribute);
                    parentNode.AppendChild(childNode);
                    result = true;
                }
            }

            return result;
        }
        #endregion

        #region properties
        /// <summary>
        /// Read-only: it exposes the Felder instance created in the constructor.
        /// </summary>
        public Felder Felder { get { return _felder; } }

        /// <summary>
        /// Holds the text from the last CreateXML call that completed; callers may also overwrite
        /// it.
        /// </summary>
        public string XMLString { get { return _xmlString; } set { _xmlString = value; } }

        public ElsterLib Elster { get { return _elster; } set { _elster = value; } }

        #endregion
    }
}
