/*
 * Builds the XML document for an income-surplus return from the field values held in an ElsterLib
 * object, and stores the serialized text in XMLString. CreateXMLV2 drives the whole build: Header
 * creates the document and its root, TransferHeader and NutzdatenHeader copy the header fields,
 * and then a long fixed sequence of calls copies each EUER field into its place in the element
 * tree. The Set…TagAndAttribute, Set…Einz…Sum and SetEinzSum helpers walk the repeated occurrences
 * of a field, at indices 1 to 99, and pass each value to CommonMethods through
 * SetTagAttributeValue. Group elements are created before anyone knows whether a value will fill
 * them, and RemoveEmptyNodes prunes the empty ones before the text is taken. Elster and TaxYear
 * must both be set before CreateXMLV2 runs, because the build reads both.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Marked as not visible to COM, so COM clients of the assembly cannot create this class or
    /// call its members through COM.
    /// </summary>
    [ComVisible(false)]
    public class EinnahmeueberschussrechnungV2
    {
        /// <summary>
        /// Created once in the constructor. Every tag and attribute this class writes goes through
        /// this object's SetTagValue and SetAttributValue, reached via the two private wrappers, so
        /// a change in how values or defaults are written applies to the whole document.
        /// </summary>
        private CommonMethods _commonMethods;
        /// <summary>
        /// Source of all data for the build: CreateXMLV2 reads its TransferHeader for the transfer
        /// header and its Datenteil.NutzdatenBloecke for the payload blocks. It is dereferenced
        /// without a null check, so it must be assigned through the Elster property before the
        /// build.
        /// </summary>
        private ElsterLib _elster;
        /// <summary>
        /// Receives the pruned document text at the end of CreateXMLV2. The setter lets a caller
        /// overwrite it, and the next build replaces it again.
        /// </summary>
        private string _xmlString;
        /// <summary>
        /// Appended verbatim to the namespace prefix of the E77 element and used as the fallback
        /// for its version attribute. Any formatting it carries appears unchanged in the output.
        /// </summary>
        private string _taxYear;

        #region " Constructors "

        /// <summary>
        /// Only prepares the helper object. Elster and TaxYear stay null until a caller assigns
        /// them, and CreateXMLV2 depends on both.
        /// </summary>
        public EinnahmeueberschussrechnungV2()
        {
            //Felder initialisieren
            _commonMethods = new CommonMethods();
        }

        #endregion " Constructors "

        #region " Properties "
        /// <summary>
        /// Must hold the TransferHeader and the payload blocks before CreateXMLV2 is called. The
        /// build reads from it and does not modify it.
        /// </summary>
        public ElsterLib Elster
        {
            get { return _elster; }
            set { _elster = value; }
        }

        /// <summary>
        /// Read this after CreateXMLV2 returns true. Before the first build it holds whatever was
        /// last assigned, which is null for a new instance.
        /// </summary>
        public string XMLString
        {
            get { return _xmlString; }
            set { _xmlString = value; }
        }

        /// <summary>
        /// Read during the build only, for the E77 namespace and version fallback. Changing it
        /// afterwards affects XMLString only after the next call to CreateXMLV2.
        /// </summary>
        public string TaxYear
        {
            get { return _taxYear; }
            set { _taxYear = value; }
        }
        #endregion " Properties "

        #region " Methods"

        #region " Public Methods"

        /// <summary>
        /// Builds the whole document in one pass and returns true when the pruned XML text is
        /// non-empty. The steps run in a fixed order: Header creates doc and the Elster root,
        /// TransferHeader fills the root's first child, and then one Nutzdatenblock is appended
        /// under DatenTeil for each payload entry. AppendChild adds at the end of a parent's child
        /// list, so the order of the calls below is the order of the elements in the output, and
        /// moving a call moves its element.
        /// </summary>
        public bool CreateXMLV2()
        {
            XmlDocument doc;
            XmlNode xmlNode = null;
            XmlNode elsterNode;
            string info;

            int count = 0;
            // Stays false unless the cleanup step at the end leaves a non-empty InnerXml in
            // _xmlString.
            bool success = false;


            // Must run first because it creates the XmlDocument that every later call writes into.
            // A fresh document is created on each call, so repeated builds never reuse nodes from
            // an earlier run.
            Header(out doc, out xmlNode, out elsterNode);

            // Appends TransferHeader under the root. It reads _elster.TransferHeader, so a missing
            // Elster object fails here, before any payload is built. The node it returns is the
            // same root node passed in.
            elsterNode = this.TransferHeader(out count, doc, elsterNode, out info);

            // DatenTeil
            XmlNode datenTeilNode = doc.CreateElement("DatenTeil");
            // DatenTeil comes after TransferHeader as the root's second child, and every payload
            // block is nested under it.
            elsterNode.AppendChild(datenTeilNode);

            // Nutzdatenblock
            //EUER loop
            foreach (var nutzdatenBlock in _elster.Datenteil.NutzdatenBloecke)
            {
                // One Nutzdatenblock per entry, each with its own header and its own complete EUER
                // tree. Two entries therefore produce two full copies of the structure below, each
                // filled from that entry's values.
                XmlNode nutzdatenBlockNode = doc.CreateElement("Nutzdatenblock");
                datenTeilNode.AppendChild(nutzdatenBlockNode);

                //NutzdatenHeader
                NutzdatenHeader nutzdatenHeader = nutzdatenBlock.Value.NutzdatenHeader;
                // Fills the NutzdatenHeader of this block. The method returns the block node it
                // was given, so this assignment leaves nutzdatenBlockNode pointing at the same
                // element.
                nutzdatenBlockNode = NutzdatenHeader(out count, doc, out xmlNode, out info, nutzdatenBlockNode, nutzdatenHeader);

                //Nutzdaten
                XmlNode nutzdatenNode = doc.CreateElement("Nutzdaten");
                nutzdatenBlockNode.AppendChild(nutzdatenNode);
                // Only the EUER stored under key "1" of this block is written. Other keys in
                // EUERen are not read by this method.
                EUER euer = nutzdatenBlock.Value.Nutzdaten.EUERen["1"];

                //E77
                XmlNode euerNode = doc.CreateElement("E77");
                // E77 receives a default namespace built by appending TaxYear to a fixed prefix
                // and, on the next line, a version attribute whose fallback is TaxYear itself.
                // Both calls pass nutzdatenNode as parent and euerNode as child to CommonMethods.
                // The rest of the return hangs below euerNode.
                SetAttributValue(ref nutzdatenNode, ref euerNode, doc.CreateAttribute("xmlns"), euer.Felder["E77"].Eigenschaften["xmlns"].Wert, "http://finkonsens.de/elster/elstererklaerung/euer/e77/v" + _taxYear);
                SetAttributValue(ref nutzdatenNode, ref euerNode, doc.CreateAttribute("version"), euer.Felder["E77"].Eigenschaften["version"].Wert, _taxYear);

                //EUER
                XmlNode euerElementNode = doc.CreateElement("EUER");
                // EUER is the first child of E77. AVEUER, SZ, LuF and Vorsatz are appended to E77
                // further down, in that order, after EUER.
                euerNode.AppendChild(euerElementNode);

                //Abw_Zeitraum
                XmlNode curNode = doc.CreateElement("Abw_Zeitraum");
                // Groups such as Abw_Zeitraum are attached before it is known whether any of their
                // fields has a value. If none does, the group stays empty and RemoveEmptyNodes
                // drops it at the end.
                euerElementNode.AppendChild(curNode);
                // A single-value field is written directly. The element is named after the field
                // key, the default is null so an empty Wert adds nothing, and the alias attribute
                // comes from the field's Eigenschaften. The field is read once, without an
                // occurrence index.
                SetTagAttributeValue(ref curNode, doc.CreateElement("E6000302"), euer.Felder["E6000302"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000302"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref curNode, doc.CreateElement("E6000303"), euer.Felder["E6000303"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000303"].Eigenschaften["alias"].Wert, null);

                //Allg
                curNode = doc.CreateElement("Allg");
                euerElementNode.AppendChild(curNode);
                // The Allg fields are written in exactly this sequence, which fixes their order
                // inside Allg. Reordering these lines reorders the elements in the output.
                SetTagAttributeValue(ref curNode, doc.CreateElement("E6000016"), euer.Felder["E6000016"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000016"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref curNode, doc.CreateElement("E6000011"), euer.Felder["E6000011"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000011"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref curNode, doc.CreateElement("E6000023"), euer.Felder["E6000023"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000023"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref curNode, doc.CreateElement("E6000024"), euer.Felder["E6000024"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000024"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref curNode, doc.CreateElement("E6000025"), euer.Felder["E6000025"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000025"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref curNode, doc.CreateElement("E6000026"), euer.Felder["E6000026"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000026"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref curNode, doc.CreateElement("E6000022"), euer.Felder["E6000022"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000022"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref curNode, doc.CreateElement("E6000017"), euer.Felder["E6000017"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000017"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref curNode, doc.CreateElement("E6000602"), euer.Felder["E6000602"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000602"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref curNode, doc.CreateElement("E6000603"), euer.Felder["E6000603"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000603"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref curNode, doc.CreateElement("E6000604"), euer.Felder["E6000604"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000604"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref curNode, doc.CreateElement("E6000502"), euer.Felder["E6000502"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000502"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref curNode, doc.CreateElement("E6000019"), euer.Felder["E6000019"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000019"].Eigenschaften["alias"].Wert, null);

                //Mitwirkung
                curNode = doc.CreateElement("Mitwirkung");
                euerElementNode.AppendChild(curNode);
                // Mitwirkung uses the same direct single-field pattern as Allg. Unfilled fields
                // are simply absent, and an entirely unfilled Mitwirkung is pruned.
                SetTagAttributeValue(ref curNode, doc.CreateElement("E6000028"), euer.Felder["E6000028"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000028"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref curNode, doc.CreateElement("E6000029"), euer.Felder["E6000029"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000029"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref curNode, doc.CreateElement("E6000030"), euer.Felder["E6000030"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000030"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref curNode, doc.CreateElement("E6000031"), euer.Felder["E6000031"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000031"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref curNode, doc.CreateElement("E6000032"), euer.Felder["E6000032"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000032"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref curNode, doc.CreateElement("E6000033"), euer.Felder["E6000033"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000033"].Eigenschaften["alias"].Wert, null);

                //BEin
                XmlNode beinNode = doc.CreateElement("BEin");
                // BEin collects the income groups. Each subgroup below uses Set2Einz1Sum, which
                // adds one Einz per filled occurrence row and adds a Sum only when the total field
                // has a value.
                euerElementNode.AppendChild(beinNode);

                //Kleinunternehmer
                XmlNode childNode = doc.CreateElement("Kleinunternehmer");
                beinNode.AppendChild(childNode);
                // With E6000102 and E6000103 filled at indices 1 and 2, empty at index 3, and
                // E6000101 filled, Kleinunternehmer gets two Einz children followed by one Sum
                // holding E6000101. With nothing filled it stays empty and is pruned later. The
                // first two keys are row fields and the last key is the total.
                Set2Einz1Sum(doc, euer, ref childNode, "E6000102", "E6000103", "E6000101");

                //Umsatz_nicht_steuerbar
                childNode = doc.CreateElement("Umsatz_nicht_steuerbar");
                beinNode.AppendChild(childNode);
                Set2Einz1Sum(doc, euer, ref childNode, "E6000202", "E6000203", "E6000201");

                //Land_Forst
                childNode = doc.CreateElement("Land_Forst");
                beinNode.AppendChild(childNode);
                Set2Einz1Sum(doc, euer, ref childNode, "E6000304", "E6000305", "E6000301");

                //USt_StPflicht
                childNode = doc.CreateElement("USt_StPflicht");
                beinNode.AppendChild(childNode);
                Set2Einz1Sum(doc, euer, ref childNode, "E6000402", "E6000403", "E6000401");

                //USt_StFrei
                childNode = doc.CreateElement("USt_StFrei");
                beinNode.AppendChild(childNode);
                Set2Einz1Sum(doc, euer, ref childNode, "E6000503", "E6000504", "E6000501");

                //USt_Vereinnahmt_Unentgeltl
                childNode = doc.CreateElement("USt_Vereinnahmt_Unentgeltl");
                beinNode.AppendChild(childNode);
                Set2Einz1Sum(doc, euer, ref childNode, "E6000605", "E6000606", "E6000601");

                //USt_Erstattet_Verrechnet
                childNode = doc.CreateElement("USt_Erstattet_Verrechnet");
                beinNode.AppendChild(childNode);
                Set2Einz1Sum(doc, euer, ref childNode, "E6000702", "E6000703", "E6000701");

                //Anlagevermoegen
                childNode = doc.CreateElement("Anlagevermoegen");
                beinNode.AppendChild(childNode);
                Set2Einz1Sum(doc, euer, ref childNode, "E6000802", "E6000803", "E6000801");

                //Nutzung_Priv_Kfz
                childNode = doc.CreateElement("Nutzung_Priv_Kfz");
                beinNode.AppendChild(childNode);
                Set2Einz1Sum(doc, euer, ref childNode, "E6000902", "E6000903", "E6000901");

                //Entnahme_Sonst
                childNode = doc.CreateElement("Entnahme_Sonst");
                beinNode.AppendChild(childNode);
                Set2Einz1Sum(doc, euer, ref childNode, "E6001002", "E6001003", "E6001001");

                //Weitere_Angabe
                childNode = doc.CreateElement("Weitere_Angabe");
                beinNode.AppendChild(childNode);
                // This Weitere_Angabe has no Einz or Sum wrapper. The two fields of each
                // occurrence are added directly, alternating by index.
                Set2TagAndAttribute(doc, euer, ref childNode, "E6001101", "E6001201");

                //BAus
                XmlNode bausNode = doc.CreateElement("BAus");
                euerElementNode.AppendChild(bausNode);
                // These three fields sit directly in BAus ahead of all its subgroups, so they come
                // first inside BAus in the output.
                SetTagAttributeValue(ref bausNode, doc.CreateElement("E6002304"), euer.Felder["E6002304"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6002304"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref bausNode, doc.CreateElement("E6002402"), euer.Felder["E6002402"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6002402"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref bausNode, doc.CreateElement("E6002403"), euer.Felder["E6002403"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6002403"].Eigenschaften["alias"].Wert, null);

                //Ware_Rohstoff_Hilfsstoff
                childNode = doc.CreateElement("Ware_Rohstoff_Hilfsstoff");
                bausNode.AppendChild(childNode);
                // BAus subgroups follow the same Set2Einz1Sum pattern as BAus's income
                // counterpart: first the two row keys per index, then the total key.
                Set2Einz1Sum(doc, euer, ref childNode, "E6001602", "E6001603", "E6001601");

                //Fremdleistung
                childNode = doc.CreateElement("Fremdleistung");
                bausNode.AppendChild(childNode);
                Set2Einz1Sum(doc, euer, ref childNode, "E6001702", "E6001703", "E6001701");

                //Personal
                childNode = doc.CreateElement("Personal");
                bausNode.AppendChild(childNode);
                Set2Einz1Sum(doc, euer, ref childNode, "E6001802", "E6001803", "E6001801");

                //AfA
                XmlNode afaNode = doc.CreateElement("AfA");
                bausNode.AppendChild(afaNode);
                // The four AfA fields are single values placed before AfA's subgroups
                // Herabsetzung_P7g, Wirtschaftsgut_geringwertig and Weitere_Angabe.
                SetTagAttributeValue(ref afaNode, doc.CreateElement("E6001901"), euer.Felder["E6001901"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6001901"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref afaNode, doc.CreateElement("E6002001"), euer.Felder["E6002001"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6002001"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref afaNode, doc.CreateElement("E6002101"), euer.Felder["E6002101"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6002101"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref afaNode, doc.CreateElement("E6002201"), euer.Felder["E6002201"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6002201"].Eigenschaften["alias"].Wert, null);

                //Herabsetzung_P7g
                childNode = doc.CreateElement("Herabsetzung_P7g");
                afaNode.AppendChild(childNode);
                Set2Einz1Sum(doc, euer, ref childNode, "E6003105", "E6003106", "E6003102");

                //Wirtschaftsgut_geringwertig
                childNode = doc.CreateElement("Wirtschaftsgut_geringwertig");
                afaNode.AppendChild(childNode);
                Set2Einz1Sum(doc, euer, ref childNode, "E6002302", "E6002303", "E6002301");

                //Weitere_Angabe
                childNode = doc.CreateElement("Weitere_Angabe");
                afaNode.AppendChild(childNode);
                // Unlike the Weitere_Angabe under BEin, this one holds two single fields, each
                // read once, rather than repeated occurrence pairs.
                SetTagAttributeValue(ref childNode, doc.CreateElement("E6003302"), euer.Felder["E6003302"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6003302"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref childNode, doc.CreateElement("E6002401"), euer.Felder["E6002401"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6002401"].Eigenschaften["alias"].Wert, null);

                //Raumkosten_u_sonst
                childNode = doc.CreateElement("Raumkosten_u_sonst");
                // Raumkosten_u_sonst is only a grouping level and its children carry the data. If
                // all of them are empty, the cleanup removes the children first and this group in
                // the following pass.
                bausNode.AppendChild(childNode);

                //Miete_Pacht
                XmlNode curNode2 = doc.CreateElement("Miete_Pacht");
                childNode.AppendChild(curNode2);
                // curNode2 is reused for each sibling below. Each reassignment creates a new
                // element, and the previous one is already attached to childNode, so its content
                // stays in place.
                Set2Einz1Sum(doc, euer, ref curNode2, "E6003202", "E6003203", "E6003201");

                //DHHF
                curNode2 = doc.CreateElement("DHHF");
                childNode.AppendChild(curNode2);
                Set2Einz1Sum(doc, euer, ref curNode2, "E6003706", "E6003707", "E6003703");

                //Sonst_Aufw_betr_Grund
                curNode2 = doc.CreateElement("Sonst_Aufw_betr_Grund");
                childNode.AppendChild(curNode2);
                Set2Einz1Sum(doc, euer, ref curNode2, "E6003303", "E6003304", "E6003301");

                //Sonst_unbeschraenkt
                childNode = doc.CreateElement("Sonst_unbeschraenkt");
                // childNode now points at a new group. Raumkosten_u_sonst stays in BAus because it
                // was appended there before the reassignment.
                bausNode.AppendChild(childNode);

                //Kommunikation
                curNode2 = doc.CreateElement("Kommunikation");
                childNode.AppendChild(curNode2);
                Set2Einz1Sum(doc, euer, ref curNode2, "E6003902", "E6003903", "E6003901");

                //Auswertstaetigkeit
                curNode2 = doc.CreateElement("Auswertstaetigkeit");
                childNode.AppendChild(curNode2);
                // Here the row keys are not the lowest numbers of the group. Argument order, not
                // numbering, decides the order: the first two arguments become the Einz fields and
                // the third becomes the Sum.
                Set2Einz1Sum(doc, euer, ref curNode2, "E6004011", "E6004012", "E6004004");

                //Fortbildung
                curNode2 = doc.CreateElement("Fortbildung");
                childNode.AppendChild(curNode2);
                Set2Einz1Sum(doc, euer, ref curNode2, "E6004009", "E6004010", "E6004003");

                //Rechtsberatung_StB_Buchf
                curNode2 = doc.CreateElement("Rechtsberatung_StB_Buchf");
                childNode.AppendChild(curNode2);
                Set2Einz1Sum(doc, euer, ref curNode2, "E6004805", "E6004806", "E6004801");

                //Miete_Leasing_bewegl_WG
                curNode2 = doc.CreateElement("Miete_Leasing_bewegl_WG");
                childNode.AppendChild(curNode2);
                Set2Einz1Sum(doc, euer, ref curNode2, "E6004311", "E6004312", "E6004304");

                //Erhaltungsaufwand
                curNode2 = doc.CreateElement("Erhaltungsaufwand");
                childNode.AppendChild(curNode2);
                Set2Einz1Sum(doc, euer, ref curNode2, "E6004314", "E6004315", "E6004313");

                //Beitrag_Gebuehr_Abgabe_Versicherung
                curNode2 = doc.CreateElement("Beitrag_Gebuehr_Abgabe_Versicherung");
                childNode.AppendChild(curNode2);
                Set2Einz1Sum(doc, euer, ref curNode2, "E6004403", "E6004404", "E6004402");

                //EDV
                curNode2 = doc.CreateElement("EDV");
                childNode.AppendChild(curNode2);
                Set2Einz1Sum(doc, euer, ref curNode2, "E6004406", "E6004407", "E6004405");

                //Arbeitsmittel
                curNode2 = doc.CreateElement("Arbeitsmittel");
                childNode.AppendChild(curNode2);
                Set2Einz1Sum(doc, euer, ref curNode2, "E6004409", "E6004410", "E6004408");

                //Abfall
                curNode2 = doc.CreateElement("Abfall");
                childNode.AppendChild(curNode2);
                Set2Einz1Sum(doc, euer, ref curNode2, "E6004412", "E6004413", "E6004411");

                //Verpackung_Transport
                curNode2 = doc.CreateElement("Verpackung_Transport");
                childNode.AppendChild(curNode2);
                Set2Einz1Sum(doc, euer, ref curNode2, "E6004415", "E6004416", "E6004414");

                //Werbung
                curNode2 = doc.CreateElement("Werbung");
                childNode.AppendChild(curNode2);
                Set2Einz1Sum(doc, euer, ref curNode2, "E6004502", "E6004503", "E6004501");

                //Schuldzins_AnlageVerm
                curNode2 = doc.CreateElement("Schuldzins_AnlageVerm");
                childNode.AppendChild(curNode2);
                Set2Einz1Sum(doc, euer, ref curNode2, "E6004203", "E6004204", "E6004202");

                //Schuldzins_Uebrige
                curNode2 = doc.CreateElement("Schuldzins_Uebrige");
                childNode.AppendChild(curNode2);
                Set2Einz1Sum(doc, euer, ref curNode2, "E6004309", "E6004310", "E6004303");

                //Vorsteuer
                curNode2 = doc.CreateElement("Vorsteuer");
                childNode.AppendChild(curNode2);
                Set2Einz1Sum(doc, euer, ref curNode2, "E6005003", "E6005004", "E6005001");

                //USt
                curNode2 = doc.CreateElement("USt");
                childNode.AppendChild(curNode2);
                Set2Einz1Sum(doc, euer, ref curNode2, "E6005103", "E6005104", "E6005101");

                //Rueckl_stille_Rerserve_Ausgleichsp
                curNode2 = doc.CreateElement("Rueckl_stille_Rerserve_Ausgleichsp");
                childNode.AppendChild(curNode2);
                // This entry holds a single field directly instead of Einz and Sum rows. Its
                // occurrences are not scanned.
                SetTagAttributeValue(ref curNode2, doc.CreateElement("E6005201"), euer.Felder["E6005201"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6005201"].Eigenschaften["alias"].Wert, null);

                //Sonst_unbeschr_abziehbar
                curNode2 = doc.CreateElement("Sonst_unbeschr_abziehbar");
                childNode.AppendChild(curNode2);
                Set2Einz1Sum(doc, euer, ref curNode2, "E6004902", "E6004903", "E6004901");

                //Beschr_abziehbar
                childNode = doc.CreateElement("Beschr_abziehbar");
                // Beschr_abziehbar nests two more levels, Nicht_abziehbar or Abziehbar and then
                // the item group, which makes it the deepest chain under BAus. When every value is
                // empty, the cleanup removes it from the bottom up, one level per pass.
                bausNode.AppendChild(childNode);

                //Nicht_abziehbar
                XmlNode curNode3 = doc.CreateElement("Nicht_abziehbar");
                childNode.AppendChild(curNode3);

                //Geschenke
                XmlNode curNode4 = doc.CreateElement("Geschenke");
                curNode3.AppendChild(curNode4);
                // Geschenke, Bewirtung, Arbeitszimmer and Sonst under Nicht_abziehbar mirror the
                // same names under Abziehbar below, but each reads its own field keys.
                Set2Einz1Sum(doc, euer, ref curNode4, "E6004005", "E6004006", "E6004001");

                //Bewirtung
                curNode4 = doc.CreateElement("Bewirtung");
                curNode3.AppendChild(curNode4);
                Set2Einz1Sum(doc, euer, ref curNode4, "E6004103", "E6004104", "E6004101");

                //Arbeitszimmer
                curNode4 = doc.CreateElement("Arbeitszimmer");
                curNode3.AppendChild(curNode4);
                Set2Einz1Sum(doc, euer, ref curNode4, "E6005105", "E6005106", "E6005102");

                //Sonst
                curNode4 = doc.CreateElement("Sonst");
                curNode3.AppendChild(curNode4);
                Set2Einz1Sum(doc, euer, ref curNode4, "E6004305", "E6004306", "E6004301");

                //Abziehbar
                curNode3 = doc.CreateElement("Abziehbar");
                childNode.AppendChild(curNode3);

                //Geschenke
                curNode4 = doc.CreateElement("Geschenke");
                curNode3.AppendChild(curNode4);
                Set2Einz1Sum(doc, euer, ref curNode4, "E6004007", "E6004008", "E6004002");

                //Bewirtung
                curNode4 = doc.CreateElement("Bewirtung");
                curNode3.AppendChild(curNode4);
                Set2Einz1Sum(doc, euer, ref curNode4, "E6004105", "E6004106", "E6004102");

                //Verpflegung
                XmlNode curNode5 = doc.CreateElement("Verpflegung");
                curNode3.AppendChild(curNode5);
                // Verpflegung uses its own variable but is appended to Abziehbar like its
                // siblings. It therefore appears between Bewirtung and Arbeitszimmer.
                Set2Einz1Sum(doc, euer, ref curNode5, "E6005005", "E6005006", "E6005002");

                //Arbeitszimmer
                curNode4 = doc.CreateElement("Arbeitszimmer");
                curNode3.AppendChild(curNode4);
                Set2Einz1Sum(doc, euer, ref curNode4, "E6003103", "E6003104", "E6003101");

                //Sonst
                curNode4 = doc.CreateElement("Sonst");
                curNode3.AppendChild(curNode4);
                Set2Einz1Sum(doc, euer, ref curNode4, "E6004307", "E6004308", "E6004302");

                //KFZ_u_Fahrtkosten
                childNode = doc.CreateElement("KFZ_u_Fahrtkosten");
                bausNode.AppendChild(childNode);

                //Leasing
                curNode2 = doc.CreateElement("Leasing");
                childNode.AppendChild(curNode2);
                // The vehicle and travel groups follow the two-row-keys-then-total pattern. An
                // unfilled group leaves an empty element, which the cleanup removes.
                Set2Einz1Sum(doc, euer, ref curNode2, "E6005802", "E6005803", "E6005801");

                //Steuer_Versicherung_Maut
                curNode2 = doc.CreateElement("Steuer_Versicherung_Maut");
                childNode.AppendChild(curNode2);
                Set2Einz1Sum(doc, euer, ref curNode2, "E6005908", "E6005909", "E6005903");

                //Sonst
                curNode2 = doc.CreateElement("Sonst");
                childNode.AppendChild(curNode2);
                Set2Einz1Sum(doc, euer, ref curNode2, "E6006004", "E6006005", "E6006003");

                //Fahrtkosten_Nutzungseinlage
                curNode2 = doc.CreateElement("Fahrtkosten_Nutzungseinlage");
                childNode.AppendChild(curNode2);
                Set2Einz1Sum(doc, euer, ref curNode2, "E6006104", "E6006105", "E6006103");

                //Fahrtkosten_Arbeitsweg
                curNode2 = doc.CreateElement("Fahrtkosten_Arbeitsweg");
                childNode.AppendChild(curNode2);
                Set2Einz1Sum(doc, euer, ref curNode2, "E6002702", "E6002703", "E6002701");

                //Entfernungspausch_Familienheimfahrt
                curNode2 = doc.CreateElement("Entfernungspausch_Familienheimfahrt");
                childNode.AppendChild(curNode2);
                Set2Einz1Sum(doc, euer, ref curNode2, "E6003704", "E6003705", "E6003702");

                //Nicht_abziehbar
                curNode3 = doc.CreateElement("Nicht_abziehbar");
                bausNode.AppendChild(curNode3);
                // This Nicht_abziehbar is a direct child of BAus, separate from the one nested in
                // Beschr_abziehbar, and holds its own Einz and Sum rows.
                Set2Einz1Sum(doc, euer, ref curNode3, "E6003602", "E6003603", "E6003601");

                //Summe_BAus
                XmlNode curNode6 = doc.CreateElement("Summe_BAus");
                bausNode.AppendChild(curNode6);
                // Summe_BAus closes BAus. SetTagAndAttribute adds one E6005301 element for each
                // consecutive filled occurrence, starting at index 1.
                SetTagAndAttribute(doc, euer, ref curNode6, "E6005301");

                //Ermittlung_Gewinn
                XmlNode ergewNode = doc.CreateElement("Ermittlung_Gewinn");
                euerElementNode.AppendChild(ergewNode);

                //Uebertrag
                childNode = doc.CreateElement("Uebertrag");
                ergewNode.AppendChild(childNode);
                // Uebertrag takes two fields per occurrence and places them directly in the group,
                // with no Einz wrapper.
                Set2TagAndAttribute(doc, euer, ref childNode, "E6005501", "E6005601");

                //P3_26_26a_26b_abziehbar
                childNode = doc.CreateElement("P3_26_26a_26b_abziehbar");
                ergewNode.AppendChild(childNode);
                Set2Einz1Sum(doc, euer, ref childNode, "E6007209", "E6007210", "E6007203");

                //P3_sonst
                childNode = doc.CreateElement("P3_sonst");
                ergewNode.AppendChild(childNode);
                Set2Einz1Sum(doc, euer, ref childNode, "E6007252", "E6007253", "E6007204");

                //P3a
                childNode = doc.CreateElement("P3a");
                ergewNode.AppendChild(childNode);
                // P3a holds a single repeated field. It has no Einz rows and no Sum.
                SetTagAndAttribute(doc, euer, ref childNode, "E6007205");

                //P3_26_26a_26b_nicht_abziehbar
                childNode = doc.CreateElement("P3_26_26a_26b_nicht_abziehbar");
                ergewNode.AppendChild(childNode);
                Set2Einz1Sum(doc, euer, ref childNode, "E6007254", "E6007255", "E6007206");

                //P3c_1
                childNode = doc.CreateElement("P3c_1");
                ergewNode.AppendChild(childNode);
                Set2Einz1Sum(doc, euer, ref childNode, "E6007256", "E6007257", "E6007207");

                //P3c_4
                childNode = doc.CreateElement("P3c_4");
                ergewNode.AppendChild(childNode);
                SetTagAndAttribute(doc, euer, ref childNode, "E6007208");

                //InvestAbzugsbetrag_P7g_VZm5
                childNode = doc.CreateElement("InvestAbzugsbetrag_P7g_VZm5");
                ergewNode.AppendChild(childNode);
                // Rows with four fields: an Einz is added while any of the four has a value at the
                // current index. The fifth key is the total, read without an index and written in
                // a Sum only when filled.
                Set4Einz1Sum(doc, euer, ref childNode, "E6009608", "E6009609", "E6009610", "E6009611", "E6009607");

                //InvestAbzugsbetrag_P7g_VZm4
                childNode = doc.CreateElement("InvestAbzugsbetrag_P7g_VZm4");
                ergewNode.AppendChild(childNode);
                Set4Einz1Sum(doc, euer, ref childNode, "E6009602", "E6009603", "E6009604", "E6009605", "E6009606");

                //InvestAbzugsbetrag_P7g_VZm3
                childNode = doc.CreateElement("InvestAbzugsbetrag_P7g_VZm3");
                ergewNode.AppendChild(childNode);
                Set4Einz1Sum(doc, euer, ref childNode, "E6007305", "E6007306", "E6007307", "E6007308", "E6007302");

                //InvestAbzugsbetrag_P7g_VZm2
                childNode = doc.CreateElement("InvestAbzugsbetrag_P7g_VZm2");
                ergewNode.AppendChild(childNode);
                Set4Einz1Sum(doc, euer, ref childNode, "E6007405", "E6007406", "E6007407", "E6007408", "E6007402");

                //InvestAbzugsbetrag_P7g_VZm1
                childNode = doc.CreateElement("InvestAbzugsbetrag_P7g_VZm1");
                ergewNode.AppendChild(childNode);
                Set4Einz1Sum(doc, euer, ref childNode, "E6007505", "E6007506", "E6007507", "E6007508", "E6007502");

                //Gewinnzuschlag_6c_u_6b
                childNode = doc.CreateElement("Gewinnzuschlag_6c_u_6b");
                ergewNode.AppendChild(childNode);
                Set2Einz1Sum(doc, euer, ref childNode, "E6006403", "E6006404", "E6006401");

                //InvestAbzugsbetrag_P7g
                childNode = doc.CreateElement("InvestAbzugsbetrag_P7g");
                ergewNode.AppendChild(childNode);
                Set2Einz1Sum(doc, euer, ref childNode, "E6004807", "E6004808", "E6004804");

                //Wechsel_Gewinnermittlung
                childNode = doc.CreateElement("Wechsel_Gewinnermittlung");
                ergewNode.AppendChild(childNode);
                Set2Einz1Sum(doc, euer, ref childNode, "E6006705", "E6006706", "E6006702");

                //Ergebnisanteil_Bet_PersG
                childNode = doc.CreateElement("Ergebnisanteil_Bet_PersG");
                ergewNode.AppendChild(childNode);
                Set2Einz1Sum(doc, euer, ref childNode, "E6006708", "E6006709", "E6006703");

                //Korrektur_GuV
                childNode = doc.CreateElement("Korrektur_GuV");
                ergewNode.AppendChild(childNode);
                SetTagAndAttribute(doc, euer, ref childNode, "E6006801");

                //Teilfreistellung_InvStG
                childNode = doc.CreateElement("Teilfreistellung_InvStG");
                ergewNode.AppendChild(childNode);
                // Set3Einz2Sum writes the second total only inside the first total's Sum. If
                // E6008104 is empty, no Sum is added and E6008105 is skipped even when it is
                // filled.
                Set3Einz2Sum(doc, euer, ref childNode, "E6008106", "E6008107", "E6008108", "E6008104", "E6008105");

                //Teileinkuenfte_P8b
                childNode = doc.CreateElement("Teileinkuenfte_P8b");
                ergewNode.AppendChild(childNode);
                Set3Einz2Sum(doc, euer, ref childNode, "E6006906", "E6006907", "E6006909", "E6006902", "E6006903");

                //Stpfl_GuV
                childNode = doc.CreateElement("Stpfl_GuV");
                ergewNode.AppendChild(childNode);
                // Three loose fields per occurrence, added directly to Stpfl_GuV in argument
                // order.
                Set3TagAndAttribute(doc, euer, ref childNode, "E6007002", "E6007102", "E6007202");

                //PersG_Gesonderte_Feststellung
                childNode = doc.CreateElement("PersG_Gesonderte_Feststellung");
                ergewNode.AppendChild(childNode);
                SetTagAndAttribute(doc, euer, ref childNode, "E6008503");

                //Erg_Angabe
                XmlNode erg_angNode = doc.CreateElement("Erg_Angabe");
                // Erg_Angabe, then Rueckl_stille_Reserve, then Bildung_Uebertragung and later
                // Aufloesung are built top-down. Each level is appended before its children are
                // filled, so the children land inside it.
                euerElementNode.AppendChild(erg_angNode);
                XmlNode rueck_stil_rsNode = doc.CreateElement("Rueckl_stille_Reserve");
                erg_angNode.AppendChild(rueck_stil_rsNode);
                XmlNode bil_uebNode = doc.CreateElement("Bildung_Uebertragung");
                rueck_stil_rsNode.AppendChild(bil_uebNode);
                XmlNode ruec_p6c_p6b = doc.CreateElement("Ruecklage_P6c_P6b");
                bil_uebNode.AppendChild(ruec_p6c_p6b);
                Set2Einz1Sum(doc, euer, ref ruec_p6c_p6b, "E6005904", "E6005905", "E6005901");

                //Rueckl_P6c_P6b
                childNode = doc.CreateElement("Rueckl_P6c_P6b");
                bil_uebNode.AppendChild(childNode);
                Set2Einz1Sum(doc, euer, ref childNode, "E6006904", "E6006905", "E6006901");

                //Ausgleichsposten_P4g
                childNode = doc.CreateElement("Ausgleichsposten_P4g");
                bil_uebNode.AppendChild(childNode);
                Set2Einz1Sum(doc, euer, ref childNode, "E6005403", "E6005404", "E6005401");

                //GesamtSum
                childNode = doc.CreateElement("GesamtSum");
                bil_uebNode.AppendChild(childNode);
                // This GesamtSum is a plain repeated field placed after the three subgroups of
                // Bildung_Uebertragung.
                SetTagAndAttribute(doc, euer, ref childNode, "E6006301");

                //Aufloesung
                XmlNode aufloesNode = doc.CreateElement("Aufloesung");
                rueck_stil_rsNode.AppendChild(aufloesNode);
                // ruec_p6c_p6b now points at a new Ruecklage_P6c_P6b element under Aufloesung. The
                // element under Bildung_Uebertragung keeps its content.
                ruec_p6c_p6b = doc.CreateElement("Ruecklage_P6c_P6b");
                aufloesNode.AppendChild(ruec_p6c_p6b);
                Set2Einz1Sum(doc, euer, ref ruec_p6c_p6b, "E6005906", "E6005907", "E6005902");

                //Ausgleichsposten_P4g
                childNode = doc.CreateElement("Ausgleichsposten_P4g");
                aufloesNode.AppendChild(childNode);
                Set2Einz1Sum(doc, euer, ref childNode, "E6005405", "E6005406", "E6005402");

                //GesamtSum
                childNode = doc.CreateElement("GesamtSum");
                aufloesNode.AppendChild(childNode);
                // The Aufloesung total writes two fields per occurrence, unlike the single-field
                // total under Bildung_Uebertragung.
                Set2TagAndAttribute(doc, euer, ref childNode, "E6006302", "E6006320");

                //Zus_Angabe_EinzelUntern
                XmlNode zusEinzelUnterNode = doc.CreateElement("Zus_Angabe_EinzelUntern");
                euerElementNode.AppendChild(zusEinzelUnterNode);

                //Entnahme_Einlage
                XmlNode entnEinlNode = doc.CreateElement("Entnahme_Einlage");
                zusEinzelUnterNode.AppendChild(entnEinlNode);

                //Entnahme
                XmlNode entnNode = doc.CreateElement("Entnahme");
                entnEinlNode.AppendChild(entnNode);
                // Entnahme and Einlage are both nested under Entnahme_Einlage inside
                // Zus_Angabe_EinzelUntern, in that order.
                Set2Einz1Sum(doc, euer, ref entnNode, "E6006603", "E6006604", "E6006601");

                //Einlage
                XmlNode einNode = doc.CreateElement("Einlage");
                entnEinlNode.AppendChild(einNode);
                Set2Einz1Sum(doc, euer, ref einNode, "E6006704", "E6006707", "E6006701");

                //AVEUER
                XmlNode avEuerNode = doc.CreateElement("AVEUER");
                // AVEUER is a sibling of EUER under E77, not a child of EUER.
                euerNode.AppendChild(avEuerNode);

                //Grundstueck
                XmlNode grundstuektNode = doc.CreateElement("Grundstueck");
                avEuerNode.AppendChild(grundstuektNode);

                //Grund_u_Boden
                XmlNode grundBodenNode = doc.CreateElement("Grund_u_Boden");
                grundstuektNode.AppendChild(grundBodenNode);
                // einzList gives the fields of one Einz row in output order, and sumList gives the
                // totals placed in Sum. For a row index i, only the listed fields that have a
                // value at i are written, so rows may differ in which fields they carry.
                string[] einzList = new string[] { "E6007011", "E6007012", "E6007014", "E6007016", "E6007020", "E6007022" };
                string[] sumList = new string[] { "E6007013", "E6007015", "E6007017", "E6007021", "E6007023" };
                // With rows 1 and 2 filled and row 3 fully empty, Grund_u_Boden gets two Einz
                // elements and then one Sum holding whichever of the five totals have values.
                SetEinzSum(doc, euer, ref grundBodenNode, einzList, sumList);

                //Gebaeude
                XmlNode geabudeNode = doc.CreateElement("Gebaeude");
                grundstuektNode.AppendChild(geabudeNode);
                einzList = new string[] { "E6007031", "E6007032", "E6007034", "E6007036", "E6007044", "E6007038", "E6007040", "E6007042" };
                sumList = new string[] { "E6007033", "E6007035", "E6007037", "E6007045", "E6007039", "E6007041", "E6007043" };
                // Lists for each group are rebuilt before every call. The arrays are independent,
                // so reordering them affects only the group being built.
                SetEinzSum(doc, euer, ref geabudeNode, einzList, sumList);

                //Andere
                XmlNode andereNode = doc.CreateElement("Andere");
                grundstuektNode.AppendChild(andereNode);
                einzList = new string[] { "E6007051", "E6007052", "E6007054", "E6007056", "E6007058", "E6007060", "E6007062" };
                sumList = new string[] { "E6007053", "E6007055", "E6007057", "E6007059", "E6007061", "E6007063" };
                SetEinzSum(doc, euer, ref andereNode, einzList, sumList);

                //GesamtSum
                XmlNode gesamtSumNode = doc.CreateElement("GesamtSum");
                grundstuektNode.AppendChild(gesamtSumNode);
                SetTagAndAttribute(doc, euer, ref gesamtSumNode, "E6007071");

                //Arbeitszimmer
                XmlNode arbeitszimmerNode = doc.CreateElement("Arbeitszimmer");
                avEuerNode.AppendChild(arbeitszimmerNode);

                //Anteil_Grund_u_Boden
                XmlNode anteilGrunNode = doc.CreateElement("Anteil_Grund_u_Boden");
                arbeitszimmerNode.AppendChild(anteilGrunNode);
                einzList = new string[] { "E6007111", "E6007112", "E6007114", "E6007116", "E6007120", "E6007122" };
                sumList = new string[] { "E6007113", "E6007115", "E6007117", "E6007121", "E6007123" };
                SetEinzSum(doc, euer, ref anteilGrunNode, einzList, sumList);

                //Anteil_Gebauede
                XmlNode anteilGebaudeNode = doc.CreateElement("Anteil_Gebauede");
                arbeitszimmerNode.AppendChild(anteilGebaudeNode);
                einzList = new string[] { "E6007131", "E6007132", "E6007134", "E6007136", "E6007138", "E6007140", "E6007142" };
                sumList = new string[] { "E6007133", "E6007135", "E6007137", "E6007139", "E6007141", "E6007143" };
                SetEinzSum(doc, euer, ref anteilGebaudeNode, einzList, sumList);

                //Immaterielle_WG
                XmlNode immaterielleWGNode = doc.CreateElement("Immaterielle_WG");
                avEuerNode.AppendChild(immaterielleWGNode);
                einzList = new string[] { "E6007244", "E6007245", "E6007246", "E6007247", "E6007248", "E6007249", "E6007250" };
                sumList = new string[] { "E6007224", "E6007225", "E6007226", "E6007227", "E6007228", "E6007229" };
                // Here the total keys are numbered below the row keys. The lists decide which keys
                // are rows and which are totals, not the key values.
                SetEinzSum(doc, euer, ref immaterielleWGNode, einzList, sumList);

                //Bewegliche_WG
                XmlNode bewegliecheWGNode = doc.CreateElement("Bewegliche_WG");
                avEuerNode.AppendChild(bewegliecheWGNode);

                //KFZ
                XmlNode kfzNode = doc.CreateElement("KFZ");
                bewegliecheWGNode.AppendChild(kfzNode);
                // In each row list of the movable-asset groups, the second key is out of numeric
                // order. List position, not key number, decides where the element appears inside
                // each Einz.
                einzList = new string[] { "E6007311", "E6007326", "E6007312", "E6007314", "E6007316", "E6007318", "E6007320", "E6007322", "E6007324" };
                sumList = new string[] { "E6007313", "E6007315", "E6007317", "E6007319", "E6007321", "E6007323", "E6007325" };
                SetEinzSum(doc, euer, ref kfzNode, einzList, sumList);

                //Buero
                XmlNode bueroNode = doc.CreateElement("Buero");
                bewegliecheWGNode.AppendChild(bueroNode);
                einzList = new string[] { "E6007331", "E6007346", "E6007332", "E6007334", "E6007336", "E6007338", "E6007340", "E6007342", "E6007344" };
                sumList = new string[] { "E6007333", "E6007335", "E6007337", "E6007339", "E6007341", "E6007343", "E6007345" };
                SetEinzSum(doc, euer, ref bueroNode, einzList, sumList);

                //Andere
                andereNode = doc.CreateElement("Andere");
                bewegliecheWGNode.AppendChild(andereNode);
                einzList = new string[] { "E6007351", "E6007366", "E6007352", "E6007354", "E6007356", "E6007358", "E6007360", "E6007362", "E6007364" };
                sumList = new string[] { "E6007353", "E6007355", "E6007357", "E6007359", "E6007361", "E6007363", "E6007365" };
                SetEinzSum(doc, euer, ref andereNode, einzList, sumList);

                //GesamtSum
                gesamtSumNode = doc.CreateElement("GesamtSum");
                bewegliecheWGNode.AppendChild(gesamtSumNode);
                // GesamtSum of Bewegliche_WG holds two repeated fields directly, with no Sum
                // wrapper.
                Set2TagAndAttribute(doc, euer, ref gesamtSumNode, "E6007371", "E6007372");

                //Sammelposten_VZ
                XmlNode sammelpostenNode1 = doc.CreateElement("Sammelposten_VZ");
                avEuerNode.AppendChild(sammelpostenNode1);
                // Sammelposten_VZ has four row fields and three totals. The earlier-year groups
                // that follow use plain per-occurrence fields instead.
                einzList = new string[] { "E6007381", "E6007384", "E6007385", "E6007386" };
                sumList = new string[] { "E6007393", "E6007394", "E6007395" };
                SetEinzSum(doc, euer, ref sammelpostenNode1, einzList, sumList);

                //Sammelposten_VZm1
                XmlNode sammelpostenNode2 = doc.CreateElement("Sammelposten_VZm1");
                avEuerNode.AppendChild(sammelpostenNode2);
                // Four fields per occurrence are placed directly in Sammelposten_VZm1. The scan
                // continues until an index where all four are empty.
                Set4TagAndAttribute(doc, euer, ref sammelpostenNode2, "E6017391", "E6017392", "E6017393", "E6017394");

                //Sammelposten_VZm2
                XmlNode sammelpostenNode3 = doc.CreateElement("Sammelposten_VZm2");
                avEuerNode.AppendChild(sammelpostenNode3);
                Set4TagAndAttribute(doc, euer, ref sammelpostenNode3, "E6017395", "E6017396", "E6017397", "E6017398");

                //Sammelposten_VZm3
                XmlNode sammelpostenNode4 = doc.CreateElement("Sammelposten_VZm3");
                avEuerNode.AppendChild(sammelpostenNode4);
                Set4TagAndAttribute(doc, euer, ref sammelpostenNode4, "E6017400", "E6017401", "E6017402", "E6017403");

                //Sammelposten_VZm4
                XmlNode sammelpostenNode5 = doc.CreateElement("Sammelposten_VZm4");
                avEuerNode.AppendChild(sammelpostenNode5);
                // Sammelposten_VZm4 has three fields, so the three-field variant is used.
                Set3TagAndAttribute(doc, euer, ref sammelpostenNode5, "E6017404", "E6017405", "E6017406");

                //GesamtSum
                gesamtSumNode = doc.CreateElement("GesamtSum");
                avEuerNode.AppendChild(gesamtSumNode);
                // This GesamtSum belongs to AVEUER itself and follows all the Sammelposten groups.
                SetTagAndAttribute(doc, euer, ref gesamtSumNode, "E6017399");

                //Finanzanlage
                XmlNode finanzanlageNode = doc.CreateElement("Finanzanlage");
                avEuerNode.AppendChild(finanzanlageNode);

                //Unternehmensanteile
                XmlNode unternehmensanteileNode = doc.CreateElement("Unternehmensanteile");
                finanzanlageNode.AppendChild(unternehmensanteileNode);
                einzList = new string[] { "E6007411", "E6007412", "E6007414", "E6007416", "E6007420", "E6007422" };
                sumList = new string[] { "E6007413", "E6007415", "E6007417", "E6007421", "E6007423" };
                // Unternehmensanteile and Andere under Finanzanlage each have six row fields and
                // five totals.
                SetEinzSum(doc, euer, ref unternehmensanteileNode, einzList, sumList);

                //Andere
                andereNode = doc.CreateElement("Andere");
                finanzanlageNode.AppendChild(andereNode);
                einzList = new string[] { "E6007431", "E6007432", "E6007434", "E6007436", "E6007440", "E6007442" };
                sumList = new string[] { "E6007433", "E6007435", "E6007437", "E6007441", "E6007443" };
                SetEinzSum(doc, euer, ref andereNode, einzList, sumList);

                //Umlaufvermoegen
                XmlNode umlaufververmogenNode = doc.CreateElement("Umlaufvermoegen");
                avEuerNode.AppendChild(umlaufververmogenNode);
                einzList = new string[] { "E6007511", "E6007512", "E6007514", "E6007516", "E6007518" };
                sumList = new string[] { "E6007513", "E6007515", "E6007517", "E6007519" };
                SetEinzSum(doc, euer, ref umlaufververmogenNode, einzList, sumList);

                //SZ
                XmlNode szNode = doc.CreateElement("SZ");
                // SZ is the third child of E77, after EUER and AVEUER.
                euerNode.AppendChild(szNode);

                //Erm_Massgeblicher_GuV
                XmlNode erm_ms_guvNode = doc.CreateElement("Erm_Massgeblicher_GuV");
                szNode.AppendChild(erm_ms_guvNode);
                // The two fields of Erm_Massgeblicher_GuV are added before its subgroups, so they
                // precede Steuerfreier_Gewinn and the groups after it.
                Set2TagAndAttribute(doc, euer, ref erm_ms_guvNode, "E6014101", "E6014201");

                //Steuerfreier_Gewinn
                XmlNode stFrGewnNode = doc.CreateElement("Steuerfreier_Gewinn");
                erm_ms_guvNode.AppendChild(stFrGewnNode);
                Set2Einz1Sum(doc, euer, ref stFrGewnNode, "E6014302", "E6014303", "E6014301");

                //Nicht_abziehb_Betriebsausgaben
                XmlNode nicht_abziehbNode = doc.CreateElement("Nicht_abziehb_Betriebsausgaben");
                erm_ms_guvNode.AppendChild(nicht_abziehbNode);
                Set2Einz1Sum(doc, euer, ref nicht_abziehbNode, "E6014402", "E6014403", "E6014401");

                //Personengesellsch_Kostentraegergem
                XmlNode personengesellschNode = doc.CreateElement("Personengesellsch_Kostentraegergem");
                erm_ms_guvNode.AppendChild(personengesellschNode);
                Set2Einz1Sum(doc, euer, ref personengesellschNode, "E6014502", "E6014503", "E6014501");

                //Verausserung_Aufgabe
                XmlNode veraeusserungNode = doc.CreateElement("Verausserung_Aufgabe");
                erm_ms_guvNode.AppendChild(veraeusserungNode);
                Set2Einz1Sum(doc, euer, ref veraeusserungNode, "E6014602", "E6014603", "E6014601");

                //Massgeblicher_GuV
                XmlNode massgeblicherGuVNode = doc.CreateElement("Massgeblicher_GuV");
                erm_ms_guvNode.AppendChild(massgeblicherGuVNode);
                SetTagAndAttribute(doc, euer, ref massgeblicherGuVNode, "E6012802");

                //Erm_Ueber_Unterentnahme
                XmlNode erm_ueber_unterentNode = doc.CreateElement("Erm_Ueber_Unterentnahme");
                szNode.AppendChild(erm_ueber_unterentNode);
                // Six fields per occurrence. The scan ends at the first index where all six are
                // empty.
                Set6TagAndAttribute(doc, euer, ref erm_ueber_unterentNode, "E6012501", "E6012201", "E6012301", "E6012601", "E6011301", "E6011401");

                //Erm_Entnahmeueberschuss
                XmlNode erm_entnahmeUeberschussNode = doc.CreateElement("Erm_Entnahmeueberschuss");
                szNode.AppendChild(erm_entnahmeUeberschussNode);

                //Vor
                XmlNode vor2008Node = doc.CreateElement("Vor");
                erm_entnahmeUeberschussNode.AppendChild(vor2008Node);
                Set6TagAndAttribute(doc, euer, ref vor2008Node, "E6011501", "E6011601", "E6011701", "E6011801", "E6011901", "E6012001");

                //Haupt
                XmlNode nach2008Node = doc.CreateElement("Haupt");
                erm_entnahmeUeberschussNode.AppendChild(nach2008Node);
                // Haupt has three fields per occurrence, written directly without Einz rows.
                Set3TagAndAttribute(doc, euer, ref nach2008Node, "E6011702", "E6012002", "E6012102");

                //Schuldzins_Nichtabziehbar
                XmlNode schZinsNicNode = doc.CreateElement("Schuldzins_Nichtabziehbar");
                szNode.AppendChild(schZinsNicNode);
                // Two single-field calls come first, then two subgroups, so these fields appear
                // before Korrekturbetrag and Hoechstbetrag inside Schuldzins_Nichtabziehbar.
                SetTagAndAttribute(doc, euer, ref schZinsNicNode, "E6013401");
                SetTagAndAttribute(doc, euer, ref schZinsNicNode, "E6012202");

                //Korrekturbetrag
                XmlNode korrektBetragNode = doc.CreateElement("Korrekturbetrag");
                schZinsNicNode.AppendChild(korrektBetragNode);
                Set2Einz1Sum(doc, euer, ref korrektBetragNode, "E6012303", "E6012304", "E6012302");

                //Hoechstbetrag
                XmlNode hoechstetBtrgNode = doc.CreateElement("Hoechstbetrag");
                schZinsNicNode.AppendChild(hoechstetBtrgNode);
                SetTagAndAttribute(doc, euer, ref hoechstetBtrgNode, "E6013801");

                //Hinzurechnungsbetrag
                XmlNode hinzurechnNode = doc.CreateElement("Hinzurechnungsbetrag");
                szNode.AppendChild(hinzurechnNode);
                SetTagAndAttribute(doc, euer, ref hinzurechnNode, "E6013901");

                //LuF
                XmlNode lufNode = doc.CreateElement("LuF");
                // LuF is the fourth child of E77 and is followed only by Vorsatz.
                euerNode.AppendChild(lufNode);

                //Allg
                XmlNode allgNode = doc.CreateElement("Allg");
                lufNode.AppendChild(allgNode);
                SetTagAndAttribute(doc, euer, ref allgNode, "E6700401");

                //Weinbau
                XmlNode weinbauNode = doc.CreateElement("Weinbau");
                lufNode.AppendChild(weinbauNode);
                // The wrapper element named E6700501 receives, as children, elements of the same
                // name built from the occurrences of field E6700501. If none has a value, the
                // wrapper stays empty and is removed at the end.
                XmlNode E6700501Node = doc.CreateElement("E6700501");
                weinbauNode.AppendChild(E6700501Node);
                SetTagAndAttribute(doc, euer, ref E6700501Node, "E6700501");

                //Richtbetrag
                XmlNode richtbetragNode = doc.CreateElement("Richtbetrag");
                weinbauNode.AppendChild(richtbetragNode);
                XmlNode ertragsrebflaecheNode = doc.CreateElement("Ertragsrebflaeche");
                richtbetragNode.AppendChild(ertragsrebflaecheNode);
                // Ertragsrebflaeche sits inside Richtbetrag, which sits inside Weinbau. Each
                // occurrence adds its three fields in argument order.
                Set3TagAndAttribute(doc, euer, ref ertragsrebflaecheNode, "E6700601", "E6700602", "E6700603");

                //Most_Fass_Flasche
                XmlNode mostfasFlascheNode = doc.CreateElement("Most_Fass_Flasche");
                weinbauNode.AppendChild(mostfasFlascheNode);

                //Richtbetrag_Most
                XmlNode richtbetragMostNode = doc.CreateElement("Richtbetrag_Most");
                mostfasFlascheNode.AppendChild(richtbetragMostNode);
                // In this group and the next three, the third-numbered key is passed first, so it
                // comes first in each occurrence of the output.
                Set3TagAndAttribute(doc, euer, ref richtbetragMostNode, "E6700703", "E6700701", "E6700702");

                //Richbetrag_Most_zu_Fass
                XmlNode richtbetrMostFassNode = doc.CreateElement("Richbetrag_Most_zu_Fass");
                mostfasFlascheNode.AppendChild(richtbetrMostFassNode);
                Set3TagAndAttribute(doc, euer, ref richtbetrMostFassNode, "E6700803", "E6700801", "E6700802");

                //Richtbetrag_Fass_zu_Flasche
                XmlNode richtbetrFassFlascheNode = doc.CreateElement("Richtbetrag_Fass_zu_Flasche");
                mostfasFlascheNode.AppendChild(richtbetrFassFlascheNode);
                Set3TagAndAttribute(doc, euer, ref richtbetrFassFlascheNode, "E6700903", "E6700901", "E6700902");

                //Richtbetrag_Flasche
                XmlNode richtbetrFlascheNode = doc.CreateElement("Richtbetrag_Flasche");
                mostfasFlascheNode.AppendChild(richtbetrFlascheNode);
                Set3TagAndAttribute(doc, euer, ref richtbetrFlascheNode, "E6701003", "E6701001", "E6701002");

                //Richtbetrag_andere_Flaschen
                XmlNode richtbetrAndFlasNode = doc.CreateElement("Richtbetrag_andere_Flaschen");
                mostfasFlascheNode.AppendChild(richtbetrAndFlasNode);
                Set3TagAndAttribute(doc, euer, ref richtbetrAndFlasNode, "E6701004", "E6701005", "E6701006");

                //GesamtSum
                gesamtSumNode = doc.CreateElement("GesamtSum");
                weinbauNode.AppendChild(gesamtSumNode);
                SetTagAndAttribute(doc, euer, ref gesamtSumNode, "E6701101");

                //Forst_BAus_P51
                XmlNode forstBAusNode = doc.CreateElement("Forst_BAus_P51");
                lufNode.AppendChild(forstBAusNode);
                // The field of Forst_BAus_P51 itself precedes its Holz_Stamm, Holz_eingeschlagen
                // and GesamtSum children.
                SetTagAndAttribute(doc, euer, ref forstBAusNode, "E6701201");

                //Holz_Stamm
                XmlNode holzStammNode = doc.CreateElement("Holz_Stamm");
                forstBAusNode.AppendChild(holzStammNode);
                Set2TagAndAttribute(doc, euer, ref holzStammNode, "E6701301", "E6701302");

                //Holz_eingeschlagen
                XmlNode holzEingeschlagenNode = doc.CreateElement("Holz_eingeschlagen");
                forstBAusNode.AppendChild(holzEingeschlagenNode);
                Set2TagAndAttribute(doc, euer, ref holzEingeschlagenNode, "E6701401", "E6701402");

                //GesamtSum
                gesamtSumNode = doc.CreateElement("GesamtSum");
                forstBAusNode.AppendChild(gesamtSumNode);
                SetTagAndAttribute(doc, euer, ref gesamtSumNode, "E6701501");

                //Forst_BAus_P4
                XmlNode forstBAus_P4Node = doc.CreateElement("Forst_BAus_P4");
                lufNode.AppendChild(forstBAus_P4Node);
                // Forst_BAus_P4 repeats the Forst_BAus_P51 layout with its own keys.
                SetTagAndAttribute(doc, euer, ref forstBAus_P4Node, "E6701601");

                //Holz_Stamm
                holzStammNode = doc.CreateElement("Holz_Stamm");
                forstBAus_P4Node.AppendChild(holzStammNode);
                Set2TagAndAttribute(doc, euer, ref holzStammNode, "E6701701", "E6701702");

                //Holz_eingeschlagen
                holzEingeschlagenNode = doc.CreateElement("Holz_eingeschlagen");
                forstBAus_P4Node.AppendChild(holzEingeschlagenNode);
                Set2TagAndAttribute(doc, euer, ref holzEingeschlagenNode, "E6701801", "E6701802");

                //GesamtSum
                gesamtSumNode = doc.CreateElement("GesamtSum");
                forstBAus_P4Node.AppendChild(gesamtSumNode);
                SetTagAndAttribute(doc, euer, ref gesamtSumNode, "E6701901");

                //Vorsatz
                XmlNode vorsatzNode = doc.CreateElement("Vorsatz");
                // Vorsatz is the last child of E77.
                euerNode.AppendChild(vorsatzNode);

                // These calls pass a ready-made element because the element name, such as
                // Unterfallart, differs from the dotted field key, such as Vorsatz.Unterfallart.
                // The same element object is handed over for every occurrence of that key.
                SetTagAndAttribute(doc, euer, ref vorsatzNode, doc.CreateElement("Unterfallart"), "Vorsatz.Unterfallart");
                SetTagAndAttribute(doc, euer, ref vorsatzNode, doc.CreateElement("Vorgang"), "Vorsatz.Vorgang");
                SetTagAndAttribute(doc, euer, ref vorsatzNode, doc.CreateElement("StNr"), "Vorsatz.StNr");
                SetTagAndAttribute(doc, euer, ref vorsatzNode, doc.CreateElement("Ordnungsbegriff"), "Vorsatz.Ordnungsbegriff");
                SetTagAndAttribute(doc, euer, ref vorsatzNode, doc.CreateElement("ID"), "Vorsatz.ID");
                SetTagAndAttribute(doc, euer, ref vorsatzNode, doc.CreateElement("IDEhefrau"), "Vorsatz.IDEhefrau");
                SetTagAndAttribute(doc, euer, ref vorsatzNode, doc.CreateElement("Zeitraum"), "Vorsatz.Zeitraum");
                SetTagAndAttribute(doc, euer, ref vorsatzNode, doc.CreateElement("AbsName"), "Vorsatz.AbsName");
                SetTagAndAttribute(doc, euer, ref vorsatzNode, doc.CreateElement("AbsStr"), "Vorsatz.AbsStr");
                SetTagAndAttribute(doc, euer, ref vorsatzNode, doc.CreateElement("AbsPlz"), "Vorsatz.AbsPlz");
                SetTagAndAttribute(doc, euer, ref vorsatzNode, doc.CreateElement("AbsOrt"), "Vorsatz.AbsOrt");
                SetTagAndAttribute(doc, euer, ref vorsatzNode, doc.CreateElement("Copyright"), "Vorsatz.Copyright");
                SetTagAndAttribute(doc, euer, ref vorsatzNode, doc.CreateElement("TeleNummer"), "Vorsatz.TeleNummer");
                SetTagAndAttribute(doc, euer, ref vorsatzNode, doc.CreateElement("OrdNrArt"), "Vorsatz.OrdNrArt");

                //Rueckuebermittlung
                XmlNode rueckNode = doc.CreateElement("Rueckuebermittlung");
                // Rueckuebermittlung is appended inside Vorsatz after the fourteen Vorsatz fields
                // and before its own four fields are written.
                vorsatzNode.AppendChild(rueckNode);
                SetTagAndAttribute(doc, euer, ref rueckNode, doc.CreateElement("Bescheid"), "Rueckuebermittlung.Bescheid");
                SetTagAndAttribute(doc, euer, ref rueckNode, doc.CreateElement("ArtRueckuebermittlung"), "Rueckuebermittlung.ArtRueckuebermittlung");
                SetTagAndAttribute(doc, euer, ref rueckNode, doc.CreateElement("SchluesselRueckuebermittlung"), "Rueckuebermittlung.SchluesselRueckuebermittlung");
                SetTagAndAttribute(doc, euer, ref rueckNode, doc.CreateElement("AdresseRueckuebermittlung"), "Rueckuebermittlung.AdresseRueckuebermittlung");
            }

            //RemeveEmptyNode
            if (doc.InnerXml.Length > 0)
            {
                // Must run before reading InnerXml. Otherwise every unfilled group created above
                // would appear in the output as an empty element.
                RemoveEmptyNodes(doc);
                _xmlString = doc.InnerXml;
                // The full payload, including every field value, is written to the debug log.
                TraceLog.Debug(String.Format("EUER DatenXml: {0}", _xmlString));
                if (!String.IsNullOrEmpty(_xmlString))
                {
                    success = true;
                }
            }

            return success;
        }

        #endregion " Public Methods"

        #region " Private Methods"

        private void RemoveEmptyNodes(XmlDocument doc)
        {
            try
            {
                // The count of six passes caps the depth of empty chains that can be cleared.
                for (int i = 1; i <= 6; i++)
                {

                    // The query is run again on each pass because the previous removals change
                    // which elements are empty.
                    XmlNodeList nl = doc.SelectNodes("//*[not(node())]");

                    // Every match is a leaf, so removing one through its parent never detaches
                    // another match of the same pass.
                    for (int j = nl.Count - 1; j >= 0; j--)
                    {
                        nl[j].ParentNode.RemoveChild(nl[j]);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Creates a new document with a UTF-8 declaration and the Elster root, which carries its
        /// default namespace as a plain xmlns attribute. The root is appended after the
        /// declaration, so the declaration stays first. The node out value is the declaration.
        /// </summary>
        private static void Header(out XmlDocument doc, out XmlNode node, out XmlNode elsterNode)
        {
            doc = new XmlDocument();
            node = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc.AppendChild(node);
            elsterNode = doc.CreateElement("Elster");
            XmlAttribute xmlAttribute = doc.CreateAttribute("xmlns");
            xmlAttribute.Value = "http://www.elster.de/elsterxml/schema/v11";
            elsterNode.Attributes.Append(xmlAttribute);
            doc.AppendChild(elsterNode);
        }

        /// <summary>
        /// Builds the NutzdatenHeader of one block in this order: version attribute, ticket,
        /// recipient with id attribute, producer name and version, data supplier, and then optional
        /// Zusatz and Info entries. Fixed literals such as "11", "F" and "BF" are passed to
        /// CommonMethods as default values. It returns the block node unchanged, and count ends one
        /// past the last Info read, for example 3 after Info 1 and Info 2.
        /// </summary>
        private XmlNode NutzdatenHeader(out int count, XmlDocument doc, out XmlNode node, out string info, XmlNode nutzdatenBlockNode, NutzdatenHeader nutzdatenHeader)
        {
            //Nutzdatenblock Attribut
            XmlNode nutzdatenHeaderNode = doc.CreateElement("NutzdatenHeader");
            // The header node is passed as the child of the block node together with its version
            // attribute. The later calls add their children to it.
            SetAttributValue(ref nutzdatenBlockNode, ref nutzdatenHeaderNode, doc.CreateAttribute("version"), nutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften["version"].Wert, "11");
            SetTagValue(ref nutzdatenHeaderNode, doc.CreateElement("NutzdatenTicket"), nutzdatenHeader.Felder["NutzdatenTicket"].Wert, null);

            // node is an out parameter and is assigned here. It becomes the Empfaenger element,
            // which gets an id attribute and a value.
            node = doc.CreateElement("Empfaenger");
            SetAttributValue(ref nutzdatenHeaderNode, ref node, doc.CreateAttribute("id"), nutzdatenHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert, "F");
            SetTagValue(ref nutzdatenHeaderNode, node, nutzdatenHeader.Felder["Empfaenger"].Wert, "BF");
            nutzdatenHeaderNode.AppendChild(node);

            XmlNode herstellerNode = doc.CreateElement("Hersteller");
            nutzdatenHeaderNode.AppendChild(herstellerNode);
            // Hersteller is attached before its two fields are written, so ProduktName and
            // ProduktVersion land inside it in that order.
            SetTagValue(ref herstellerNode, doc.CreateElement("ProduktName"), nutzdatenHeader.Felder["Hersteller.ProduktName"].Wert, null);
            SetTagValue(ref herstellerNode, doc.CreateElement("ProduktVersion"), nutzdatenHeader.Felder["Hersteller.ProduktVersion"].Wert, null);

            SetTagValue(ref nutzdatenHeaderNode, doc.CreateElement("DatenLieferant"), nutzdatenHeader.Felder["DatenLieferant"].Wert, null);

            //Zussatzinfos
            info = "Info";
            count = 1;
            // Zusatz is created only when Info 1 has a value, so no empty Zusatz is written. The
            // loop then adds one Info element for each consecutive filled index and stops at the
            // first gap, so a filled Info 3 after an empty Info 2 is not written.
            if (!String.IsNullOrEmpty(nutzdatenHeader.Felder[info, count].Wert))
            {

                XmlNode zusatzNode = doc.CreateElement("Zusatz");
                nutzdatenHeaderNode.AppendChild(zusatzNode);

                while (!String.IsNullOrEmpty(nutzdatenHeader.Felder[info, count].Wert))
                {
                    SetTagValue(ref zusatzNode, doc.CreateElement("Info"), nutzdatenHeader.Felder[info, count].Wert, null);
                    count++;
                }
            }
            
            return nutzdatenBlockNode;
        }

        /// <summary>
        /// Writes the TransferHeader under the root from _elster.TransferHeader, with fixed
        /// defaults for procedure, data type, action, encryption and compression. The field key
        /// read for DatenArt is spelled Datenart. It returns elsterNode unchanged and leaves count
        /// one past the last Info entry, as NutzdatenHeader does.
        /// </summary>
        private XmlNode TransferHeader(out int count, XmlDocument doc, XmlNode elsterNode, out string info)
        {
            TransferHeader transferHeader = _elster.TransferHeader;
            //TransferHeader     
            XmlNode TransferHeaderNode = doc.CreateElement("TransferHeader");
            SetAttributValue(ref elsterNode, ref TransferHeaderNode, doc.CreateAttribute("version"), transferHeader.Felder["TransferHeader"].Eigenschaften["version"].Wert, "11");
            // The stored Wert goes first and the literal is handed to CommonMethods as the
            // default. The same pairing applies to DatenArt, Vorgang, Verschluesselung and
            // Kompression.
            SetTagValue(ref TransferHeaderNode, doc.CreateElement("Verfahren"), transferHeader.Felder["Verfahren"].Wert, "ElsterErklaerung");
            SetTagValue(ref TransferHeaderNode, doc.CreateElement("DatenArt"), transferHeader.Felder["Datenart"].Wert, "EUER");
            SetTagValue(ref TransferHeaderNode, doc.CreateElement("Vorgang"), transferHeader.Felder["Vorgang"].Wert, "send-Auth");
            SetTagValue(ref TransferHeaderNode, doc.CreateElement("Testmerker"), transferHeader.Felder["Testmerker"].Wert, null);

            // Sig gets no content here, so the cleanup in CreateXMLV2 removes Sig and then the
            // emptied SigUser.
            XmlNode sigUserNode = doc.CreateElement("SigUser");
            XmlNode sigNode = doc.CreateElement("Sig");
            sigUserNode.AppendChild(sigNode);
            TransferHeaderNode.AppendChild(sigUserNode);

            SetTagValue(ref TransferHeaderNode, doc.CreateElement("HerstellerID"), transferHeader.Felder["HerstellerID"].Wert, null);
            SetTagValue(ref TransferHeaderNode, doc.CreateElement("DatenLieferant"), transferHeader.Felder["DatenLieferant"].Wert, null);

            // Datei is attached before its children, so Verschluesselung, Kompression and
            // TransportSchluessel land inside it in the order written.
            XmlNode dateiNode = doc.CreateElement("Datei");
            TransferHeaderNode.AppendChild(dateiNode);
            SetTagValue(ref dateiNode, doc.CreateElement("Verschluesselung"), transferHeader.Felder["Datei.Verschluesselung"].Wert, "CMSEncryptedData");
            SetTagValue(ref dateiNode, doc.CreateElement("Kompression"), transferHeader.Felder["Datei.Kompression"].Wert, "GZIP");
            SetTagValue(ref dateiNode, doc.CreateElement("TransportSchluessel"), transferHeader.Felder["Datei.TransportSchluessel"].Wert, null);

            SetTagValue(ref TransferHeaderNode, doc.CreateElement("VersionClient"), transferHeader.Felder["VersionClient"].Wert, null);

            //Zussatzinfos
            info = "Info";
            count = 1;
            // Uses the same optional Zusatz and Info pattern as NutzdatenHeader: nothing is added
            // if Info 1 is empty.
            if (!String.IsNullOrEmpty(transferHeader.Felder[info, count].Wert))
            {

                XmlNode zusatzNode = doc.CreateElement("Zusatz");
                TransferHeaderNode.AppendChild(zusatzNode);

                while (!String.IsNullOrEmpty(transferHeader.Felder[info, count].Wert))
                {
                    SetTagValue(ref zusatzNode, doc.CreateElement("Info"), transferHeader.Felder[info, count].Wert, null);
                    count++;
                }
            }


            return elsterNode;
        }

        /// <summary>
        /// Writes one element and its attribute through CommonMethods. Nothing happens if either
        /// node is null or if both the value and the default are null or empty; this is how every
        /// caller here skips unfilled fields, since they pass a null default. The attribute is
        /// applied whenever the element value is written, and the return value is SetTagValue's
        /// result only.
        /// </summary>
        private bool SetTagAttributeValue(ref XmlNode parentNode, XmlNode childNode, string tagValue, string tagDefaultValue, XmlAttribute attribute, string attributeValue, string attributeDefaultValue, int count = 1)
        {
            var retVal = false;

            if (parentNode != null && childNode != null)
            {
                // Example: an empty Wert with a null default returns false and adds nothing, while
                // a Wert of "12" writes the element and then its alias attribute.
                if (!String.IsNullOrEmpty(tagValue) || !String.IsNullOrEmpty(tagDefaultValue))
                {
                    retVal = this.SetTagValue(ref parentNode, childNode, tagValue, tagDefaultValue);
                    this.SetAttributValue(ref parentNode, ref childNode, attribute, attributeValue, attributeDefaultValue);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Pass-through, so every attribute write shares the single CommonMethods instance.
        /// </summary>
        private bool SetAttributValue(ref XmlNode parentNode, ref XmlNode childNode, XmlAttribute attribute, string attributeValue, string defaultValue)
        {
            return _commonMethods.SetAttributValue(ref parentNode, ref childNode, attribute, attributeValue, defaultValue);
        }

        /// <summary>
        /// Pass-through, so every tag write shares the single CommonMethods instance.
        /// </summary>
        private bool SetTagValue(ref XmlNode parentNode, XmlNode childNode, string tagValue, string defaultValue)
        {

            return _commonMethods.SetTagValue(ref parentNode, childNode, tagValue, defaultValue);
        }

        /// <summary>
        /// Übernimmt ein XmlElement und setzt ein XmlAttribut
        /// <remarks>EUER</remarks>
        /// </summary>
        private void SetTagAndAttribute(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1)
        {
            // Indices run from 1 to 99 and stop at the first empty one. Each filled occurrence
            // becomes its own element named einzKz1, so two filled occurrences produce two sibling
            // elements in index order.
            for (int i = 1; i <= 99; i++)
            {
                if (String.IsNullOrEmpty(euer.Felder[einzKz1, i].Wert))
                {
                    break;
                }
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert, null);
            }
        }

        /// <summary>
        /// Übernimmt ein XmlElement und setzt ein XmlAttribut
        /// <remarks>EUER</remarks>
        /// </summary>
        private void SetTagAndAttribute(XmlDocument doc, EUER euer, ref XmlNode parentNode, XmlNode childNode, string einzKz1)
        {
            // Same loop, but every occurrence is passed the caller's childNode instead of a fresh
            // element for each index.
            for (int i = 1; i <= 99; i++)
            {
                if (String.IsNullOrEmpty(euer.Felder[einzKz1, i].Wert))
                {
                    break;
                }
                SetTagAttributeValue(ref parentNode, childNode, euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert, null);
            }
        }

        /// <summary>
        /// Übernimmt 2 XmlElemente und setzt 2 XmlAttributes
        /// <remarks>EUER</remarks>
        /// </summary>
        private void Set2TagAndAttribute(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2)
        {
            // Stops only when both fields are empty at an index. When just one is filled,
            // SetTagAttributeValue skips the empty one. The output alternates by index:
            // einzKz1(1), einzKz2(1), einzKz1(2), einzKz2(2).
            for (int i = 1; i <= 99; i++)
            {
                //beide Felder leer, dann raus
                if (String.IsNullOrEmpty(euer.Felder[einzKz1, i].Wert) && String.IsNullOrEmpty(euer.Felder[einzKz2, i].Wert))
                {
                    break;
                }
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz2), euer.Felder[einzKz2, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz2, i].Eigenschaften["alias"].Wert, null);
            }
        }

        /// <summary>
        /// Übernimmt 3 XmlElemente und setzt 3 XmlAttributes
        /// <remarks>EUER</remarks>
        /// </summary>
        private void Set3TagAndAttribute(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2, string einzKz3)
        {
            // Three-field variant: the scan continues while any of the three has a value at index
            // i, and each occurrence adds up to three elements in argument order.
            for (int i = 1; i <= 99; i++)
            {
                //alle Felder leer, dann raus
                if (String.IsNullOrEmpty(euer.Felder[einzKz1, i].Wert) && String.IsNullOrEmpty(euer.Felder[einzKz2, i].Wert) && String.IsNullOrEmpty(euer.Felder[einzKz3, i].Wert))
                {
                    break;
                }
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz2), euer.Felder[einzKz2, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz2, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz3), euer.Felder[einzKz3, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz3, i].Eigenschaften["alias"].Wert, null);
            }
        }

        /// <summary>
        /// Übernimmt 4 XmlElemente und setzt 4 XmlAttributes
        /// <remarks>EUER</remarks>
        /// </summary>
        private void Set4TagAndAttribute(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2, string einzKz3, string einzKz4)
        {
            // Four-field variant with the same rule: an index counts as filled if any one of the
            // four has a value.
            for (int i = 1; i <= 99; i++)
            {
                //alle Felder leer, dann raus
                if (String.IsNullOrEmpty(euer.Felder[einzKz1, i].Wert) && String.IsNullOrEmpty(euer.Felder[einzKz2, i].Wert) && String.IsNullOrEmpty(euer.Felder[einzKz3, i].Wert) && String.IsNullOrEmpty(euer.Felder[einzKz4, i].Wert))
                {
                    break;
                }
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz2), euer.Felder[einzKz2, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz2, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz3), euer.Felder[einzKz3, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz3, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz4), euer.Felder[einzKz4, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz4, i].Eigenschaften["alias"].Wert, null);
            }
        }


        /// <summary>
        /// Übernimmt 6 XmlElemente und setzt 6 XmlAttributes
        /// <remarks>EUER</remarks>
        /// </summary>
        private void Set6TagAndAttribute(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2, string einzKz3, string einzKz4, string einzKz5, string einzKz6)
        {
            // Six-field variant. The elements of each occurrence follow argument order, not key
            // number.
            for (int i = 1; i <= 99; i++)
            {
                //alle Felder leer, dann raus
                if (String.IsNullOrEmpty(euer.Felder[einzKz1, i].Wert) && String.IsNullOrEmpty(euer.Felder[einzKz2, i].Wert) && String.IsNullOrEmpty(euer.Felder[einzKz3, i].Wert)
                    && String.IsNullOrEmpty(euer.Felder[einzKz4, i].Wert) && String.IsNullOrEmpty(euer.Felder[einzKz5, i].Wert) && String.IsNullOrEmpty(euer.Felder[einzKz6, i].Wert))
                {
                    break;
                }
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz2), euer.Felder[einzKz2, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz2, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz3), euer.Felder[einzKz3, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz3, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz4), euer.Felder[einzKz4, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz4, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz5), euer.Felder[einzKz5, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz5, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz6), euer.Felder[einzKz6, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz6, i].Eigenschaften["alias"].Wert, null);
            }
        }


        /// <summary>
        /// Übernimmt 2 XmlElemente und setzt 2 XmlAttributes mit 1 Sum-Feld
        /// <remarks>EUER</remarks>
        /// </summary>
        private void Set2Einz1Sum(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2, string sumKz)
        {
            // Each index with at least one filled field gets an Einz element attached before its
            // fields are written. Example: rows 1 and 2 filled, row 3 empty and the total filled
            // gives Einz, Einz, Sum in that order.
            for (int i = 1; i <= 99; i++)
            {
                //beide Felder leer, dann raus
                if (String.IsNullOrEmpty(euer.Felder[einzKz1, i].Wert) && String.IsNullOrEmpty(euer.Felder[einzKz2, i].Wert))
                {
                    break;
                }

                XmlNode einzNode = doc.CreateElement("Einz");
                parentNode.AppendChild(einzNode);
                SetTagAttributeValue(ref einzNode, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref einzNode, doc.CreateElement(einzKz2), euer.Felder[einzKz2, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz2, i].Eigenschaften["alias"].Wert, null);
            }
            // The total is looked up without an occurrence index, so at most one Sum element is
            // written per group.
            if (!String.IsNullOrEmpty(euer.Felder[sumKz].Wert))
            {
                XmlNode sumNode = doc.CreateElement("Sum");
                parentNode.AppendChild(sumNode);
                SetTagAttributeValue(ref sumNode, doc.CreateElement(sumKz), euer.Felder[sumKz].Wert, null, doc.CreateAttribute("alias"), euer.Felder[sumKz].Eigenschaften["alias"].Wert, null);
            }


        }

        /// <summary>
        /// Übernimmt 3 XmlElemente und setzt 3 XmlAttributes mit 2 Sum-Feld
        /// <remarks>EUER</remarks>
        /// </summary>
        private void Set3Einz2Sum(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2, string einzKz3, string sumKz1, string sumKz2)
        {
            // Rows are scanned like those of Set2Einz1Sum, but with three fields. Each filled row
            // gets an Einz holding its fields in argument order.
            for (int i = 1; i <= 99; i++)
            {
                //alle Felder leer, dann raus
                if (String.IsNullOrEmpty(euer.Felder[einzKz1, i].Wert) && String.IsNullOrEmpty(euer.Felder[einzKz2, i].Wert) && String.IsNullOrEmpty(euer.Felder[einzKz3, i].Wert))
                {
                    break;
                }
                XmlNode einzNode = doc.CreateElement("Einz");
                parentNode.AppendChild(einzNode);

                SetTagAttributeValue(ref einzNode, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref einzNode, doc.CreateElement(einzKz2), euer.Felder[einzKz2, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz2, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref einzNode, doc.CreateElement(einzKz3), euer.Felder[einzKz3, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz3, i].Eigenschaften["alias"].Wert, null);
            }
            // sumKz2 is considered only inside this branch, so it is written only when sumKz1 has
            // a value.
            if (!String.IsNullOrEmpty(euer.Felder[sumKz1].Wert))
            {
                XmlNode sumNode = doc.CreateElement("Sum");
                parentNode.AppendChild(sumNode);
                SetTagAttributeValue(ref sumNode, doc.CreateElement(sumKz1), euer.Felder[sumKz1].Wert, null, doc.CreateAttribute("alias"), euer.Felder[sumKz1].Eigenschaften["alias"].Wert, null);
                if (!String.IsNullOrEmpty(euer.Felder[sumKz2].Wert))
                {
                    SetTagAttributeValue(ref sumNode, doc.CreateElement(sumKz2), euer.Felder[sumKz2].Wert, null, doc.CreateAttribute("alias"), euer.Felder[sumKz2].Eigenschaften["alias"].Wert, null);
                }
            }
        }

        /// <summary>
        /// Übernimmt 4 XmlElemente und setzt 4 XmlAttributes mit einem Sum-Feld
        /// <remarks>EUER</remarks>
        /// </summary>
        private void Set4Einz1Sum(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2, string einzKz3, string einzKz4, string sumKz1)
        {
            // Rows hold four fields, and an Einz is added while any of them is filled at index i.
            // The single total follows in a Sum only when filled.
            for (int i = 1; i <= 99; i++)
            {
                //alle Felder leer, dann raus
                if (String.IsNullOrEmpty(euer.Felder[einzKz1, i].Wert) && String.IsNullOrEmpty(euer.Felder[einzKz2, i].Wert) && String.IsNullOrEmpty(euer.Felder[einzKz3, i].Wert) && String.IsNullOrEmpty(euer.Felder[einzKz4, i].Wert))
                {
                    break;
                }
                XmlNode einzNode = doc.CreateElement("Einz");
                parentNode.AppendChild(einzNode);

                SetTagAttributeValue(ref einzNode, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref einzNode, doc.CreateElement(einzKz2), euer.Felder[einzKz2, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz2, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref einzNode, doc.CreateElement(einzKz3), euer.Felder[einzKz3, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz3, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref einzNode, doc.CreateElement(einzKz4), euer.Felder[einzKz4, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz4, i].Eigenschaften["alias"].Wert, null);
            }
            if (!String.IsNullOrEmpty(euer.Felder[sumKz1].Wert))
            {
                XmlNode sumNode = doc.CreateElement("Sum");
                parentNode.AppendChild(sumNode);
                SetTagAttributeValue(ref sumNode, doc.CreateElement(sumKz1), euer.Felder[sumKz1].Wert, null, doc.CreateAttribute("alias"), euer.Felder[sumKz1].Eigenschaften["alias"].Wert, null);
            }
        }

        /// <summary>
        /// Writes rows built from a variable set of fields, followed by a Sum of totals. For each
        /// index, the Einz element is attached only when the first filled field is found, so fields
        /// left empty in a row are simply absent. A row with no filled field ends the scan. The Sum
        /// element is attached unconditionally; if none of the totals has a value it stays empty
        /// and RemoveEmptyNodes drops it.
        /// </summary>
        private void SetEinzSum(XmlDocument doc, EUER euer, ref XmlNode parentNode, string[] einzList, string[] sumList)
        {
            for (int i = 1; i <= 99; i++)
            {
                XmlNode einzNode = doc.CreateElement("Einz");
                // emptyValue becomes true as soon as any field of the row has a value, and stays
                // false only for a fully empty row. isOneRowFull ensures the Einz element is
                // attached just once.
                bool emptyValue = false;
                bool isOneRowFull = false;
                foreach (var curFieldName in einzList)
                {
                    if (!String.IsNullOrEmpty(euer.Felder[curFieldName, i].Wert))
                    {
                        if (!isOneRowFull)
                        {
                            parentNode.AppendChild(einzNode);
                            isOneRowFull = true;
                        }
                        SetTagAttributeValue(ref einzNode, doc.CreateElement(curFieldName), euer.Felder[curFieldName, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[curFieldName, i].Eigenschaften["alias"].Wert, null);
                        emptyValue = true;
                    }
                }
                if (!emptyValue)
                {
                    // Setting i to 100 makes the loop's i <= 99 test fail after the increment. The
                    // scan ends at the first fully empty row, and later indices are not read.
                    i = 100;
                }
            }
            XmlNode sumNode = doc.CreateElement("Sum");
            parentNode.AppendChild(sumNode);
            foreach (var curFieldName in sumList)
            {
                // Totals are read without an occurrence index and written in sumList order, and
                // empty ones are skipped.
                if (!String.IsNullOrEmpty(euer.Felder[curFieldName].Wert))
                {
                    SetTagAttributeValue(ref sumNode, doc.CreateElement(curFieldName), euer.Felder[curFieldName].Wert, null, doc.CreateAttribute("alias"), euer.Felder[curFieldName].Eigenschaften["alias"].Wert, null);
                }
            }
        }
        #endregion " Private Methods"

        #endregion " Methods "
    }
}
