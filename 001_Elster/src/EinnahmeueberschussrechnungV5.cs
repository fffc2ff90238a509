/*
 * Builds the XML text of an ELSTER EUER submission from the field values held in an ElsterLib
 * object and stores the result as a string. CreateXMLV5 drives the whole process. Header makes the
 * document and the Elster root, and TransferHeader fills the transfer header. For each Nutzdaten
 * block, NutzdatenHeader writes the block header, and then a long fixed sequence lays out the E77
 * tree with its EUER, AVEUER, SZ, LuF and Vorsatz sections. The Set…TagAndAttribute, Set…Einz…Sum
 * and SetEinzSum helpers read field values by key and occurrence number and write one element per
 * non-empty value through CommonMethods. Wrappers are created whether or not data follows, so
 * RemoveEmptyNodes prunes the empty ones before the document is serialised into XMLString.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Keeps this class out of COM exposure even when its assembly is COM-visible. The call order
    /// is: assign Elster and TaxYear, call CreateXMLV5, and read XMLString when it returns true.
    /// </summary>
    [ComVisible(false)]
    public class EinnahmeueberschussrechnungV5
    {
        /// <summary>
        /// Helper that performs the actual tag and attribute writes. It is created once in the
        /// constructor and used only through SetTagValue and SetAttributValue.
        /// </summary>
        private CommonMethods _commonMethods;
        /// <summary>
        /// Source of every header and payload value. It stays null until the Elster property is
        /// assigned, and CreateXMLV5 dereferences it without a null check.
        /// </summary>
        private ElsterLib _elster;
        /// <summary>
        /// Receives the serialised, pruned document at the end of CreateXMLV5, unless a caller
        /// assigns it through XMLString.
        /// </summary>
        private string _xmlString;
        /// <summary>
        /// Tax year text. It is the fallback for the E77 version attribute and the suffix of the
        /// fallback E77 namespace.
        /// </summary>
        private string _taxYear;
        /// <summary>
        /// Only the helper object is created here. Elster and TaxYear stay null until the caller
        /// sets them, and CreateXMLV5 needs both.
        /// </summary>
        public EinnahmeueberschussrechnungV5()
        {
            _commonMethods    = new CommonMethods();
        }

        /// <summary>
        /// Builds the whole document in one pass and returns true when serialisation yields a
        /// non-empty string. Each wrapper is appended to its parent before its content is filled,
        /// so the order of the calls below is the element order in the output. Moving a block of
        /// calls moves its elements in the XML.
        /// </summary>
        public bool CreateXMLV5()
        {
            bool result = false;
            int count;
            XmlDocument doc;
            XmlNode node, elsterNode;

            // Header creates a fresh XmlDocument holding the declaration and the Elster root, so
            // nothing from an earlier call carries over into this one.
            Header(out doc, out node, out elsterNode);


            string info;
            // TransferHeader appends the TransferHeader element under the root and returns that
            // same root. elsterNode therefore still points at Elster when DatenTeil is appended
            // below.
            elsterNode = TransferHeader(out count, doc, elsterNode, out info);

            // DatenTeil is appended after TransferHeader, which gives the root the child order
            // TransferHeader, DatenTeil.
            XmlNode datenTeilNode = doc.CreateElement("DatenTeil");
            elsterNode.AppendChild(datenTeilNode);
            // Writes one Nutzdatenblock per dictionary entry, in the dictionary's enumeration
            // order. Every block receives the complete E77 layout that follows, and empty parts
            // are dropped later.
            foreach (KeyValuePair<string, NutzdatenBlock> nutzdatenBlock in _elster.Datenteil.NutzdatenBloecke)
            {
                XmlNode nutzdatenBlockNode = doc.CreateElement("Nutzdatenblock");
                datenTeilNode.AppendChild(nutzdatenBlockNode);

                NutzdatenHeader nutzdatenHeader = nutzdatenBlock.Value.NutzdatenHeader;
                // NutzdatenHeader writes the header into nutzdatenBlockNode and returns the same
                // node. The Nutzdaten element appended next therefore follows the header inside
                // the block.
                nutzdatenBlockNode = NutzdatenHeader(out count, doc, out node, out info, nutzdatenBlockNode,
                    nutzdatenHeader);


                XmlNode nutzDatenNode = doc.CreateElement("Nutzdaten");
                nutzdatenBlockNode.AppendChild(nutzDatenNode);
                // Only the EUER stored under key "1" of each block is serialised. No other entry
                // of EUERen is read in this method.
                EUER euer = nutzdatenBlock.Value.Nutzdaten.EUERen["1"];

                // No explicit AppendChild is made for E77Node. Both it and nutzDatenNode are
                // passed by ref to SetAttributValue, so CommonMethods handles its placement under
                // Nutzdaten.
                XmlNode E77Node = doc.CreateElement("E77");

                // The last argument is the default handed to CommonMethods. It is the fixed
                // namespace prefix joined with "v" and TaxYear, and because C# string
                // concatenation treats null as empty, an unset TaxYear leaves the default ending
                // in "v".
                SetAttributValue(ref nutzDatenNode, ref E77Node, doc.CreateAttribute("xmlns"), euer.Felder["E77"].Eigenschaften["xmlns"].Wert,
                    "http://finkonsens.de/elster/elstererklaerung/euer/e77/v" + _taxYear);
                // The version default is TaxYear itself. Both E77 attributes are re-evaluated for
                // every block, so all blocks share the same fallbacks.
                SetAttributValue(ref nutzDatenNode, ref E77Node, doc.CreateAttribute("version"), euer.Felder["E77"].Eigenschaften["version"].Wert, _taxYear);

                // EUER is the first child of E77. AVEUER, SZ, LuF and Vorsatz are appended to E77
                // after it, in that order.
                XmlNode EUERNode = doc.CreateElement("EUER");
                E77Node.AppendChild(EUERNode);

                // Abw_Zeitraum and every other wrapper is appended before it is known whether any
                // child will be written. A wrapper left without children is removed later by
                // RemoveEmptyNodes.
                XmlNode Abw_ZeitraumNode = doc.CreateElement("Abw_Zeitraum");
                EUERNode.AppendChild(Abw_ZeitraumNode);

                // Direct calls like this read the field through the single-key indexer, so at most
                // one element is written per key. The SetTagAndAttribute helpers instead walk
                // occurrences 1 to 99. Every call in this class passes null as the tag default, so
                // nothing is written when the field value is empty.
                SetTagAttributeValue(ref Abw_ZeitraumNode, doc.CreateElement("E6000302"), euer.Felder["E6000302"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6000302"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref Abw_ZeitraumNode, doc.CreateElement("E6000303"), euer.Felder["E6000303"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6000303"].Eigenschaften["alias"].Wert, null);

                XmlNode AllgNode = doc.CreateElement("Allg");
                EUERNode.AppendChild(AllgNode);

                // The Allg children come out in the order of these calls, not in numeric key
                // order. E6000016 precedes E6000011, and E6000404 sits between E6000025 and
                // E6000026.
                SetTagAttributeValue(ref AllgNode, doc.CreateElement("E6000016"), euer.Felder["E6000016"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6000016"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref AllgNode, doc.CreateElement("E6000011"), euer.Felder["E6000011"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6000011"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref AllgNode, doc.CreateElement("E6000023"), euer.Felder["E6000023"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6000023"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref AllgNode, doc.CreateElement("E6000024"), euer.Felder["E6000024"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6000024"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref AllgNode, doc.CreateElement("E6000025"), euer.Felder["E6000025"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6000025"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref AllgNode, doc.CreateElement("E6000404"), euer.Felder["E6000404"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6000404"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref AllgNode, doc.CreateElement("E6000026"), euer.Felder["E6000026"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6000026"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref AllgNode, doc.CreateElement("E6000017"), euer.Felder["E6000017"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6000017"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref AllgNode, doc.CreateElement("E6000602"), euer.Felder["E6000602"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6000602"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref AllgNode, doc.CreateElement("E6000603"), euer.Felder["E6000603"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6000603"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref AllgNode, doc.CreateElement("E6000604"), euer.Felder["E6000604"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6000604"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref AllgNode, doc.CreateElement("E6000502"), euer.Felder["E6000502"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6000502"].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref AllgNode, doc.CreateElement("E6000019"), euer.Felder["E6000019"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6000019"].Eigenschaften["alias"].Wert, null);

                // Business income section. Each child group takes two per-row keys and one total
                // key through Set2Einz1Sum, except the last two groups, which hold bare fields.
                XmlNode BEinNode = doc.CreateElement("BEin");
                EUERNode.AppendChild(BEinNode);

                XmlNode KleinunternehmerNode = doc.CreateElement("Kleinunternehmer");
                BEinNode.AppendChild(KleinunternehmerNode);

                // Worked case: suppose E6000102 has values at occurrences 1 and 2, E6000103 only
                // at 1, and E6000101 is set. Kleinunternehmer then gets two Einz elements, the
                // first with both keys and the second with E6000102 only, followed by one Sum
                // holding E6000101.
                Set2Einz1Sum(doc, euer, ref KleinunternehmerNode, "E6000102", "E6000103", "E6000101");

                XmlNode Umsatz_nicht_steuerbarNode = doc.CreateElement("Umsatz_nicht_steuerbar");
                BEinNode.AppendChild(Umsatz_nicht_steuerbarNode);

                Set2Einz1Sum(doc, euer, ref Umsatz_nicht_steuerbarNode, "E6000202", "E6000203", "E6000201");

                XmlNode Land_ForstNode = doc.CreateElement("Land_Forst");
                BEinNode.AppendChild(Land_ForstNode);

                Set2Einz1Sum(doc, euer, ref Land_ForstNode, "E6000304", "E6000305", "E6000301");

                XmlNode USt_StPflichtNode = doc.CreateElement("USt_StPflicht");
                BEinNode.AppendChild(USt_StPflichtNode);

                Set2Einz1Sum(doc, euer, ref USt_StPflichtNode, "E6000402", "E6000403", "E6000401");

                XmlNode USt_StFreiNode = doc.CreateElement("USt_StFrei");
                BEinNode.AppendChild(USt_StFreiNode);

                Set2Einz1Sum(doc, euer, ref USt_StFreiNode, "E6000503", "E6000504", "E6000501");

                XmlNode USt_Vereinnahmt_UnentgeltlNode = doc.CreateElement("USt_Vereinnahmt_Unentgeltl");
                BEinNode.AppendChild(USt_Vereinnahmt_UnentgeltlNode);

                Set2Einz1Sum(doc, euer, ref USt_Vereinnahmt_UnentgeltlNode, "E6000605", "E6000606", "E6000601");

                XmlNode USt_Erstattet_VerrechnetNode = doc.CreateElement("USt_Erstattet_Verrechnet");
                BEinNode.AppendChild(USt_Erstattet_VerrechnetNode);

                Set2Einz1Sum(doc, euer, ref USt_Erstattet_VerrechnetNode, "E6000702", "E6000703", "E6000701");

                XmlNode AnlagevermoegenNode = doc.CreateElement("Anlagevermoegen");
                BEinNode.AppendChild(AnlagevermoegenNode);

                Set2Einz1Sum(doc, euer, ref AnlagevermoegenNode, "E6000802", "E6000803", "E6000801");

                XmlNode Nutzung_Priv_KfzNode = doc.CreateElement("Nutzung_Priv_Kfz");
                BEinNode.AppendChild(Nutzung_Priv_KfzNode);

                Set2Einz1Sum(doc, euer, ref Nutzung_Priv_KfzNode, "E6000902", "E6000903", "E6000901");

                XmlNode Entnahme_SonstNode = doc.CreateElement("Entnahme_Sonst");
                BEinNode.AppendChild(Entnahme_SonstNode);

                Set2Einz1Sum(doc, euer, ref Entnahme_SonstNode, "E6001002", "E6001003", "E6001001");

                XmlNode Ruecklagen_AusgleichspostenNode = doc.CreateElement("Ruecklagen_Ausgleichsposten");
                BEinNode.AppendChild(Ruecklagen_AusgleichspostenNode);

                // Ruecklagen_Ausgleichsposten holds bare E6001101 elements, one per filled
                // occurrence, with no Einz or Sum layer around them.
                SetTagAndAttribute(doc, euer, ref Ruecklagen_AusgleichspostenNode, "E6001101");

                XmlNode GesamtSumNode = doc.CreateElement("GesamtSum");
                BEinNode.AppendChild(GesamtSumNode);

                // The income total is written the same way, as plain E6001201 elements directly
                // under GesamtSum.
                SetTagAndAttribute(doc, euer, ref GesamtSumNode, "E6001201");

                // Business expenses section. Three single fields come first, followed by the
                // grouped categories in the order of the calls below.
                XmlNode BAusNode = doc.CreateElement("BAus");
                EUERNode.AppendChild(BAusNode);

                // These three fields go straight under BAus, ahead of all grouped expense
                // categories, because they are written before any subgroup is appended.
                SetTagAttributeValue(ref BAusNode, doc.CreateElement("E6002304"), euer.Felder["E6002304"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6002304"].Eigenschaften["alias"].Wert, null);

                SetTagAttributeValue(ref BAusNode, doc.CreateElement("E6002402"), euer.Felder["E6002402"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6002402"].Eigenschaften["alias"].Wert, null);

                SetTagAttributeValue(ref BAusNode, doc.CreateElement("E6002403"), euer.Felder["E6002403"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6002403"].Eigenschaften["alias"].Wert, null);

                XmlNode Ware_Rohstoff_HilfsstoffNode = doc.CreateElement("Ware_Rohstoff_Hilfsstoff");
                BAusNode.AppendChild(Ware_Rohstoff_HilfsstoffNode);

                Set2Einz1Sum(doc, euer, ref Ware_Rohstoff_HilfsstoffNode, "E6001602", "E6001603", "E6001601");

                XmlNode FremdleistungNode = doc.CreateElement("Fremdleistung");
                BAusNode.AppendChild(FremdleistungNode);

                Set2Einz1Sum(doc, euer, ref FremdleistungNode, "E6001702", "E6001703", "E6001701");

                XmlNode PersonalNode = doc.CreateElement("Personal");
                BAusNode.AppendChild(PersonalNode);

                Set2Einz1Sum(doc, euer, ref PersonalNode, "E6001802", "E6001803", "E6001801");

                XmlNode AfANode = doc.CreateElement("AfA");
                BAusNode.AppendChild(AfANode);

                // AfA first receives four single-value fields and then its three subgroups.
                // Because of the call order, the fields precede Herabsetzung_P7g,
                // Wirtschaftsgut_geringwertig and Weitere_Angabe.
                SetTagAttributeValue(ref AfANode, doc.CreateElement("E6001901"), euer.Felder["E6001901"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6001901"].Eigenschaften["alias"].Wert, null);

                SetTagAttributeValue(ref AfANode, doc.CreateElement("E6002001"), euer.Felder["E6002001"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6002001"].Eigenschaften["alias"].Wert, null);

                SetTagAttributeValue(ref AfANode, doc.CreateElement("E6002101"), euer.Felder["E6002101"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6002101"].Eigenschaften["alias"].Wert, null);

                SetTagAttributeValue(ref AfANode, doc.CreateElement("E6002201"), euer.Felder["E6002201"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6002201"].Eigenschaften["alias"].Wert, null);


                XmlNode Herabsetzung_P7gNode = doc.CreateElement("Herabsetzung_P7g");
                AfANode.AppendChild(Herabsetzung_P7gNode);

                // The helper only cares about argument position: the first two keys are row keys
                // and the third is the total, whatever their numbers.
                Set2Einz1Sum(doc, euer, ref Herabsetzung_P7gNode, "E6003105", "E6003106", "E6003102");

                XmlNode Wirtschaftsgut_geringwertigNode = doc.CreateElement("Wirtschaftsgut_geringwertig");
                AfANode.AppendChild(Wirtschaftsgut_geringwertigNode);

                Set2Einz1Sum(doc, euer, ref Wirtschaftsgut_geringwertigNode, "E6002302", "E6002303", "E6002301");

                XmlNode Weitere_AngabeNode = doc.CreateElement("Weitere_Angabe");
                AfANode.AppendChild(Weitere_AngabeNode);

                // Weitere_Angabe takes two single fields read through the single-key indexer, so
                // at most one element each.
                SetTagAttributeValue(ref Weitere_AngabeNode, doc.CreateElement("E6003302"), euer.Felder["E6003302"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6003302"].Eigenschaften["alias"].Wert, null);

                SetTagAttributeValue(ref Weitere_AngabeNode, doc.CreateElement("E6002401"), euer.Felder["E6002401"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6002401"].Eigenschaften["alias"].Wert, null);

                // Raumkosten_u_sonst has no values of its own. It only groups the four subgroups
                // below and disappears if all of them end up empty.
                XmlNode Raumkosten_u_sonstNode = doc.CreateElement("Raumkosten_u_sonst");
                BAusNode.AppendChild(Raumkosten_u_sonstNode);

                XmlNode Miete_PachtNode = doc.CreateElement("Miete_Pacht");
                Raumkosten_u_sonstNode.AppendChild(Miete_PachtNode);

                Set2Einz1Sum(doc, euer, ref Miete_PachtNode, "E6003202", "E6003203", "E6003201");

                XmlNode DHHFNode = doc.CreateElement("DHHF");
                Raumkosten_u_sonstNode.AppendChild(DHHFNode);

                Set2Einz1Sum(doc, euer, ref DHHFNode, "E6003706", "E6003707", "E6003703");

                XmlNode Sonst_Aufw_betr_GrundNode = doc.CreateElement("Sonst_Aufw_betr_Grund");
                Raumkosten_u_sonstNode.AppendChild(Sonst_Aufw_betr_GrundNode);

                Set2Einz1Sum(doc, euer, ref Sonst_Aufw_betr_GrundNode, "E6003303", "E6003304", "E6003301");

                XmlNode Davon_Erhalt_GrundstueckNode = doc.CreateElement("Davon_Erhalt_Grundstueck");
                Raumkosten_u_sonstNode.AppendChild(Davon_Erhalt_GrundstueckNode);

                // The total key E6004015 is numbered above its row keys E6004013 and E6004014. It
                // still acts as the total because it is passed in the third key position.
                Set2Einz1Sum(doc, euer, ref Davon_Erhalt_GrundstueckNode, "E6004013", "E6004014", "E6004015");

                // Sonst_unbeschraenkt collects the remaining expense groups. All of them use
                // Set2Einz1Sum except Rueckl_stille_Rerserve_Ausgleichsp, which takes one direct
                // field.
                XmlNode Sonst_unbeschraenktNode = doc.CreateElement("Sonst_unbeschraenkt");
                BAusNode.AppendChild(Sonst_unbeschraenktNode);

                XmlNode KommunikationNode = doc.CreateElement("Kommunikation");
                Sonst_unbeschraenktNode.AppendChild(KommunikationNode);

                Set2Einz1Sum(doc, euer, ref KommunikationNode, "E6003902", "E6003903", "E6003901");

                XmlNode AuswertstaetigkeitNode = doc.CreateElement("Auswertstaetigkeit");
                Sonst_unbeschraenktNode.AppendChild(AuswertstaetigkeitNode);

                Set2Einz1Sum(doc, euer, ref AuswertstaetigkeitNode, "E6004011", "E6004012", "E6004004");

                XmlNode FortbildungNode = doc.CreateElement("Fortbildung");
                Sonst_unbeschraenktNode.AppendChild(FortbildungNode);

                Set2Einz1Sum(doc, euer, ref FortbildungNode, "E6004009", "E6004010", "E6004003");

                XmlNode Rechtsberatung_StB_BuchfNode = doc.CreateElement("Rechtsberatung_StB_Buchf");
                Sonst_unbeschraenktNode.AppendChild(Rechtsberatung_StB_BuchfNode);

                Set2Einz1Sum(doc, euer, ref Rechtsberatung_StB_BuchfNode, "E6004805", "E6004806", "E6004801");

                XmlNode Miete_Leasing_bewegl_WGNode = doc.CreateElement("Miete_Leasing_bewegl_WG");
                Sonst_unbeschraenktNode.AppendChild(Miete_Leasing_bewegl_WGNode);

                Set2Einz1Sum(doc, euer, ref Miete_Leasing_bewegl_WGNode, "E6004311", "E6004312", "E6004304");

                XmlNode ErhaltungsaufwandNode = doc.CreateElement("Erhaltungsaufwand");
                Sonst_unbeschraenktNode.AppendChild(ErhaltungsaufwandNode);

                Set2Einz1Sum(doc, euer, ref ErhaltungsaufwandNode, "E6004314", "E6004315", "E6004313");


                XmlNode Beitrag_Gebuehr_Abgabe_VersicherungNode = doc.CreateElement("Beitrag_Gebuehr_Abgabe_Versicherung");
                Sonst_unbeschraenktNode.AppendChild(Beitrag_Gebuehr_Abgabe_VersicherungNode);

                Set2Einz1Sum(doc, euer, ref Beitrag_Gebuehr_Abgabe_VersicherungNode, "E6004403", "E6004404", "E6004402");

                XmlNode EDVNode = doc.CreateElement("EDV");
                Sonst_unbeschraenktNode.AppendChild(EDVNode);

                Set2Einz1Sum(doc, euer, ref EDVNode, "E6004406", "E6004407", "E6004405");

                XmlNode ArbeitsmittelNode = doc.CreateElement("Arbeitsmittel");
                Sonst_unbeschraenktNode.AppendChild(ArbeitsmittelNode);

                Set2Einz1Sum(doc, euer, ref ArbeitsmittelNode, "E6004409", "E6004410", "E6004408");

                XmlNode AbfallNode = doc.CreateElement("Abfall");
                Sonst_unbeschraenktNode.AppendChild(AbfallNode);

                Set2Einz1Sum(doc, euer, ref AbfallNode, "E6004412", "E6004413", "E6004411");

                XmlNode Verpackung_TransportNode = doc.CreateElement("Verpackung_Transport");
                Sonst_unbeschraenktNode.AppendChild(Verpackung_TransportNode);

                Set2Einz1Sum(doc, euer, ref Verpackung_TransportNode, "E6004415", "E6004416", "E6004414");

                XmlNode WerbungNode = doc.CreateElement("Werbung");
                Sonst_unbeschraenktNode.AppendChild(WerbungNode);

                Set2Einz1Sum(doc, euer, ref WerbungNode, "E6004502", "E6004503", "E6004501");

                XmlNode Schuldzins_AnlageVermNode = doc.CreateElement("Schuldzins_AnlageVerm");
                Sonst_unbeschraenktNode.AppendChild(Schuldzins_AnlageVermNode);

                Set2Einz1Sum(doc, euer, ref Schuldzins_AnlageVermNode, "E6004203", "E6004204", "E6004202");

                XmlNode Schuldzins_UebrigeNode = doc.CreateElement("Schuldzins_Uebrige");
                Sonst_unbeschraenktNode.AppendChild(Schuldzins_UebrigeNode);

                Set2Einz1Sum(doc, euer, ref Schuldzins_UebrigeNode, "E6004309", "E6004310", "E6004303");

                XmlNode VorsteuerNode = doc.CreateElement("Vorsteuer");
                Sonst_unbeschraenktNode.AppendChild(VorsteuerNode);

                Set2Einz1Sum(doc, euer, ref VorsteuerNode, "E6005003", "E6005004", "E6005001");

                // The variable is called USt2Node, but the element written is USt. Variable names
                // never reach the output.
                XmlNode USt2Node = doc.CreateElement("USt");
                Sonst_unbeschraenktNode.AppendChild(USt2Node);

                Set2Einz1Sum(doc, euer, ref USt2Node, "E6005103", "E6005104", "E6005101");

                XmlNode Rueckl_stille_Rerserve_AusgleichspNode = doc.CreateElement("Rueckl_stille_Rerserve_Ausgleichsp");
                Sonst_unbeschraenktNode.AppendChild(Rueckl_stille_Rerserve_AusgleichspNode);

                // One E6005201 element is written directly here, read through the single-key
                // indexer rather than as an Einz/Sum group.
                SetTagAttributeValue(ref Rueckl_stille_Rerserve_AusgleichspNode, doc.CreateElement("E6005201"), euer.Felder["E6005201"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6005201"].Eigenschaften["alias"].Wert, null);

                XmlNode Sonst_unbeschr_abziehbarNode = doc.CreateElement("Sonst_unbeschr_abziehbar");
                Sonst_unbeschraenktNode.AppendChild(Sonst_unbeschr_abziehbarNode);

                Set2Einz1Sum(doc, euer, ref Sonst_unbeschr_abziehbarNode, "E6004902", "E6004903", "E6004901");

                // Beschr_abziehbar splits into Nicht_abziehbar and Abziehbar. Both hold groups
                // with the same element names, such as Geschenke, Bewirtung, Arbeitszimmer and
                // Sonst, but read different keys.
                XmlNode Beschr_abziehbarNode = doc.CreateElement("Beschr_abziehbar");
                BAusNode.AppendChild(Beschr_abziehbarNode);

                XmlNode Nicht_abziehbarNode = doc.CreateElement("Nicht_abziehbar");
                Beschr_abziehbarNode.AppendChild(Nicht_abziehbarNode);

                XmlNode GeschenkeNode = doc.CreateElement("Geschenke");
                Nicht_abziehbarNode.AppendChild(GeschenkeNode);

                Set2Einz1Sum(doc, euer, ref GeschenkeNode, "E6004005", "E6004006", "E6004001");

                XmlNode BewirtungNode = doc.CreateElement("Bewirtung");
                Nicht_abziehbarNode.AppendChild(BewirtungNode);

                Set2Einz1Sum(doc, euer, ref BewirtungNode, "E6004103", "E6004104", "E6004101");

                XmlNode ArbeitszimmerNode = doc.CreateElement("Arbeitszimmer");
                Nicht_abziehbarNode.AppendChild(ArbeitszimmerNode);

                Set2Einz1Sum(doc, euer, ref ArbeitszimmerNode, "E6005105", "E6005106", "E6005102");

                XmlNode SonstNode = doc.CreateElement("Sonst");
                Nicht_abziehbarNode.AppendChild(SonstNode);

                Set2Einz1Sum(doc, euer, ref SonstNode, "E6004305", "E6004306", "E6004301");

                XmlNode Abziehbar2Node = doc.CreateElement("Abziehbar");
                Beschr_abziehbarNode.AppendChild(Abziehbar2Node);

                // Reassigning GeschenkeNode only repoints the variable. The earlier Geschenke
                // element stays under Nicht_abziehbar, and this new one is appended under
                // Abziehbar.
                GeschenkeNode = doc.CreateElement("Geschenke");
                Abziehbar2Node.AppendChild(GeschenkeNode);

                Set2Einz1Sum(doc, euer, ref GeschenkeNode, "E6004007", "E6004008", "E6004002");

                BewirtungNode = doc.CreateElement("Bewirtung");
                Abziehbar2Node.AppendChild(BewirtungNode);

                Set2Einz1Sum(doc, euer, ref BewirtungNode, "E6004105", "E6004106", "E6004102");

                XmlNode VerpflegungNode = doc.CreateElement("Verpflegung");
                Abziehbar2Node.AppendChild(VerpflegungNode);

                Set2Einz1Sum(doc, euer, ref VerpflegungNode, "E6005005", "E6005006", "E6005002");

                // The same reuse applies to ArbeitszimmerNode and, below, to BewirtungNode and
                // SonstNode. Each assignment creates a separate element in a different parent.
                ArbeitszimmerNode = doc.CreateElement("Arbeitszimmer");
                Abziehbar2Node.AppendChild(ArbeitszimmerNode);

                Set2Einz1Sum(doc, euer, ref ArbeitszimmerNode, "E6003103", "E6003104", "E6003101");

                XmlNode Tagespauschale_1Node = doc.CreateElement("Tagespauschale_1");
                Abziehbar2Node.AppendChild(Tagespauschale_1Node);

                // Tagespauschale_1 holds bare E6006405 elements, one per filled occurrence,
                // between the Arbeitszimmer and Sonst groups of Abziehbar.
                SetTagAndAttribute(doc, euer, ref Tagespauschale_1Node, "E6006405");

                SonstNode = doc.CreateElement("Sonst");
                Abziehbar2Node.AppendChild(SonstNode);

                Set2Einz1Sum(doc, euer, ref SonstNode, "E6004307", "E6004308", "E6004302");

                // Vehicle and travel costs: six Set2Einz1Sum groups under one wrapper. SonstNode
                // is reused again here, now for a Sonst under KFZ_u_Fahrtkosten.
                XmlNode KFZ_u_FahrtkostenNode = doc.CreateElement("KFZ_u_Fahrtkosten");
                BAusNode.AppendChild(KFZ_u_FahrtkostenNode);

                XmlNode LeasingNode = doc.CreateElement("Leasing");
                KFZ_u_FahrtkostenNode.AppendChild(LeasingNode);

                Set2Einz1Sum(doc, euer, ref LeasingNode, "E6005802", "E6005803", "E6005801");

                XmlNode Steuer_Versicherung_MautNode = doc.CreateElement("Steuer_Versicherung_Maut");
                KFZ_u_FahrtkostenNode.AppendChild(Steuer_Versicherung_MautNode);

                Set2Einz1Sum(doc, euer, ref Steuer_Versicherung_MautNode, "E6005908", "E6005909", "E6005903");

                SonstNode = doc.CreateElement("Sonst");
                KFZ_u_FahrtkostenNode.AppendChild(SonstNode);

                Set2Einz1Sum(doc, euer, ref SonstNode, "E6006004", "E6006005", "E6006003");

                XmlNode Fahrtkosten_NutzungseinlageNode = doc.CreateElement("Fahrtkosten_Nutzungseinlage");
                KFZ_u_FahrtkostenNode.AppendChild(Fahrtkosten_NutzungseinlageNode);

                Set2Einz1Sum(doc, euer, ref Fahrtkosten_NutzungseinlageNode, "E6006104", "E6006105", "E6006103");


                XmlNode Fahrtkosten_ArbeitswegNode = doc.CreateElement("Fahrtkosten_Arbeitsweg");
                KFZ_u_FahrtkostenNode.AppendChild(Fahrtkosten_ArbeitswegNode);

                Set2Einz1Sum(doc, euer, ref Fahrtkosten_ArbeitswegNode, "E6002702", "E6002703", "E6002701");

                XmlNode Entfernungspausch_FamilienheimfahrtNode = doc.CreateElement("Entfernungspausch_Familienheimfahrt");
                KFZ_u_FahrtkostenNode.AppendChild(Entfernungspausch_FamilienheimfahrtNode);

                Set2Einz1Sum(doc, euer, ref Entfernungspausch_FamilienheimfahrtNode, "E6003704", "E6003705", "E6003702");

                // This Nicht_abziehbar sits directly under BAus with its own row and total keys.
                // It is a different element from the Nicht_abziehbar inside Beschr_abziehbar.
                XmlNode Nicht_abziehbar2Node = doc.CreateElement("Nicht_abziehbar");
                BAusNode.AppendChild(Nicht_abziehbar2Node);

                Set2Einz1Sum(doc, euer, ref Nicht_abziehbar2Node, "E6003602", "E6003603", "E6003601");

                XmlNode Summe_BAusNode = doc.CreateElement("Summe_BAus");
                BAusNode.AppendChild(Summe_BAusNode);

                // Summe_BAus is appended last under BAus, so the expense total follows every
                // expense group in the output.
                SetTagAndAttribute(doc, euer, ref Summe_BAusNode, "E6005301");

                // Profit determination section. It mixes Set2Einz1Sum groups, bare fields,
                // four-row-key groups and one three-row, two-total group, and each helper's output
                // shape is described at its definition.
                XmlNode Ermittlung_GewinnNode = doc.CreateElement("Ermittlung_Gewinn");
                EUERNode.AppendChild(Ermittlung_GewinnNode);

                XmlNode UebertragNode = doc.CreateElement("Uebertrag");
                Ermittlung_GewinnNode.AppendChild(UebertragNode);

                // Uebertrag gets E6005501 and E6005601 interleaved occurrence by occurrence, with
                // no Einz wrapper.
                Set2TagAndAttribute(doc, euer, ref UebertragNode, "E6005501", "E6005601");

                XmlNode P3_26_26a_26b_abziehbarNode = doc.CreateElement("P3_26_26a_26b_abziehbar");
                Ermittlung_GewinnNode.AppendChild(P3_26_26a_26b_abziehbarNode);

                Set2Einz1Sum(doc, euer, ref P3_26_26a_26b_abziehbarNode, "E6007209", "E6007210", "E6007203");

                XmlNode P3_sonstNode = doc.CreateElement("P3_sonst");
                Ermittlung_GewinnNode.AppendChild(P3_sonstNode);

                Set2Einz1Sum(doc, euer, ref P3_sonstNode, "E6007252", "E6007253", "E6007204");

                XmlNode P3aNode = doc.CreateElement("P3a");
                Ermittlung_GewinnNode.AppendChild(P3aNode);

                SetTagAndAttribute(doc, euer, ref P3aNode, "E6007205");

                XmlNode P3_26_26a_26b_nicht_abziehbarNode = doc.CreateElement("P3_26_26a_26b_nicht_abziehbar");
                Ermittlung_GewinnNode.AppendChild(P3_26_26a_26b_nicht_abziehbarNode);

                Set2Einz1Sum(doc, euer, ref P3_26_26a_26b_nicht_abziehbarNode, "E6007254", "E6007255", "E6007206");

                XmlNode P3c_1Node = doc.CreateElement("P3c_1");
                Ermittlung_GewinnNode.AppendChild(P3c_1Node);

                Set2Einz1Sum(doc, euer, ref P3c_1Node, "E6007256", "E6007257", "E6007207");

                XmlNode P3c_4Node = doc.CreateElement("P3c_4");
                Ermittlung_GewinnNode.AppendChild(P3c_4Node);

                SetTagAndAttribute(doc, euer, ref P3c_4Node, "E6007208");

                XmlNode InvestAbzugsbetrag_P7g_VZm3Node = doc.CreateElement("InvestAbzugsbetrag_P7g_VZm3");
                Ermittlung_GewinnNode.AppendChild(InvestAbzugsbetrag_P7g_VZm3Node);

                // Each of the three InvestAbzugsbetrag groups puts four row keys into every Einz
                // and one total into Sum. The walk continues while any of the four has a value at
                // the current occurrence.
                Set4Einz1Sum(doc, euer, ref InvestAbzugsbetrag_P7g_VZm3Node, "E6007305", "E6007306", "E6007307", "E6007308", "E6007302");

                XmlNode InvestAbzugsbetrag_P7g_VZm2Node = doc.CreateElement("InvestAbzugsbetrag_P7g_VZm2");
                Ermittlung_GewinnNode.AppendChild(InvestAbzugsbetrag_P7g_VZm2Node);

                Set4Einz1Sum(doc, euer, ref InvestAbzugsbetrag_P7g_VZm2Node, "E6007405", "E6007406", "E6007407", "E6007408", "E6007402");

                XmlNode InvestAbzugsbetrag_P7g_VZm1Node = doc.CreateElement("InvestAbzugsbetrag_P7g_VZm1");
                Ermittlung_GewinnNode.AppendChild(InvestAbzugsbetrag_P7g_VZm1Node);

                Set4Einz1Sum(doc, euer, ref InvestAbzugsbetrag_P7g_VZm1Node, "E6007505", "E6007506", "E6007507", "E6007508", "E6007502");

                XmlNode Gewinnzuschlag_6c_u_6bNode = doc.CreateElement("Gewinnzuschlag_6c_u_6b");
                Ermittlung_GewinnNode.AppendChild(Gewinnzuschlag_6c_u_6bNode);

                Set2Einz1Sum(doc, euer, ref Gewinnzuschlag_6c_u_6bNode, "E6006403", "E6006404", "E6006401");

                XmlNode InvestAbzugsbetrag_P7gNode = doc.CreateElement("InvestAbzugsbetrag_P7g");
                Ermittlung_GewinnNode.AppendChild(InvestAbzugsbetrag_P7gNode);

                Set2Einz1Sum(doc, euer, ref InvestAbzugsbetrag_P7gNode, "E6004807", "E6004808", "E6004804");

                XmlNode Wechsel_GewinnermittlungNode = doc.CreateElement("Wechsel_Gewinnermittlung");
                Ermittlung_GewinnNode.AppendChild(Wechsel_GewinnermittlungNode);

                Set2Einz1Sum(doc, euer, ref Wechsel_GewinnermittlungNode, "E6006705", "E6006706", "E6006702");

                XmlNode Ergebnisanteil_Bet_PersGNode = doc.CreateElement("Ergebnisanteil_Bet_PersG");
                Ermittlung_GewinnNode.AppendChild(Ergebnisanteil_Bet_PersGNode);

                Set2Einz1Sum(doc, euer, ref Ergebnisanteil_Bet_PersGNode, "E6006708", "E6006709", "E6006703");

                XmlNode Korrektur_GuVNode = doc.CreateElement("Korrektur_GuV");
                Ermittlung_GewinnNode.AppendChild(Korrektur_GuVNode);

                SetTagAndAttribute(doc, euer, ref Korrektur_GuVNode, "E6006801");

                XmlNode Teilfreistellung_InvStGNode = doc.CreateElement("Teilfreistellung_InvStG");
                Ermittlung_GewinnNode.AppendChild(Teilfreistellung_InvStGNode);

                // With Set3Einz2Sum, the Sum element is created only when E6008104 has a value,
                // and E6008105 is written into it only in that case.
                Set3Einz2Sum(doc, euer, ref Teilfreistellung_InvStGNode, "E6008106", "E6008107", "E6008108", "E6008104", "E6008105");

                XmlNode Teileinkuenfte_P8bNode = doc.CreateElement("Teileinkuenfte_P8b");
                Ermittlung_GewinnNode.AppendChild(Teileinkuenfte_P8bNode);

                Set3Einz2Sum(doc, euer, ref Teileinkuenfte_P8bNode, "E6006906", "E6006907", "E6006909", "E6006902", "E6006903");

                XmlNode Stpfl_GuVNode = doc.CreateElement("Stpfl_GuV");
                Ermittlung_GewinnNode.AppendChild(Stpfl_GuVNode);

                // Stpfl_GuV receives three keys interleaved per occurrence directly, without Einz
                // or Sum.
                Set3TagAndAttribute(doc, euer, ref Stpfl_GuVNode, "E6007002", "E6007102", "E6007202");

                XmlNode PersG_Gesonderte_FeststellungNode = doc.CreateElement("PersG_Gesonderte_Feststellung");
                Ermittlung_GewinnNode.AppendChild(PersG_Gesonderte_FeststellungNode);

                SetTagAndAttribute(doc, euer, ref PersG_Gesonderte_FeststellungNode, "E6008503");

                // Erg_Angabe nests four levels down to Ruecklage_P6c_P6b. If nothing under it is
                // filled, RemoveEmptyNodes needs four passes to clear the chain from the innermost
                // group up to Erg_Angabe.
                XmlNode Erg_AngabeNode = doc.CreateElement("Erg_Angabe");
                EUERNode.AppendChild(Erg_AngabeNode);

                XmlNode Rueckl_stille_Reserve2Node = doc.CreateElement("Rueckl_stille_Reserve");
                Erg_AngabeNode.AppendChild(Rueckl_stille_Reserve2Node);

                XmlNode Bildung_UebertragungNode = doc.CreateElement("Bildung_Uebertragung");
                Rueckl_stille_Reserve2Node.AppendChild(Bildung_UebertragungNode);

                XmlNode Ruecklage_P6c_P6b2Node = doc.CreateElement("Ruecklage_P6c_P6b");
                Bildung_UebertragungNode.AppendChild(Ruecklage_P6c_P6b2Node);

                Set2Einz1Sum(doc, euer, ref Ruecklage_P6c_P6b2Node, "E6005904", "E6005905", "E6005901");

                XmlNode Rueckl_P6c_P6bNode = doc.CreateElement("Rueckl_P6c_P6b");
                Bildung_UebertragungNode.AppendChild(Rueckl_P6c_P6bNode);

                Set2Einz1Sum(doc, euer, ref Rueckl_P6c_P6bNode, "E6006904", "E6006905", "E6006901");

                XmlNode Ausgleichsposten_P4gNode = doc.CreateElement("Ausgleichsposten_P4g");
                Bildung_UebertragungNode.AppendChild(Ausgleichsposten_P4gNode);

                Set2Einz1Sum(doc, euer, ref Ausgleichsposten_P4gNode, "E6005403", "E6005404", "E6005401");

                // The GesamtSum under Bildung_Uebertragung holds E6006301 alone. The GesamtSum
                // under Aufloesung below interleaves two keys.
                XmlNode GesamtSum2Node = doc.CreateElement("GesamtSum");
                Bildung_UebertragungNode.AppendChild(GesamtSum2Node);

                SetTagAndAttribute(doc, euer, ref GesamtSum2Node, "E6006301");

                XmlNode AufloesungNode = doc.CreateElement("Aufloesung");
                Rueckl_stille_Reserve2Node.AppendChild(AufloesungNode);

                // Ruecklage_P6c_P6b2Node and Ausgleichsposten_P4gNode are reused for new elements
                // under Aufloesung. The ones under Bildung_Uebertragung stay where they are.
                Ruecklage_P6c_P6b2Node = doc.CreateElement("Ruecklage_P6c_P6b");
                AufloesungNode.AppendChild(Ruecklage_P6c_P6b2Node);

                Set2Einz1Sum(doc, euer, ref Ruecklage_P6c_P6b2Node, "E6005906", "E6005907", "E6005902");

                Ausgleichsposten_P4gNode = doc.CreateElement("Ausgleichsposten_P4g");
                AufloesungNode.AppendChild(Ausgleichsposten_P4gNode);

                Set2Einz1Sum(doc, euer, ref Ausgleichsposten_P4gNode, "E6005405", "E6005406", "E6005402");

                GesamtSum2Node = doc.CreateElement("GesamtSum");
                AufloesungNode.AppendChild(GesamtSum2Node);

                Set2TagAndAttribute(doc, euer, ref GesamtSum2Node, "E6006302", "E6006320");

                // Withdrawals and contributions for sole proprietors, each as an Einz/Sum group
                // under Entnahme_Einlage.
                XmlNode Zus_Angabe_EinzelUnternNode = doc.CreateElement("Zus_Angabe_EinzelUntern");
                EUERNode.AppendChild(Zus_Angabe_EinzelUnternNode);

                XmlNode Entnahme_EinlageNode = doc.CreateElement("Entnahme_Einlage");
                Zus_Angabe_EinzelUnternNode.AppendChild(Entnahme_EinlageNode);

                XmlNode EntnahmeNode = doc.CreateElement("Entnahme");
                Entnahme_EinlageNode.AppendChild(EntnahmeNode);

                Set2Einz1Sum(doc, euer, ref EntnahmeNode, "E6006603", "E6006604", "E6006601");

                XmlNode EinlageNode = doc.CreateElement("Einlage");
                Entnahme_EinlageNode.AppendChild(EinlageNode);

                // The row keys of Einlage are E6006704 and E6006707, with total E6006701. They are
                // passed by position like every other group.
                Set2Einz1Sum(doc, euer, ref EinlageNode, "E6006704", "E6006707", "E6006701");


                XmlNode SteuerberaterNode = doc.CreateElement("Steuerberater");
                EUERNode.AppendChild(SteuerberaterNode);

                // Mitwirkung receives its E6000035 child before Mitwirkung itself is appended to
                // Steuerberater. XmlNode operations work on an element not yet attached to the
                // tree, as long as it was created by this document.
                XmlNode MitwirkungNode = doc.CreateElement("Mitwirkung");

                SetTagAttributeValue(ref MitwirkungNode, doc.CreateElement("E6000035"), euer.Felder["E6000035"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6000035"].Eigenschaften["alias"].Wert, null);

                SteuerberaterNode.AppendChild(MitwirkungNode);

                // Anfertigung is appended to Mitwirkung after E6000035 has been written, so that
                // field precedes the Anfertigung group.
                XmlNode AnfertigungNode = doc.CreateElement("Anfertigung");
                MitwirkungNode.AppendChild(AnfertigungNode);

                // The Anfertigung fields come out in this call order, with E6000022 placed between
                // E6000033 and E6000034.
                SetTagAttributeValue(ref AnfertigungNode, doc.CreateElement("E6000028"), euer.Felder["E6000028"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6000028"].Eigenschaften["alias"].Wert, null);

                SetTagAttributeValue(ref AnfertigungNode, doc.CreateElement("E6000029"), euer.Felder["E6000029"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6000029"].Eigenschaften["alias"].Wert, null);

                SetTagAttributeValue(ref AnfertigungNode, doc.CreateElement("E6000030"), euer.Felder["E6000030"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6000030"].Eigenschaften["alias"].Wert, null);

                SetTagAttributeValue(ref AnfertigungNode, doc.CreateElement("E6000031"), euer.Felder["E6000031"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6000031"].Eigenschaften["alias"].Wert, null);

                SetTagAttributeValue(ref AnfertigungNode, doc.CreateElement("E6000033"), euer.Felder["E6000033"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6000033"].Eigenschaften["alias"].Wert, null);

                SetTagAttributeValue(ref AnfertigungNode, doc.CreateElement("E6000022"), euer.Felder["E6000022"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6000022"].Eigenschaften["alias"].Wert, null);

                SetTagAttributeValue(ref AnfertigungNode, doc.CreateElement("E6000034"), euer.Felder["E6000034"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6000034"].Eigenschaften["alias"].Wert, null);

                SetTagAttributeValue(ref AnfertigungNode, doc.CreateElement("E6000032"), euer.Felder["E6000032"].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder["E6000032"].Eigenschaften["alias"].Wert, null);


                // Asset register section, a sibling of EUER under E77. Most of its groups are
                // filled by SetEinzSum from pairs of key arrays.
                XmlNode AVEUERNode = doc.CreateElement("AVEUER");
                E77Node.AppendChild(AVEUERNode);

                XmlNode GrundstueckNode = doc.CreateElement("Grundstueck");
                AVEUERNode.AppendChild(GrundstueckNode);

                XmlNode Grund_u_BodenNode = doc.CreateElement("Grund_u_Boden");
                GrundstueckNode.AppendChild(Grund_u_BodenNode);

                // The array order is the element order inside each Einz and inside the Sum, not
                // numeric key order. For example, E6007024 is written between E6007011 and
                // E6007012, so keep this order when editing these arrays.
                string[] einzArray = { "E6007011", "E6007024", "E6007012", "E6007014", "E6007016", "E6007020", "E6007022" };
                string[] sumArray  = { "E6007013", "E6007015", "E6007017", "E6007021", "E6007023" };
                // Example: suppose E6007011 and E6007012 have values at occurrence 1 only.
                // Grund_u_Boden then gets one Einz holding those two elements, and the Sum holds
                // whichever of the five total keys have values.
                SetEinzSum(doc, euer, ref Grund_u_BodenNode, einzArray, sumArray);


                XmlNode GebaeudeNode = doc.CreateElement("Gebaeude");
                GrundstueckNode.AppendChild(GebaeudeNode);

                // Each asset group has its own arrays. The number of row and total keys varies by
                // group, and SetEinzSum handles any length.
                string[] einzArray2 = { "E6007031", "E6007046", "E6007032", "E6007034", "E6007036", "E6007044", "E6007038", "E6007040", "E6007042" };
                string[] sumArray2  = { "E6007033", "E6007035", "E6007037", "E6007045", "E6007039", "E6007041", "E6007043" };
                SetEinzSum(doc, euer, ref GebaeudeNode, einzArray2, sumArray2);

                XmlNode Andere2Node = doc.CreateElement("Andere");
                GrundstueckNode.AppendChild(Andere2Node);

                string[] einzArray3 = { "E6007051", "E6007064", "E6007052", "E6007054", "E6007056", "E6007058", "E6007060", "E6007062" };
                string[] sumArray3  = { "E6007053", "E6007055", "E6007057", "E6007059", "E6007061", "E6007063" };
                SetEinzSum(doc, euer, ref Andere2Node, einzArray3, sumArray3);

                XmlNode GesamtSum3Node = doc.CreateElement("GesamtSum");
                GrundstueckNode.AppendChild(GesamtSum3Node);

                SetTagAndAttribute(doc, euer, ref GesamtSum3Node, "E6007071");


                // ArbeitszimmerNode2 is a new Arbeitszimmer element under AVEUER, separate from
                // the Arbeitszimmer groups under BAus.
                XmlNode ArbeitszimmerNode2 = doc.CreateElement("Arbeitszimmer");
                AVEUERNode.AppendChild(ArbeitszimmerNode2);

                XmlNode Anteil_Grund_u_BodenNode = doc.CreateElement("Anteil_Grund_u_Boden");
                ArbeitszimmerNode2.AppendChild(Anteil_Grund_u_BodenNode);

                string[] einzArray4 = { "E6007111", "E6007124", "E6007112", "E6007114", "E6007116", "E6007120", "E6007122" };
                string[] sumArray4  = { "E6007113", "E6007115", "E6007117", "E6007121", "E6007123" };
                SetEinzSum(doc, euer, ref Anteil_Grund_u_BodenNode, einzArray4, sumArray4);

                XmlNode Anteil_GebauedeNode = doc.CreateElement("Anteil_Gebauede");
                ArbeitszimmerNode2.AppendChild(Anteil_GebauedeNode);

                string[] einzArray5 = { "E6007131", "E6007144", "E6007132", "E6007134", "E6007136", "E6007138", "E6007140", "E6007142" };
                string[] sumArray5  = { "E6007133", "E6007135", "E6007137", "E6007139", "E6007141", "E6007143" };
                SetEinzSum(doc, euer, ref Anteil_GebauedeNode, einzArray5, sumArray5);

                XmlNode Immaterielle_WGNode = doc.CreateElement("Immaterielle_WG");
                AVEUERNode.AppendChild(Immaterielle_WGNode);

                // The total keys of Immaterielle_WG are numbered below its row keys. Only array
                // membership decides which keys are rows and which are totals.
                string[] einzArray6 = { "E6007244", "E6007258", "E6007245", "E6007246", "E6007247", "E6007248", "E6007249", "E6007250" };
                string[] sumArray6  = { "E6007224", "E6007225", "E6007226", "E6007227", "E6007228", "E6007229" };
                SetEinzSum(doc, euer, ref Immaterielle_WGNode, einzArray6, sumArray6);


                XmlNode Bewegliche_WGNode = doc.CreateElement("Bewegliche_WG");
                AVEUERNode.AppendChild(Bewegliche_WGNode);

                XmlNode KFZNode = doc.CreateElement("KFZ");
                Bewegliche_WGNode.AppendChild(KFZNode);

                string[] einzArray7 = { "E6007311", "E6007326", "E6007312", "E6007314", "E6007316", "E6007318", "E6007320", "E6007322", "E6007324", "E6007327" };
                string[] sumArray7  = { "E6007313", "E6007315", "E6007317", "E6007319", "E6007321", "E6007323", "E6007325", "E6007328" };
                SetEinzSum(doc, euer, ref KFZNode, einzArray7, sumArray7);


                XmlNode BueroNode = doc.CreateElement("Buero");
                Bewegliche_WGNode.AppendChild(BueroNode);

                string[] einzArray8 = { "E6007331", "E6007346", "E6007332", "E6007334", "E6007336", "E6007338", "E6007340", "E6007342", "E6007344" };
                string[] sumArray8  = { "E6007333", "E6007335", "E6007337", "E6007339", "E6007341", "E6007343", "E6007345" };
                SetEinzSum(doc, euer, ref BueroNode, einzArray8, sumArray8);

                XmlNode Andere3Node = doc.CreateElement("Andere");
                Bewegliche_WGNode.AppendChild(Andere3Node);

                string[] einzArray9 = { "E6007351", "E6007366", "E6007352", "E6007354", "E6007356", "E6007358", "E6007360", "E6007362", "E6007364" };
                string[] sumArray9  = { "E6007353", "E6007355", "E6007357", "E6007359", "E6007361", "E6007363", "E6007365" };
                SetEinzSum(doc, euer, ref Andere3Node, einzArray9, sumArray9);


                XmlNode GesamtSum4Node = doc.CreateElement("GesamtSum");
                Bewegliche_WGNode.AppendChild(GesamtSum4Node);

                // The GesamtSum of Bewegliche_WG interleaves E6007371 and E6007372 per occurrence,
                // directly under GesamtSum.
                Set2TagAndAttribute(doc, euer, ref GesamtSum4Node, "E6007371", "E6007372");


                XmlNode Sammelposten_VZNode = doc.CreateElement("Sammelposten_VZ");
                AVEUERNode.AppendChild(Sammelposten_VZNode);

                string[] einzListSV = { "E6007381", "E6007384", "E6007385", "E6007386" };
                string[] sumListSV  = { "E6007393", "E6007394", "E6007395" };
                // Sammelposten_VZ uses the array form with four row keys and three total keys. The
                // earlier-period pools below use plain interleaved fields instead.
                SetEinzSum(doc, euer, ref Sammelposten_VZNode, einzListSV, sumListSV);

                XmlNode Sammelposten_VZm1Node = doc.CreateElement("Sammelposten_VZm1");
                AVEUERNode.AppendChild(Sammelposten_VZm1Node);

                // The earlier-period pools have no Einz or Sum layer. Four keys are written per
                // occurrence, and the walk continues while any of them has a value.
                Set4TagAndAttribute(doc, euer, ref Sammelposten_VZm1Node, "E6017391", "E6017392", "E6017393", "E6017394");

                XmlNode Sammelposten_VZm2Node = doc.CreateElement("Sammelposten_VZm2");
                AVEUERNode.AppendChild(Sammelposten_VZm2Node);

                Set4TagAndAttribute(doc, euer, ref Sammelposten_VZm2Node, "E6017395", "E6017396", "E6017397", "E6017398");

                XmlNode Sammelposten_VZm3Node = doc.CreateElement("Sammelposten_VZm3");
                AVEUERNode.AppendChild(Sammelposten_VZm3Node);

                Set4TagAndAttribute(doc, euer, ref Sammelposten_VZm3Node, "E6017400", "E6017401", "E6017402", "E6017403");

                XmlNode Sammelposten_VZm4Node = doc.CreateElement("Sammelposten_VZm4");
                AVEUERNode.AppendChild(Sammelposten_VZm4Node);

                // Sammelposten_VZm4 takes three keys per occurrence instead of four.
                Set3TagAndAttribute(doc, euer, ref Sammelposten_VZm4Node, "E6017404", "E6017405", "E6017406");

                // GesamtSum3Node is reused for a new GesamtSum directly under AVEUER. The earlier
                // one stays under Grundstueck.
                GesamtSum3Node = doc.CreateElement("GesamtSum");
                AVEUERNode.AppendChild(GesamtSum3Node);

                SetTagAndAttribute(doc, euer, ref GesamtSum3Node, "E6017399");


                // Financial assets: two SetEinzSum groups under Finanzanlage, followed by
                // Umlaufvermoegen directly under AVEUER.
                XmlNode FinanzanlageNode = doc.CreateElement("Finanzanlage");
                AVEUERNode.AppendChild(FinanzanlageNode);

                XmlNode UnternehmensanteileNode = doc.CreateElement("Unternehmensanteile");
                FinanzanlageNode.AppendChild(UnternehmensanteileNode);

                string[] einzArray10 = { "E6007411", "E6007425", "E6007412", "E6007414", "E6007416", "E6007420", "E6007422" };
                string[] sumArray10  = { "E6007413", "E6007415", "E6007417", "E6007421", "E6007423" };
                SetEinzSum(doc, euer, ref UnternehmensanteileNode, einzArray10, sumArray10);

                XmlNode Andere4Node = doc.CreateElement("Andere");
                FinanzanlageNode.AppendChild(Andere4Node);

                string[] einzArray11 = { "E6007431", "E6007444", "E6007432", "E6007434", "E6007436", "E6007440", "E6007442" };
                string[] sumArray11  = { "E6007433", "E6007435", "E6007437", "E6007441", "E6007443" };
                SetEinzSum(doc, euer, ref Andere4Node, einzArray11, sumArray11);

                XmlNode UmlaufvermoegenNode = doc.CreateElement("Umlaufvermoegen");
                AVEUERNode.AppendChild(UmlaufvermoegenNode);

                string[] einzArray12 = { "E6007511", "E6007520", "E6007512", "E6007514", "E6007516", "E6007518" };
                string[] sumArray12  = { "E6007513", "E6007515", "E6007517", "E6007519" };
                SetEinzSum(doc, euer, ref UmlaufvermoegenNode, einzArray12, sumArray12);


                // SZ section, the third child of E77 after EUER and AVEUER.
                XmlNode SZNode = doc.CreateElement("SZ");
                E77Node.AppendChild(SZNode);

                XmlNode Erm_Massgeblicher_GuVNode = doc.CreateElement("Erm_Massgeblicher_GuV");
                SZNode.AppendChild(Erm_Massgeblicher_GuVNode);

                // Erm_Massgeblicher_GuV receives its two interleaved fields first. Its four
                // subgroups and Massgeblicher_GuV are appended after them.
                Set2TagAndAttribute(doc, euer, ref Erm_Massgeblicher_GuVNode, "E6014101", "E6014201");

                XmlNode Steuerfreier_GewinnNode = doc.CreateElement("Steuerfreier_Gewinn");
                Erm_Massgeblicher_GuVNode.AppendChild(Steuerfreier_GewinnNode);

                Set2Einz1Sum(doc, euer, ref Steuerfreier_GewinnNode, "E6014302", "E6014303", "E6014301");

                XmlNode Nicht_abziehb_BetriebsausgabenNode = doc.CreateElement("Nicht_abziehb_Betriebsausgaben");
                Erm_Massgeblicher_GuVNode.AppendChild(Nicht_abziehb_BetriebsausgabenNode);

                Set2Einz1Sum(doc, euer, ref Nicht_abziehb_BetriebsausgabenNode, "E6014402", "E6014403", "E6014401");

                XmlNode Personengesellsch_KostentraegergemNode = doc.CreateElement("Personengesellsch_Kostentraegergem");
                Erm_Massgeblicher_GuVNode.AppendChild(Personengesellsch_KostentraegergemNode);

                Set2Einz1Sum(doc, euer, ref Personengesellsch_KostentraegergemNode, "E6014502", "E6014503", "E6014501");

                XmlNode Verausserung_AufgabeNode = doc.CreateElement("Verausserung_Aufgabe");
                Erm_Massgeblicher_GuVNode.AppendChild(Verausserung_AufgabeNode);

                Set2Einz1Sum(doc, euer, ref Verausserung_AufgabeNode, "E6014602", "E6014603", "E6014601");

                XmlNode Massgeblicher_GuVNode = doc.CreateElement("Massgeblicher_GuV");
                Erm_Massgeblicher_GuVNode.AppendChild(Massgeblicher_GuVNode);

                SetTagAndAttribute(doc, euer, ref Massgeblicher_GuVNode, "E6012802");


                XmlNode Erm_Ueber_UnterentnahmeNode = doc.CreateElement("Erm_Ueber_Unterentnahme");
                SZNode.AppendChild(Erm_Ueber_UnterentnahmeNode);

                // Six keys are written per occurrence, in the listed order. The walk ends at the
                // first occurrence where all six values are empty.
                Set6TagAndAttribute(doc, euer, ref Erm_Ueber_UnterentnahmeNode, "E6012501", "E6012201", "E6012301", "E6012601", "E6011301", "E6011401");

                XmlNode Erm_EntnahmeueberschussNode = doc.CreateElement("Erm_Entnahmeueberschuss");
                SZNode.AppendChild(Erm_EntnahmeueberschussNode);

                XmlNode VorNode = doc.CreateElement("Vor");
                Erm_EntnahmeueberschussNode.AppendChild(VorNode);

                // Vor interleaves six keys per occurrence and Haupt three, both without Einz or
                // Sum.
                Set6TagAndAttribute(doc, euer, ref VorNode, "E6011501", "E6011601", "E6011701", "E6011801", "E6011901", "E6012001");

                XmlNode HauptNode = doc.CreateElement("Haupt");
                Erm_EntnahmeueberschussNode.AppendChild(HauptNode);

                Set3TagAndAttribute(doc, euer, ref HauptNode, "E6011702", "E6012002", "E6012102");

                XmlNode Schuldzins_NichtabziehbarNode = doc.CreateElement("Schuldzins_Nichtabziehbar");
                SZNode.AppendChild(Schuldzins_NichtabziehbarNode);

                // These two calls put bare fields directly into Schuldzins_Nichtabziehbar, ahead
                // of Korrekturbetrag and Hoechstbetrag. All E6013401 elements precede all E6012202
                // elements, because each call writes all of its occurrences before the next call
                // starts.
                SetTagAndAttribute(doc, euer, ref Schuldzins_NichtabziehbarNode, "E6013401");

                SetTagAndAttribute(doc, euer, ref Schuldzins_NichtabziehbarNode, "E6012202");

                XmlNode Korrekturbetrag2Node = doc.CreateElement("Korrekturbetrag");
                Schuldzins_NichtabziehbarNode.AppendChild(Korrekturbetrag2Node);

                Set2Einz1Sum(doc, euer, ref Korrekturbetrag2Node, "E6012303", "E6012304", "E6012302");

                XmlNode Hoechstbetrag2Node = doc.CreateElement("Hoechstbetrag");
                Schuldzins_NichtabziehbarNode.AppendChild(Hoechstbetrag2Node);

                SetTagAndAttribute(doc, euer, ref Hoechstbetrag2Node, "E6013801");

                XmlNode Hinzurechnungsbetrag2Node = doc.CreateElement("Hinzurechnungsbetrag");
                SZNode.AppendChild(Hinzurechnungsbetrag2Node);

                SetTagAndAttribute(doc, euer, ref Hinzurechnungsbetrag2Node, "E6013901");


                // Agriculture and forestry section, appended to E77 after SZ.
                XmlNode LuFNode = doc.CreateElement("LuF");
                E77Node.AppendChild(LuFNode);

                XmlNode AllgNode2 = doc.CreateElement("Allg");
                LuFNode.AppendChild(AllgNode2);

                SetTagAndAttribute(doc, euer, ref AllgNode2, "E6700401");

                XmlNode WeinbauNode = doc.CreateElement("Weinbau");
                LuFNode.AppendChild(WeinbauNode);

                XmlNode E6700501Node = doc.CreateElement("E6700501");
                WeinbauNode.AppendChild(E6700501Node);

                SetTagAndAttribute(doc, euer, ref E6700501Node, "E6700501");

                XmlNode Richtbetrag2Node = doc.CreateElement("Richtbetrag");
                WeinbauNode.AppendChild(Richtbetrag2Node);

                XmlNode Ertragsrebflaeche2Node = doc.CreateElement("Ertragsrebflaeche");
                Richtbetrag2Node.AppendChild(Ertragsrebflaeche2Node);

                // Ertragsrebflaeche interleaves three keys per occurrence in the listed order.
                Set3TagAndAttribute(doc, euer, ref Ertragsrebflaeche2Node, "E6700601", "E6700602", "E6700603");

                XmlNode Most_Fass_FlascheNode = doc.CreateElement("Most_Fass_Flasche");
                WeinbauNode.AppendChild(Most_Fass_FlascheNode);

                XmlNode Richtbetrag_MostNode = doc.CreateElement("Richtbetrag_Most");
                Most_Fass_FlascheNode.AppendChild(Richtbetrag_MostNode);

                // In these Richtbetrag groups the keys are listed as …03, …01, …02. That list
                // order, not numeric order, is the per-occurrence output order.
                Set3TagAndAttribute(doc, euer, ref Richtbetrag_MostNode, "E6700703", "E6700701", "E6700702");

                XmlNode Richbetrag_Most_zu_FassNode = doc.CreateElement("Richbetrag_Most_zu_Fass");
                Most_Fass_FlascheNode.AppendChild(Richbetrag_Most_zu_FassNode);

                Set3TagAndAttribute(doc, euer, ref Richbetrag_Most_zu_FassNode, "E6700803", "E6700801", "E6700802");

                XmlNode Richtbetrag_Fass_zu_FlascheNode = doc.CreateElement("Richtbetrag_Fass_zu_Flasche");
                Most_Fass_FlascheNode.AppendChild(Richtbetrag_Fass_zu_FlascheNode);

                Set3TagAndAttribute(doc, euer, ref Richtbetrag_Fass_zu_FlascheNode, "E6700903", "E6700901", "E6700902");

                XmlNode Richtbetrag_FlascheNode = doc.CreateElement("Richtbetrag_Flasche");
                Most_Fass_FlascheNode.AppendChild(Richtbetrag_FlascheNode);

                Set3TagAndAttribute(doc, euer, ref Richtbetrag_FlascheNode, "E6701003", "E6701001", "E6701002");

                XmlNode Richtbetrag_andere_FlaschenNode = doc.CreateElement("Richtbetrag_andere_Flaschen");
                Most_Fass_FlascheNode.AppendChild(Richtbetrag_andere_FlaschenNode);

                // Richtbetrag_andere_Flaschen lists its keys in ascending order, unlike the four
                // groups above it.
                Set3TagAndAttribute(doc, euer, ref Richtbetrag_andere_FlaschenNode, "E6701004", "E6701005", "E6701006");

                XmlNode GesamtSum5Node = doc.CreateElement("GesamtSum");
                WeinbauNode.AppendChild(GesamtSum5Node);

                SetTagAndAttribute(doc, euer, ref GesamtSum5Node, "E6701101");

                XmlNode Forst_BAus_P51Node = doc.CreateElement("Forst_BAus_P51");
                LuFNode.AppendChild(Forst_BAus_P51Node);

                // Forst_BAus_P51 first receives bare E6701201 elements and then its Holz_Stamm,
                // Holz_eingeschlagen and GesamtSum subgroups.
                SetTagAndAttribute(doc, euer, ref Forst_BAus_P51Node, "E6701201");

                XmlNode Holz_StammNode = doc.CreateElement("Holz_Stamm");
                Forst_BAus_P51Node.AppendChild(Holz_StammNode);

                Set2TagAndAttribute(doc, euer, ref Holz_StammNode, "E6701301", "E6701302");

                XmlNode Holz_eingeschlagenNode = doc.CreateElement("Holz_eingeschlagen");
                Forst_BAus_P51Node.AppendChild(Holz_eingeschlagenNode);

                Set2TagAndAttribute(doc, euer, ref Holz_eingeschlagenNode, "E6701401", "E6701402");

                // GesamtSum5Node is reused for a new GesamtSum under Forst_BAus_P51. The one under
                // Weinbau stays in place.
                GesamtSum5Node = doc.CreateElement("GesamtSum");
                Forst_BAus_P51Node.AppendChild(GesamtSum5Node);

                SetTagAndAttribute(doc, euer, ref GesamtSum5Node, "E6701501");


                // Vorsatz is filled with the overload that takes a caller-made element. The
                // element names are fixed here, while the field keys are dotted names such as
                // Vorsatz.StNr.
                XmlNode VorsatzNode = doc.CreateElement("Vorsatz");
                E77Node.AppendChild(VorsatzNode);
                SetTagAndAttribute(doc, euer, ref VorsatzNode, doc.CreateElement("Unterfallart"), "Vorsatz.Unterfallart");
                SetTagAndAttribute(doc, euer, ref VorsatzNode, doc.CreateElement("Vorgang"), "Vorsatz.Vorgang");
                SetTagAndAttribute(doc, euer, ref VorsatzNode, doc.CreateElement("StNr"), "Vorsatz.StNr");

                SetTagAndAttribute(doc, euer, ref VorsatzNode, doc.CreateElement("Ordnungsbegriff"), "Vorsatz.Ordnungsbegriff");
                SetTagAndAttribute(doc, euer, ref VorsatzNode, doc.CreateElement("ID"), "Vorsatz.ID");
                SetTagAndAttribute(doc, euer, ref VorsatzNode, doc.CreateElement("IDEhefrau"), "Vorsatz.IDEhefrau");
                SetTagAndAttribute(doc, euer, ref VorsatzNode, doc.CreateElement("Zeitraum"), "Vorsatz.Zeitraum");
                SetTagAndAttribute(doc, euer, ref VorsatzNode, doc.CreateElement("AbsName"), "Vorsatz.AbsName");
                SetTagAndAttribute(doc, euer, ref VorsatzNode, doc.CreateElement("AbsStr"), "Vorsatz.AbsStr");
                SetTagAndAttribute(doc, euer, ref VorsatzNode, doc.CreateElement("AbsPlz"), "Vorsatz.AbsPlz");
                SetTagAndAttribute(doc, euer, ref VorsatzNode, doc.CreateElement("AbsOrt"), "Vorsatz.AbsOrt");
                SetTagAndAttribute(doc, euer, ref VorsatzNode, doc.CreateElement("Copyright"), "Vorsatz.Copyright");
                SetTagAndAttribute(doc, euer, ref VorsatzNode, doc.CreateElement("TeleNummer"), "Vorsatz.TeleNummer");
                SetTagAndAttribute(doc, euer, ref VorsatzNode, doc.CreateElement("OrdNrArt"), "Vorsatz.OrdNrArt");

                // Rueckuebermittlung is nested inside Vorsatz, and its keys carry the
                // Rueckuebermittlung prefix instead of Vorsatz.
                XmlNode RueckuebermittlungNode = doc.CreateElement("Rueckuebermittlung");
                VorsatzNode.AppendChild(RueckuebermittlungNode);
                SetTagAndAttribute(doc, euer, ref RueckuebermittlungNode, doc.CreateElement("Bescheid"), "Rueckuebermittlung.Bescheid");
                SetTagAndAttribute(doc, euer, ref RueckuebermittlungNode, doc.CreateElement("ArtRueckuebermittlung"), "Rueckuebermittlung.ArtRueckuebermittlung");
                SetTagAndAttribute(doc, euer, ref RueckuebermittlungNode, doc.CreateElement("SchluesselRueckuebermittlung"), "Rueckuebermittlung.SchluesselRueckuebermittlung");
                SetTagAndAttribute(doc, euer, ref RueckuebermittlungNode, doc.CreateElement("AdresseRueckuebermittlung"), "Rueckuebermittlung.AdresseRueckuebermittlung");
            }

            // Pruning and serialisation happen once, after every block has been built.
            if (doc.InnerXml.Length > 0)
            {
                // RemoveEmptyNodes must run before InnerXml is read. Otherwise every unused
                // wrapper and every Sum element appended by SetEinzSum would appear as an empty
                // tag.
                RemoveEmptyNodes(doc);
                _xmlString = doc.InnerXml;
                // Only the character count is logged, not the XML content.
                TraceLog.Debug($"EUER DatenXml: {_xmlString.Length} Zeichen");
                // The return value is true only when the pruned document serialises to a non-empty
                // string.
                if (!string.IsNullOrEmpty(_xmlString))
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Deletes every element that has no child nodes of any kind, and repeats this six times.
        /// Removing leaves can empty their parent, so a chain of n empty wrappers needs n passes.
        /// For example, an empty Geschenke goes in pass 1, Nicht_abziehbar in pass 2 and
        /// Beschr_abziehbar in pass 3. Attributes do not count as content, so an element with
        /// attributes but no children is removed too. Chains deeper than six empty levels keep
        /// their upper levels.
        /// </summary>
        private void RemoveEmptyNodes(XmlDocument doc)
        {
            for (int i = 1; i <= 6; i++)
            {
                XmlNodeList nl = doc.SelectNodes("//*[not(node())]");
                // Removal runs from the last match to the first, so deleting a node does not shift
                // the positions of matches that have not been processed yet.
                for (int j = (nl.Count - 1); j >= 0; j--)
                {
                    nl[j].ParentNode.RemoveChild(nl[j]);
                }
            }
        }
        /// <summary>
        /// Creates the document with a UTF-8 XML declaration, followed by the Elster root element
        /// carrying the fixed elsterxml v11 namespace as a plain xmlns attribute. The declaration
        /// comes back as node, and the root as elsterNode.
        /// </summary>
        private static void Header(out XmlDocument doc, out XmlNode node, out XmlNode elsterNode)
        {
            doc = new XmlDocument();

            node = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc.AppendChild(node);

            elsterNode = doc.CreateElement("Elster");
            XmlAttribute xmlns = doc.CreateAttribute("xmlns");
            xmlns.Value = "http://www.elster.de/elsterxml/schema/v11";
            elsterNode.Attributes.Append(xmlns);
            doc.AppendChild(elsterNode);
        }

        /// <summary>
        /// Writes the NutzdatenHeader element for one block and returns nutzdatenBlockNode
        /// unchanged. The header is passed with the block node to SetAttributValue along with the
        /// version attribute (default "11"). It is then filled with NutzdatenTicket, Empfaenger (id
        /// default "F", text default "BF"), Hersteller, DatenLieferant and, when present, Zusatz.
        /// On return, node is the Empfaenger element and count is the first empty Info occurrence.
        /// </summary>
        private XmlNode NutzdatenHeader(out int count, XmlDocument doc, out XmlNode node, out string info, XmlNode nutzdatenBlockNode, NutzdatenHeader nutzdatenHeader)
        {
            XmlNode nutzdatenHeaderNode = doc.CreateElement("NutzdatenHeader");

            SetAttributValue(ref nutzdatenBlockNode, ref nutzdatenHeaderNode, doc.CreateAttribute("version"),
                nutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften["version"].Wert, "11");

            SetTagValue(ref nutzdatenHeaderNode, doc.CreateElement("NutzdatenTicket"), nutzdatenHeader.Felder["NutzdatenTicket"].Wert, null);

            node = doc.CreateElement("Empfaenger");

            SetAttributValue(ref nutzdatenHeaderNode, ref node, doc.CreateAttribute("id"), nutzdatenHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert, "F");

            // Empfaenger gets its text through SetTagValue and then an explicit AppendChild. If
            // the node is already a child by then, AppendChild first removes it and re-adds it at
            // the end, so it appears only once.
            SetTagValue(ref nutzdatenHeaderNode, node, nutzdatenHeader.Felder["Empfaenger"].Wert, "BF");


            nutzdatenHeaderNode.AppendChild(node);

            XmlNode hersteller = doc.CreateElement("Hersteller");

            // Hersteller is appended before its ProduktName and ProduktVersion children are added.
            // It therefore precedes DatenLieferant in the header.
            nutzdatenHeaderNode.AppendChild(hersteller);

            SetTagValue(ref hersteller, doc.CreateElement("ProduktName"), nutzdatenHeader.Felder["Hersteller.ProduktName"].Wert, null);
            SetTagValue(ref hersteller, doc.CreateElement("ProduktVersion"), nutzdatenHeader.Felder["Hersteller.ProduktVersion"].Wert, null);

            SetTagValue(ref nutzdatenHeaderNode, doc.CreateElement("DatenLieferant"), nutzdatenHeader.Felder["DatenLieferant"].Wert, null);
            info  = "Info";
            count = 1;
            // Zusatz is created only when Info occurrence 1 has a value, so this method never
            // emits an empty Zusatz.
            if (!string.IsNullOrEmpty(nutzdatenHeader.Felder[info, count].Wert))
            {
                XmlNode zusatz = doc.CreateElement("Zusatz");
                nutzdatenHeaderNode.AppendChild(zusatz);
                // Occurrences are read from 1 upward until the first empty one, with no fixed
                // upper limit. With Info values at 1 and 2 and none at 3, two Info elements are
                // written and count ends at 3. A gap stops the walk, so a value at 4 after an
                // empty 3 is never read.
                while (!string.IsNullOrEmpty(nutzdatenHeader.Felder[info, count].Wert))
                {
                    SetTagValue(ref zusatz, doc.CreateElement("Info"), nutzdatenHeader.Felder[info, count].Wert, null);
                    count++;
                }
            }

            return nutzdatenBlockNode;
        }

        /// <summary>
        /// Writes the TransferHeader element from _elster.TransferHeader and returns elsterNode
        /// unchanged. The defaults handed to CommonMethods are: version "11", Verfahren
        /// "ElsterErklaerung", DatenArt "EUER", Vorgang "send-Auth", Verschluesselung
        /// "CMSEncryptedData" and Kompression "GZIP". The other fields have no default. The Info
        /// walk at the end follows the same rules as in NutzdatenHeader.
        /// </summary>
        private XmlNode TransferHeader(out int count, XmlDocument doc, XmlNode elsterNode, out string info)
        {
            // This is the first place CreateXMLV5 dereferences _elster, so Elster must be assigned
            // before that call.
            TransferHeader transferHeader = _elster.TransferHeader;
            XmlNode        transferNode   = doc.CreateElement("TransferHeader");

            SetAttributValue(ref elsterNode, ref transferNode, doc.CreateAttribute("version"), transferHeader.Felder["TransferHeader"].Eigenschaften["version"].Wert, "11");

            SetTagValue(ref transferNode, doc.CreateElement("Verfahren"), transferHeader.Felder["Verfahren"].Wert, "ElsterErklaerung");
            SetTagValue(ref transferNode, doc.CreateElement("DatenArt"), transferHeader.Felder["Datenart"].Wert, "EUER");
            SetTagValue(ref transferNode, doc.CreateElement("Vorgang"), transferHeader.Felder["Vorgang"].Wert, "send-Auth");
            SetTagValue(ref transferNode, doc.CreateElement("Testmerker"), transferHeader.Felder["Testmerker"].Wert, null);

            // SigUser and its Sig child receive no value here. Like any element without child
            // nodes, they are subject to RemoveEmptyNodes.
            XmlNode node    = doc.CreateElement("SigUser");
            XmlNode sigNode = doc.CreateElement("Sig");
            node.AppendChild(sigNode);

            transferNode.AppendChild(node);
            SetTagValue(ref transferNode, doc.CreateElement("HerstellerID"), transferHeader.Felder["HerstellerID"].Wert, null);
            SetTagValue(ref transferNode, doc.CreateElement("DatenLieferant"), transferHeader.Felder["DatenLieferant"].Wert, null);

            // Datei is appended to the transfer header before its three children are written, so
            // it precedes VersionClient and Zusatz.
            XmlNode datei = doc.CreateElement("Datei");
            transferNode.AppendChild(datei);

            SetTagValue(ref datei, doc.CreateElement("Verschluesselung"), transferHeader.Felder["Datei.Verschluesselung"].Wert, "CMSEncryptedData");
            SetTagValue(ref datei, doc.CreateElement("Kompression"), transferHeader.Felder["Datei.Kompression"].Wert, "GZIP");
            SetTagValue(ref datei, doc.CreateElement("TransportSchluessel"), transferHeader.Felder["Datei.TransportSchluessel"].Wert, null);

            SetTagValue(ref transferNode, doc.CreateElement("VersionClient"), transferHeader.Felder["VersionClient"].Wert, null);
            info  = "Info";
            count = 1;
            if (!string.IsNullOrEmpty(transferHeader.Felder[info, count].Wert))
            {
                XmlNode zusatz = doc.CreateElement("Zusatz");
                transferNode.AppendChild(zusatz);
                while (!string.IsNullOrEmpty(transferHeader.Felder[info, count].Wert))
                {
                    SetTagValue(ref zusatz, doc.CreateElement("Info"), transferHeader.Felder[info, count].Wert, null);
                    count++;
                }
            }

            return elsterNode;
        }

        /// <summary>
        /// Writes one child element with its value and alias attribute and returns SetTagValue's
        /// result. It returns false and does nothing when either node is null, or when the value
        /// and its default are both null or empty. Otherwise the tag is written first and then the
        /// attribute, and the attribute call's result is not part of the return value.
        /// </summary>
        private bool SetTagAttributeValue(ref XmlNode parentNode, XmlNode childNode, string tagValue, string tagDefaultValue, XmlAttribute attribute, string attributeValue, string attributeDefaultValue, int count = 1)
        {
            bool result = false;
            if (parentNode != null && childNode != null)
            {
                if (!string.IsNullOrEmpty(tagValue) || !string.IsNullOrEmpty(tagDefaultValue))
                {
                    result = SetTagValue(ref parentNode, childNode, tagValue, tagDefaultValue);
                    SetAttributValue(ref parentNode, ref childNode, attribute, attributeValue, attributeDefaultValue);
                }
            }

            return result;
        }

        /// <summary>
        /// Thin wrapper over CommonMethods.SetAttributValue. Both nodes are passed by ref, so the
        /// helper can replace either reference the caller holds.
        /// </summary>
        private bool SetAttributValue(ref XmlNode parentNode, ref XmlNode childNode, XmlAttribute attribute, string attributeValue, string defaultValue)
        {
            return _commonMethods.SetAttributValue(ref parentNode, ref childNode, attribute, attributeValue, defaultValue);
        }

        /// <summary>
        /// Thin wrapper over CommonMethods.SetTagValue. The last argument is the default value
        /// handed to it.
        /// </summary>
        private bool SetTagValue(ref XmlNode parentNode, XmlNode childNode, string tagValue, string defaultValue)
        {
            return _commonMethods.SetTagValue(ref parentNode, childNode, tagValue, defaultValue);
        }

        /// <summary>
        /// Writes every filled occurrence of one key as a separate element, named after the key,
        /// directly under parentNode. Occurrences are read from 1, and the walk stops at the first
        /// empty one or after 99. With values at 1 and 2 and none at 3, two elements are written,
        /// and a value after an empty occurrence is never reached.
        /// </summary>
        private void SetTagAndAttribute(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1)
        {
            for (int i = 1; i <= 99; i++)
            {
                if (string.IsNullOrEmpty( euer.Felder[einzKz1, i].Wert))
                {
                    break;
                }
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert, null);
            }
        }

        /// <summary>
        /// Same occurrence walk as the overload above, but the caller supplies the element. Its
        /// name can therefore differ from the field key, as with element StNr for key Vorsatz.StNr,
        /// and the same node object is handed over for every occurrence.
        /// </summary>
        private void SetTagAndAttribute(XmlDocument doc, EUER euer, ref XmlNode parentNode, XmlNode childNode, string einzKz1)
        {
            for (int i = 1; i <= 99; i++)
            {
                if (string.IsNullOrEmpty( euer.Felder[einzKz1, i].Wert))
                {
                    break;
                }
                SetTagAttributeValue(ref parentNode, childNode, euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert, null);
            }
        }

        /// <summary>
        /// Writes two keys per occurrence, interleaved directly under parentNode: occurrence 1 of
        /// key 1, occurrence 1 of key 2, then occurrence 2, and so on. The walk continues while
        /// either key has a value, up to 99, and SetTagAttributeValue skips the empty one in a row.
        /// Example: key 1 filled at 1 and key 2 filled at 1 and 2 gives key1, key2, key2.
        /// </summary>
        private void Set2TagAndAttribute(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2)
        {
            for (int i = 1; i <= 99; i++)
            {
                if (string.IsNullOrEmpty( euer.Felder[einzKz1, i].Wert) && string.IsNullOrEmpty( euer.Felder[einzKz2, i].Wert))
                {
                    break;
                }
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz2), euer.Felder[einzKz2, i].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder[einzKz2, i].Eigenschaften["alias"].Wert, null);
            }
        }

        /// <summary>
        /// Same interleaved walk as Set2TagAndAttribute with three keys. A row stops the walk only
        /// when all three values at that occurrence are empty.
        /// </summary>
        private void Set3TagAndAttribute(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2, string einzKz3)
        {
            for (int i = 1; i <= 99; i++)
            {
                if (string.IsNullOrEmpty( euer.Felder[einzKz1, i].Wert) && string.IsNullOrEmpty( euer.Felder[einzKz2, i].Wert) && string.IsNullOrEmpty( euer.Felder[einzKz3, i].Wert))
                {
                    break;
                }
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz2), euer.Felder[einzKz2, i].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder[einzKz2, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz3), euer.Felder[einzKz3, i].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder[einzKz3, i].Eigenschaften["alias"].Wert, null);
            }
        }
        /// <summary>
        /// Same interleaved walk with four keys, capped at 99 occurrences.
        /// </summary>
        private void Set4TagAndAttribute(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2, string einzKz3, string einzKz4)
        {
            for (int i = 1; i <= 99; i++)
            {
                if (string.IsNullOrEmpty( euer.Felder[einzKz1, i].Wert) && string.IsNullOrEmpty( euer.Felder[einzKz2, i].Wert) && string.IsNullOrEmpty( euer.Felder[einzKz3, i].Wert) && string.IsNullOrEmpty( euer.Felder[einzKz4, i].Wert))
                {
                    break;
                }
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz2), euer.Felder[einzKz2, i].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder[einzKz2, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz3), euer.Felder[einzKz3, i].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder[einzKz3, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz4), euer.Felder[einzKz4, i].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder[einzKz4, i].Eigenschaften["alias"].Wert, null);
            }
        }

        /// <summary>
        /// Same interleaved walk with six keys. The walk ends only at an occurrence where all six
        /// values are empty.
        /// </summary>
        private void Set6TagAndAttribute(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2, string einzKz3, string einzKz4, string einzKz5, string einzKz6)
        {
            for (int i = 1; i <= 99; i++)
            {
                if (string.IsNullOrEmpty( euer.Felder[einzKz1, i].Wert) &&
                    string.IsNullOrEmpty( euer.Felder[einzKz2, i].Wert) &&
                    string.IsNullOrEmpty( euer.Felder[einzKz3, i].Wert) &&
                    string.IsNullOrEmpty( euer.Felder[einzKz4, i].Wert) &&
                    string.IsNullOrEmpty( euer.Felder[einzKz5, i].Wert) &&
                    string.IsNullOrEmpty( euer.Felder[einzKz6, i].Wert))
                {
                    break;
                }
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz2), euer.Felder[einzKz2, i].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder[einzKz2, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz3), euer.Felder[einzKz3, i].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder[einzKz3, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz4), euer.Felder[einzKz4, i].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder[einzKz4, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz5), euer.Felder[einzKz5, i].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder[einzKz5, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz6), euer.Felder[einzKz6, i].Wert, null, doc.CreateAttribute("alias"),
                    euer.Felder[einzKz6, i].Eigenschaften["alias"].Wert, null);
            }
        }

        /// <summary>
        /// Builds a group of Einz rows followed by one Sum. For each occurrence from 1 to 99 where
        /// either row key has a value, a new Einz is appended and the non-empty row values go into
        /// it. The total is read once through the single-key indexer, and Sum is added only when it
        /// has a value. A group with no rows and no total adds nothing, leaving its wrapper for
        /// RemoveEmptyNodes.
        /// </summary>
        private void Set2Einz1Sum(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2, string sumKz)
        {
            for (int i = 1; i <= 99; i++)
            {
                if (string.IsNullOrEmpty( euer.Felder[einzKz1, i].Wert) && string.IsNullOrEmpty( euer.Felder[einzKz2, i].Wert))
                {
                    break;
                }
                // The Einz is appended before its contents are written. The check above guarantees
                // that this row has at least one non-empty value.
                XmlNode node = doc.CreateElement("Einz");
                parentNode.AppendChild(node);
                SetTagAttributeValue(ref node, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"),
                        euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref node, doc.CreateElement(einzKz2), euer.Felder[einzKz2, i].Wert, null, doc.CreateAttribute("alias"),
                        euer.Felder[einzKz2, i].Eigenschaften["alias"].Wert, null);
            }

            // The total has no occurrence number, so a group carries at most one Sum with one
            // total element.
            if (!string.IsNullOrEmpty( euer.Felder[sumKz].Wert))
            {
                XmlNode node = doc.CreateElement("Sum");
                parentNode.AppendChild(node);
                SetTagAttributeValue(ref node, doc.CreateElement(sumKz), euer.Felder[sumKz].Wert, null, doc.CreateAttribute("alias"),
                        euer.Felder[sumKz].Eigenschaften["alias"].Wert, null);
            }
        }
        /// <summary>
        /// Same row handling as Set2Einz1Sum, with three row keys. The Sum depends on the first
        /// total only: it is created when sumKz1 has a value, and sumKz2 is added only in that
        /// case, so a value held only by sumKz2 is not written.
        /// </summary>
        private void Set3Einz2Sum(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2, string einzKz3, string sumKz1, string sumKz2)
        {
            for (int i = 1; i <= 99; i++)
            {
                if (string.IsNullOrEmpty( euer.Felder[einzKz1, i].Wert) && string.IsNullOrEmpty( euer.Felder[einzKz2, i].Wert) && string.IsNullOrEmpty( euer.Felder[einzKz3, i].Wert))
                {
                    break;
                }
                XmlNode node = doc.CreateElement("Einz");
                parentNode.AppendChild(node);
                SetTagAttributeValue(ref node, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"),
                        euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref node, doc.CreateElement(einzKz2), euer.Felder[einzKz2, i].Wert, null, doc.CreateAttribute("alias"),
                        euer.Felder[einzKz2, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref node, doc.CreateElement(einzKz3), euer.Felder[einzKz3, i].Wert, null, doc.CreateAttribute("alias"),
                        euer.Felder[einzKz3, i].Eigenschaften["alias"].Wert, null);
            }

            if (!string.IsNullOrEmpty( euer.Felder[sumKz1].Wert))
            {
                XmlNode node = doc.CreateElement("Sum");
                parentNode.AppendChild(node);
                SetTagAttributeValue(ref node, doc.CreateElement(sumKz1), euer.Felder[sumKz1].Wert, null, doc.CreateAttribute("alias"),
                        euer.Felder[sumKz1].Eigenschaften["alias"].Wert, null);

                if (!string.IsNullOrEmpty( euer.Felder[sumKz2].Wert))
                {
                    SetTagAttributeValue(ref node, doc.CreateElement(sumKz2), euer.Felder[sumKz2].Wert, null, doc.CreateAttribute("alias"),
                        euer.Felder[sumKz2].Eigenschaften["alias"].Wert, null);
                }
            }
        }

        /// <summary>
        /// Four row keys per Einz and one total in Sum. Rows end at the first occurrence where all
        /// four values are empty, capped at 99.
        /// </summary>
        private void Set4Einz1Sum(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2, string einzKz3, string einzKz4, string sumKz1)
        {
            for (int i = 1; i <= 99; i++)
            {
                if (string.IsNullOrEmpty( euer.Felder[einzKz1, i].Wert) && string.IsNullOrEmpty( euer.Felder[einzKz2, i].Wert) && string.IsNullOrEmpty( euer.Felder[einzKz3, i].Wert) && string.IsNullOrEmpty( euer.Felder[einzKz4, i].Wert))
                {
                    break;
                }
                XmlNode node = doc.CreateElement("Einz");
                parentNode.AppendChild(node);
                SetTagAttributeValue(ref node, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"),
                        euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref node, doc.CreateElement(einzKz2), euer.Felder[einzKz2, i].Wert, null, doc.CreateAttribute("alias"),
                        euer.Felder[einzKz2, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref node, doc.CreateElement(einzKz3), euer.Felder[einzKz3, i].Wert, null, doc.CreateAttribute("alias"),
                        euer.Felder[einzKz3, i].Eigenschaften["alias"].Wert, null);
                SetTagAttributeValue(ref node, doc.CreateElement(einzKz4), euer.Felder[einzKz4, i].Wert, null, doc.CreateAttribute("alias"),
                        euer.Felder[einzKz4, i].Eigenschaften["alias"].Wert, null);
            }

            if (!string.IsNullOrEmpty( euer.Felder[sumKz1].Wert))
            {
                XmlNode node = doc.CreateElement("Sum");
                parentNode.AppendChild(node);
                SetTagAttributeValue(ref node, doc.CreateElement(sumKz1), euer.Felder[sumKz1].Wert, null, doc.CreateAttribute("alias"),
                        euer.Felder[sumKz1].Eigenschaften["alias"].Wert, null);
            }
        }
        
        /// <summary>
        /// Array-driven form of the Einz/Sum group for any number of row and total keys. For each
        /// occurrence the row keys are tried in array order, and the Einz is attached on the first
        /// non-empty value. The Sum element is appended unconditionally and filled with the
        /// non-empty totals in sumList order, so an empty Sum is left for RemoveEmptyNodes.
        /// </summary>
        private void SetEinzSum(XmlDocument doc, EUER euer, ref XmlNode parentNode, string[] einzList,
            string[] sumList)
        {
            for (int i = 1; i <= 99; i++)
            {
                // A fresh Einz is created for every occurrence but only attached once a value is
                // found. An unattached one is simply dropped.
                XmlNode node  = doc.CreateElement("Einz");
                bool    found = false;
                bool    added = false;
                foreach (string einzKz in einzList)
                {
                    if (!string.IsNullOrEmpty( euer.Felder[einzKz, i].Wert))
                    {
                        if (!added)
                        {
                            parentNode.AppendChild(node);
                            added = true;
                        }
                        SetTagAttributeValue(ref node, doc.CreateElement(einzKz), euer.Felder[einzKz, i].Wert, null, doc.CreateAttribute("alias"),
                            euer.Felder[einzKz, i].Eigenschaften["alias"].Wert, null);
                        found = true;
                    }
                }

                if (!found)
                {
                    // Setting i to 100 ends the loop, because the increment makes it 101, past the
                    // bound of 99. The current row is the first with no values at all, so later
                    // occurrences are not read.
                    i = 100;
                }
            }

            XmlNode node2 = doc.CreateElement("Sum");
            parentNode.AppendChild(node2);
            // Totals are read through the single-key indexer, so each total key yields at most one
            // element inside the Sum.
            foreach (string sumKz in sumList)
            {
                if (!string.IsNullOrEmpty( euer.Felder[sumKz].Wert))
                {
                    SetTagAttributeValue(ref node2, doc.CreateElement(sumKz), euer.Felder[sumKz].Wert, null, doc.CreateAttribute("alias"),
                        euer.Felder[sumKz].Eigenschaften["alias"].Wert, null);
                }
            }
        }

        
        /// <summary>
        /// Must be assigned before CreateXMLV5. It supplies the transfer header and every Nutzdaten
        /// block.
        /// </summary>
        public ElsterLib Elster
        {
            get => _elster;
            set => _elster = value;
        }

        /// <summary>
        /// Holds the text produced by CreateXMLV5. A value assigned here is overwritten by the next
        /// CreateXMLV5 call.
        /// </summary>
        public string XMLString
        {
            set => _xmlString = value;
            get => _xmlString;
        }

        /// <summary>
        /// Read only while the E77 attributes are written, so changing it after CreateXMLV5 does
        /// not alter XMLString.
        /// </summary>
        public string TaxYear
        {
            get => _taxYear;
            set => _taxYear = value;
        }
    }
}
