/*
 * Builds an ELSTER data XML string from the field values held in an ElsterLib object and stores it
 * in XMLString. CreateXMLV3 creates the document and its root through Header and adds the
 * TransferHeader. It then writes one Nutzdatenblock per data-part entry, filling its E77 element
 * group by group from the EUER stored under key "1". The SetXxx helpers read indexed Felder values
 * and pass each leaf to SetTagAttributeValue, which hands the work to CommonMethods. Wrappers are
 * created whether or not they get content, so RemoveEmptyNodes prunes the tree before the XML is
 * read.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Callers work with this class through the Elster and TaxYear inputs, the CreateXMLV3 call and
    /// the XMLString result. ComVisible(false) keeps it hidden from COM clients even if the
    /// assembly exposes other types.
    /// </summary>
    [ComVisible(false)]
    public class EinnahmeueberschussrechnungV3
    {
        /// <summary>
        /// Created once in the constructor and never replaced. Every tag and attribute write in
        /// this class ends up in this object through the SetTagValue and SetAttributValue wrappers,
        /// so building XML depends on it.
        /// </summary>
        private CommonMethods _commonMethods;
        /// <summary>
        /// Source of every value written: TransferHeader reads its TransferHeader part and
        /// CreateXMLV3 walks its Datenteil. It is only assigned through the Elster property, so
        /// calling CreateXMLV3 before setting it dereferences null and throws a
        /// NullReferenceException inside TransferHeader.
        /// </summary>
        private ElsterLib _elster;
        /// <summary>
        /// Receives the pruned InnerXml of the last document built by CreateXMLV3, declaration
        /// included. The XMLString property both exposes and can overwrite it, so its value is not
        /// guaranteed to come from CreateXMLV3.
        /// </summary>
        private string _xmlString;
        /// <summary>
        /// Appended verbatim to the E77 namespace default and also used as the E77 version default.
        /// If it is still null, string concatenation treats it as empty, so the namespace default
        /// ends in "v" and the version default is null.
        /// </summary>
        private string _taxYear;

        /// <summary>
        /// Only the helper object is created; Elster and TaxYear stay null until the caller assigns
        /// them through their properties before CreateXMLV3 runs.
        /// </summary>
        public EinnahmeueberschussrechnungV3()
        {
            _commonMethods = new CommonMethods();
        }

        /// <summary>
        /// Returns true when a non-empty XML string was stored in _xmlString; otherwise false and
        /// _xmlString keeps its previous value. Each leaf element's text is a Felder entry's Wert
        /// and its alias attribute is that entry's Eigenschaften["alias"].Wert, copied as strings
        /// without conversion. Output order is call order, because every helper appends children to
        /// its parent as it goes.
        /// </summary>
        public bool CreateXMLV3()
        {
            bool result = false;

            // Placeholders for the out parameters of TransferHeader and NutzdatenHeader; those
            // methods overwrite them on every call and nothing below reads the results.
            int count = 0;
            string info = string.Empty;

            // Header creates a fresh XmlDocument, so each call to CreateXMLV3 starts from an empty
            // tree; node receives the XML declaration here and is later overwritten as a scratch
            // out parameter by NutzdatenHeader.
            Header(out XmlDocument doc, out XmlNode node, out XmlNode elsterNode);
            // TransferHeader returns the same root element it was given, so elsterNode still
            // points at Elster afterwards; it must run before DatenTeil is appended so the header
            // precedes the data part in document order.
            elsterNode = TransferHeader(out count, doc, elsterNode, out info);

            // A single DatenTeil collects all blocks; if NutzdatenBloecke is empty it stays
            // childless and is removed later by RemoveEmptyNodes, leaving only the root and
            // TransferHeader.
            XmlNode datenTeilNode = doc.CreateElement("DatenTeil");
            elsterNode.AppendChild(datenTeilNode);

            // One Nutzdatenblock is written per entry, each appended to DatenTeil before its
            // contents are built, so blocks appear in the enumeration order of NutzdatenBloecke.
            foreach (KeyValuePair<string, NutzdatenBlock> tmp in _elster.Datenteil.NutzdatenBloecke)
            {
                XmlNode block = doc.CreateElement("Nutzdatenblock");
                datenTeilNode.AppendChild(block);

                NutzdatenHeader header = tmp.Value.NutzdatenHeader;

                // NutzdatenHeader builds the header inside block and returns block itself, so the
                // reassignment keeps block pointing at the Nutzdatenblock and Nutzdaten, appended
                // next, follows the header.
                block = NutzdatenHeader(out count, doc, out node, out info, block, header);

                XmlNode nutzdatenNode = doc.CreateElement("Nutzdaten");
                block.AppendChild(nutzdatenNode);

                // Only the EUER stored under key "1" is read from each block; any further entries
                // in EUERen are not written to the XML.
                EUER euer = tmp.Value.Nutzdaten.EUERen["1"];

                // E77 is not attached with AppendChild in this method; it is passed as the child
                // with nutzdatenNode as the parent to SetAttributValue. It becomes the parent of
                // EUER, AVEUER, SZ, LuF and Vorsatz, which are appended to euerNode below.
                XmlNode euerNode = doc.CreateElement("E77");
                // The xmlns value comes from the E77 field's properties; the last argument, handed
                // to CommonMethods as the default, is the fixed namespace prefix followed by
                // TaxYear, so the default namespace follows the tax year without code changes.
                SetAttributValue(ref nutzdatenNode, ref euerNode, doc.CreateAttribute("xmlns"), euer.Felder["E77"].Eigenschaften["xmlns"].Wert, "http://finkonsens.de/elster/elstererklaerung/euer/e77/v" + _taxYear);
                // The version default is TaxYear itself, the same string that ends the namespace
                // default above, so the two defaults always agree.
                SetAttributValue(ref nutzdatenNode, ref euerNode, doc.CreateAttribute("version"), euer.Felder["E77"].Eigenschaften["version"].Wert, _taxYear);

                // EUER receives its groups in this fixed order: Abw_Zeitraum, Allg, BEin, BAus,
                // Ermittlung_Gewinn, Erg_Angabe, Zus_Angabe_EinzelUntern and Steuerberater.
                // AVEUER, SZ, LuF and Vorsatz are siblings of EUER under E77, not children of it.
                XmlNode eurNode = doc.CreateElement("EUER");
                euerNode.AppendChild(eurNode);

                XmlNode periodNode = doc.CreateElement("Abw_Zeitraum");
                eurNode.AppendChild(periodNode);
                // Non-indexed fields are read through Felder[code] without an index. Because the
                // tag default is null, SetTagAttributeValue passes the element on only when Wert
                // is non-empty; an empty value leaves the new element unattached and Abw_Zeitraum
                // may stay empty until pruning.
                SetTagAttributeValue(ref periodNode, doc.CreateElement("E6000302"), (euer.Felder["E6000302"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6000302"].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref periodNode, doc.CreateElement("E6000303"), (euer.Felder["E6000303"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6000303"].Eigenschaften["alias"].Wert));

                XmlNode generalNode = doc.CreateElement("Allg");
                eurNode.AppendChild(generalNode);
                // The Allg fields appear in the output in the order of these calls, not in numeric
                // order of their codes; for example E6000016 precedes E6000011. Moving a line
                // moves its element.
                SetTagAttributeValue(ref generalNode, doc.CreateElement("E6000016"), (euer.Felder["E6000016"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6000016"].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref generalNode, doc.CreateElement("E6000011"), (euer.Felder["E6000011"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6000011"].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref generalNode, doc.CreateElement("E6000023"), (euer.Felder["E6000023"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6000023"].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref generalNode, doc.CreateElement("E6000024"), (euer.Felder["E6000024"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6000024"].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref generalNode, doc.CreateElement("E6000025"), (euer.Felder["E6000025"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6000025"].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref generalNode, doc.CreateElement("E6000404"), (euer.Felder["E6000404"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6000404"].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref generalNode, doc.CreateElement("E6000026"), (euer.Felder["E6000026"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6000026"].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref generalNode, doc.CreateElement("E6000017"), (euer.Felder["E6000017"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6000017"].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref generalNode, doc.CreateElement("E6000602"), (euer.Felder["E6000602"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6000602"].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref generalNode, doc.CreateElement("E6000603"), (euer.Felder["E6000603"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6000603"].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref generalNode, doc.CreateElement("E6000604"), (euer.Felder["E6000604"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6000604"].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref generalNode, doc.CreateElement("E6000502"), (euer.Felder["E6000502"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6000502"].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref generalNode, doc.CreateElement("E6000019"), (euer.Felder["E6000019"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6000019"].Eigenschaften["alias"].Wert));

                #region BEin

                // Each BEin group first gets its container element and is then filled by
                // Set2Einz1Sum with two row codes and one sum code. A container whose rows and sum
                // are all empty is left childless and disappears in RemoveEmptyNodes.
                XmlNode beinNode = doc.CreateElement("BEin");
                eurNode.AppendChild(beinNode);

                XmlNode smallCompanyNode = doc.CreateElement("Kleinunternehmer");
                beinNode.AppendChild(smallCompanyNode);
                // Example: if E6000102 has values at indexes 1 and 2, E6000103 only at 1, and
                // E6000101 is set, Kleinunternehmer gets two Einz rows, the second holding only
                // E6000102, followed by one Sum holding E6000101. Index 3 is empty for both codes
                // and stops the loop.
                Set2Einz1Sum(doc, euer, ref smallCompanyNode, "E6000102", "E6000103", "E6000101");

                XmlNode notTaxableNode = doc.CreateElement("Umsatz_nicht_steuerbar");
                beinNode.AppendChild(notTaxableNode);
                Set2Einz1Sum(doc, euer, ref notTaxableNode, "E6000202", "E6000203", "E6000201");

                XmlNode landForestNode = doc.CreateElement("Land_Forst");
                beinNode.AppendChild(landForestNode);
                Set2Einz1Sum(doc, euer, ref landForestNode, "E6000304", "E6000305", "E6000301");

                XmlNode vatRequiredTaxedNode = doc.CreateElement("USt_StPflicht");
                beinNode.AppendChild(vatRequiredTaxedNode);
                Set2Einz1Sum(doc, euer, ref vatRequiredTaxedNode, "E6000402", "E6000403", "E6000401");

                XmlNode vatRequiredNotTaxedNode = doc.CreateElement("USt_StFrei");
                beinNode.AppendChild(vatRequiredNotTaxedNode);
                Set2Einz1Sum(doc, euer, ref vatRequiredNotTaxedNode, "E6000503", "E6000504", "E6000501");

                XmlNode vatRealizedFreeNode = doc.CreateElement("USt_Vereinnahmt_Unentgeltl");
                beinNode.AppendChild(vatRealizedFreeNode);
                Set2Einz1Sum(doc, euer, ref vatRealizedFreeNode, "E6000605", "E6000606", "E6000601");

                XmlNode vatRefundedNode = doc.CreateElement("USt_Erstattet_Verrechnet");
                beinNode.AppendChild(vatRefundedNode);
                Set2Einz1Sum(doc, euer, ref vatRefundedNode, "E6000702", "E6000703", "E6000701");

                XmlNode capitalAssetsNode = doc.CreateElement("Anlagevermoegen");
                beinNode.AppendChild(capitalAssetsNode);
                Set2Einz1Sum(doc, euer, ref capitalAssetsNode, "E6000802", "E6000803", "E6000801");

                XmlNode usageCarNode = doc.CreateElement("Nutzung_Priv_Kfz");
                beinNode.AppendChild(usageCarNode);
                Set2Einz1Sum(doc, euer, ref usageCarNode, "E6000902", "E6000903", "E6000901");

                XmlNode withdrawOtherNode = doc.CreateElement("Entnahme_Sonst");
                beinNode.AppendChild(withdrawOtherNode);
                Set2Einz1Sum(doc, euer, ref withdrawOtherNode, "E6001002", "E6001003", "E6001001");

                XmlNode additionalInformationNode = doc.CreateElement("Weitere_Angabe");
                beinNode.AppendChild(additionalInformationNode);
                // Weitere_Angabe under BEin takes two repeatable codes directly, with no Einz or
                // Sum wrappers; for each index both codes are written side by side, and writing
                // continues while either code still has a value.
                Set2TagAndAttribute(doc, euer, ref additionalInformationNode, "E6001101", "E6001201");

                #endregion

                #region BAus

                // BAus starts with three non-indexed fields placed directly inside it, ahead of
                // all grouped containers, because they are written before any container is
                // appended.
                XmlNode bausNode = doc.CreateElement("BAus");
                eurNode.AppendChild(bausNode);

                SetTagAttributeValue(ref bausNode, doc.CreateElement("E6002304"), (euer.Felder["E6002304"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6002304"].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref bausNode, doc.CreateElement("E6002402"), (euer.Felder["E6002402"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6002402"].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref bausNode, doc.CreateElement("E6002403"), (euer.Felder["E6002403"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6002403"].Eigenschaften["alias"].Wert));

                XmlNode waresAuxMaterialNode = doc.CreateElement("Ware_Rohstoff_Hilfsstoff");
                bausNode.AppendChild(waresAuxMaterialNode);
                Set2Einz1Sum(doc, euer, ref waresAuxMaterialNode, "E6001602", "E6001603", "E6001601");

                XmlNode outsourceNode = doc.CreateElement("Fremdleistung");
                bausNode.AppendChild(outsourceNode);
                Set2Einz1Sum(doc, euer, ref outsourceNode, "E6001702", "E6001703", "E6001701");

                XmlNode employeeNode = doc.CreateElement("Personal");
                bausNode.AppendChild(employeeNode);
                Set2Einz1Sum(doc, euer, ref employeeNode, "E6001802", "E6001803", "E6001801");

                XmlNode depreciationNode = doc.CreateElement("AfA");
                bausNode.AppendChild(depreciationNode);
                // AfA mixes four non-indexed fields with nested groups; these singles precede
                // Herabsetzung_P7g and the other nested containers in the output because they are
                // written first.
                SetTagAttributeValue(ref depreciationNode, doc.CreateElement("E6001901"), (euer.Felder["E6001901"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6001901"].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref depreciationNode, doc.CreateElement("E6002001"), (euer.Felder["E6002001"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6002001"].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref depreciationNode, doc.CreateElement("E6002101"), (euer.Felder["E6002101"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6002101"].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref depreciationNode, doc.CreateElement("E6002201"), (euer.Felder["E6002201"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6002201"].Eigenschaften["alias"].Wert));

                XmlNode downgradeP73Node = doc.CreateElement("Herabsetzung_P7g");
                depreciationNode.AppendChild(downgradeP73Node);
                Set2Einz1Sum(doc, euer, ref downgradeP73Node, "E6003105", "E6003106", "E6003102");

                XmlNode AssestLowQualityNode = doc.CreateElement("Wirtschaftsgut_geringwertig");
                depreciationNode.AppendChild(AssestLowQualityNode);
                Set2Einz1Sum(doc, euer, ref AssestLowQualityNode, "E6002302", "E6002303", "E6002301");

                // The variable is rebound to a new element; the Weitere_Angabe already under BEin
                // stays where it is, and this one nests inside AfA. The same rebinding happens
                // later for giftsNode, hospitalityNode, workRoomNode, otherNode, generalNode and
                // gesamtSumeNode.
                additionalInformationNode = doc.CreateElement("Weitere_Angabe");
                depreciationNode.AppendChild(additionalInformationNode);
                SetTagAttributeValue(ref additionalInformationNode, doc.CreateElement("E6003302"), (euer.Felder["E6003302"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6003302"].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref additionalInformationNode, doc.CreateElement("E6002401"), (euer.Felder["E6002401"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6002401"].Eigenschaften["alias"].Wert));

                // Raumkosten_u_sonst holds no values of its own and only nests four groups; if all
                // four turn out empty, pruning removes them on one pass and this container on the
                // next.
                XmlNode roomCostsOtherNode = doc.CreateElement("Raumkosten_u_sonst");
                bausNode.AppendChild(roomCostsOtherNode);

                XmlNode rentLeashNode = doc.CreateElement("Miete_Pacht");
                roomCostsOtherNode.AppendChild(rentLeashNode);
                Set2Einz1Sum(doc, euer, ref rentLeashNode, "E6003202", "E6003203", "E6003201");

                XmlNode DHHFNode = doc.CreateElement("DHHF");
                roomCostsOtherNode.AppendChild(DHHFNode);
                Set2Einz1Sum(doc, euer, ref DHHFNode, "E6003706", "E6003707", "E6003703");

                XmlNode otherExpensesNode = doc.CreateElement("Sonst_Aufw_betr_Grund");
                roomCostsOtherNode.AppendChild(otherExpensesNode);
                Set2Einz1Sum(doc, euer, ref otherExpensesNode, "E6003303", "E6003304", "E6003301");

                XmlNode ofWhichGroundNode = doc.CreateElement("Davon_Erhalt_Grundstueck");
                roomCostsOtherNode.AppendChild(ofWhichGroundNode);
                // Set2Einz1Sum always treats its third code argument as the sum and the first two
                // as row codes, whatever their numeric order, so swapping arguments would move a
                // value between Einz and Sum.
                Set2Einz1Sum(doc, euer, ref ofWhichGroundNode, "E6004013", "E6004014", "E6004015");

                // Sonst_unbeschraenkt gathers many Set2Einz1Sum groups plus one group holding a
                // single field; their order in the output is the order of the blocks below.
                XmlNode otherUnlimitedNode = doc.CreateElement("Sonst_unbeschraenkt");
                bausNode.AppendChild(otherUnlimitedNode);

                XmlNode communicationNode = doc.CreateElement("Kommunikation");
                otherUnlimitedNode.AppendChild(communicationNode);
                Set2Einz1Sum(doc, euer, ref communicationNode, "E6003902", "E6003903", "E6003901");

                XmlNode evaluationNode = doc.CreateElement("Auswertstaetigkeit");
                otherUnlimitedNode.AppendChild(evaluationNode);
                Set2Einz1Sum(doc, euer, ref evaluationNode, "E6004011", "E6004012", "E6004004");

                XmlNode advanceTrainingNode = doc.CreateElement("Fortbildung");
                otherUnlimitedNode.AppendChild(advanceTrainingNode);
                Set2Einz1Sum(doc, euer, ref advanceTrainingNode, "E6004009", "E6004010", "E6004003");

                XmlNode rechtsberatungNode = doc.CreateElement("Rechtsberatung_StB_Buchf");
                otherUnlimitedNode.AppendChild(rechtsberatungNode);
                Set2Einz1Sum(doc, euer, ref rechtsberatungNode, "E6004805", "E6004806", "E6004801");

                XmlNode rentLeashovableNode = doc.CreateElement("Miete_Leasing_bewegl_WG");
                otherUnlimitedNode.AppendChild(rentLeashovableNode);
                Set2Einz1Sum(doc, euer, ref rentLeashovableNode, "E6004311", "E6004312", "E6004304");

                XmlNode repairExpensesNode = doc.CreateElement("Erhaltungsaufwand");
                otherUnlimitedNode.AppendChild(repairExpensesNode);
                Set2Einz1Sum(doc, euer, ref repairExpensesNode, "E6004314", "E6004315", "E6004313");

                XmlNode contributionFeeSurchargeNode = doc.CreateElement("Beitrag_Gebuehr_Abgabe_Versicherung");
                otherUnlimitedNode.AppendChild(contributionFeeSurchargeNode);
                Set2Einz1Sum(doc, euer, ref contributionFeeSurchargeNode, "E6004403", "E6004404", "E6004402");

                XmlNode itNode = doc.CreateElement("EDV");
                otherUnlimitedNode.AppendChild(itNode);
                Set2Einz1Sum(doc, euer, ref itNode, "E6004406", "E6004407", "E6004405");

                XmlNode workEquipmentNode = doc.CreateElement("Arbeitsmittel");
                otherUnlimitedNode.AppendChild(workEquipmentNode);
                Set2Einz1Sum(doc, euer, ref workEquipmentNode, "E6004409", "E6004410", "E6004408");

                XmlNode wasteNode = doc.CreateElement("Abfall");
                otherUnlimitedNode.AppendChild(wasteNode);
                Set2Einz1Sum(doc, euer, ref wasteNode, "E6004412", "E6004413", "E6004411");

                XmlNode packingFreightNode = doc.CreateElement("Verpackung_Transport");
                otherUnlimitedNode.AppendChild(packingFreightNode);
                Set2Einz1Sum(doc, euer, ref packingFreightNode, "E6004415", "E6004416", "E6004414");

                XmlNode advertisementNode = doc.CreateElement("Werbung");
                otherUnlimitedNode.AppendChild(advertisementNode);
                Set2Einz1Sum(doc, euer, ref advertisementNode, "E6004502", "E6004503", "E6004501");

                XmlNode creditCaptailOwnerShipNode = doc.CreateElement("Schuldzins_AnlageVerm");
                otherUnlimitedNode.AppendChild(creditCaptailOwnerShipNode);
                Set2Einz1Sum(doc, euer, ref creditCaptailOwnerShipNode, "E6004203", "E6004204", "E6004202");

                XmlNode creditNode = doc.CreateElement("Schuldzins_Uebrige");
                otherUnlimitedNode.AppendChild(creditNode);
                Set2Einz1Sum(doc, euer, ref creditNode, "E6004309", "E6004310", "E6004303");

                XmlNode previousTaxNode = doc.CreateElement("Vorsteuer");
                otherUnlimitedNode.AppendChild(previousTaxNode);
                Set2Einz1Sum(doc, euer, ref previousTaxNode, "E6005003", "E6005004", "E6005001");

                XmlNode vatNode = doc.CreateElement("USt");
                otherUnlimitedNode.AppendChild(vatNode);
                Set2Einz1Sum(doc, euer, ref vatNode, "E6005103", "E6005104", "E6005101");

                XmlNode reverseHiddenReserveNode = doc.CreateElement("Rueckl_stille_Rerserve_Ausgleichsp");
                otherUnlimitedNode.AppendChild(reverseHiddenReserveNode);
                // This group holds a single non-indexed field directly, without Einz or Sum
                // wrappers, unlike its sibling groups.
                SetTagAttributeValue(ref reverseHiddenReserveNode, doc.CreateElement("E6005201"), (euer.Felder["E6005201"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6005201"].Eigenschaften["alias"].Wert));

                XmlNode deductibleOtherUnlimitedNode = doc.CreateElement("Sonst_unbeschr_abziehbar");
                otherUnlimitedNode.AppendChild(deductibleOtherUnlimitedNode);
                Set2Einz1Sum(doc, euer, ref deductibleOtherUnlimitedNode, "E6004902", "E6004903", "E6004901");

                // Beschr_abziehbar nests two containers, Nicht_abziehbar and Abziehbar, which
                // reuse element names such as Geschenke, Bewirtung, Arbeitszimmer and Sonst; only
                // the codes passed to Set2Einz1Sum tell the two sets apart.
                XmlNode limitedNode = doc.CreateElement("Beschr_abziehbar");
                bausNode.AppendChild(limitedNode);

                XmlNode notDeductibleNode = doc.CreateElement("Nicht_abziehbar");
                limitedNode.AppendChild(notDeductibleNode);

                XmlNode giftsNode = doc.CreateElement("Geschenke");
                notDeductibleNode.AppendChild(giftsNode);
                Set2Einz1Sum(doc, euer, ref giftsNode, "E6004005", "E6004006", "E6004001");

                XmlNode hospitalityNode = doc.CreateElement("Bewirtung");
                notDeductibleNode.AppendChild(hospitalityNode);
                Set2Einz1Sum(doc, euer, ref hospitalityNode, "E6004103", "E6004104", "E6004101");

                XmlNode workRoomNode = doc.CreateElement("Arbeitszimmer");
                notDeductibleNode.AppendChild(workRoomNode);
                Set2Einz1Sum(doc, euer, ref workRoomNode, "E6005105", "E6005106", "E6005102");

                XmlNode otherNode = doc.CreateElement("Sonst");
                notDeductibleNode.AppendChild(otherNode);
                Set2Einz1Sum(doc, euer, ref otherNode, "E6004305", "E6004306", "E6004301");

                XmlNode deductibleNode = doc.CreateElement("Abziehbar");
                limitedNode.AppendChild(deductibleNode);

                giftsNode = doc.CreateElement("Geschenke");
                deductibleNode.AppendChild(giftsNode);
                Set2Einz1Sum(doc, euer, ref giftsNode, "E6004007", "E6004008", "E6004002");

                hospitalityNode = doc.CreateElement("Bewirtung");
                deductibleNode.AppendChild(hospitalityNode);
                Set2Einz1Sum(doc, euer, ref hospitalityNode, "E6004105", "E6004106", "E6004102");

                XmlNode hospitalityBodyNode = doc.CreateElement("Verpflegung");
                deductibleNode.AppendChild(hospitalityBodyNode);
                Set2Einz1Sum(doc, euer, ref hospitalityBodyNode, "E6005005", "E6005006", "E6005002");

                workRoomNode = doc.CreateElement("Arbeitszimmer");
                deductibleNode.AppendChild(workRoomNode);
                Set2Einz1Sum(doc, euer, ref workRoomNode, "E6003103", "E6003104", "E6003101");

                XmlNode daysFlatrate1Node = doc.CreateElement("Tagespauschale_1");
                deductibleNode.AppendChild(daysFlatrate1Node);
                // Tagespauschale_1 holds one repeatable code: one E6006405 element is written per
                // index until the first index with an empty value, with at most 99 elements.
                SetTagAndAttribute(doc, euer, ref daysFlatrate1Node, "E6006405");

                otherNode = doc.CreateElement("Sonst");
                deductibleNode.AppendChild(otherNode);
                Set2Einz1Sum(doc, euer, ref otherNode, "E6004307", "E6004308", "E6004302");

                XmlNode carRideExpensesNode = doc.CreateElement("KFZ_u_Fahrtkosten");
                bausNode.AppendChild(carRideExpensesNode);

                XmlNode leasingNode = doc.CreateElement("Leasing");
                carRideExpensesNode.AppendChild(leasingNode);
                Set2Einz1Sum(doc, euer, ref leasingNode, "E6005802", "E6005803", "E6005801");

                XmlNode taxInsuranceceTollNode = doc.CreateElement("Steuer_Versicherung_Maut");
                carRideExpensesNode.AppendChild(taxInsuranceceTollNode);
                Set2Einz1Sum(doc, euer, ref taxInsuranceceTollNode, "E6005908", "E6005909", "E6005903");

                otherNode = doc.CreateElement("Sonst");
                carRideExpensesNode.AppendChild(otherNode);
                Set2Einz1Sum(doc, euer, ref otherNode, "E6006004", "E6006005", "E6006003");

                XmlNode carRideExpensesNuEinNode = doc.CreateElement("Fahrtkosten_Nutzungseinlage");
                carRideExpensesNode.AppendChild(carRideExpensesNuEinNode);
                Set2Einz1Sum(doc, euer, ref carRideExpensesNuEinNode, "E6006104", "E6006105", "E6006103");

                XmlNode carRideExpensesArbNode = doc.CreateElement("Fahrtkosten_Arbeitsweg");
                carRideExpensesNode.AppendChild(carRideExpensesArbNode);
                Set2Einz1Sum(doc, euer, ref carRideExpensesArbNode, "E6002702", "E6002703", "E6002701");

                XmlNode entfernungspausch_FamilienheimfahrtNode = doc.CreateElement("Entfernungspausch_Familienheimfahrt");
                carRideExpensesNode.AppendChild(entfernungspausch_FamilienheimfahrtNode);
                Set2Einz1Sum(doc, euer, ref entfernungspausch_FamilienheimfahrtNode, "E6003704", "E6003705", "E6003702");

                // A second Nicht_abziehbar element, this one placed directly under BAus with its
                // own rows and sum, separate from the container of the same name inside
                // Beschr_abziehbar.
                notDeductibleNode = doc.CreateElement("Nicht_abziehbar");
                bausNode.AppendChild(notDeductibleNode);
                Set2Einz1Sum(doc, euer, ref notDeductibleNode, "E6003602", "E6003603", "E6003601");

                XmlNode baus_SummeNode = doc.CreateElement("Summe_BAus");
                bausNode.AppendChild(baus_SummeNode);
                // Summe_BAus is appended last so it follows every expense group inside BAus.
                SetTagAndAttribute(doc, euer, ref baus_SummeNode, "E6005301");

                #endregion

                #region Ermittlung_Gewinn

                // Ermittlung_Gewinn collects its groups in call order; several use the
                // four-row-code or three-row-code helpers instead of Set2Einz1Sum.
                XmlNode earSurplusNode = doc.CreateElement("Ermittlung_Gewinn");
                eurNode.AppendChild(earSurplusNode);

                XmlNode transferExpensesNode = doc.CreateElement("Uebertrag");
                earSurplusNode.AppendChild(transferExpensesNode);
                // Uebertrag takes two repeatable codes written side by side per index, without
                // Einz or Sum wrappers.
                Set2TagAndAttribute(doc, euer, ref transferExpensesNode, "E6005501", "E6005601");

                XmlNode p326a26bDeductibleNode = doc.CreateElement("P3_26_26a_26b_abziehbar");
                earSurplusNode.AppendChild(p326a26bDeductibleNode);
                Set2Einz1Sum(doc, euer, ref p326a26bDeductibleNode, "E6007209", "E6007210", "E6007203");

                XmlNode p3OtherNode = doc.CreateElement("P3_sonst");
                earSurplusNode.AppendChild(p3OtherNode);
                Set2Einz1Sum(doc, euer, ref p3OtherNode, "E6007252", "E6007253", "E6007204");

                XmlNode p3aNode = doc.CreateElement("P3a");
                earSurplusNode.AppendChild(p3aNode);
                SetTagAndAttribute(doc, euer, ref p3aNode, "E6007205");

                XmlNode p326a26bNotDeductibleNode = doc.CreateElement("P3_26_26a_26b_nicht_abziehbar");
                earSurplusNode.AppendChild(p326a26bNotDeductibleNode);
                Set2Einz1Sum(doc, euer, ref p326a26bNotDeductibleNode, "E6007254", "E6007255", "E6007206");

                XmlNode p3c_1Node = doc.CreateElement("P3c_1");
                earSurplusNode.AppendChild(p3c_1Node);
                Set2Einz1Sum(doc, euer, ref p3c_1Node, "E6007256", "E6007257", "E6007207");

                XmlNode p3c_4Node = doc.CreateElement("P3c_4");
                earSurplusNode.AppendChild(p3c_4Node);
                SetTagAndAttribute(doc, euer, ref p3c_4Node, "E6007208");

                XmlNode investAbzugsbetrag_P7g_VZm6Node = doc.CreateElement("InvestAbzugsbetrag_P7g_VZm6");
                earSurplusNode.AppendChild(investAbzugsbetrag_P7g_VZm6Node);
                // Set4Einz1Sum writes four codes per Einz row and one sum; a row is written while
                // any of the four codes has a value at that index. Example: only the second code
                // set at index 1 yields one Einz holding just that element.
                Set4Einz1Sum(doc, euer, ref investAbzugsbetrag_P7g_VZm6Node, "E6009613", "E6009614", "E6009615", "E6009616", "E6009612");

                XmlNode investAbzugsbetrag_P7g_VZm5Node = doc.CreateElement("InvestAbzugsbetrag_P7g_VZm5");
                earSurplusNode.AppendChild(investAbzugsbetrag_P7g_VZm5Node);
                Set4Einz1Sum(doc, euer, ref investAbzugsbetrag_P7g_VZm5Node, "E6009608", "E6009609", "E6009610", "E6009611", "E6009607");

                XmlNode investAbzugsbetrag_P7g_VZm4Node = doc.CreateElement("InvestAbzugsbetrag_P7g_VZm4");
                earSurplusNode.AppendChild(investAbzugsbetrag_P7g_VZm4Node);
                // Here the sum argument is E6009606 while the row codes run from E6009602 to
                // E6009605; as in every call, the last argument is the sum regardless of numeric
                // order.
                Set4Einz1Sum(doc, euer, ref investAbzugsbetrag_P7g_VZm4Node, "E6009602", "E6009603", "E6009604", "E6009605", "E6009606");

                XmlNode investAbzugsbetrag_P7g_VZm3Node = doc.CreateElement("InvestAbzugsbetrag_P7g_VZm3");
                earSurplusNode.AppendChild(investAbzugsbetrag_P7g_VZm3Node);
                Set4Einz1Sum(doc, euer, ref investAbzugsbetrag_P7g_VZm3Node, "E6007305", "E6007306", "E6007307", "E6007308", "E6007302");

                XmlNode investAbzugsbetrag_P7g_VZm2Node = doc.CreateElement("InvestAbzugsbetrag_P7g_VZm2");
                earSurplusNode.AppendChild(investAbzugsbetrag_P7g_VZm2Node);
                Set4Einz1Sum(doc, euer, ref investAbzugsbetrag_P7g_VZm2Node, "E6007405", "E6007406", "E6007407", "E6007408", "E6007402");

                XmlNode investAbzugsbetrag_P7g_VZm1Node = doc.CreateElement("InvestAbzugsbetrag_P7g_VZm1");
                earSurplusNode.AppendChild(investAbzugsbetrag_P7g_VZm1Node);
                Set4Einz1Sum(doc, euer, ref investAbzugsbetrag_P7g_VZm1Node, "E6007505", "E6007506", "E6007507", "E6007508", "E6007502");

                XmlNode gewinnzuschlag_6c_u_6bNode = doc.CreateElement("Gewinnzuschlag_6c_u_6b");
                earSurplusNode.AppendChild(gewinnzuschlag_6c_u_6bNode);
                Set2Einz1Sum(doc, euer, ref gewinnzuschlag_6c_u_6bNode, "E6006403", "E6006404", "E6006401");

                XmlNode investAbzugsbetrag_P7gNode = doc.CreateElement("InvestAbzugsbetrag_P7g");
                earSurplusNode.AppendChild(investAbzugsbetrag_P7gNode);
                Set2Einz1Sum(doc, euer, ref investAbzugsbetrag_P7gNode, "E6004807", "E6004808", "E6004804");

                XmlNode wechselGewinnermittlungNode = doc.CreateElement("Wechsel_Gewinnermittlung");
                earSurplusNode.AppendChild(wechselGewinnermittlungNode);
                Set2Einz1Sum(doc, euer, ref wechselGewinnermittlungNode, "E6006705", "E6006706", "E6006702");

                XmlNode wechselPersGinGNode = doc.CreateElement("Ergebnisanteil_Bet_PersG");
                earSurplusNode.AppendChild(wechselPersGinGNode);
                Set2Einz1Sum(doc, euer, ref wechselPersGinGNode, "E6006708", "E6006709", "E6006703");

                XmlNode korrekturGuvNode = doc.CreateElement("Korrektur_GuV");
                earSurplusNode.AppendChild(korrekturGuvNode);
                SetTagAndAttribute(doc, euer, ref korrekturGuvNode, "E6006801");

                XmlNode teilfreistellung_InvStGNode = doc.CreateElement("Teilfreistellung_InvStG");
                earSurplusNode.AppendChild(teilfreistellung_InvStGNode);
                // Set3Einz2Sum writes three codes per row and up to two sums. Example: E6008104
                // empty and E6008105 set gives no Sum at all, because the second sum is only
                // checked once the first has a value.
                Set3Einz2Sum(doc, euer, ref teilfreistellung_InvStGNode, "E6008106", "E6008107", "E6008108", "E6008104", "E6008105");

                XmlNode teileinkuenfte_P8bNode = doc.CreateElement("Teileinkuenfte_P8b");
                earSurplusNode.AppendChild(teileinkuenfte_P8bNode);
                Set3Einz2Sum(doc, euer, ref teileinkuenfte_P8bNode, "E6006906", "E6006907", "E6006909", "E6006902", "E6006903");

                XmlNode stpfl_GuviNode = doc.CreateElement("Stpfl_GuV");
                earSurplusNode.AppendChild(stpfl_GuviNode);
                // Stpfl_GuV holds three repeatable codes interleaved per index, with no Einz or
                // Sum wrappers.
                Set3TagAndAttribute(doc, euer, ref stpfl_GuviNode, "E6007002", "E6007102", "E6007202");

                XmlNode persG_Gesonderte_FeststellungNode = doc.CreateElement("PersG_Gesonderte_Feststellung");
                earSurplusNode.AppendChild(persG_Gesonderte_FeststellungNode);
                SetTagAndAttribute(doc, euer, ref persG_Gesonderte_FeststellungNode, "E6008503");
                #endregion

                #region Erg_Angabe
                // Erg_Angabe nests four levels deep, down to Ruecklage_P6c_P6b. If all of it is
                // empty, RemoveEmptyNodes takes one pass per level to clear it: the leaf groups
                // first, then Bildung_Uebertragung and Aufloesung, then Rueckl_stille_Reserve,
                // then Erg_Angabe.
                XmlNode ergAngabeNode = doc.CreateElement("Erg_Angabe");
                eurNode.AppendChild(ergAngabeNode);

                XmlNode rueckl_stille_ReserveNode = doc.CreateElement("Rueckl_stille_Reserve");
                ergAngabeNode.AppendChild(rueckl_stille_ReserveNode);

                XmlNode bildung_UebertragungNode = doc.CreateElement("Bildung_Uebertragung");
                rueckl_stille_ReserveNode.AppendChild(bildung_UebertragungNode);

                XmlNode ruecklage_P6c_P6bNode = doc.CreateElement("Ruecklage_P6c_P6b");
                bildung_UebertragungNode.AppendChild(ruecklage_P6c_P6bNode);
                Set2Einz1Sum(doc, euer, ref ruecklage_P6c_P6bNode, "E6005904", "E6005905", "E6005901");

                XmlNode rueckl_P6c_P6bNode = doc.CreateElement("Rueckl_P6c_P6b");
                bildung_UebertragungNode.AppendChild(rueckl_P6c_P6bNode);
                Set2Einz1Sum(doc, euer, ref rueckl_P6c_P6bNode, "E6006904", "E6006905", "E6006901");

                XmlNode ausgleichsposten_P4gNode = doc.CreateElement("Ausgleichsposten_P4g");
                bildung_UebertragungNode.AppendChild(ausgleichsposten_P4gNode);
                Set2Einz1Sum(doc, euer, ref ausgleichsposten_P4gNode, "E6005403", "E6005404", "E6005401");

                XmlNode gesamtSumeNode = doc.CreateElement("GesamtSum");
                bildung_UebertragungNode.AppendChild(gesamtSumeNode);
                // GesamtSum under Bildung_Uebertragung holds a single repeatable code, while the
                // GesamtSum under Aufloesung below holds two.
                SetTagAndAttribute(doc, euer, ref gesamtSumeNode, "E6006301");

                XmlNode aufloesungNode = doc.CreateElement("Aufloesung");
                rueckl_stille_ReserveNode.AppendChild(aufloesungNode);

                ruecklage_P6c_P6bNode = doc.CreateElement("Ruecklage_P6c_P6b");
                aufloesungNode.AppendChild(ruecklage_P6c_P6bNode);
                Set2Einz1Sum(doc, euer, ref ruecklage_P6c_P6bNode, "E6005906", "E6005907", "E6005902");

                ausgleichsposten_P4gNode = doc.CreateElement("Ausgleichsposten_P4g");
                aufloesungNode.AppendChild(ausgleichsposten_P4gNode);
                Set2Einz1Sum(doc, euer, ref ausgleichsposten_P4gNode, "E6005405", "E6005406", "E6005402");

                gesamtSumeNode = doc.CreateElement("GesamtSum");
                aufloesungNode.AppendChild(gesamtSumeNode);
                Set2TagAndAttribute(doc, euer, ref gesamtSumeNode, "E6006302", "E6006320");

                // Zus_Angabe_EinzelUntern is a direct child of EUER, placed after Erg_Angabe, and
                // nests Entnahme and Einlage inside Entnahme_Einlage.
                XmlNode zusAngabeEinzelUnternehmerNode = doc.CreateElement("Zus_Angabe_EinzelUntern");
                eurNode.AppendChild(zusAngabeEinzelUnternehmerNode);

                XmlNode entnhmhmeEinlageNode = doc.CreateElement("Entnahme_Einlage");
                zusAngabeEinzelUnternehmerNode.AppendChild(entnhmhmeEinlageNode);

                XmlNode entnahmeNode = doc.CreateElement("Entnahme");
                entnhmhmeEinlageNode.AppendChild(entnahmeNode);
                Set2Einz1Sum(doc, euer, ref entnahmeNode, "E6006603", "E6006604", "E6006601");

                XmlNode einlageNode = doc.CreateElement("Einlage");
                entnhmhmeEinlageNode.AppendChild(einlageNode);
                Set2Einz1Sum(doc, euer, ref einlageNode, "E6006704", "E6006707", "E6006701");

                #endregion
                #region Steuerberater
                // Steuerberater closes the EUER element; its Mitwirkung child carries one field
                // directly and the Anfertigung group inside.
                XmlNode steuerberaterNode = doc.CreateElement("Steuerberater");
                eurNode.AppendChild(steuerberaterNode);

                XmlNode mitwirkungNode = doc.CreateElement("Mitwirkung");
                // The field is written into Mitwirkung before Mitwirkung is attached to
                // Steuerberater; attaching afterwards moves the whole subtree, and any element
                // written here precedes Anfertigung, which is appended later.
                SetTagAttributeValue(ref mitwirkungNode, doc.CreateElement("E6000035"), (euer.Felder["E6000035"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6000035"].Eigenschaften["alias"].Wert));
                steuerberaterNode.AppendChild(mitwirkungNode);

                XmlNode anfertigungNode = doc.CreateElement("Anfertigung");
                mitwirkungNode.AppendChild(anfertigungNode);

                // Anfertigung takes eight non-indexed fields in call order; each is written only
                // when its Wert is non-empty.
                SetTagAttributeValue(ref anfertigungNode, doc.CreateElement("E6000028"), (euer.Felder["E6000028"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6000028"].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref anfertigungNode, doc.CreateElement("E6000029"), (euer.Felder["E6000029"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6000029"].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref anfertigungNode, doc.CreateElement("E6000030"), (euer.Felder["E6000030"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6000030"].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref anfertigungNode, doc.CreateElement("E6000031"), (euer.Felder["E6000031"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6000031"].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref anfertigungNode, doc.CreateElement("E6000033"), (euer.Felder["E6000033"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6000033"].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref anfertigungNode, doc.CreateElement("E6000022"), (euer.Felder["E6000022"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6000022"].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref anfertigungNode, doc.CreateElement("E6000034"), (euer.Felder["E6000034"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6000034"].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref anfertigungNode, doc.CreateElement("E6000032"), (euer.Felder["E6000032"].Wert), null, doc.CreateAttribute("alias"), (euer.Felder["E6000032"].Eigenschaften["alias"].Wert));
                #endregion
                // AVEUER is appended to euerNode, the E77 element, so it follows the whole EUER
                // subtree rather than sitting inside it.
                XmlNode aveurNode = doc.CreateElement("AVEUER");
                euerNode.AppendChild(aveurNode);

                XmlNode grundstueckNode = doc.CreateElement("Grundstueck");
                aveurNode.AppendChild(grundstueckNode);

                XmlNode grundBodenNode = doc.CreateElement("Grund_u_Boden");
                grundstueckNode.AppendChild(grundBodenNode);

                // SetEinzSum takes parallel arrays: szEinz lists the per-index row codes and szSum
                // the non-indexed sum codes. Both arrays are replaced with new ones before each
                // later call, so one call's codes never leak into another.
                string[] szEinz = { "E6007011", "E6007012", "E6007014", "E6007016", "E6007020", "E6007022" };
                string[] szSum = { "E6007013", "E6007015", "E6007017", "E6007021", "E6007023" };
                // Example: if E6007011 and E6007014 have values at index 1 and nothing is set at
                // index 2, Grund_u_Boden gets one Einz with those two elements, then a Sum holding
                // whichever szSum codes are non-empty.
                SetEinzSum(doc, euer, ref grundBodenNode, szEinz, szSum);

                XmlNode gebaeudeNode = doc.CreateElement("Gebaeude");
                grundstueckNode.AppendChild(gebaeudeNode);
                szEinz = new string[] { "E6007031", "E6007032", "E6007034", "E6007036", "E6007044", "E6007038", "E6007040", "E6007042" };
                szSum = new string[] { "E6007033", "E6007035", "E6007037", "E6007045", "E6007039", "E6007041", "E6007043" };
                SetEinzSum(doc, euer, ref gebaeudeNode, szEinz, szSum);

                XmlNode andereNode = doc.CreateElement("Andere");
                grundstueckNode.AppendChild(andereNode);
                szEinz = new string[] { "E6007051", "E6007052", "E6007054", "E6007056", "E6007058", "E6007060", "E6007062" };
                szSum = new string[] { "E6007053", "E6007055", "E6007057", "E6007059", "E6007061", "E6007063" };
                SetEinzSum(doc, euer, ref andereNode, szEinz, szSum);

                XmlNode gesamtSummeNode = doc.CreateElement("GesamtSum");
                grundstueckNode.AppendChild(gesamtSummeNode);
                SetTagAndAttribute(doc, euer, ref gesamtSummeNode, "E6007071");

                XmlNode arbeitszimmerNode = doc.CreateElement("Arbeitszimmer");
                aveurNode.AppendChild(arbeitszimmerNode);

                XmlNode anteilGrundBodenNode = doc.CreateElement("Anteil_Grund_u_Boden");
                arbeitszimmerNode.AppendChild(anteilGrundBodenNode);

                szEinz = new string[] { "E6007111", "E6007112", "E6007114", "E6007116", "E6007120", "E6007122" };
                szSum = new string[] { "E6007113", "E6007115", "E6007117", "E6007121", "E6007123" };
                SetEinzSum(doc, euer, ref anteilGrundBodenNode, szEinz, szSum);

                XmlNode anteilGebauedeNode = doc.CreateElement("Anteil_Gebauede");
                arbeitszimmerNode.AppendChild(anteilGebauedeNode);

                szEinz = new string[] { "E6007131", "E6007132", "E6007134", "E6007136", "E6007138", "E6007140", "E6007142" };
                szSum = new string[] { "E6007133", "E6007135", "E6007137", "E6007139", "E6007141", "E6007143" };
                SetEinzSum(doc, euer, ref anteilGebauedeNode, szEinz, szSum);

                XmlNode immaterielleWGNode = doc.CreateElement("Immaterielle_WG");
                aveurNode.AppendChild(immaterielleWGNode);

                szEinz = new string[] { "E6007244", "E6007245", "E6007246", "E6007247", "E6007248", "E6007249", "E6007250" };
                szSum = new string[] { "E6007224", "E6007225", "E6007226", "E6007227", "E6007228", "E6007229" };
                SetEinzSum(doc, euer, ref immaterielleWGNode, szEinz, szSum);

                XmlNode beweglicheWGNode = doc.CreateElement("Bewegliche_WG");
                aveurNode.AppendChild(beweglicheWGNode);

                XmlNode KFZNode = doc.CreateElement("KFZ");
                beweglicheWGNode.AppendChild(KFZNode);
                // In the KFZ list E6007326 comes second, so within each Einz row it is written
                // right after E6007311; element order follows array order, not numeric order.
                szEinz = new string[] { "E6007311", "E6007326", "E6007312", "E6007314", "E6007316", "E6007318", "E6007320", "E6007322", "E6007324" };
                szSum = new string[] { "E6007313", "E6007315", "E6007317", "E6007319", "E6007321", "E6007323", "E6007325" };
                SetEinzSum(doc, euer, ref KFZNode, szEinz, szSum);

                XmlNode bueroNode = doc.CreateElement("Buero");
                beweglicheWGNode.AppendChild(bueroNode);
                szEinz = new string[] { "E6007331", "E6007346", "E6007332", "E6007334", "E6007336", "E6007338", "E6007340", "E6007342", "E6007344" };
                szSum = new string[] { "E6007333", "E6007335", "E6007337", "E6007339", "E6007341", "E6007343", "E6007345" };
                SetEinzSum(doc, euer, ref bueroNode, szEinz, szSum);

                otherNode = doc.CreateElement("Andere");
                beweglicheWGNode.AppendChild(otherNode);
                szEinz = new string[] { "E6007351", "E6007366", "E6007352", "E6007354", "E6007356", "E6007358", "E6007360", "E6007362", "E6007364" };
                szSum = new string[] { "E6007353", "E6007355", "E6007357", "E6007359", "E6007361", "E6007363", "E6007365" };
                SetEinzSum(doc, euer, ref otherNode, szEinz, szSum);

                gesamtSumeNode = doc.CreateElement("GesamtSum");
                beweglicheWGNode.AppendChild(gesamtSumeNode);
                // GesamtSum under Bewegliche_WG takes two repeatable codes interleaved per index.
                Set2TagAndAttribute(doc, euer, ref gesamtSumeNode, "E6007371", "E6007372");

                XmlNode sammelpostenVZNode = doc.CreateElement("Sammelposten_VZ");
                aveurNode.AppendChild(sammelpostenVZNode);

                szEinz = new string[] { "E6007381", "E6007384", "E6007385", "E6007386" };
                szSum = new string[] { "E6007393", "E6007394", "E6007395" };
                // Sammelposten_VZ uses four row codes and three sum codes; the Sum element is
                // created even when none of the sums is set and is removed later by pruning.
                SetEinzSum(doc, euer, ref sammelpostenVZNode, szEinz, szSum);

                XmlNode sammelpostenVZm1Node = doc.CreateElement("Sammelposten_VZm1");
                aveurNode.AppendChild(sammelpostenVZm1Node);
                // The earlier Sammelposten groups are flat: four repeatable codes per index with
                // no Einz or Sum wrappers, written while any of the four has a value. The VZm4
                // group below uses three codes.
                Set4TagAndAttribute(doc, euer, ref sammelpostenVZm1Node, "E6017391", "E6017392", "E6017393", "E6017394");

                XmlNode sammelpostenVZm2Node = doc.CreateElement("Sammelposten_VZm2");
                aveurNode.AppendChild(sammelpostenVZm2Node);
                Set4TagAndAttribute(doc, euer, ref sammelpostenVZm2Node, "E6017395", "E6017396", "E6017397", "E6017398");

                XmlNode sammelpostenVZm3Node = doc.CreateElement("Sammelposten_VZm3");
                aveurNode.AppendChild(sammelpostenVZm3Node);
                Set4TagAndAttribute(doc, euer, ref sammelpostenVZm3Node, "E6017400", "E6017401", "E6017402", "E6017403");

                XmlNode sammelpostenVZm4Node = doc.CreateElement("Sammelposten_VZm4");
                aveurNode.AppendChild(sammelpostenVZm4Node);
                Set3TagAndAttribute(doc, euer, ref sammelpostenVZm4Node, "E6017404", "E6017405", "E6017406");

                gesamtSumeNode = doc.CreateElement("GesamtSum");
                aveurNode.AppendChild(gesamtSumeNode);
                SetTagAndAttribute(doc, euer, ref gesamtSumeNode, "E6017399");

                XmlNode finanzanlageNode = doc.CreateElement("Finanzanlage");
                aveurNode.AppendChild(finanzanlageNode);

                XmlNode unternehmensanteileNode = doc.CreateElement("Unternehmensanteile");
                finanzanlageNode.AppendChild(unternehmensanteileNode);
                szEinz = new string[] { "E6007411", "E6007412", "E6007414", "E6007416", "E6007420", "E6007422" };
                szSum = new string[] { "E6007413", "E6007415", "E6007417", "E6007421", "E6007423" };
                SetEinzSum(doc, euer, ref unternehmensanteileNode, szEinz, szSum);

                otherNode = doc.CreateElement("Andere");
                finanzanlageNode.AppendChild(otherNode);
                szEinz = new string[] { "E6007431", "E6007432", "E6007434", "E6007436", "E6007440", "E6007442" };
                szSum = new string[] { "E6007433", "E6007435", "E6007437", "E6007441", "E6007443" };
                SetEinzSum(doc, euer, ref otherNode, szEinz, szSum);

                XmlNode umlaufvermoegenNode = doc.CreateElement("Umlaufvermoegen");
                aveurNode.AppendChild(umlaufvermoegenNode);
                szEinz = new string[] { "E6007511", "E6007512", "E6007514", "E6007516", "E6007518" };
                szSum = new string[] { "E6007513", "E6007515", "E6007517", "E6007519" };
                SetEinzSum(doc, euer, ref umlaufvermoegenNode, szEinz, szSum);

                // SZ is the third child of E77, after EUER and AVEUER, and holds the
                // Erm_Massgeblicher_GuV, Erm_Ueber_Unterentnahme, Erm_Entnahmeueberschuss,
                // Schuldzins_Nichtabziehbar and Hinzurechnungsbetrag groups.
                XmlNode szNode = doc.CreateElement("SZ");
                euerNode.AppendChild(szNode);

                XmlNode erm_Massgeblicher_GuvNode = doc.CreateElement("Erm_Massgeblicher_GuV");
                szNode.AppendChild(erm_Massgeblicher_GuvNode);
                // The two repeatable codes are written into Erm_Massgeblicher_GuV before its
                // nested groups are appended, so they precede Steuerfreier_Gewinn and the others.
                Set2TagAndAttribute(doc, euer, ref erm_Massgeblicher_GuvNode, "E6014101", "E6014201");

                XmlNode steuerfreierGewinnNode = doc.CreateElement("Steuerfreier_Gewinn");
                erm_Massgeblicher_GuvNode.AppendChild(steuerfreierGewinnNode);
                Set2Einz1Sum(doc, euer, ref steuerfreierGewinnNode, "E6014302", "E6014303", "E6014301");

                XmlNode nichtAbziehbareBetriebsausgabenNode = doc.CreateElement("Nicht_abziehb_Betriebsausgaben");
                erm_Massgeblicher_GuvNode.AppendChild(nichtAbziehbareBetriebsausgabenNode);
                Set2Einz1Sum(doc, euer, ref nichtAbziehbareBetriebsausgabenNode, "E6014402", "E6014403", "E6014401");

                XmlNode personengesellschaftKostentraegerNode = doc.CreateElement("Personengesellsch_Kostentraegergem");
                erm_Massgeblicher_GuvNode.AppendChild(personengesellschaftKostentraegerNode);
                Set2Einz1Sum(doc, euer, ref personengesellschaftKostentraegerNode, "E6014502", "E6014503", "E6014501");

                XmlNode verausserungsOrBetriebsaufgabeNode = doc.CreateElement("Verausserung_Aufgabe");
                erm_Massgeblicher_GuvNode.AppendChild(verausserungsOrBetriebsaufgabeNode);
                Set2Einz1Sum(doc, euer, ref verausserungsOrBetriebsaufgabeNode, "E6014602", "E6014603", "E6014601");

                XmlNode massgeblicherGuvNode = doc.CreateElement("Massgeblicher_GuV");
                erm_Massgeblicher_GuvNode.AppendChild(massgeblicherGuvNode);
                SetTagAndAttribute(doc, euer, ref massgeblicherGuvNode, "E6012802");

                XmlNode erm_ueber_unterentnahmeNode = doc.CreateElement("Erm_Ueber_Unterentnahme");
                szNode.AppendChild(erm_ueber_unterentnahmeNode);
                // Six repeatable codes interleaved per index; an index is written while at least
                // one of the six has a value, and codes that are empty at that index are skipped.
                Set6TagAndAttribute(doc, euer, ref erm_ueber_unterentnahmeNode, "E6012501", "E6012201", "E6012301", "E6012601", "E6011301", "E6011401");

                XmlNode erm_EntnahmeueberschussNode = doc.CreateElement("Erm_Entnahmeueberschuss");
                szNode.AppendChild(erm_EntnahmeueberschussNode);

                XmlNode vorNode = doc.CreateElement("Vor");
                erm_EntnahmeueberschussNode.AppendChild(vorNode);
                Set6TagAndAttribute(doc, euer, ref vorNode, "E6011501", "E6011601", "E6011701", "E6011801", "E6011901", "E6012001");

                XmlNode hauptNode = doc.CreateElement("Haupt");
                erm_EntnahmeueberschussNode.AppendChild(hauptNode);
                Set3TagAndAttribute(doc, euer, ref hauptNode, "E6011702", "E6012002", "E6012102");

                XmlNode schuldzinseNichtabziehbarNode = doc.CreateElement("Schuldzins_Nichtabziehbar");
                szNode.AppendChild(schuldzinseNichtabziehbarNode);
                // Two separate single-code calls: every E6013401 element is written before any
                // E6012202 element. Set2TagAndAttribute would instead alternate the two codes per
                // index.
                SetTagAndAttribute(doc, euer, ref schuldzinseNichtabziehbarNode, "E6013401");
                SetTagAndAttribute(doc, euer, ref schuldzinseNichtabziehbarNode, "E6012202");

                XmlNode korrekturBetragNode = doc.CreateElement("Korrekturbetrag");
                schuldzinseNichtabziehbarNode.AppendChild(korrekturBetragNode);
                Set2Einz1Sum(doc, euer, ref korrekturBetragNode, "E6012303", "E6012304", "E6012302");

                XmlNode hoechstbetragNode = doc.CreateElement("Hoechstbetrag");
                schuldzinseNichtabziehbarNode.AppendChild(hoechstbetragNode);
                SetTagAndAttribute(doc, euer, ref hoechstbetragNode, "E6013801");

                XmlNode hinzurechnungsbetragNode = doc.CreateElement("Hinzurechnungsbetrag");
                szNode.AppendChild(hinzurechnungsbetragNode);
                SetTagAndAttribute(doc, euer, ref hinzurechnungsbetragNode, "E6013901");
                #region LuF
                // LuF is appended to E77 after SZ; its own Allg element is a new element assigned
                // to the reused generalNode variable and is separate from the Allg inside EUER.
                XmlNode lufNode = doc.CreateElement("LuF");
                euerNode.AppendChild(lufNode);

                generalNode = doc.CreateElement("Allg");
                lufNode.AppendChild(generalNode);
                SetTagAndAttribute(doc, euer, ref generalNode, "E6700401");

                XmlNode weinbauNode = doc.CreateElement("Weinbau");
                lufNode.AppendChild(weinbauNode);

                // The wrapper element shares its name with the code it holds, so the output nests
                // an E6700501 element inside an E6700501 element.
                XmlNode E6700501Node = doc.CreateElement("E6700501");
                weinbauNode.AppendChild(E6700501Node);
                SetTagAndAttribute(doc, euer, ref E6700501Node, "E6700501");

                XmlNode richtbetragNode = doc.CreateElement("Richtbetrag");
                weinbauNode.AppendChild(richtbetragNode);

                XmlNode ertragsrebflaecheNode = doc.CreateElement("Ertragsrebflaeche");
                richtbetragNode.AppendChild(ertragsrebflaecheNode);
                Set3TagAndAttribute(doc, euer, ref ertragsrebflaecheNode, "E6700601", "E6700602", "E6700603");

                XmlNode most_fass_flacheNode = doc.CreateElement("Most_Fass_Flasche");
                weinbauNode.AppendChild(most_fass_flacheNode);

                XmlNode richtbetrag_MostNode = doc.CreateElement("Richtbetrag_Most");
                most_fass_flacheNode.AppendChild(richtbetrag_MostNode);
                // The first code passed here, E6700703, is written first for each index even
                // though it is numerically last; the other Richtbetrag groups below follow the
                // same order.
                Set3TagAndAttribute(doc, euer, ref richtbetrag_MostNode, "E6700703", "E6700701", "E6700702");

                XmlNode richbetrag_Most_zu_FassNode = doc.CreateElement("Richbetrag_Most_zu_Fass");
                most_fass_flacheNode.AppendChild(richbetrag_Most_zu_FassNode);
                Set3TagAndAttribute(doc, euer, ref richbetrag_Most_zu_FassNode, "E6700803", "E6700801", "E6700802");

                XmlNode richtbetrag_Fass_zu_FlascheNode = doc.CreateElement("Richtbetrag_Fass_zu_Flasche");
                most_fass_flacheNode.AppendChild(richtbetrag_Fass_zu_FlascheNode);
                Set3TagAndAttribute(doc, euer, ref richtbetrag_Fass_zu_FlascheNode, "E6700903", "E6700901", "E6700902");

                XmlNode richtbetrag_FlascheNode = doc.CreateElement("Richtbetrag_Flasche");
                most_fass_flacheNode.AppendChild(richtbetrag_FlascheNode);
                Set3TagAndAttribute(doc, euer, ref richtbetrag_FlascheNode, "E6701003", "E6701001", "E6701002");

                XmlNode richtbetrag_andere_FlaschenNode = doc.CreateElement("Richtbetrag_andere_Flaschen");
                most_fass_flacheNode.AppendChild(richtbetrag_andere_FlaschenNode);
                Set3TagAndAttribute(doc, euer, ref richtbetrag_andere_FlaschenNode, "E6701004", "E6701005", "E6701006");

                gesamtSumeNode = doc.CreateElement("GesamtSum");
                weinbauNode.AppendChild(gesamtSumeNode);
                SetTagAndAttribute(doc, euer, ref gesamtSumeNode, "E6701101");

                // Forst_BAus_P51 gets its own repeatable code before its nested groups, so those
                // values precede Holz_Stamm in the output.
                XmlNode forst_BAus_51Node = doc.CreateElement("Forst_BAus_P51");
                lufNode.AppendChild(forst_BAus_51Node);
                SetTagAndAttribute(doc, euer, ref forst_BAus_51Node, "E6701201");

                XmlNode holzStammNode = doc.CreateElement("Holz_Stamm");
                forst_BAus_51Node.AppendChild(holzStammNode);
                Set2TagAndAttribute(doc, euer, ref holzStammNode, "E6701301", "E6701302");

                XmlNode holz_EingeschlagenNode = doc.CreateElement("Holz_eingeschlagen");
                forst_BAus_51Node.AppendChild(holz_EingeschlagenNode);
                Set2TagAndAttribute(doc, euer, ref holz_EingeschlagenNode, "E6701401", "E6701402");

                gesamtSumeNode = doc.CreateElement("GesamtSum");
                forst_BAus_51Node.AppendChild(gesamtSumeNode);
                SetTagAndAttribute(doc, euer, ref gesamtSumeNode, "E6701501");
                #endregion
                #region Vorsatz
                // Vorsatz is the last child of E77 and is read with dotted keys such as
                // "Vorsatz.StNr" instead of numeric codes. Its element names are given explicitly
                // and differ from the keys.
                XmlNode vorsatzNode = doc.CreateElement("Vorsatz");
                euerNode.AppendChild(vorsatzNode);
                // This overload receives one ready-made element and passes that same instance for
                // every index, whereas the string overload creates a fresh element per index.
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

                // Rueckuebermittlung is nested inside Vorsatz and read with its own dotted key
                // prefix.
                XmlNode rueckuebermittlungNode = doc.CreateElement("Rueckuebermittlung");
                vorsatzNode.AppendChild(rueckuebermittlungNode);
                SetTagAndAttribute(doc, euer, ref rueckuebermittlungNode, doc.CreateElement("Bescheid"), "Rueckuebermittlung.Bescheid");
                SetTagAndAttribute(doc, euer, ref rueckuebermittlungNode, doc.CreateElement("ArtRueckuebermittlung"), "Rueckuebermittlung.ArtRueckuebermittlung");
                SetTagAndAttribute(doc, euer, ref rueckuebermittlungNode, doc.CreateElement("SchluesselRueckuebermittlung"), "Rueckuebermittlung.SchluesselRueckuebermittlung");
                SetTagAndAttribute(doc, euer, ref rueckuebermittlungNode, doc.CreateElement("AdresseRueckuebermittlung"), "Rueckuebermittlung.AdresseRueckuebermittlung");
                #endregion
            }

            // Reached after all blocks have been built; the length check passes whenever the
            // document has any content, including just the declaration and root.
            if (doc.InnerXml.Length > 0)
            {
                // Pruning runs before serializing so that wrapper elements left without content,
                // such as Einz, Sum and group containers, do not appear in _xmlString.
                RemoveEmptyNodes(doc);
                _xmlString = doc.InnerXml;
                // The full pruned XML, declaration included, is passed to TraceLog.Debug, so every
                // field value written appears in that log.
                TraceLog.Debug(string.Format("EUER DatenXml: {0}", _xmlString));

                if (!string.IsNullOrEmpty(_xmlString))
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Removes elements that have no child nodes at all. Removing a leaf can leave its parent
        /// empty, so each pass peels one level. Example: an empty Sum inside an empty Grund_u_Boden
        /// is removed on pass one and its parent on pass two. Chains of empty elements deeper than
        /// six levels are only partly cleared.
        /// </summary>
        private void RemoveEmptyNodes(XmlDocument doc)
        {
            for (int index = 1; index <= 6; index++)
            {
                // The XPath selects every element with no child nodes. Attributes are not nodes in
                // this test, so an element that has an alias attribute but no text is still
                // removed; the XML declaration is not an element and is never selected.
                var nodes = doc.SelectNodes("//*[not(node())]");
                // Reading Count first gathers the whole list; removing from the last entry
                // backwards leaves the entries not yet visited in place.
                for (int no = nodes.Count - 1; no >= 0; no--)
                {
                    nodes[no].ParentNode.RemoveChild(nodes[no]);
                }
            }
        }

        /// <summary>
        /// Creates the document with a UTF-8 XML declaration followed by the Elster root element.
        /// The declaration is returned through node and the root through elsterNode.
        /// </summary>
        private static void Header(out XmlDocument doc, out XmlNode node, out XmlNode elsterNode)
        {
            doc = new XmlDocument();
            node = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc.AppendChild(node);

            elsterNode = doc.CreateElement("Elster");
            var attribute = doc.CreateAttribute("xmlns");
            // The namespace is set as a plain xmlns attribute value on an element created without
            // a namespace; child elements are created the same way, without a namespace.
            attribute.Value = "http://www.elster.de/elsterxml/schema/v11";
            elsterNode.Attributes.Append(attribute);
            doc.AppendChild(elsterNode);
        }

        /// <summary>
        /// Builds NutzdatenHeader inside nutzdatenBlockNode and returns that same block node; count
        /// and info report the state of the Info loop, and node ends as the Empfaenger element.
        /// </summary>
        private XmlNode NutzdatenHeader(out int count, XmlDocument doc, out XmlNode node, out string info, XmlNode nutzdatenBlockNode, NutzdatenHeader nutzdatenHeader)
        {
            XmlNode nutzdatenHeaderNode = doc.CreateElement("NutzdatenHeader");
            // The header element is handed to SetAttributValue together with the block as parent,
            // rather than appended here; "11" is passed as the default version value.
            SetAttributValue(ref nutzdatenBlockNode, ref nutzdatenHeaderNode, doc.CreateAttribute("version"), nutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften["version"].Wert, "11");
            SetTagValue(ref nutzdatenHeaderNode, doc.CreateElement("NutzdatenTicket"), nutzdatenHeader.Felder["NutzdatenTicket"].Wert, null);

            node = doc.CreateElement("Empfaenger");
            // Empfaenger gets an id attribute with "F" as the default and text with "BF" as the
            // default, then is appended explicitly to the header.
            SetAttributValue(ref nutzdatenHeaderNode, ref node, doc.CreateAttribute("id"), nutzdatenHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert, "F");
            SetTagValue(ref nutzdatenHeaderNode, node, nutzdatenHeader.Felder["Empfaenger"].Wert, "BF");
            nutzdatenHeaderNode.AppendChild(node);

            XmlNode productNode = doc.CreateElement("Hersteller");
            nutzdatenHeaderNode.AppendChild(productNode);
            // Values for Hersteller are read with dotted keys ("Hersteller.ProduktName",
            // "Hersteller.ProduktVersion") even though the elements themselves use the short
            // names.
            SetTagValue(ref productNode, doc.CreateElement("ProduktName"), nutzdatenHeader.Felder["Hersteller.ProduktName"].Wert, null);
            SetTagValue(ref productNode, doc.CreateElement("ProduktVersion"), nutzdatenHeader.Felder["Hersteller.ProduktVersion"].Wert, null);

            SetTagValue(ref nutzdatenHeaderNode, doc.CreateElement("DatenLieferant"), nutzdatenHeader.Felder["DatenLieferant"].Wert, null);

            info = "Info";
            count = 1;
            // Zusatz is created only if Info index 1 has a value. Info elements are then written
            // for consecutive indexes until the first empty one. Example: values at 1 and 2 with 3
            // empty give two Info elements and leave count at 3. Unlike the EUER helpers, this
            // loop has no 99-index cap.
            if (!string.IsNullOrEmpty(nutzdatenHeader.Felder[info, count].Wert))
            {
                XmlNode suppleNode = doc.CreateElement("Zusatz");
                nutzdatenHeaderNode.AppendChild(suppleNode);

                while (!string.IsNullOrEmpty(nutzdatenHeader.Felder[info, count].Wert))
                {
                    SetTagValue(ref suppleNode, doc.CreateElement("Info"), nutzdatenHeader.Felder[info, count].Wert, null);
                    count++;
                }
            }

            return nutzdatenBlockNode;
        }

        /// <summary>
        /// Builds TransferHeader under the Elster root from _elster.TransferHeader and returns the
        /// root unchanged. The caller relies on that return value, and count and info come out as
        /// they do in NutzdatenHeader.
        /// </summary>
        private XmlNode TransferHeader(out int count, XmlDocument doc, XmlNode elsterNode, out string info)
        {
            TransferHeader transferHeader = _elster.TransferHeader;

            XmlNode transferHeaderNode = doc.CreateElement("TransferHeader");
            SetAttributValue(ref elsterNode, ref transferHeaderNode, doc.CreateAttribute("version"), transferHeader.Felder["TransferHeader"].Eigenschaften["version"].Wert, "11");
            // Verfahren, DatenArt and Vorgang pass fixed defaults to CommonMethods; Testmerker has
            // none. The field keys are used exactly as written and do not always match the element
            // names, as Datenart shows.
            SetTagValue(ref transferHeaderNode, doc.CreateElement("Verfahren"), transferHeader.Felder["Verfahren"].Wert, "ElsterErklaerung");
            SetTagValue(ref transferHeaderNode, doc.CreateElement("DatenArt"), transferHeader.Felder["Datenart"].Wert, "EUER");
            SetTagValue(ref transferHeaderNode, doc.CreateElement("Vorgang"), transferHeader.Felder["Vorgang"].Wert, "send-Auth");
            SetTagValue(ref transferHeaderNode, doc.CreateElement("Testmerker"), transferHeader.Felder["Testmerker"].Wert, null);

            // Sig gets no content in this method. Unless something fills it later,
            // RemoveEmptyNodes drops Sig on its first pass and SigUser, then empty, on the second.
            XmlNode sigUserNode = doc.CreateElement("SigUser");
            XmlNode sigNode = doc.CreateElement("Sig");

            sigUserNode.AppendChild(sigNode);
            transferHeaderNode.AppendChild(sigUserNode);
            SetTagValue(ref transferHeaderNode, doc.CreateElement("HerstellerID"), transferHeader.Felder["HerstellerID"].Wert, null);
            SetTagValue(ref transferHeaderNode, doc.CreateElement("DatenLieferant"), transferHeader.Felder["DatenLieferant"].Wert, null);

            XmlNode fileNode = doc.CreateElement("Datei");
            transferHeaderNode.AppendChild(fileNode);

            // Verschluesselung and Kompression have fixed defaults; TransportSchluessel has none.
            // All three are read with dotted keys under the Datei prefix.
            SetTagValue(ref fileNode, doc.CreateElement("Verschluesselung"), transferHeader.Felder["Datei.Verschluesselung"].Wert, "CMSEncryptedData");
            SetTagValue(ref fileNode, doc.CreateElement("Kompression"), transferHeader.Felder["Datei.Kompression"].Wert, "GZIP");
            SetTagValue(ref fileNode, doc.CreateElement("TransportSchluessel"), transferHeader.Felder["Datei.TransportSchluessel"].Wert, null);
            SetTagValue(ref transferHeaderNode, doc.CreateElement("VersionClient"), transferHeader.Felder["VersionClient"].Wert, null);

            info = "Info";
            count = 1;
            // Same Info pattern as in NutzdatenHeader: Zusatz appears only if Info index 1 is set,
            // then one Info per consecutive non-empty index.
            if (!string.IsNullOrEmpty(transferHeader.Felder[info, count].Wert))
            {
                XmlNode suppleNode = doc.CreateElement("Zusatz");
                transferHeaderNode.AppendChild(suppleNode);
                while (!string.IsNullOrEmpty(transferHeader.Felder[info, count].Wert))
                {
                    SetTagValue(ref suppleNode, doc.CreateElement("Info"), transferHeader.Felder[info, count].Wert, null);
                    count++;
                }
            }

            return elsterNode;
        }

        /// <summary>
        /// Central writer for a single element with an alias attribute. If both tagValue and
        /// tagDefaultValue are empty, or either node is null, nothing reaches CommonMethods and
        /// false is returned, so a caller's new element is dropped. Otherwise the tag and then the
        /// attribute are written, and only the tag result is returned.
        /// </summary>
        private bool SetTagAttributeValue(ref XmlNode parentNode, XmlNode childNode, string tagValue, string tagDefaultValue, XmlAttribute attribute, string attributeValue, string attributeDefaultValue = null, int count = 1)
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
        /// Thin wrapper that passes all arguments to CommonMethods; the ref parameters let that
        /// method work with the caller's node variables.
        /// </summary>
        private bool SetAttributValue(ref XmlNode parentNode, ref XmlNode childNode, XmlAttribute attribute, string attributeValue, string defaultValue)
        {
            return _commonMethods.SetAttributValue(ref parentNode, ref childNode, attribute, attributeValue, defaultValue);
        }

        /// <summary>
        /// Thin wrapper over CommonMethods.SetTagValue; its result becomes SetTagAttributeValue's
        /// return value.
        /// </summary>
        private bool SetTagValue(ref XmlNode parentNode, XmlNode childNode, string tagValue, string defaultValue)
        {
            return _commonMethods.SetTagValue(ref parentNode, childNode, tagValue, defaultValue);
        }

        /// <summary>
        /// Writes one code repeatedly, creating a fresh element named after the code for each index
        /// from 1 until the first empty value. Example: values at 1 and 2 with 3 empty give two
        /// sibling elements. Indexes above 99 are never read.
        /// </summary>
        private void SetTagAndAttribute(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1)
        {
            for (int i = 1; i <= 99; i++)
            {
                if (string.IsNullOrEmpty(euer.Felder[einzKz1, i].Wert))
                {
                    break;
                }

                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz1), (euer.Felder[einzKz1, i].Wert), null, doc.CreateAttribute("alias"), (euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert));
            }
        }
        /// <summary>
        /// Same loop as the string overload, but the caller's single element is passed for every
        /// index instead of a new one, and the element name may differ from the field key.
        /// </summary>
        private void SetTagAndAttribute(XmlDocument doc, EUER euer, ref XmlNode parentNode, XmlNode childNode, string einzKz1)
        {
            for (int i = 1; i <= 99; i++)
            {
                if (string.IsNullOrEmpty(euer.Felder[einzKz1, i].Wert))
                {
                    break;
                }

                SetTagAttributeValue(ref parentNode, childNode, euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert));
            }
        }

        /// <summary>
        /// Writes two codes per index, interleaved: code 1 then code 2 for index 1, then both for
        /// index 2. The loop stops only when both are empty at an index, and an empty one is simply
        /// skipped by SetTagAttributeValue.
        /// </summary>
        private void Set2TagAndAttribute(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2)
        {
            for (int i = 1; i <= 99; i++)
            {
                // Example: code 1 set at index 1 and code 2 set only at index 2 still gives two
                // rounds; index 1 writes only code 1 and index 2 writes only code 2.
                if (string.IsNullOrEmpty(euer.Felder[einzKz1, i].Wert)
                     && string.IsNullOrEmpty(euer.Felder[einzKz2, i].Wert))
                {
                    break;
                }

                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz2), euer.Felder[einzKz2, i].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[einzKz2, i].Eigenschaften["alias"].Wert));
            }
        }
        /// <summary>
        /// Three-code version of the interleaved loop; it stops at the first index where all three
        /// codes are empty.
        /// </summary>
        private void Set3TagAndAttribute(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2, string einzKz3)
        {
            for (int i = 1; i <= 99; i++)
            {
                if (string.IsNullOrEmpty(euer.Felder[einzKz1, i].Wert)
                     && string.IsNullOrEmpty(euer.Felder[einzKz2, i].Wert)
                     && string.IsNullOrEmpty(euer.Felder[einzKz3, i].Wert))
                {
                    break;
                }

                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz2), euer.Felder[einzKz2, i].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[einzKz2, i].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz3), euer.Felder[einzKz3, i].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[einzKz3, i].Eigenschaften["alias"].Wert));
            }
        }

        /// <summary>
        /// Four-code version of the interleaved loop; an index is written while any one of the four
        /// codes has a value.
        /// </summary>
        private void Set4TagAndAttribute(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2, string einzKz3, string einzKz4)
        {
            for (int i = 1; i <= 99; i++)
            {
                if (string.IsNullOrEmpty(euer.Felder[einzKz1, i].Wert)
                     && string.IsNullOrEmpty(euer.Felder[einzKz2, i].Wert)
                     && string.IsNullOrEmpty(euer.Felder[einzKz3, i].Wert)
                     && string.IsNullOrEmpty(euer.Felder[einzKz4, i].Wert))
                {
                    break;
                }

                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz2), euer.Felder[einzKz2, i].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[einzKz2, i].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz3), euer.Felder[einzKz3, i].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[einzKz3, i].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz4), euer.Felder[einzKz4, i].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[einzKz4, i].Eigenschaften["alias"].Wert));
            }
        }

        /// <summary>
        /// Six-code version of the interleaved loop, used where one flat group repeats up to six
        /// codes per index.
        /// </summary>
        private void Set6TagAndAttribute(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2, string einzKz3, string einzKz4, string einzKz5, string einzKz6)
        {
            for (int i = 1; i <= 99; i++)
            {
                if (string.IsNullOrEmpty(euer.Felder[einzKz1, i].Wert)
                     && string.IsNullOrEmpty(euer.Felder[einzKz2, i].Wert)
                     && string.IsNullOrEmpty(euer.Felder[einzKz3, i].Wert)
                     && string.IsNullOrEmpty(euer.Felder[einzKz4, i].Wert)
                     && string.IsNullOrEmpty(euer.Felder[einzKz5, i].Wert)
                     && string.IsNullOrEmpty(euer.Felder[einzKz6, i].Wert))
                {
                    break;
                }

                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz2), euer.Felder[einzKz2, i].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[einzKz2, i].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz3), euer.Felder[einzKz3, i].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[einzKz3, i].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz4), euer.Felder[einzKz4, i].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[einzKz4, i].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz5), euer.Felder[einzKz5, i].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[einzKz5, i].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref parentNode, doc.CreateElement(einzKz6), euer.Felder[einzKz6, i].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[einzKz6, i].Eigenschaften["alias"].Wert));
            }
        }

        /// <summary>
        /// Writes up to 99 Einz rows, each holding the two row codes for one index, then a Sum
        /// holding the non-indexed sum code. An Einz is appended only after the empty check, so
        /// each appended row has at least one non-empty value. With no rows and no sum, parentNode
        /// stays empty.
        /// </summary>
        private void Set2Einz1Sum(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2, string sumKz)
        {
            for (int i = 1; i <= 99; i++)
            {
                if (string.IsNullOrEmpty(euer.Felder[einzKz1, i].Wert)
                     && string.IsNullOrEmpty(euer.Felder[einzKz2, i].Wert))
                {
                    break;
                }

                XmlNode einzNode = doc.CreateElement("Einz");
                parentNode.AppendChild(einzNode);
                SetTagAttributeValue(ref einzNode, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref einzNode, doc.CreateElement(einzKz2), euer.Felder[einzKz2, i].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[einzKz2, i].Eigenschaften["alias"].Wert));
            }
            // The sum is read without an index, so there is at most one Sum element; it is skipped
            // when its value is empty, whatever the rows contain.
            if (!string.IsNullOrEmpty(euer.Felder[sumKz].Wert))
            {
                XmlNode sumNode = doc.CreateElement("Sum");
                parentNode.AppendChild(sumNode);
                SetTagAttributeValue(ref sumNode, doc.CreateElement(sumKz), euer.Felder[sumKz].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[sumKz].Eigenschaften["alias"].Wert));
            }
        }

        /// <summary>
        /// Three row codes per Einz and up to two sum codes in one Sum element. The second sum is
        /// written only when the first is non-empty; otherwise neither is written and no Sum
        /// element is created.
        /// </summary>
        private void Set3Einz2Sum(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2, string einzKz3, string sumKz1, string sumKz2)
        {
            for (int i = 1; i <= 99; i++)
            {
                if (string.IsNullOrEmpty(euer.Felder[einzKz1, i].Wert)
                     && string.IsNullOrEmpty(euer.Felder[einzKz2, i].Wert)
                     && string.IsNullOrEmpty(euer.Felder[einzKz3, i].Wert))
                {
                    break;
                }

                XmlNode einzNode = doc.CreateElement("Einz");
                parentNode.AppendChild(einzNode);
                SetTagAttributeValue(ref einzNode, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref einzNode, doc.CreateElement(einzKz2), euer.Felder[einzKz2, i].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[einzKz2, i].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref einzNode, doc.CreateElement(einzKz3), euer.Felder[einzKz3, i].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[einzKz3, i].Eigenschaften["alias"].Wert));
            }
            if (!string.IsNullOrEmpty(euer.Felder[sumKz1].Wert))
            {
                XmlNode sumNode = doc.CreateElement("Sum");
                parentNode.AppendChild(sumNode);
                SetTagAttributeValue(ref sumNode, doc.CreateElement(sumKz1), euer.Felder[sumKz1].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[sumKz1].Eigenschaften["alias"].Wert));
                if (!string.IsNullOrEmpty(euer.Felder[sumKz2].Wert))
                {
                    SetTagAttributeValue(ref sumNode, doc.CreateElement(sumKz2), euer.Felder[sumKz2].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[sumKz2].Eigenschaften["alias"].Wert));
                }
            }
        }

        /// <summary>
        /// Four row codes per Einz and a single sum; the rows loop until all four codes are empty
        /// at the same index.
        /// </summary>
        private void Set4Einz1Sum(XmlDocument doc, EUER euer, ref XmlNode parentNode, string einzKz1, string einzKz2, string einzKz3, string einzKz4, string sumKz1)
        {
            for (int i = 1; i <= 99; i++)
            {
                if (string.IsNullOrEmpty(euer.Felder[einzKz1, i].Wert)
                     && string.IsNullOrEmpty(euer.Felder[einzKz2, i].Wert)
                     && string.IsNullOrEmpty(euer.Felder[einzKz3, i].Wert)
                     && string.IsNullOrEmpty(euer.Felder[einzKz4, i].Wert))
                {
                    break;
                }

                XmlNode einzNode = doc.CreateElement("Einz");
                parentNode.AppendChild(einzNode);
                SetTagAttributeValue(ref einzNode, doc.CreateElement(einzKz1), euer.Felder[einzKz1, i].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[einzKz1, i].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref einzNode, doc.CreateElement(einzKz2), euer.Felder[einzKz2, i].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[einzKz2, i].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref einzNode, doc.CreateElement(einzKz3), euer.Felder[einzKz3, i].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[einzKz3, i].Eigenschaften["alias"].Wert));
                SetTagAttributeValue(ref einzNode, doc.CreateElement(einzKz4), euer.Felder[einzKz4, i].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[einzKz4, i].Eigenschaften["alias"].Wert));
            }
            if (!string.IsNullOrEmpty(euer.Felder[sumKz1].Wert))
            {
                XmlNode sumNode = doc.CreateElement("Sum");
                parentNode.AppendChild(sumNode);
                SetTagAttributeValue(ref sumNode, doc.CreateElement(sumKz1), euer.Felder[sumKz1].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[sumKz1].Eigenschaften["alias"].Wert));
            }
        }

        /// <summary>
        /// Generic row writer for any number of codes. For each index, every code in einzList with
        /// a value is written into one Einz, so rows can be sparse. The first index with no value
        /// in any code ends the loop. Afterwards one Sum collects the non-empty codes of sumList.
        /// </summary>
        private void SetEinzSum(XmlDocument doc, EUER euer, ref XmlNode parentNode, string[] einzList, string[] sumList)
        {
            for (int i = 1; i <= 99; i++)
            {
                XmlNode einzNode = doc.CreateElement("Einz");
                // Both flags become true together on the first non-empty code of a row; bCreated
                // guards the single append of einzNode and bAppended decides whether the loop goes
                // on.
                bool bAppended = false;
                bool bCreated = false;

                foreach (string einzKz in einzList)
                {
                    if (!string.IsNullOrEmpty(euer.Felder[einzKz, i].Wert))
                    {
                        if (!bCreated)
                        {
                            // einzNode is attached only when a value is found, so an index with no
                            // values adds no Einz; that index then ends the loop.
                            parentNode.AppendChild(einzNode);
                            bCreated = true;
                        }
                        SetTagAttributeValue(ref einzNode, doc.CreateElement(einzKz), euer.Felder[einzKz, i].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[einzKz, i].Eigenschaften["alias"].Wert));
                        bAppended = true;
                    }
                }

                if (!bAppended)
                {
                    // Setting i to 100 ends the loop: the increment makes it 101, which fails the
                    // i <= 99 test. Example: values at indexes 1 and 2 only give two Einz rows,
                    // and index 3 triggers this exit.
                    i = 100;
                }
            }

            // Sum is always appended, even when no sum code has a value; an empty Sum is left for
            // RemoveEmptyNodes to remove.
            XmlNode sumNode = doc.CreateElement("Sum");
            parentNode.AppendChild(sumNode);

            foreach (string sumKz in sumList)
            {
                if (!string.IsNullOrEmpty(euer.Felder[sumKz].Wert))
                {
                    SetTagAttributeValue(ref sumNode, doc.CreateElement(sumKz), euer.Felder[sumKz].Wert, null, doc.CreateAttribute("alias"), (euer.Felder[sumKz].Eigenschaften["alias"].Wert));
                }
            }
        }

        /// <summary>
        /// Must be set before CreateXMLV3 runs; TransferHeader and the block loop read from it
        /// directly.
        /// </summary>
        public ElsterLib Elster { get => _elster; set => _elster = value; }
        /// <summary>
        /// Filled by CreateXMLV3 after pruning. The setter allows a caller to replace the string,
        /// which CreateXMLV3 overwrites again on success.
        /// </summary>
        public string XMLString { get => _xmlString; set => _xmlString = value; }
        /// <summary>
        /// Used only as text in the E77 namespace and version defaults, so any string, including
        /// null, is accepted without checking.
        /// </summary>
        public string TaxYear { get => _taxYear; set => _taxYear = value; }
    }
}
