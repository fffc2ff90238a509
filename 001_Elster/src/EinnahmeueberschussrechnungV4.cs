/*
 * Builds an ELSTER XML document for an EUER declaration from the data held by an ElsterLib
 * instance and stores the serialised result. A caller assigns Elster and TaxYear, calls
 * CreateXMLV4, and then reads XMLString. CreateXMLV4 writes the declaration and the Elster root,
 * then the TransferHeader, then one Nutzdatenblock for each entry of the data part. Each block
 * holds a NutzdatenHeader and a fixed E77 tree of numbered fields taken from the block's EUER
 * record keyed "1". Repeating fields are read by index from 1 upward until the first index where
 * every field of the group is empty. Empty elements are then pruned before the document is
 * serialised.
 */
using System.Runtime.InteropServices;
using System.Xml;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Hides this type from COM clients, even when the containing assembly is exposed to COM.
    /// </summary>
    [ComVisible(false)]
    public class EinnahmeueberschussrechnungV4
    {
        /// <summary>
        /// Created once in the constructor. Every tag and attribute write in this class goes
        /// through it, because the two private wrappers near the end forward to it unchanged.
        /// Whatever rules decide whether a value or a default is written are therefore the rules of
        /// that helper, not of this class.
        /// </summary>
        private CommonMethods _commonMethods;
        /// <summary>
        /// The only input source. TransferHeader supplies the transfer header fields, and
        /// Datenteil.NutzdatenBloecke supplies the blocks. It is filled only through the Elster
        /// property, and CreateXMLV4 dereferences it with no null check. Calling CreateXMLV4 before
        /// assigning Elster therefore throws NullReferenceException.
        /// </summary>
        private ElsterLib _elster;
        /// <summary>
        /// Holds the serialised document after a build that produced a non-empty string. It can
        /// also be overwritten directly through the XMLString property, so its content is whatever
        /// was written last.
        /// </summary>
        private string _xmlString;
        /// <summary>
        /// Inserted verbatim into two places on the E77 element: the suffix of the namespace
        /// default, after a literal "v", and the default of the version attribute. If it is left
        /// null, the interpolated namespace simply ends in "v" and the version default is null.
        /// </summary>
        private string _taxYear;

        /// <summary>
        /// Only the helper is set up here; Elster and TaxYear must still be assigned before
        /// CreateXMLV4 can run.
        /// </summary>
        public EinnahmeueberschussrechnungV4()
        {
            _commonMethods = new CommonMethods();
        }

        /// <summary>
        /// Rebuilds the whole document from scratch on every call, with a new XmlDocument from
        /// Header. The return value only reports whether a non-empty string was produced. The XML
        /// is not checked against any schema here. Element order in the output follows the order of
        /// the AppendChild calls below, so moving a block of calls changes where its elements
        /// appear.
        /// </summary>
        public bool CreateXMLV4()
        {
            var isValid = false;
            var count = 0;

            // Header creates the document, appends the XML declaration (returned in node) and
            // appends the Elster root (returned in elsterNode).
            Header(out XmlDocument doc, out XmlNode node, out XmlNode elsterNode);
            // Adds the TransferHeader under the root and hands back the same root node. Its out
            // values count and info are overwritten again for each block by NutzdatenHeader.
            elsterNode = TransferHeader(out count, doc, elsterNode, out var info);

            // A single DatenTeil element collects every Nutzdatenblock. It is appended before the
            // loop, so it follows the TransferHeader.
            var datenTeil = doc.CreateElement("DatenTeil");
            elsterNode.AppendChild(datenTeil);

            // Each entry yields one Nutzdatenblock, in the enumeration order of the collection.
            // Only the entry's Value is used; its key plays no part in the output.
            foreach (var nutzdatenBlock in _elster.Datenteil.NutzdatenBloecke)
            {
                XmlNode nutzdatenBlockNode = doc.CreateElement("Nutzdatenblock");
                datenTeil.AppendChild(nutzdatenBlockNode);

                var nutzdatenHeader = nutzdatenBlock.Value.NutzdatenHeader;
                // NutzdatenHeader writes the header into the block node and returns that same
                // node. The reassignment therefore leaves nutzdatenBlockNode pointing at the same
                // element.
                nutzdatenBlockNode = NutzdatenHeader(out count, doc, out node, out info, nutzdatenBlockNode, nutzdatenHeader);

                XmlNode nutzdatenNode = doc.CreateElement("Nutzdaten");
                nutzdatenBlockNode.AppendChild(nutzdatenNode);

                // Only the EUER record stored under key "1" is used for a block. Every field below
                // is looked up by its number in that record's Felder.
                var euer = nutzdatenBlock.Value.Nutzdaten.EUERen["1"];

                XmlNode e77 = doc.CreateElement("E77");
                // e77 is never appended explicitly here. It is handed to the attribute helper
                // together with nutzdatenNode as parent. The xmlns default is built from _taxYear;
                // the finished namespace string is not shown here.
                SetAttributValue(ref nutzdatenNode, ref e77, doc.CreateAttribute("xmlns"), euer.Felder["E77"].Eigenschaften["xmlns"].Wert, $"http://finkonsens.de/elster/elstererklaerung/euer/e77/v{_taxYear}");
                SetAttributValue(ref nutzdatenNode, ref e77, doc.CreateAttribute("version"), euer.Felder["E77"].Eigenschaften["version"].Wert, _taxYear);

                // EUER is the first child of E77. AVEUER, SZ, LuF and Vorsatz follow in that order
                // because they are appended later in this loop.
                var euerNode = doc.CreateElement("EUER");
                e77.AppendChild(euerNode);

                XmlNode abwZeitraumNode = doc.CreateElement("Abw_Zeitraum");
                euerNode.AppendChild(abwZeitraumNode);

                // Non-repeating fields use the single-key indexer Felder[key].
                // SetTagAttributeValue writes nothing when the value is empty, so an unused field
                // leaves no element behind, and its alias attribute is skipped with it.
                SetTagAttributeValue(ref abwZeitraumNode, doc.CreateElement("E6000302"), euer.Felder["E6000302"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000302"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref abwZeitraumNode, doc.CreateElement("E6000303"), euer.Felder["E6000303"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000303"].Eigenschaften["alias"].Wert, null);

                XmlNode allgNode = doc.CreateElement("Allg");
                euerNode.AppendChild(allgNode);

                // The Allg group is a flat list of single fields. Their order here is the element
                // order in the output.
                SetTagAttributeValue(ref allgNode, doc.CreateElement("E6000026"), euer.Felder["E6000026"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000026"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref allgNode, doc.CreateElement("E6000016"), euer.Felder["E6000016"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000016"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref allgNode, doc.CreateElement("E6000011"), euer.Felder["E6000011"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000011"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref allgNode, doc.CreateElement("E6000023"), euer.Felder["E6000023"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000023"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref allgNode, doc.CreateElement("E6000024"), euer.Felder["E6000024"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000024"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref allgNode, doc.CreateElement("E6000025"), euer.Felder["E6000025"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000025"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref allgNode, doc.CreateElement("E6000404"), euer.Felder["E6000404"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000404"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref allgNode, doc.CreateElement("E6000017"), euer.Felder["E6000017"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000017"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref allgNode, doc.CreateElement("E6000602"), euer.Felder["E6000602"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000602"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref allgNode, doc.CreateElement("E6000603"), euer.Felder["E6000603"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000603"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref allgNode, doc.CreateElement("E6000604"), euer.Felder["E6000604"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000604"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref allgNode, doc.CreateElement("E6000502"), euer.Felder["E6000502"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000502"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref allgNode, doc.CreateElement("E6000019"), euer.Felder["E6000019"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000019"].Eigenschaften["alias"].Wert, null);

                // Most BEin subgroups follow one shape: two per-row fields wrapped in Einz
                // elements, then an optional Sum holding the total field.
                var beinNode = doc.CreateElement("BEin");
                euerNode.AppendChild(beinNode);

                XmlNode kleinunternehmerNode = doc.CreateElement("Kleinunternehmer");
                beinNode.AppendChild(kleinunternehmerNode);
                // Trace: if E6000102 has values at rows 1 and 2, and both E6000102 and E6000103
                // are empty at row 3, two Einz elements are written. A Sum with E6000101 follows
                // only if that total is non-empty.
                Set2Einz1Sum(doc, euer, ref kleinunternehmerNode, "E6000102", "E6000103", "E6000101");

                XmlNode umsatzNicht = doc.CreateElement("Umsatz_nicht_steuerbar");
                beinNode.AppendChild(umsatzNicht);
                Set2Einz1Sum(doc, euer, ref umsatzNicht, "E6000202", "E6000203", "E6000201");

                XmlNode landForst = doc.CreateElement("Land_Forst");
                beinNode.AppendChild(landForst);
                Set2Einz1Sum(doc, euer, ref landForst, "E6000304", "E6000305", "E6000301");

                XmlNode uStStPflicht = doc.CreateElement("USt_StPflicht");
                beinNode.AppendChild(uStStPflicht);
                Set2Einz1Sum(doc, euer, ref uStStPflicht, "E6000402", "E6000403", "E6000401");

                XmlNode uStStFrei = doc.CreateElement("USt_StFrei");
                beinNode.AppendChild(uStStFrei);
                Set2Einz1Sum(doc, euer, ref uStStFrei, "E6000503", "E6000504", "E6000501");

                XmlNode uStVereinnahmt = doc.CreateElement("USt_Vereinnahmt_Unentgeltl");
                beinNode.AppendChild(uStVereinnahmt);
                Set2Einz1Sum(doc, euer, ref uStVereinnahmt, "E6000605", "E6000606", "E6000601");

                XmlNode uStErstattet = doc.CreateElement("USt_Erstattet_Verrechnet");
                beinNode.AppendChild(uStErstattet);
                Set2Einz1Sum(doc, euer, ref uStErstattet, "E6000702", "E6000703", "E6000701");

                XmlNode anlagevermoegen = doc.CreateElement("Anlagevermoegen");
                beinNode.AppendChild(anlagevermoegen);
                Set2Einz1Sum(doc, euer, ref anlagevermoegen, "E6000802", "E6000803", "E6000801");

                XmlNode nutzungsKFZ = doc.CreateElement("Nutzung_Priv_Kfz");
                beinNode.AppendChild(nutzungsKFZ);
                Set2Einz1Sum(doc, euer, ref nutzungsKFZ, "E6000902", "E6000903", "E6000901");

                XmlNode entnahmeNode = doc.CreateElement("Entnahme_Sonst");
                beinNode.AppendChild(entnahmeNode);
                Set2Einz1Sum(doc, euer, ref entnahmeNode, "E6001002", "E6001003", "E6001001");

                XmlNode rueklagenNode = doc.CreateElement("Ruecklagen_Ausgleichsposten");
                beinNode.AppendChild(rueklagenNode);
                // This group has no Einz/Sum split. Each indexed value of E6001101 becomes a
                // direct child of the group element, until the first empty index.
                SetTagAndAttribute(doc, euer, ref rueklagenNode, "E6001101");

                XmlNode gesamtsumNode = doc.CreateElement("GesamtSum");
                beinNode.AppendChild(gesamtsumNode);
                SetTagAndAttribute(doc, euer, ref gesamtsumNode, "E6001201");

                XmlNode baus = doc.CreateElement("BAus");
                euerNode.AppendChild(baus);

                // These three single fields are appended to BAus before any subgroup, so they come
                // first inside BAus.
                SetTagAttributeValue(ref baus, doc.CreateElement("E6002304"), euer.Felder["E6002304"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6002304"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref baus, doc.CreateElement("E6002402"), euer.Felder["E6002402"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6002402"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref baus, doc.CreateElement("E6002403"), euer.Felder["E6002403"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6002403"].Eigenschaften["alias"].Wert, null);

                XmlNode rohstoffNode = doc.CreateElement("Ware_Rohstoff_Hilfsstoff");
                baus.AppendChild(rohstoffNode);
                Set2Einz1Sum(doc, euer, ref rohstoffNode, "E6001602", "E6001603", "E6001601");

                XmlNode fremdLeistungNode = doc.CreateElement("Fremdleistung");
                baus.AppendChild(fremdLeistungNode);
                Set2Einz1Sum(doc, euer, ref fremdLeistungNode, "E6001702", "E6001703", "E6001701");

                XmlNode personalNode = doc.CreateElement("Personal");
                baus.AppendChild(personalNode);
                Set2Einz1Sum(doc, euer, ref personalNode, "E6001802", "E6001803", "E6001801");

                XmlNode afaNode = doc.CreateElement("AfA");
                baus.AppendChild(afaNode);
                // The four single AfA fields are written before the nested Herabsetzung_P7g,
                // Wirtschaftsgut_geringwertig and Weitere_Angabe groups. Those groups therefore
                // follow the fields inside AfA.
                SetTagAttributeValue(ref afaNode, doc.CreateElement("E6001901"), euer.Felder["E6001901"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6001901"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref afaNode, doc.CreateElement("E6002001"), euer.Felder["E6002001"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6002001"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref afaNode, doc.CreateElement("E6002101"), euer.Felder["E6002101"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6002101"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref afaNode, doc.CreateElement("E6002201"), euer.Felder["E6002201"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6002201"].Eigenschaften["alias"].Wert, null);

                XmlNode herabsetzungP7Node = doc.CreateElement("Herabsetzung_P7g");
                afaNode.AppendChild(herabsetzungP7Node);
                Set2Einz1Sum(doc, euer, ref herabsetzungP7Node, "E6003105", "E6003106", "E6003102");

                XmlNode geringwertigeWGNode = doc.CreateElement("Wirtschaftsgut_geringwertig");
                afaNode.AppendChild(geringwertigeWGNode);
                Set2Einz1Sum(doc, euer, ref geringwertigeWGNode, "E6002302", "E6002303", "E6002301");

                XmlNode weitereAngNode = doc.CreateElement("Weitere_Angabe");
                afaNode.AppendChild(weitereAngNode);
                SetTagAttributeValue(ref weitereAngNode, doc.CreateElement("E6003302"), euer.Felder["E6003302"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6003302"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref weitereAngNode, doc.CreateElement("E6002401"), euer.Felder["E6002401"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6002401"].Eigenschaften["alias"].Wert, null);

                // Raumkosten_u_sonst and the later Sonst_unbeschraenkt are plain containers. They
                // get content only through their child groups and are pruned if all of those stay
                // empty.
                var raumKostenNode = doc.CreateElement("Raumkosten_u_sonst");
                baus.AppendChild(raumKostenNode);

                XmlNode mietePachtNode = doc.CreateElement("Miete_Pacht");
                raumKostenNode.AppendChild(mietePachtNode);
                Set2Einz1Sum(doc, euer, ref mietePachtNode, "E6003202", "E6003203", "E6003201");

                XmlNode dhhfNode = doc.CreateElement("DHHF");
                raumKostenNode.AppendChild(dhhfNode);
                Set2Einz1Sum(doc, euer, ref dhhfNode, "E6003706", "E6003707", "E6003703");

                XmlNode sonstAufwBetrGrundNode = doc.CreateElement("Sonst_Aufw_betr_Grund");
                raumKostenNode.AppendChild(sonstAufwBetrGrundNode);
                Set2Einz1Sum(doc, euer, ref sonstAufwBetrGrundNode, "E6003303", "E6003304", "E6003301");

                XmlNode davonErhaltGrundstueckNode = doc.CreateElement("Davon_Erhalt_Grundstueck");
                raumKostenNode.AppendChild(davonErhaltGrundstueckNode);
                // The total of this group is E6004015, numbered after its row fields E6004013 and
                // E6004014. Set2Einz1Sum takes the sum key by position, not by number.
                Set2Einz1Sum(doc, euer, ref davonErhaltGrundstueckNode, "E6004013", "E6004014", "E6004015");

                var unbeschraenktNode = doc.CreateElement("Sonst_unbeschraenkt");
                baus.AppendChild(unbeschraenktNode);

                XmlNode komNode = doc.CreateElement("Kommunikation");
                unbeschraenktNode.AppendChild(komNode);
                Set2Einz1Sum(doc, euer, ref komNode, "E6003902", "E6003903", "E6003901");

                XmlNode auswaertstNode = doc.CreateElement("Auswertstaetigkeit");
                unbeschraenktNode.AppendChild(auswaertstNode);
                Set2Einz1Sum(doc, euer, ref auswaertstNode, "E6004011", "E6004012", "E6004004");

                XmlNode fortbildungNode = doc.CreateElement("Fortbildung");
                unbeschraenktNode.AppendChild(fortbildungNode);
                Set2Einz1Sum(doc, euer, ref fortbildungNode, "E6004009", "E6004010", "E6004003");

                XmlNode rechtsberatungNode = doc.CreateElement("Rechtsberatung_StB_Buchf");
                unbeschraenktNode.AppendChild(rechtsberatungNode);
                Set2Einz1Sum(doc, euer, ref rechtsberatungNode, "E6004805", "E6004806", "E6004801");

                XmlNode mieteLeasingNode = doc.CreateElement("Miete_Leasing_bewegl_WG");
                unbeschraenktNode.AppendChild(mieteLeasingNode);
                Set2Einz1Sum(doc, euer, ref mieteLeasingNode, "E6004311", "E6004312", "E6004304");

                XmlNode erhaltungsaufw = doc.CreateElement("Erhaltungsaufwand");
                unbeschraenktNode.AppendChild(erhaltungsaufw);
                Set2Einz1Sum(doc, euer, ref erhaltungsaufw, "E6004314", "E6004315", "E6004313");

                XmlNode beitragNode = doc.CreateElement("Beitrag_Gebuehr_Abgabe_Versicherung");
                unbeschraenktNode.AppendChild(beitragNode);
                Set2Einz1Sum(doc, euer, ref beitragNode, "E6004403", "E6004404", "E6004402");

                XmlNode edvNode = doc.CreateElement("EDV");
                unbeschraenktNode.AppendChild(edvNode);
                Set2Einz1Sum(doc, euer, ref edvNode, "E6004406", "E6004407", "E6004405");

                XmlNode arbeitsmittelNode = doc.CreateElement("Arbeitsmittel");
                unbeschraenktNode.AppendChild(arbeitsmittelNode);
                Set2Einz1Sum(doc, euer, ref arbeitsmittelNode, "E6004409", "E6004410", "E6004408");

                XmlNode abfallNode = doc.CreateElement("Abfall");
                unbeschraenktNode.AppendChild(abfallNode);
                Set2Einz1Sum(doc, euer, ref abfallNode, "E6004412", "E6004413", "E6004411");

                XmlNode verpackungNode = doc.CreateElement("Verpackung_Transport");
                unbeschraenktNode.AppendChild(verpackungNode);
                Set2Einz1Sum(doc, euer, ref verpackungNode, "E6004415", "E6004416", "E6004414");

                XmlNode werbungNode = doc.CreateElement("Werbung");
                unbeschraenktNode.AppendChild(werbungNode);
                Set2Einz1Sum(doc, euer, ref werbungNode, "E6004502", "E6004503", "E6004501");

                XmlNode schuldzinsNode = doc.CreateElement("Schuldzins_AnlageVerm");
                unbeschraenktNode.AppendChild(schuldzinsNode);
                Set2Einz1Sum(doc, euer, ref schuldzinsNode, "E6004203", "E6004204", "E6004202");

                XmlNode schuldzinsUebrigeNode = doc.CreateElement("Schuldzins_Uebrige");
                unbeschraenktNode.AppendChild(schuldzinsUebrigeNode);
                Set2Einz1Sum(doc, euer, ref schuldzinsUebrigeNode, "E6004309", "E6004310", "E6004303");

                XmlNode vsNode = doc.CreateElement("Vorsteuer");
                unbeschraenktNode.AppendChild(vsNode);
                Set2Einz1Sum(doc, euer, ref vsNode, "E6005003", "E6005004", "E6005001");

                XmlNode ustNode = doc.CreateElement("USt");
                unbeschraenktNode.AppendChild(ustNode);
                Set2Einz1Sum(doc, euer, ref ustNode, "E6005103", "E6005104", "E6005101");

                XmlNode rueklStilleReserveNode = doc.CreateElement("Rueckl_stille_Rerserve_Ausgleichsp");
                unbeschraenktNode.AppendChild(rueklStilleReserveNode);
                // This group carries a single non-repeating field without Einz or Sum, unlike its
                // siblings.
                SetTagAttributeValue(ref rueklStilleReserveNode, doc.CreateElement("E6005201"), euer.Felder["E6005201"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6005201"].Eigenschaften["alias"].Wert, null);

                XmlNode sonstUnbeschAbzNode = doc.CreateElement("Sonst_unbeschr_abziehbar");
                unbeschraenktNode.AppendChild(sonstUnbeschAbzNode);
                Set2Einz1Sum(doc, euer, ref sonstUnbeschAbzNode, "E6004902", "E6004903", "E6004901");

                // Beschr_abziehbar is split into Nicht_abziehbar and Abziehbar. Both reuse element
                // names such as Geschenke and Bewirtung, but with different field numbers.
                var beschrAbzNode = doc.CreateElement("Beschr_abziehbar");
                baus.AppendChild(beschrAbzNode);

                XmlNode nichtAbzNode = doc.CreateElement("Nicht_abziehbar");
                beschrAbzNode.AppendChild(nichtAbzNode);

                XmlNode geschenkeNode = doc.CreateElement("Geschenke");
                nichtAbzNode.AppendChild(geschenkeNode);
                Set2Einz1Sum(doc, euer, ref geschenkeNode, "E6004005", "E6004006", "E6004001");

                XmlNode bewirtungNode = doc.CreateElement("Bewirtung");
                nichtAbzNode.AppendChild(bewirtungNode);
                Set2Einz1Sum(doc, euer, ref bewirtungNode, "E6004103", "E6004104", "E6004101");

                XmlNode arbeitszimmerNode = doc.CreateElement("Arbeitszimmer");
                nichtAbzNode.AppendChild(arbeitszimmerNode);
                Set2Einz1Sum(doc, euer, ref arbeitszimmerNode, "E6005105", "E6005106", "E6005102");

                XmlNode sonstNode = doc.CreateElement("Sonst");
                nichtAbzNode.AppendChild(sonstNode);
                Set2Einz1Sum(doc, euer, ref sonstNode, "E6004305", "E6004306", "E6004301");

                var abzNode = doc.CreateElement("Abziehbar");
                beschrAbzNode.AppendChild(abzNode);

                // The variable is reassigned to a fresh element. The Geschenke already placed
                // under Nicht_abziehbar stays where it is, and this one goes under Abziehbar.
                geschenkeNode = doc.CreateElement("Geschenke");
                abzNode.AppendChild(geschenkeNode);
                Set2Einz1Sum(doc, euer, ref geschenkeNode, "E6004007", "E6004008", "E6004002");

                bewirtungNode = doc.CreateElement("Bewirtung");
                abzNode.AppendChild(bewirtungNode);
                Set2Einz1Sum(doc, euer, ref bewirtungNode, "E6004105", "E6004106", "E6004102");

                XmlNode vpflNode = doc.CreateElement("Verpflegung");
                abzNode.AppendChild(vpflNode);
                Set2Einz1Sum(doc, euer, ref vpflNode, "E6005005", "E6005006", "E6005002");

                arbeitszimmerNode = doc.CreateElement("Arbeitszimmer");
                abzNode.AppendChild(arbeitszimmerNode);
                Set2Einz1Sum(doc, euer, ref arbeitszimmerNode, "E6003103", "E6003104", "E6003101");

                XmlNode tagespauschaleNode = doc.CreateElement("Tagespauschale_1");
                abzNode.AppendChild(tagespauschaleNode);
                // Tagespauschale_1 holds a repeating field written directly, without Einz
                // wrappers.
                SetTagAndAttribute(doc, euer, ref tagespauschaleNode, "E6006405");

                sonstNode = doc.CreateElement("Sonst");
                abzNode.AppendChild(sonstNode);
                Set2Einz1Sum(doc, euer, ref sonstNode, "E6004307", "E6004308", "E6004302");

                var kfzFahrtNode = doc.CreateElement("KFZ_u_Fahrtkosten");
                baus.AppendChild(kfzFahrtNode);

                XmlNode leasingNode = doc.CreateElement("Leasing");
                kfzFahrtNode.AppendChild(leasingNode);
                Set2Einz1Sum(doc, euer, ref leasingNode, "E6005802", "E6005803", "E6005801");

                XmlNode steuerversNode = doc.CreateElement("Steuer_Versicherung_Maut");
                kfzFahrtNode.AppendChild(steuerversNode);
                Set2Einz1Sum(doc, euer, ref steuerversNode, "E6005908", "E6005909", "E6005903");

                sonstNode = doc.CreateElement("Sonst");
                kfzFahrtNode.AppendChild(sonstNode);
                Set2Einz1Sum(doc, euer, ref sonstNode, "E6006004", "E6006005", "E6006003");

                XmlNode fahrtNutzungsNode = doc.CreateElement("Fahrtkosten_Nutzungseinlage");
                kfzFahrtNode.AppendChild(fahrtNutzungsNode);
                Set2Einz1Sum(doc, euer, ref fahrtNutzungsNode, "E6006104", "E6006105", "E6006103");

                XmlNode fahrtArbeitswNode = doc.CreateElement("Fahrtkosten_Arbeitsweg");
                kfzFahrtNode.AppendChild(fahrtArbeitswNode);
                Set2Einz1Sum(doc, euer, ref fahrtArbeitswNode, "E6002702", "E6002703", "E6002701");

                XmlNode entfFamHfNode = doc.CreateElement("Entfernungspausch_Familienheimfahrt");
                kfzFahrtNode.AppendChild(entfFamHfNode);
                Set2Einz1Sum(doc, euer, ref entfFamHfNode, "E6003704", "E6003705", "E6003702");

                // This is a new Nicht_abziehbar element directly under BAus. It is distinct from
                // the one nested in Beschr_abziehbar, and it carries its own Einz/Sum group of
                // fields.
                nichtAbzNode = doc.CreateElement("Nicht_abziehbar");
                baus.AppendChild(nichtAbzNode);
                Set2Einz1Sum(doc, euer, ref nichtAbzNode, "E6003602", "E6003603", "E6003601");

                XmlNode summeBausNode = doc.CreateElement("Summe_BAus");
                baus.AppendChild(summeBausNode);
                // Summe_BAus is appended last, so the total closes the BAus element after all its
                // subgroups.
                SetTagAndAttribute(doc, euer, ref summeBausNode, "E6005301");

                var ermittlungNode = doc.CreateElement("Ermittlung_Gewinn");
                euerNode.AppendChild(ermittlungNode);

                XmlNode uebertragNode = doc.CreateElement("Uebertrag");
                ermittlungNode.AppendChild(uebertragNode);
                // Set2TagAndAttribute interleaves the two fields per index with no Einz wrapper.
                // The result runs E6005501 row 1, E6005601 row 1, E6005501 row 2, and so on.
                Set2TagAndAttribute(doc, euer, ref uebertragNode, "E6005501", "E6005601");

                XmlNode p3AbziehbarNode = doc.CreateElement("P3_26_26a_26b_abziehbar");
                ermittlungNode.AppendChild(p3AbziehbarNode);
                Set2Einz1Sum(doc, euer, ref p3AbziehbarNode, "E6007209", "E6007210", "E6007203");

                XmlNode p3SonstNode = doc.CreateElement("P3_sonst");
                ermittlungNode.AppendChild(p3SonstNode);
                Set2Einz1Sum(doc, euer, ref p3SonstNode, "E6007252", "E6007253", "E6007204");

                XmlNode p3aNode = doc.CreateElement("P3a");
                ermittlungNode.AppendChild(p3aNode);
                SetTagAndAttribute(doc, euer, ref p3aNode, "E6007205");

                XmlNode p3NichtAbzNode = doc.CreateElement("P3_26_26a_26b_nicht_abziehbar");
                ermittlungNode.AppendChild(p3NichtAbzNode);
                Set2Einz1Sum(doc, euer, ref p3NichtAbzNode, "E6007254", "E6007255", "E6007206");

                XmlNode p3c1Node = doc.CreateElement("P3c_1");
                ermittlungNode.AppendChild(p3c1Node);
                Set2Einz1Sum(doc, euer, ref p3c1Node, "E6007256", "E6007257", "E6007207");

                XmlNode p3c4Node = doc.CreateElement("P3c_4");
                ermittlungNode.AppendChild(p3c4Node);
                SetTagAndAttribute(doc, euer, ref p3c4Node, "E6007208");

                XmlNode absetzungsbetrag1Node = doc.CreateElement("InvestAbzugsbetrag_P7g_VZm3");
                ermittlungNode.AppendChild(absetzungsbetrag1Node);
                // The three InvestAbzugsbetrag groups each use four per-row fields inside Einz and
                // a single total in Sum.
                Set4Einz1Sum(doc, euer, ref absetzungsbetrag1Node, "E6007305", "E6007306", "E6007307", "E6007308", "E6007302");

                XmlNode absetzungsbetrag2Node = doc.CreateElement("InvestAbzugsbetrag_P7g_VZm2");
                ermittlungNode.AppendChild(absetzungsbetrag2Node);
                Set4Einz1Sum(doc, euer, ref absetzungsbetrag2Node, "E6007405", "E6007406", "E6007407", "E6007408", "E6007402");

                XmlNode absetzungsbetrag3Node = doc.CreateElement("InvestAbzugsbetrag_P7g_VZm1");
                ermittlungNode.AppendChild(absetzungsbetrag3Node);
                Set4Einz1Sum(doc, euer, ref absetzungsbetrag3Node, "E6007505", "E6007506", "E6007507", "E6007508", "E6007502");

                XmlNode gewinnzuschlagNode = doc.CreateElement("Gewinnzuschlag_6c_u_6b");
                ermittlungNode.AppendChild(gewinnzuschlagNode);
                Set2Einz1Sum(doc, euer, ref gewinnzuschlagNode, "E6006403", "E6006404", "E6006401");

                XmlNode investAbzugsbetragNode = doc.CreateElement("InvestAbzugsbetrag_P7g");
                ermittlungNode.AppendChild(investAbzugsbetragNode);
                Set2Einz1Sum(doc, euer, ref investAbzugsbetragNode, "E6004807", "E6004808", "E6004804");

                XmlNode wechselNode = doc.CreateElement("Wechsel_Gewinnermittlung");
                ermittlungNode.AppendChild(wechselNode);
                Set2Einz1Sum(doc, euer, ref wechselNode, "E6006705", "E6006706", "E6006702");

                XmlNode ergebnisNode = doc.CreateElement("Ergebnisanteil_Bet_PersG");
                ermittlungNode.AppendChild(ergebnisNode);
                Set2Einz1Sum(doc, euer, ref ergebnisNode, "E6006708", "E6006709", "E6006703");

                XmlNode korrekturNode = doc.CreateElement("Korrektur_GuV");
                ermittlungNode.AppendChild(korrekturNode);
                SetTagAndAttribute(doc, euer, ref korrekturNode, "E6006801");

                XmlNode teilfreistellNode = doc.CreateElement("Teilfreistellung_InvStG");
                ermittlungNode.AppendChild(teilfreistellNode);
                // Two totals are possible here. The second, E6008105, is written only when the
                // first, E6008104, is non-empty; see Set3Einz2Sum.
                Set3Einz2Sum(doc, euer, ref teilfreistellNode, "E6008106", "E6008107", "E6008108", "E6008104", "E6008105");

                XmlNode teileinkunfteNode = doc.CreateElement("Teileinkuenfte_P8b");
                ermittlungNode.AppendChild(teileinkunfteNode);
                Set3Einz2Sum(doc, euer, ref teileinkunfteNode, "E6006906", "E6006907", "E6006909", "E6006902", "E6006903");

                XmlNode stpflNode = doc.CreateElement("Stpfl_GuV");
                ermittlungNode.AppendChild(stpflNode);
                // Three repeating fields are interleaved per index directly under Stpfl_GuV,
                // without Einz.
                Set3TagAndAttribute(doc, euer, ref stpflNode, "E6007002", "E6007102", "E6007202");

                XmlNode persNode = doc.CreateElement("PersG_Gesonderte_Feststellung");
                ermittlungNode.AppendChild(persNode);
                SetTagAndAttribute(doc, euer, ref persNode, "E6008503");

                var ergAngNode = doc.CreateElement("Erg_Angabe");
                euerNode.AppendChild(ergAngNode);

                var rueckStilleReserveNode = doc.CreateElement("Rueckl_stille_Reserve");
                ergAngNode.AppendChild(rueckStilleReserveNode);

                var bildungUebertragungNode = doc.CreateElement("Bildung_Uebertragung");
                rueckStilleReserveNode.AppendChild(bildungUebertragungNode);

                XmlNode ruecklageNode = doc.CreateElement("Ruecklage_P6c_P6b");
                bildungUebertragungNode.AppendChild(ruecklageNode);
                Set2Einz1Sum(doc, euer, ref ruecklageNode, "E6005904", "E6005905", "E6005901");

                XmlNode rueckl6c6bNode = doc.CreateElement("Rueckl_P6c_P6b");
                bildungUebertragungNode.AppendChild(rueckl6c6bNode);
                Set2Einz1Sum(doc, euer, ref rueckl6c6bNode, "E6006904", "E6006905", "E6006901");

                XmlNode ausglPosten4gNode = doc.CreateElement("Ausgleichsposten_P4g");
                bildungUebertragungNode.AppendChild(ausglPosten4gNode);
                Set2Einz1Sum(doc, euer, ref ausglPosten4gNode, "E6005403", "E6005404", "E6005401");

                gesamtsumNode = doc.CreateElement("GesamtSum");
                bildungUebertragungNode.AppendChild(gesamtsumNode);
                SetTagAndAttribute(doc, euer, ref gesamtsumNode, "E6006301");

                var aufloesungNode = doc.CreateElement("Aufloesung");
                rueckStilleReserveNode.AppendChild(aufloesungNode);

                ruecklageNode = doc.CreateElement("Ruecklage_P6c_P6b");
                aufloesungNode.AppendChild(ruecklageNode);
                Set2Einz1Sum(doc, euer, ref ruecklageNode, "E6005906", "E6005907", "E6005902");

                ausglPosten4gNode = doc.CreateElement("Ausgleichsposten_P4g");
                aufloesungNode.AppendChild(ausglPosten4gNode);
                Set2Einz1Sum(doc, euer, ref ausglPosten4gNode, "E6005405", "E6005406", "E6005402");

                gesamtsumNode = doc.CreateElement("GesamtSum");
                aufloesungNode.AppendChild(gesamtsumNode);
                // Unlike the GesamtSum under Bildung_Uebertragung, this one takes two interleaved
                // repeating fields.
                Set2TagAndAttribute(doc, euer, ref gesamtsumNode, "E6006302", "E6006320");

                var zusatzAngNode = doc.CreateElement("Zus_Angabe_EinzelUntern");
                euerNode.AppendChild(zusatzAngNode);

                var entnahmeEinlagenNode = doc.CreateElement("Entnahme_Einlage");
                zusatzAngNode.AppendChild(entnahmeEinlagenNode);

                XmlNode entnahmeNode2 = doc.CreateElement("Entnahme");
                entnahmeEinlagenNode.AppendChild(entnahmeNode2);
                Set2Einz1Sum(doc, euer, ref entnahmeNode2, "E6006603", "E6006604", "E6006601");

                XmlNode einlageNode = doc.CreateElement("Einlage");
                entnahmeEinlagenNode.AppendChild(einlageNode);
                Set2Einz1Sum(doc, euer, ref einlageNode, "E6006704", "E6006707", "E6006701");

                var steuerberaterNode = doc.CreateElement("Steuerberater");
                euerNode.AppendChild(steuerberaterNode);

                XmlNode mitwirkungNode = doc.CreateElement("Mitwirkung");
                // E6000035 is added to Mitwirkung before Mitwirkung is appended and before
                // Anfertigung is created. It therefore precedes Anfertigung inside Mitwirkung. The
                // parent does not need to be in the document yet for this write.
                SetTagAttributeValue(ref mitwirkungNode, doc.CreateElement("E6000035"), euer.Felder["E6000035"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000035"].Eigenschaften["alias"].Wert, null);
                steuerberaterNode.AppendChild(mitwirkungNode);

                XmlNode anfertgungNode = doc.CreateElement("Anfertigung");
                mitwirkungNode.AppendChild(anfertgungNode);
                SetTagAttributeValue(ref anfertgungNode, doc.CreateElement("E6000028"), euer.Felder["E6000028"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000028"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref anfertgungNode, doc.CreateElement("E6000029"), euer.Felder["E6000029"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000029"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref anfertgungNode, doc.CreateElement("E6000030"), euer.Felder["E6000030"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000030"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref anfertgungNode, doc.CreateElement("E6000031"), euer.Felder["E6000031"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000031"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref anfertgungNode, doc.CreateElement("E6000033"), euer.Felder["E6000033"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000033"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref anfertgungNode, doc.CreateElement("E6000022"), euer.Felder["E6000022"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000022"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref anfertgungNode, doc.CreateElement("E6000034"), euer.Felder["E6000034"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000034"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref anfertgungNode, doc.CreateElement("E6000032"), euer.Felder["E6000032"].Wert, null, doc.CreateAttribute("alias"), euer.Felder["E6000032"].Eigenschaften["alias"].Wert, null);

                // AVEUER is the second child of E77, after EUER. Its groups use SetEinzSum, which
                // takes the field lists as arrays.
                var avEuer = doc.CreateElement("AVEUER");
                e77.AppendChild(avEuer);

                var grundstueckNode = doc.CreateElement("Grundstueck");
                avEuer.AppendChild(grundstueckNode);

                XmlNode grundUBodenNode = doc.CreateElement("Grund_u_Boden");
                grundstueckNode.AppendChild(grundUBodenNode);

                // einzListe names the per-row fields and sumListe the totals. Their array order is
                // the element order inside each Einz and inside Sum. Both variables are reassigned
                // to new arrays for each following group.
                var einzListe = new string[] { "E6007011", "E6007012", "E6007014", "E6007016", "E6007020", "E6007022" };
                var sumListe = new string[] { "E6007013", "E6007015", "E6007017", "E6007021", "E6007023" };
                // Trace: if only E6007011 and E6007014 are filled at row 1, and nothing is filled
                // at row 2, one Einz with those two elements is written. A Sum follows with
                // whichever of the five totals are non-empty.
                SetEinzSum(doc, euer, ref grundUBodenNode, einzListe, sumListe);

                XmlNode gebauedeNode = doc.CreateElement("Gebaeude");
                grundstueckNode.AppendChild(gebauedeNode);

                // E6007044 sits between E6007036 and E6007038 in this list, so it appears in that
                // position inside each Einz, not in numeric order.
                einzListe = new string[] { "E6007031", "E6007032", "E6007034", "E6007036", "E6007044", "E6007038", "E6007040", "E6007042" };
                sumListe = new string[] { "E6007033", "E6007035", "E6007037", "E6007045", "E6007039", "E6007041", "E6007043" };
                SetEinzSum(doc, euer, ref gebauedeNode, einzListe, sumListe);

                XmlNode andereNode = doc.CreateElement("Andere");
                grundstueckNode.AppendChild(andereNode);

                einzListe = new string[] { "E6007051", "E6007052", "E6007054", "E6007056", "E6007058", "E6007060", "E6007062" };
                sumListe = new string[] { "E6007053", "E6007055", "E6007057", "E6007059", "E6007061", "E6007063" };
                SetEinzSum(doc, euer, ref andereNode, einzListe, sumListe);

                XmlNode grdGesamtsumNode = doc.CreateElement("GesamtSum");
                grundstueckNode.AppendChild(grdGesamtsumNode);
                SetTagAndAttribute(doc, euer, ref grdGesamtsumNode, "E6007071");

                var gra = doc.CreateElement("Arbeitszimmer");
                avEuer.AppendChild(gra);

                XmlNode graAnteilGuBNode = doc.CreateElement("Anteil_Grund_u_Boden");
                gra.AppendChild(graAnteilGuBNode);

                einzListe = new string[] { "E6007111", "E6007112", "E6007114", "E6007116", "E6007120", "E6007122" };
                sumListe = new string[] { "E6007113", "E6007115", "E6007117", "E6007121", "E6007123" };
                SetEinzSum(doc, euer, ref graAnteilGuBNode, einzListe, sumListe);

                XmlNode graAnteilGeBNode = doc.CreateElement("Anteil_Gebauede");
                gra.AppendChild(graAnteilGeBNode);

                einzListe = new string[] { "E6007131", "E6007132", "E6007134", "E6007136", "E6007138", "E6007140", "E6007142" };
                sumListe = new string[] { "E6007133", "E6007135", "E6007137", "E6007139", "E6007141", "E6007143" };
                SetEinzSum(doc, euer, ref graAnteilGeBNode, einzListe, sumListe);

                XmlNode immaterielleWgNode = doc.CreateElement("Immaterielle_WG");
                avEuer.AppendChild(immaterielleWgNode);

                einzListe = new string[] { "E6007244", "E6007245", "E6007246", "E6007247", "E6007248", "E6007249", "E6007250" };
                sumListe = new string[] { "E6007224", "E6007225", "E6007226", "E6007227", "E6007228", "E6007229" };
                SetEinzSum(doc, euer, ref immaterielleWgNode, einzListe, sumListe);

                var bewegWgNode = doc.CreateElement("Bewegliche_WG");
                avEuer.AppendChild(bewegWgNode);

                XmlNode kfz = doc.CreateElement("KFZ");
                bewegWgNode.AppendChild(kfz);

                // E6007326 is second in the list, so it follows E6007311 inside each Einz rather
                // than appearing after E6007324.
                einzListe = new string[] { "E6007311", "E6007326", "E6007312", "E6007314", "E6007316", "E6007318", "E6007320", "E6007322", "E6007324" };
                sumListe = new string[] { "E6007313", "E6007315", "E6007317", "E6007319", "E6007321", "E6007323", "E6007325" };
                SetEinzSum(doc, euer, ref kfz, einzListe, sumListe);

                XmlNode buero = doc.CreateElement("Buero");
                bewegWgNode.AppendChild(buero);

                einzListe = new string[] { "E6007331", "E6007346", "E6007332", "E6007334", "E6007336", "E6007338", "E6007340", "E6007342", "E6007344" };
                sumListe = new string[] { "E6007333", "E6007335", "E6007337", "E6007339", "E6007341", "E6007343", "E6007345" };
                SetEinzSum(doc, euer, ref buero, einzListe, sumListe);

                andereNode = doc.CreateElement("Andere");
                bewegWgNode.AppendChild(andereNode);

                einzListe = new string[] { "E6007351", "E6007366", "E6007352", "E6007354", "E6007356", "E6007358", "E6007360", "E6007362", "E6007364" };
                sumListe = new string[] { "E6007353", "E6007355", "E6007357", "E6007359", "E6007361", "E6007363", "E6007365" };
                SetEinzSum(doc, euer, ref andereNode, einzListe, sumListe);

                grdGesamtsumNode = doc.CreateElement("GesamtSum");
                bewegWgNode.AppendChild(grdGesamtsumNode);
                // This GesamtSum holds two interleaved repeating fields, not a single total.
                Set2TagAndAttribute(doc, euer, ref grdGesamtsumNode, "E6007371", "E6007372");

                XmlNode sammelpostenVz = doc.CreateElement("Sammelposten_VZ");
                avEuer.AppendChild(sammelpostenVz);

                einzListe = new string[] { "E6007381", "E6007384", "E6007385", "E6007386" };
                sumListe = new string[] { "E6007393", "E6007394", "E6007395" };
                SetEinzSum(doc, euer, ref sammelpostenVz, einzListe, sumListe);

                XmlNode sammelpostenVzM = doc.CreateElement("Sammelposten_VZm1");
                avEuer.AppendChild(sammelpostenVzM);
                // Sammelposten_VZm1 to VZm3 each take four interleaved repeating fields; VZm4
                // below takes only three.
                Set4TagAndAttribute(doc, euer, ref sammelpostenVzM, "E6017391", "E6017392", "E6017393", "E6017394");

                sammelpostenVzM = doc.CreateElement("Sammelposten_VZm2");
                avEuer.AppendChild(sammelpostenVzM);
                Set4TagAndAttribute(doc, euer, ref sammelpostenVzM, "E6017395", "E6017396", "E6017397", "E6017398");

                sammelpostenVzM = doc.CreateElement("Sammelposten_VZm3");
                avEuer.AppendChild(sammelpostenVzM);
                Set4TagAndAttribute(doc, euer, ref sammelpostenVzM, "E6017400", "E6017401", "E6017402", "E6017403");

                sammelpostenVzM = doc.CreateElement("Sammelposten_VZm4");
                avEuer.AppendChild(sammelpostenVzM);
                Set3TagAndAttribute(doc, euer, ref sammelpostenVzM, "E6017404", "E6017405", "E6017406");

                grdGesamtsumNode = doc.CreateElement("GesamtSum");
                avEuer.AppendChild(grdGesamtsumNode);
                // The AVEUER GesamtSum is a direct child of AVEUER, placed after all four
                // Sammelposten groups.
                SetTagAndAttribute(doc, euer, ref grdGesamtsumNode, "E6017399");

                var finanzanlage = doc.CreateElement("Finanzanlage");
                avEuer.AppendChild(finanzanlage);

                XmlNode unternehmensanteile = doc.CreateElement("Unternehmensanteile");
                finanzanlage.AppendChild(unternehmensanteile);

                einzListe = new string[] { "E6007411", "E6007412", "E6007414", "E6007416", "E6007420", "E6007422" };
                sumListe = new string[] { "E6007413", "E6007415", "E6007417", "E6007421", "E6007423" };
                SetEinzSum(doc, euer, ref unternehmensanteile, einzListe, sumListe);

                andereNode = doc.CreateElement("Andere");
                finanzanlage.AppendChild(andereNode);

                einzListe = new string[] { "E6007431", "E6007432", "E6007434", "E6007436", "E6007440", "E6007442" };
                sumListe = new string[] { "E6007433", "E6007435", "E6007437", "E6007441", "E6007443" };
                SetEinzSum(doc, euer, ref andereNode, einzListe, sumListe);

                XmlNode umlaufvermNode = doc.CreateElement("Umlaufvermoegen");
                avEuer.AppendChild(umlaufvermNode);

                einzListe = new string[] { "E6007511", "E6007512", "E6007514", "E6007516", "E6007518" };
                sumListe = new string[] { "E6007513", "E6007515", "E6007517", "E6007519" };
                SetEinzSum(doc, euer, ref umlaufvermNode, einzListe, sumListe);

                // SZ is the third child of E77. It mixes direct fields and nested groups under
                // Erm_Massgeblicher_GuV.
                var sterErmittlung = doc.CreateElement("SZ");
                e77.AppendChild(sterErmittlung);

                XmlNode ermMassgeblGuV = doc.CreateElement("Erm_Massgeblicher_GuV");
                sterErmittlung.AppendChild(ermMassgeblGuV);
                // These two interleaved fields are written into Erm_Massgeblicher_GuV before its
                // subgroups are appended, so they come first in it.
                Set2TagAndAttribute(doc, euer, ref ermMassgeblGuV, "E6014101", "E6014201");

                XmlNode stFreiGewinnNode = doc.CreateElement("Steuerfreier_Gewinn");
                ermMassgeblGuV.AppendChild(stFreiGewinnNode);
                Set2Einz1Sum(doc, euer, ref stFreiGewinnNode, "E6014302", "E6014303", "E6014301");

                XmlNode nichtAbzBAusgNode = doc.CreateElement("Nicht_abziehb_Betriebsausgaben");
                ermMassgeblGuV.AppendChild(nichtAbzBAusgNode);
                Set2Einz1Sum(doc, euer, ref nichtAbzBAusgNode, "E6014402", "E6014403", "E6014401");

                XmlNode personNode = doc.CreateElement("Personengesellsch_Kostentraegergem");
                ermMassgeblGuV.AppendChild(personNode);
                Set2Einz1Sum(doc, euer, ref personNode, "E6014502", "E6014503", "E6014501");

                XmlNode veraeussAufgNode = doc.CreateElement("Verausserung_Aufgabe");
                ermMassgeblGuV.AppendChild(veraeussAufgNode);
                Set2Einz1Sum(doc, euer, ref veraeussAufgNode, "E6014602", "E6014603", "E6014601");

                XmlNode massgeblGuVNode = doc.CreateElement("Massgeblicher_GuV");
                ermMassgeblGuV.AppendChild(massgeblGuVNode);
                SetTagAndAttribute(doc, euer, ref massgeblGuVNode, "E6012802");

                XmlNode ermEntnahuEinlageNode = doc.CreateElement("Erm_Ueber_Unterentnahme");
                sterErmittlung.AppendChild(ermEntnahuEinlageNode);
                // Six fields are interleaved per index directly under the node. The loop stops
                // only when all six are empty at the same index.
                Set6TagAndAttribute(doc, euer, ref ermEntnahuEinlageNode, "E6012501", "E6012201", "E6012301", "E6012601", "E6011301", "E6011401");

                var ermEntnahmeNode = doc.CreateElement("Erm_Entnahmeueberschuss");
                sterErmittlung.AppendChild(ermEntnahmeNode);

                XmlNode vorNode = doc.CreateElement("Vor");
                ermEntnahmeNode.AppendChild(vorNode);
                Set6TagAndAttribute(doc, euer, ref vorNode, "E6011501", "E6011601", "E6011701", "E6011801", "E6011901", "E6012001");

                XmlNode hauptNode = doc.CreateElement("Haupt");
                ermEntnahmeNode.AppendChild(hauptNode);
                Set3TagAndAttribute(doc, euer, ref hauptNode, "E6011702", "E6012002", "E6012102");

                XmlNode shuldzinsNode = doc.CreateElement("Schuldzins_Nichtabziehbar");
                sterErmittlung.AppendChild(shuldzinsNode);
                // Two separate repeating series are written into the same node: all E6013401
                // values first, then all E6012202 values. After them come the Korrekturbetrag and
                // Hoechstbetrag groups.
                SetTagAndAttribute(doc, euer, ref shuldzinsNode, "E6013401");
                SetTagAndAttribute(doc, euer, ref shuldzinsNode, "E6012202");

                XmlNode korrekturbetragNode = doc.CreateElement("Korrekturbetrag");
                shuldzinsNode.AppendChild(korrekturbetragNode);
                Set2Einz1Sum(doc, euer, ref korrekturbetragNode, "E6012303", "E6012304", "E6012302");

                XmlNode hoechstbetragNode = doc.CreateElement("Hoechstbetrag");
                shuldzinsNode.AppendChild(hoechstbetragNode);
                SetTagAndAttribute(doc, euer, ref hoechstbetragNode, "E6013801");

                XmlNode hinzuNode = doc.CreateElement("Hinzurechnungsbetrag");
                sterErmittlung.AppendChild(hinzuNode);
                SetTagAndAttribute(doc, euer, ref hinzuNode, "E6013901");

                var luF = doc.CreateElement("LuF");
                e77.AppendChild(luF);

                XmlNode allgLufNode = doc.CreateElement("Allg");
                luF.AppendChild(allgLufNode);
                SetTagAndAttribute(doc, euer, ref allgLufNode, "E6700401");

                var wbNode = doc.CreateElement("Weinbau");
                luF.AppendChild(wbNode);

                // This wrapper element carries the same name as the field it holds. The repeating
                // E6700501 values are therefore written as E6700501 children inside an E6700501
                // element.
                XmlNode uebertragNode2 = doc.CreateElement("E6700501");
                wbNode.AppendChild(uebertragNode2);
                SetTagAndAttribute(doc, euer, ref uebertragNode2, "E6700501");

                var richtbetragNode = doc.CreateElement("Richtbetrag");
                wbNode.AppendChild(richtbetragNode);

                XmlNode ertragsNode = doc.CreateElement("Ertragsrebflaeche");
                richtbetragNode.AppendChild(ertragsNode);
                Set3TagAndAttribute(doc, euer, ref ertragsNode, "E6700601", "E6700602", "E6700603");

                var mostNode = doc.CreateElement("Most_Fass_Flasche");
                wbNode.AppendChild(mostNode);

                XmlNode richtbetragMostNode = doc.CreateElement("Richtbetrag_Most");
                mostNode.AppendChild(richtbetragMostNode);
                // The argument order puts E6700703 before E6700701 and E6700702, so each index
                // writes the third-numbered field first.
                Set3TagAndAttribute(doc, euer, ref richtbetragMostNode, "E6700703", "E6700701", "E6700702");

                XmlNode richtbetragMostFassNode = doc.CreateElement("Richbetrag_Most_zu_Fass");
                mostNode.AppendChild(richtbetragMostFassNode);
                Set3TagAndAttribute(doc, euer, ref richtbetragMostFassNode, "E6700803", "E6700801", "E6700802");

                XmlNode richtbetragFassFlascheNode = doc.CreateElement("Richtbetrag_Fass_zu_Flasche");
                mostNode.AppendChild(richtbetragFassFlascheNode);
                Set3TagAndAttribute(doc, euer, ref richtbetragFassFlascheNode, "E6700903", "E6700901", "E6700902");

                XmlNode richtbetragFlascheNode = doc.CreateElement("Richtbetrag_Flasche");
                mostNode.AppendChild(richtbetragFlascheNode);
                Set3TagAndAttribute(doc, euer, ref richtbetragFlascheNode, "E6701003", "E6701001", "E6701002");

                XmlNode richtbetragAndereFlaschenNode = doc.CreateElement("Richtbetrag_andere_Flaschen");
                mostNode.AppendChild(richtbetragAndereFlaschenNode);
                Set3TagAndAttribute(doc, euer, ref richtbetragAndereFlaschenNode, "E6701004", "E6701005", "E6701006");

                XmlNode gesamtsumWbNode = doc.CreateElement("GesamtSum");
                wbNode.AppendChild(gesamtsumWbNode);
                SetTagAndAttribute(doc, euer, ref gesamtsumWbNode, "E6701101");

                XmlNode forstNode = doc.CreateElement("Forst_BAus_P51");
                luF.AppendChild(forstNode);
                // Forst_BAus_P51 gets its own repeating field first, then the two Holz groups,
                // then a GesamtSum.
                SetTagAndAttribute(doc, euer, ref forstNode, "E6701201");

                XmlNode holzStammNode = doc.CreateElement("Holz_Stamm");
                forstNode.AppendChild(holzStammNode);
                Set2TagAndAttribute(doc, euer, ref holzStammNode, "E6701301", "E6701302");

                XmlNode holzEingschlNode = doc.CreateElement("Holz_eingeschlagen");
                forstNode.AppendChild(holzEingschlNode);
                Set2TagAndAttribute(doc, euer, ref holzEingschlNode, "E6701401", "E6701402");

                gesamtsumWbNode = doc.CreateElement("GesamtSum");
                forstNode.AppendChild(gesamtsumWbNode);
                SetTagAndAttribute(doc, euer, ref gesamtsumWbNode, "E6701501");

                // Vorsatz uses the overload that takes a ready-made child element. Its fields are
                // looked up under dotted keys such as "Vorsatz.StNr" instead of E numbers.
                XmlNode vorsatz = doc.CreateElement("Vorsatz");
                e77.AppendChild(vorsatz);

                // Each call passes one element created here. Every index of that key is handed to
                // the helper with that same element, rather than with a fresh element per index.
                SetTagAndAttribute(doc, euer, ref vorsatz, doc.CreateElement("Unterfallart"), "Vorsatz.Unterfallart");
                SetTagAndAttribute(doc, euer, ref vorsatz, doc.CreateElement("Vorgang"), "Vorsatz.Vorgang");
                SetTagAndAttribute(doc, euer, ref vorsatz, doc.CreateElement("StNr"), "Vorsatz.StNr");
                SetTagAndAttribute(doc, euer, ref vorsatz, doc.CreateElement("Ordnungsbegriff"), "Vorsatz.Ordnungsbegriff");
                SetTagAndAttribute(doc, euer, ref vorsatz, doc.CreateElement("ID"), "Vorsatz.ID");
                SetTagAndAttribute(doc, euer, ref vorsatz, doc.CreateElement("IDEhefrau"), "Vorsatz.IDEhefrau");
                SetTagAndAttribute(doc, euer, ref vorsatz, doc.CreateElement("Zeitraum"), "Vorsatz.Zeitraum");
                SetTagAndAttribute(doc, euer, ref vorsatz, doc.CreateElement("AbsName"), "Vorsatz.AbsName");
                SetTagAndAttribute(doc, euer, ref vorsatz, doc.CreateElement("AbsStr"), "Vorsatz.AbsStr");
                SetTagAndAttribute(doc, euer, ref vorsatz, doc.CreateElement("AbsPlz"), "Vorsatz.AbsPlz");
                SetTagAndAttribute(doc, euer, ref vorsatz, doc.CreateElement("AbsOrt"), "Vorsatz.AbsOrt");
                SetTagAndAttribute(doc, euer, ref vorsatz, doc.CreateElement("Copyright"), "Vorsatz.Copyright");
                SetTagAndAttribute(doc, euer, ref vorsatz, doc.CreateElement("TeleNummer"), "Vorsatz.TeleNummer");
                SetTagAndAttribute(doc, euer, ref vorsatz, doc.CreateElement("OrdNrArt"), "Vorsatz.OrdNrArt");

                // Rueckuebermittlung is appended after all scalar Vorsatz fields, so it is the
                // last child of Vorsatz.
                XmlNode rueckuebermNode = doc.CreateElement("Rueckuebermittlung");
                vorsatz.AppendChild(rueckuebermNode);

                SetTagAndAttribute(doc, euer, ref rueckuebermNode, doc.CreateElement("Bescheid"), "Rueckuebermittlung.Bescheid");
                SetTagAndAttribute(doc, euer, ref rueckuebermNode, doc.CreateElement("ArtRueckuebermittlung"), "Rueckuebermittlung.ArtRueckuebermittlung");
                SetTagAndAttribute(doc, euer, ref rueckuebermNode, doc.CreateElement("SchluesselRueckuebermittlung"), "Rueckuebermittlung.SchluesselRueckuebermittlung");
                SetTagAndAttribute(doc, euer, ref rueckuebermNode, doc.CreateElement("AdresseRueckuebermittlung"), "Rueckuebermittlung.AdresseRueckuebermittlung");
            }

            // The pruning and serialisation below run once, after all blocks have been built.
            if (doc.InnerXml.Length > 0)
            {
                // Pruning must happen before InnerXml is read. Otherwise empty containers, such as
                // an always-appended Sum from SetEinzSum, would end up in the stored string.
                RemoveEmptyNodes(doc);

                _xmlString = doc.InnerXml;
                // Only the character count is logged, not the content.
                TraceLog.Debug($"EUER DatenXml: {_xmlString.Length} Zeichen");

                // A non-empty serialised string is the only condition for a true result.
                if (!string.IsNullOrEmpty(_xmlString))
                {
                    isValid = true;
                }
            }

            return isValid;
        }

        /// <summary>
        /// Prunes elements without child nodes in repeated passes. Removing a leaf can leave its
        /// parent empty, and that parent is caught on the next pass.
        /// </summary>
        private void RemoveEmptyNodes(XmlDocument doc)
        {
            // Six passes remove at most six stacked levels of emptied ancestors. Example: the
            // empty Sig inside SigUser goes in pass 1, and SigUser goes in pass 2. Nesting deeper
            // than six empty levels would keep the upper ones.
            for (int i = 1; i <= 6; i++)
            {
                // The XPath matches every element with no child node of any kind. Attributes are
                // not nodes in this sense, so an element that carries only attributes and no text
                // or children also counts as empty.
                XmlNodeList emptynodes = doc.SelectNodes("//*[not(node())]");
                // Count is taken before any removal, and the loop walks from the last match
                // backward. Each entry is detached through its own parent.
                for (int n = emptynodes.Count - 1; n >= 0; n--)
                {
                    emptynodes[n].ParentNode.RemoveChild(emptynodes[n]);
                }
            }
        }

        /// <summary>
        /// Starts a new document with an XML declaration for version 1.0, UTF-8 and no standalone
        /// flag. It then appends an Elster root carrying a fixed xmlns attribute. All later content
        /// hangs under this root.
        /// </summary>
        private static void Header(out XmlDocument doc, out XmlNode node, out XmlNode elsterNode)
        {
            doc = new XmlDocument();
            node = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc.AppendChild(node);

            elsterNode = doc.CreateElement("Elster");
            var xmlns = doc.CreateAttribute("xmlns");
            xmlns.Value = "http://www.elster.de/elsterxml/schema/v11";

            elsterNode.Attributes.Append(xmlns);
            doc.AppendChild(elsterNode);
        }

        /// <summary>
        /// Writes the NutzdatenHeader of one block. Values come from the block's header fields,
        /// with fixed defaults handed to the helper for version and recipient. The same block node
        /// that came in is returned.
        /// </summary>
        private XmlNode NutzdatenHeader(out int count, XmlDocument doc, out XmlNode node, out string info, XmlNode nutzdatenBlockNode, NutzdatenHeader nutzdatenHeader)
        {
            XmlNode nutzdatenHeaderNode = doc.CreateElement("NutzdatenHeader");
            // The version attribute gets default "11", matching the TransferHeader version
            // default.
            SetAttributValue(ref nutzdatenBlockNode, ref nutzdatenHeaderNode, doc.CreateAttribute("version"), nutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften["version"].Wert, "11");

            SetTagValue(ref nutzdatenHeaderNode, doc.CreateElement("NutzdatenTicket"), nutzdatenHeader.Felder["NutzdatenTicket"].Wert, null);

            node = doc.CreateElement("Empfaenger");
            // The Empfaenger id attribute defaults to "F" and its text defaults to "BF". After
            // both helper calls, the node is also appended to the header explicitly.
            SetAttributValue(ref nutzdatenHeaderNode, ref node, doc.CreateAttribute("id"), nutzdatenHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert, "F");
            SetTagValue(ref nutzdatenHeaderNode, node, nutzdatenHeader.Felder["Empfaenger"].Wert, "BF");
            nutzdatenHeaderNode.AppendChild(node);

            XmlNode hersteller = doc.CreateElement("Hersteller");
            nutzdatenHeaderNode.AppendChild(hersteller);

            SetTagValue(ref hersteller, doc.CreateElement("ProduktName"), nutzdatenHeader.Felder["Hersteller.ProduktName"].Wert, null);
            SetTagValue(ref hersteller, doc.CreateElement("ProduktVersion"), nutzdatenHeader.Felder["Hersteller.ProduktVersion"].Wert, null);

            SetTagValue(ref nutzdatenHeaderNode, doc.CreateElement("DatenLieferant"), nutzdatenHeader.Felder["DatenLieferant"].Wert, null);

            // info and count are out parameters, so they are set here before the Info loop reads
            // Felder["Info", n]. The caller sees the index at which the loop stopped.
            info = "Info";
            count = 1;

            // A Zusatz container is created only if Info row 1 has a value. Trace: rows 1 and 2
            // filled and row 3 empty gives one Zusatz with two Info children, and count ends at 3.
            if (!string.IsNullOrEmpty(nutzdatenHeader.Felder[info, count].Wert))
            {
                XmlNode nzdatenzusatz = doc.CreateElement("Zusatz");
                nutzdatenHeaderNode.AppendChild(nzdatenzusatz);

                // The loop has no upper index bound. It ends only at the first empty Info row, so
                // a gap hides all later rows.
                while (!string.IsNullOrEmpty(nutzdatenHeader.Felder[info, count].Wert))
                {
                    SetTagValue(ref nzdatenzusatz, doc.CreateElement("Info"), nutzdatenHeader.Felder[info, count].Wert, null);
                    count++;
                }
            }

            return nutzdatenBlockNode;
        }

        /// <summary>
        /// Writes the TransferHeader under the root from _elster.TransferHeader. Several fields get
        /// fixed defaults for procedure, data type, operation and file handling. It returns the
        /// root node it was given.
        /// </summary>
        private XmlNode TransferHeader(out int count, XmlDocument doc, XmlNode elsterNode, out string info)
        {
            var transferHeader = _elster.TransferHeader;

            XmlNode transferHeaderNode = doc.CreateElement("TransferHeader");
            // As with e77, the header node is handed to the attribute helper together with its
            // parent. There is no explicit AppendChild for it here.
            SetAttributValue(ref elsterNode, ref transferHeaderNode, doc.CreateAttribute("version"), transferHeader.Felder["TransferHeader"].Eigenschaften["version"].Wert, "11");

            // Defaults passed here: Verfahren "ElsterErklaerung", DatenArt "EUER", Vorgang
            // "send-Auth". Note that the value is read from the key "Datenart" while the element
            // is named DatenArt.
            SetTagValue(ref transferHeaderNode, doc.CreateElement("Verfahren"), transferHeader.Felder["Verfahren"].Wert, "ElsterErklaerung");
            SetTagValue(ref transferHeaderNode, doc.CreateElement("DatenArt"), transferHeader.Felder["Datenart"].Wert, "EUER");
            SetTagValue(ref transferHeaderNode, doc.CreateElement("Vorgang"), transferHeader.Felder["Vorgang"].Wert, "send-Auth");
            SetTagValue(ref transferHeaderNode, doc.CreateElement("Testmerker"), transferHeader.Felder["Testmerker"].Wert, null);

            // SigUser with an empty Sig is appended unconditionally. Nothing in this class writes
            // into Sig, so RemoveEmptyNodes strips Sig on its first pass and SigUser on its
            // second.
            var sigUser = doc.CreateElement("SigUser");
            var sig = doc.CreateElement("Sig");
            sigUser.AppendChild(sig);
            transferHeaderNode.AppendChild(sigUser);

            SetTagValue(ref transferHeaderNode, doc.CreateElement("HerstellerID"), transferHeader.Felder["HerstellerID"].Wert, null);
            SetTagValue(ref transferHeaderNode, doc.CreateElement("DatenLieferant"), transferHeader.Felder["DatenLieferant"].Wert, null);

            XmlNode datei = doc.CreateElement("Datei");
            transferHeaderNode.AppendChild(datei);

            // The Datei defaults are "CMSEncryptedData" for Verschluesselung and "GZIP" for
            // Kompression. TransportSchluessel has no default.
            SetTagValue(ref datei, doc.CreateElement("Verschluesselung"), transferHeader.Felder["Datei.Verschluesselung"].Wert, "CMSEncryptedData");
            SetTagValue(ref datei, doc.CreateElement("Kompression"), transferHeader.Felder["Datei.Kompression"].Wert, "GZIP");
            SetTagValue(ref datei, doc.CreateElement("TransportSchluessel"), transferHeader.Felder["Datei.TransportSchluessel"].Wert, null);

            SetTagValue(ref transferHeaderNode, doc.CreateElement("VersionClient"), transferHeader.Felder["VersionClient"].Wert, null);

            info = "Info";
            count = 1;

            // Same Info pattern as in NutzdatenHeader: Zusatz exists only if row 1 is filled, and
            // rows are read until the first empty one.
            if (!string.IsNullOrEmpty(transferHeader.Felder[info, count].Wert))
            {
                XmlNode xmlzusatz = doc.CreateElement("Zusatz");
                transferHeaderNode.AppendChild(xmlzusatz);

                while (!string.IsNullOrEmpty(transferHeader.Felder[info, count].Wert))
                {
                    SetTagValue(ref xmlzusatz, doc.CreateElement("Info"), transferHeader.Felder[info, count].Wert, null);
                    count++;
                }
            }

            return elsterNode;
        }

        /// <summary>
        /// The common single-field writer. It writes nothing when the parent or child is null, or
        /// when both the tag value and its default are empty. Otherwise it sets the tag first, then
        /// the attribute, and returns the tag helper's result. The count parameter is not read in
        /// this body.
        /// </summary>
        private bool SetTagAttributeValue(ref XmlNode parentNode, XmlNode childNode, string tagValue, string tagDefaultValue, XmlAttribute attribute, string attributeValue, string attributeDefaultValue, int count = 1)
        {
            var isSet = false;

            if (parentNode != null && childNode != null)
            {
                // Because this guard checks only the tag values, an alias attribute is never
                // written for a field whose value is empty.
                if (!string.IsNullOrEmpty(tagValue) || !string.IsNullOrEmpty(tagDefaultValue))
                {
                    isSet = SetTagValue(ref parentNode, childNode, tagValue, tagDefaultValue);
                    SetAttributValue(ref parentNode, ref childNode, attribute, attributeValue, attributeDefaultValue);
                }
            }

            return isSet;
        }

        /// <summary>
        /// Thin forwarder to the shared helper. Both parent and child are passed by reference, so
        /// the helper may replace either reference.
        /// </summary>
        private bool SetAttributValue(ref XmlNode parentNode, ref XmlNode childNode, XmlAttribute attribute, string attributeValue, string defaultValue)
        {
            return _commonMethods.SetAttributValue(ref parentNode, ref childNode, attribute, attributeValue, defaultValue);
        }

        /// <summary>
        /// Thin forwarder to the shared helper. Only the parent is passed by reference here.
        /// </summary>
        private bool SetTagValue(ref XmlNode parentNode, XmlNode childNode, string tagValue, string defaultValue)
        {
            return _commonMethods.SetTagValue(ref parentNode, childNode, tagValue, defaultValue);
        }

        /// <summary>
        /// Writes one repeating field as direct children of parentNode, creating a fresh element
        /// named after the key for each index. Trace: values at rows 1 and 2 and an empty row 3
        /// give two elements. An empty row 2 with a filled row 3 gives only one.
        /// </summary>
        private void SetTagAndAttribute(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1)
        {
            // Rows 1 to 99 are read, so at most 99 values per field reach the output.
            for (var i = 1; i <= 99; i++)
            {
                if (string.IsNullOrEmpty(euer.Felder[einzKz1, i].Wert))
                {
                    break;
                }

                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert, null);
            }
        }

        /// <summary>
        /// Same loop as the string overload, but every index hands the same supplied child element
        /// to the helper instead of a new one. The Vorsatz and Rueckuebermittlung fields use this
        /// form.
        /// </summary>
        private void SetTagAndAttribute(XmlDocument doc, EUER euer, ref XmlNode parentNode, XmlNode childNode, string einzKz1)
        {
            for (var i = 1; i <= 99; i++)
            {
                if (string.IsNullOrEmpty(euer.Felder[einzKz1, i].Wert))
                {
                    break;
                }

                SetTagAttributeValue(ref parentNode, childNode, euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert, null);
            }
        }

        /// <summary>
        /// Writes two repeating fields interleaved per index, with no wrapper. The loop continues
        /// while either field is filled, so at an index where only one is filled, the empty one is
        /// skipped by SetTagAttributeValue.
        /// </summary>
        private void Set2TagAndAttribute(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2)
        {
            for (var i = 1; i <= 99; i++)
            {
                if (string.IsNullOrEmpty(euer.Felder[einzKz1, i].Wert) && string.IsNullOrEmpty(euer.Felder[einzKz2, i].Wert))
                {
                    break;
                }

                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz2), euer.Felder[einzKz2, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz2, i].Eigenschaften["alias"].Wert, null);
            }
        }

        /// <summary>
        /// Three-field version of the interleaved writer. It stops only at the first index where
        /// all three fields are empty.
        /// </summary>
        private void Set3TagAndAttribute(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2, string einzKz3)
        {
            for (var i = 1; i <= 99; i++)
            {
                if (string.IsNullOrEmpty(euer.Felder[einzKz1, i].Wert) && string.IsNullOrEmpty(euer.Felder[einzKz2, i].Wert) && string.IsNullOrEmpty(euer.Felder[einzKz3, i].Wert))
                {
                    break;
                }

                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz2), euer.Felder[einzKz2, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz2, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz3), euer.Felder[einzKz3, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz3, i].Eigenschaften["alias"].Wert, null);
            }
        }

        /// <summary>
        /// Four-field version of the interleaved writer, with the same stop rule: the first index
        /// where all four are empty.
        /// </summary>
        private void Set4TagAndAttribute(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2, string einzKz3, string einzKz4)
        {
            for (var i = 1; i <= 99; i++)
            {
                if (string.IsNullOrEmpty(euer.Felder[einzKz1, i].Wert) && string.IsNullOrEmpty(euer.Felder[einzKz2, i].Wert) && string.IsNullOrEmpty(euer.Felder[einzKz3, i].Wert) && string.IsNullOrEmpty(euer.Felder[einzKz4, i].Wert))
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
        /// Six-field version of the interleaved writer. It stops at the first index where all six
        /// fields are empty.
        /// </summary>
        private void Set6TagAndAttribute(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2, string einzKz3, string einzKz4, string einzKz5, string einzKz6)
        {
            for (var i = 1; i <= 99; i++)
            {
                if (string.IsNullOrEmpty(euer.Felder[einzKz1, i].Wert) && string.IsNullOrEmpty(euer.Felder[einzKz2, i].Wert) && string.IsNullOrEmpty(euer.Felder[einzKz3, i].Wert) && string.IsNullOrEmpty(euer.Felder[einzKz4, i].Wert) && string.IsNullOrEmpty(euer.Felder[einzKz5, i].Wert) && string.IsNullOrEmpty(euer.Felder[einzKz6, i].Wert))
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
        /// Writes rows of two fields, each row wrapped in its own Einz, then an optional Sum
        /// holding the single total field. The row fields are indexed; the total uses the
        /// non-indexed Felder[sumKz].
        /// </summary>
        private void Set2Einz1Sum(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2, string sumKz)
        {
            for (var i = 1; i <= 99; i++)
            {
                if (string.IsNullOrEmpty(euer.Felder[einzKz1, i].Wert) && string.IsNullOrEmpty(euer.Felder[einzKz2, i].Wert))
                {
                    break;
                }
                // Einz is appended before its fields are written. Since the loop breaks when both
                // are empty, each appended Einz has at least one non-empty value handed to the
                // helper.
                XmlNode einz = doc.CreateElement("Einz");
                parentNode.AppendChild(einz);

                SetTagAttributeValue(ref einz, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref einz, doc.CreateElement(einzKz2), euer.Felder[einzKz2, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz2, i].Eigenschaften["alias"].Wert, null);
            }

            // Sum is created only when the total is non-empty. This differs from SetEinzSum, which
            // always appends Sum and leaves the empty one to be pruned.
            if (!string.IsNullOrEmpty(euer.Felder[sumKz].Wert))
            {
                XmlNode xmlsum = doc.CreateElement("Sum");
                parentNode.AppendChild(xmlsum);
                SetTagAttributeValue(ref xmlsum, doc.CreateElement(sumKz), euer.Felder[sumKz].Wert, null, doc.CreateAttribute("alias"), euer.Felder[sumKz].Eigenschaften["alias"].Wert, null);
            }
        }

        /// <summary>
        /// Like Set2Einz1Sum, but with three row fields and up to two totals inside a single Sum.
        /// </summary>
        private void Set3Einz2Sum(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2, string einzKz3, string sumKz1, string sumKz2)
        {
            for (var i = 1; i <= 99; i++)
            {
                if (string.IsNullOrEmpty(euer.Felder[einzKz1, i].Wert) && string.IsNullOrEmpty(euer.Felder[einzKz2, i].Wert) && string.IsNullOrEmpty(euer.Felder[einzKz3, i].Wert))
                {
                    break;
                }

                XmlNode einz = doc.CreateElement("Einz");
                parentNode.AppendChild(einz);

                SetTagAttributeValue(ref einz, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref einz, doc.CreateElement(einzKz2), euer.Felder[einzKz2, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz2, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref einz, doc.CreateElement(einzKz3), euer.Felder[einzKz3, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz3, i].Eigenschaften["alias"].Wert, null);
            }

            if (!string.IsNullOrEmpty(euer.Felder[sumKz1].Wert))
            {
                XmlNode xmlsum = doc.CreateElement("Sum");
                parentNode.AppendChild(xmlsum);

                SetTagAttributeValue(ref xmlsum, doc.CreateElement(sumKz1), euer.Felder[sumKz1].Wert, null, doc.CreateAttribute("alias"), euer.Felder[sumKz1].Eigenschaften["alias"].Wert, null);
                // The second total is checked only inside the first-total branch. Trace: sumKz1
                // empty and sumKz2 filled writes no Sum and drops the second total. Both filled
                // writes one Sum holding both.
                if (!string.IsNullOrEmpty(euer.Felder[sumKz2].Wert))
                {
                    SetTagAttributeValue(ref xmlsum, doc.CreateElement(sumKz2), euer.Felder[sumKz2].Wert, null, doc.CreateAttribute("alias"), euer.Felder[sumKz2].Eigenschaften["alias"].Wert, null);
                }
            }
        }

        /// <summary>
        /// Like Set2Einz1Sum, but with four row fields per Einz. The loop stops only when all four
        /// are empty at one index.
        /// </summary>
        private void Set4Einz1Sum(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2, string einzKz3, string einzKz4, string sumKz1)
        {
            for (var i = 1; i <= 99; i++)
            {
                if (string.IsNullOrEmpty(euer.Felder[einzKz1, i].Wert) && string.IsNullOrEmpty(euer.Felder[einzKz2, i].Wert) && string.IsNullOrEmpty(euer.Felder[einzKz3, i].Wert) && string.IsNullOrEmpty(euer.Felder[einzKz4, i].Wert))
                {
                    break;
                }

                XmlNode einz = doc.CreateElement("Einz");
                parentNode.AppendChild(einz);

                SetTagAttributeValue(ref einz, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref einz, doc.CreateElement(einzKz2), euer.Felder[einzKz2, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz2, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref einz, doc.CreateElement(einzKz3), euer.Felder[einzKz3, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz3, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref einz, doc.CreateElement(einzKz4), euer.Felder[einzKz4, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[einzKz4, i].Eigenschaften["alias"].Wert, null);
            }

            if (!string.IsNullOrEmpty(euer.Felder[sumKz1].Wert))
            {
                XmlNode xmlsum = doc.CreateElement("Sum");
                parentNode.AppendChild(xmlsum);

                SetTagAttributeValue(ref xmlsum, doc.CreateElement(sumKz1), euer.Felder[sumKz1].Wert, null, doc.CreateAttribute("alias"), euer.Felder[sumKz1].Eigenschaften["alias"].Wert, null);
            }
        }

        /// <summary>
        /// Writes rows for any number of fields given as an array. A row stops the loop when none
        /// of its fields has a value. Then a Sum is always appended and filled with every non-empty
        /// total, in array order.
        /// </summary>
        private void SetEinzSum(XmlDocument doc, EUER euer, ref XmlNode parentNode, string[] einzList, string[] sumList)
        {
            for (var i = 1; i <= 99; i++)
            {
                XmlNode einz = doc.CreateElement("Einz");
                // nodeIsSet records whether this row had any value, and appended ensures the row's
                // Einz is attached at most once.
                var nodeIsSet = false;
                var appended = false;

                foreach (var item in einzList)
                {
                    if (!string.IsNullOrEmpty(euer.Felder[item, i].Wert))
                    {
                        // Einz is attached only when the first non-empty field of the row is
                        // found. A row with no values leaves its Einz unattached and discarded.
                        if (!appended)
                        {
                            parentNode.AppendChild(einz);
                            appended = true;
                        }

                        SetTagAttributeValue(ref einz, doc.CreateElement(item), euer.Felder[item, i].Wert, null, doc.CreateAttribute("alias"), euer.Felder[item, i].Eigenschaften["alias"].Wert, null);
                        nodeIsSet = true;
                    }
                }

                if (!nodeIsSet)
                {
                    // Setting i to 100 makes the loop's i++ push it past 99, which ends the loop
                    // after this row.
                    i = 100; // Ausstieg
                }
            }

            // Sum is appended even when no total has a value. The empty element is then removed by
            // RemoveEmptyNodes before serialisation.
            XmlNode xmlsum = doc.CreateElement("Sum");
            parentNode.AppendChild(xmlsum);

            foreach (var item in sumList)
            {
                if (!string.IsNullOrEmpty(euer.Felder[item].Wert))
                {
                    SetTagAttributeValue(ref xmlsum, doc.CreateElement(item), euer.Felder[item].Wert, null, doc.CreateAttribute("alias"), euer.Felder[item].Eigenschaften["alias"].Wert, null);
                }
            }
        }

        /// <summary>
        /// Must be assigned before CreateXMLV4. Both the header and all data blocks are read from
        /// it.
        /// </summary>
        public ElsterLib Elster
        {
            get => _elster;
            set => _elster = value;
        }

        /// <summary>
        /// Holds the result of the last successful build. Setting it replaces that result without
        /// building anything.
        /// </summary>
        public string XMLString
        {
            get => _xmlString;
            set => _xmlString = value;
        }

        /// <summary>
        /// Read by CreateXMLV4 for the E77 namespace suffix and version default. It must be set
        /// before building.
        /// </summary>
        public string TaxYear
        {
            get => _taxYear;
            set => _taxYear = value;
        }
    }
}
