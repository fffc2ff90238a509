/*
 * Builds one XML document from the data model held in an ElsterLib instance and keeps its text.
 * CreateXML walks that model from the top down. It writes a TransferHeader from the transfer-level
 * fields, then one Nutzdatenblock for each entry of the Datenteil with that block's own header,
 * and inside each block one Lohnsteuerbescheinigung element for each record in LStBen. Nearly
 * every element and attribute goes through SetTagValue or SetAttributValue, which pick the model
 * value or a fallback and attach the node only when the result is non-empty, so optional data
 * drops out of the output. The Elster property must be set before CreateXML runs, and the result
 * is read afterwards through XMLString.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Holds the input model in _elster and the text from the last completed CreateXML run in
    /// _xmlString; both are also exposed through read/write properties, and a call changes only
    /// _xmlString.
    /// </summary>
    internal class LStB_2019
    {
        /// <summary>
        /// Source for every header field, data block and record that CreateXML reads; it must be
        /// assigned through Elster first, because the first field lookup dereferences it.
        /// </summary>
        private ElsterLib _elster;
        /// <summary>
        /// Assigned from doc.InnerXml only at the very end of CreateXML, so if construction throws
        /// part-way, the text from an earlier run stays in place.
        /// </summary>
        private String _xmlString;

        /// <summary>
        /// Builds the whole document in memory and stores its serialized form in _xmlString. Each
        /// element is created, filled, then attached, and the order of the attach calls sets the
        /// child order in the output, so moving a block of calls reorders the XML. Exceptions from
        /// field lookups are not caught here and propagate to the caller.
        /// </summary>
        public bool CreateXML()
        {
            bool bRet = false;

            // The key and 1-based counter for the indexed lookups Felder[key, index] used by both
            // Zusatz scans; both are reset before each scan because the counter keeps the end
            // index of the previous one.
            int iZaehlerindex = 0;
            String strZaehlerindex = String.Empty;

            #region XML Daten
            // All nodes are created by this document, and the declaration is appended before the
            // root, so it precedes the root in InnerXml.
            XmlDocument doc = new XmlDocument();
            XmlNode declNode = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc.AppendChild(declNode);

            XmlNode ElsterNode = doc.CreateElement("Elster");
            // The namespace goes onto the root as a plain attribute created through
            // CreateAttribute, not through the namespace argument of CreateElement.
            XmlAttribute ElsterNodeAttribut = doc.CreateAttribute("xmlns");
            ElsterNodeAttribut.Value = "http://www.elster.de/elsterxml/schema/v11";
            // Attributes is null only for nodes that are not elements, so for this freshly created
            // element the guard always passes.
            if (ElsterNode.Attributes != null)
            {
                ElsterNode.Attributes.Append(ElsterNodeAttribut);
            }
            doc.AppendChild(ElsterNode);

            #region TransferHeader
            XmlNode TransferHeader = doc.CreateElement("TransferHeader");

            // TransferHeader is never appended explicitly: this call attaches it to the root when
            // it sets the version attribute, and the non-empty fallback makes that attachment
            // happen every time.
            SetAttributValue(ref ElsterNode, ref TransferHeader, doc.CreateAttribute("version"), _elster.TransferHeader.Felder["TransferHeader"].Eigenschaften["version"].Wert, "11");

            // Each call uses the model value when it is non-empty and the literal fallback
            // otherwise. With a null fallback, as for Testmerker, the element is left out whenever
            // the model has no value. Example: an empty Datenart field still yields a DatenArt
            // element with the text LStB.
            SetTagValue(ref TransferHeader, doc.CreateElement("Verfahren"), _elster.TransferHeader.Felder["Verfahren"].Wert, "ElsterLohn");
            SetTagValue(ref TransferHeader, doc.CreateElement("DatenArt"), _elster.TransferHeader.Felder["Datenart"].Wert, "LStB");
            SetTagValue(ref TransferHeader, doc.CreateElement("Vorgang"), _elster.TransferHeader.Felder["Vorgang"].Wert, "send-Auth");
            SetTagValue(ref TransferHeader, doc.CreateElement("Testmerker"), _elster.TransferHeader.Felder["Testmerker"].Wert, null);

            // SigUser with an empty Sig child is always written, whatever the model holds, because
            // it is appended directly instead of going through SetTagValue, which would drop it
            // for having no text.
            XmlNode SigUser = doc.CreateElement("SigUser");
            XmlNode sig = doc.CreateElement("Sig");

            SigUser.AppendChild(sig);
            TransferHeader.AppendChild(SigUser);

            SetTagValue(ref TransferHeader, doc.CreateElement("HerstellerID"), _elster.TransferHeader.Felder["HerstellerID"].Wert, null);
            SetTagValue(ref TransferHeader, doc.CreateElement("DatenLieferant"), _elster.TransferHeader.Felder["DatenLieferant"].Wert, null);

            // Datei is attached before its children are filled; the three calls below still land
            // inside it because they work on the same node instance.
            XmlNode Datei = doc.CreateElement("Datei");
            TransferHeader.AppendChild(Datei);

            SetTagValue(ref Datei, doc.CreateElement("Verschluesselung"), _elster.TransferHeader.Felder["Datei.Verschluesselung"].Wert, "CMSEncryptedData");
            SetTagValue(ref Datei, doc.CreateElement("Kompression"), _elster.TransferHeader.Felder["Datei.Kompression"].Wert, "GZIP");
            // The fallback here is a model property rather than a literal: when the field is
            // empty, OeffentlicherSchlussel supplies the text, and when both are empty the element
            // is dropped.
            SetTagValue(ref Datei, doc.CreateElement("TransportSchluessel"), _elster.TransferHeader.Felder["Datei.TransportSchluessel"].Wert, _elster.OeffentlicherSchlussel);

            SetTagValue(ref TransferHeader, doc.CreateElement("VersionClient"), _elster.TransferHeader.Felder["VersionClient"].Wert, null);


            // The Zusatz wrapper is created only if index 1 has a value, so no empty wrapper is
            // written when there are no entries.
            strZaehlerindex = "Zusatz.Info"; iZaehlerindex = 1;
            if (String.IsNullOrEmpty(_elster.TransferHeader.Felder[strZaehlerindex, iZaehlerindex].Wert) == false)
            {
                XmlNode Zusatz = doc.CreateElement("Zusatz");
                TransferHeader.AppendChild(Zusatz);
                // Stops at the first index whose value is null or empty, so a gap ends the list.
                // Example: values at 1, 2 and 4 give two Info elements, and the entry at 4 is
                // never reached. The scan depends on the lookup returning an empty value past the
                // last entry.
                while (String.IsNullOrEmpty(_elster.TransferHeader.Felder[strZaehlerindex, iZaehlerindex].Wert) == false)
                {
                    SetTagValue(ref Zusatz, doc.CreateElement("Info"), _elster.TransferHeader.Felder[strZaehlerindex, iZaehlerindex].Wert, null);
                    iZaehlerindex++;
                }
            }
            #endregion TransferHeader

            #region DatenTeil
            // DatenTeil is appended after TransferHeader, so the two keep that order under the
            // root; every Nutzdatenblock goes inside it.
            XmlNode DatenTeil = doc.CreateElement("DatenTeil");
            ElsterNode.AppendChild(DatenTeil);
            #endregion DatenTeil

            #region Nutzdatenblöcke
            // One Nutzdatenblock for each pair, in the order the collection enumerates them; only
            // the Value of each pair is read, never its key.
            foreach (KeyValuePair<String, NutzdatenBlock> Nutzdatenblock in _elster.Datenteil.NutzdatenBloecke)
            {

                // The block element is attached at once. Its header is attached to it by the
                // version call below, and its Nutzdaten after that, which fixes the
                // header-before-data order.
                XmlNode nutzdatenblock = doc.CreateElement("Nutzdatenblock");
                DatenTeil.AppendChild(nutzdatenblock);

                #region NutzdatenHeader
                XmlNode NutzdatenHeader = doc.CreateElement("NutzdatenHeader");
                // As with the transfer header, the non-empty fallback means the header is always
                // attached to the block, even when the model has no version.
                SetAttributValue(ref nutzdatenblock, ref NutzdatenHeader, doc.CreateAttribute("version"), Nutzdatenblock.Value.NutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften["version"].Wert, "11");

                SetTagValue(ref NutzdatenHeader, doc.CreateElement("NutzdatenTicket"), Nutzdatenblock.Value.NutzdatenHeader.Felder["NutzdatenTicket"].Wert, null);

                XmlNode Empfaenger = doc.CreateElement("Empfaenger");
                // Because of the fallback id, Empfaenger is always attached here. The SetTagValue
                // and AppendChild calls that follow re-append the same node, and appending a child
                // already under that parent moves it to the end instead of adding a copy, so one
                // Empfaenger remains.
                SetAttributValue(ref NutzdatenHeader, ref Empfaenger, doc.CreateAttribute("id"), Nutzdatenblock.Value.NutzdatenHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert, "L");
                SetTagValue(ref NutzdatenHeader, Empfaenger, Nutzdatenblock.Value.NutzdatenHeader.Felder["Empfaenger"].Wert, null);
                NutzdatenHeader.AppendChild(Empfaenger);

                // Hersteller is appended even if both product fields are empty, in which case it
                // is written without children.
                XmlNode Hersteller = doc.CreateElement("Hersteller");
                NutzdatenHeader.AppendChild(Hersteller);
                SetTagValue(ref Hersteller, doc.CreateElement("ProduktName"), Nutzdatenblock.Value.NutzdatenHeader.Felder["Hersteller.ProduktName"].Wert, null);
                SetTagValue(ref Hersteller, doc.CreateElement("ProduktVersion"), Nutzdatenblock.Value.NutzdatenHeader.Felder["Hersteller.ProduktVersion"].Wert, null);

                SetTagValue(ref NutzdatenHeader, doc.CreateElement("DatenLieferant"), Nutzdatenblock.Value.NutzdatenHeader.Felder["DatenLieferant"].Wert, null);

                // The same indexed Zusatz scan as in the transfer header, this time over this
                // block's own header fields.
                strZaehlerindex = "Zusatz.Info"; iZaehlerindex = 1;
                if (String.IsNullOrEmpty(Nutzdatenblock.Value.NutzdatenHeader.Felder[strZaehlerindex, iZaehlerindex].Wert) == false)
                {
                    XmlNode Zusatz = doc.CreateElement("Zusatz");
                    NutzdatenHeader.AppendChild(Zusatz);
                    while (String.IsNullOrEmpty(Nutzdatenblock.Value.NutzdatenHeader.Felder[strZaehlerindex, iZaehlerindex].Wert) == false)
                    {
                        SetTagValue(ref Zusatz, doc.CreateElement("Info"), Nutzdatenblock.Value.NutzdatenHeader.Felder[strZaehlerindex, iZaehlerindex].Wert, null);
                        iZaehlerindex++;
                    }
                }
                #endregion NutzdatenHeader

                #region Nutzdaten
                // Nutzdaten comes after the header inside the block; each certificate is attached
                // to it through the attribute calls that follow.
                XmlNode Nutzdaten = doc.CreateElement("Nutzdaten");
                nutzdatenblock.AppendChild(Nutzdaten);

                #region LStBen
                // One Lohnsteuerbescheinigung for each pair in LStBen. Each builds its subtree in
                // the fixed order Anweisung, Dauer, Allgemein, Besteuerungsmerkmale,
                // Besteuerungsgrundlagen.
                foreach (KeyValuePair<String, LStB> LStBen in Nutzdatenblock.Value.Nutzdaten.LStBen)
                {

                    XmlNode lohnsteuerbescheinigung = doc.CreateElement("Lohnsteuerbescheinigung");
                    // The certificate is attached to Nutzdaten by this first attribute call, since
                    // its fallback is non-empty. The next two calls add their attributes and
                    // re-append the same node, which only moves it to the end of Nutzdaten, where
                    // it already is.
                    SetAttributValue(ref Nutzdaten, ref lohnsteuerbescheinigung, doc.CreateAttribute("art"), LStBen.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["art"].Wert, "ELStAM");
                    SetAttributValue(ref Nutzdaten, ref lohnsteuerbescheinigung, doc.CreateAttribute("version"), LStBen.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["version"].Wert, "201901");
                    SetAttributValue(ref Nutzdaten, ref lohnsteuerbescheinigung, doc.CreateAttribute("xmlns"), LStBen.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["xmlns"].Wert, "http://www.elsterlohn.de/2019-01/XMLSchema");

                    XmlNode Anweisung = doc.CreateElement("Anweisung");
                    // The art fallback means Anweisung is always attached to the certificate; KmId
                    // and RefKmId are added only when the model has them.
                    SetAttributValue(ref lohnsteuerbescheinigung, ref Anweisung, doc.CreateAttribute("art"), LStBen.Value.Felder["Anweisung"].Eigenschaften["art"].Wert, "Neu");
                    SetTagValue(ref Anweisung, doc.CreateElement("KmId"), LStBen.Value.Felder["Anweisung.KmId"].Wert, null);
                    SetTagValue(ref Anweisung, doc.CreateElement("RefKmId"), LStBen.Value.Felder["Anweisung.RefKmId"].Wert, null);

                    XmlNode Dauer = doc.CreateElement("Dauer");
                    // The jahr call attaches Dauer only if a year is set, but the explicit append
                    // that follows attaches it in any case, so Dauer always comes right after
                    // Anweisung.
                    SetAttributValue(ref lohnsteuerbescheinigung, ref Dauer, doc.CreateAttribute("jahr"), LStBen.Value.Felder["Dauer"].Eigenschaften["jahr"].Wert, null);
                    SetTagValue(ref Dauer, doc.CreateElement("Anfang"), LStBen.Value.Felder["Dauer.Anfang"].Wert, null);
                    SetTagValue(ref Dauer, doc.CreateElement("Ende"), LStBen.Value.Felder["Dauer.Ende"].Wert, null);
                    lohnsteuerbescheinigung.AppendChild(Dauer);

                    // Allgemein collects the identification fields and then Person; it is attached
                    // to the certificate only after the Person subtree is complete.
                    XmlNode Allgemein = doc.CreateElement("Allgemein");
                    SetTagValue(ref Allgemein, doc.CreateElement("ETIN"), LStBen.Value.Felder["ETIN"].Wert, null);
                    SetTagValue(ref Allgemein, doc.CreateElement("IdNr"), LStBen.Value.Felder["IdNr"].Wert, null);
                    SetTagValue(ref Allgemein, doc.CreateElement("Ordnungsmerkmal"), LStBen.Value.Felder["Ordnungsmerkmal"].Wert, null);

                    XmlNode Person = doc.CreateElement("Person");
                    // Person is attached here only when geschlecht has a value; the unconditional
                    // append after the address section covers the other case and leaves Person
                    // last in Allgemein.
                    SetAttributValue(ref Allgemein, ref Person, doc.CreateAttribute("geschlecht"), LStBen.Value.Felder["Arbeitnehmer"].Eigenschaften["geschlecht"].Wert, null);

                    XmlNode Familienname = doc.CreateElement("Familienname");
                    // Name and Vorname are written only as a pair. If either is missing, the
                    // Blockname form is used instead, and only when its art attribute is set. If
                    // neither applies, Familienname may hold just prefix, suffix and title, or
                    // nothing at all.
                    if (!String.IsNullOrEmpty(LStBen.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert) && !String.IsNullOrEmpty(LStBen.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert))
                    {

                        SetTagValue(ref Familienname, doc.CreateElement("Name"), LStBen.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert, null);
                        SetTagValue(ref Familienname, doc.CreateElement("Vorname"), LStBen.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert, null);
                    }
                    else if (!String.IsNullOrEmpty(LStBen.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Eigenschaften["art"].Wert))
                    {
                        XmlNode Blockname = doc.CreateElement("Blockname");
                        // The art value was just checked to be non-empty, so this call attaches
                        // Blockname. The text call then re-appends the same node, which leaves a
                        // single Blockname.
                        SetAttributValue(ref Familienname, ref Blockname, doc.CreateAttribute("art"), LStBen.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Eigenschaften["art"].Wert, null);
                        SetTagValue(ref Familienname, Blockname, LStBen.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Wert, null);
                    }
                    SetTagValue(ref Familienname, doc.CreateElement("Namensvorsatz"), LStBen.Value.Felder["Arbeitnehmer.Familienname.Namensvorsatz"].Wert, null);
                    SetTagValue(ref Familienname, doc.CreateElement("Namenszusatz"), LStBen.Value.Felder["Arbeitnehmer.Familienname.Namenszusatz"].Wert, null);
                    SetTagValue(ref Familienname, doc.CreateElement("Titel"), LStBen.Value.Felder["Arbeitnehmer.Familienname.Titel"].Wert, null);
                    // Familienname is appended even when it has no children, unlike Geburtsname
                    // and Adresse, which are appended only when they have content.
                    Person.AppendChild(Familienname);

                    XmlNode Geburtsname = doc.CreateElement("Geburtsname");
                    SetTagValue(ref Geburtsname, doc.CreateElement("Name"), LStBen.Value.Felder["Arbeitnehmer.Geburtsname.Name"].Wert, null);
                    SetTagValue(ref Geburtsname, doc.CreateElement("Namensvorsatz"), LStBen.Value.Felder["Arbeitnehmer.Geburtsname.Namensvorsatz"].Wert, null);
                    SetTagValue(ref Geburtsname, doc.CreateElement("Namenszusatz"), LStBen.Value.Felder["Arbeitnehmer.Geburtsname.Namenszusatz"].Wert, null);
                    // Prevents an empty Geburtsname element: it is attached only when at least one
                    // of its three fields was written.
                    if (Geburtsname.HasChildNodes)
                        Person.AppendChild(Geburtsname);

                    SetTagValue(ref Person, doc.CreateElement("Geburtsdatum"), LStBen.Value.Felder["Arbeitnehmer.Geburtsdatum"].Wert, null);

                    XmlNode Adresse = doc.CreateElement("Adresse");
                    // Street fields are written only when Ort is set. The postbox group is tested
                    // separately afterwards, so an address can hold the street part, the postbox
                    // part, both or neither.
                    if (!String.IsNullOrEmpty(LStBen.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert))
                    {
                        SetTagValue(ref Adresse, doc.CreateElement("Str"), LStBen.Value.Felder["Arbeitnehmer.Adresse.Str"].Wert, null);
                        SetTagValue(ref Adresse, doc.CreateElement("Hausnummer"), LStBen.Value.Felder["Arbeitnehmer.Adresse.Hausnummer"].Wert, null);
                        SetTagValue(ref Adresse, doc.CreateElement("HNrZusatz"), LStBen.Value.Felder["Arbeitnehmer.Adresse.HNrZusatz"].Wert, null);
                        SetTagValue(ref Adresse, doc.CreateElement("Anschriftenzusatz"), LStBen.Value.Felder["Arbeitnehmer.Adresse.Anschriftenzusatz"].Wert, null);
                        SetTagValue(ref Adresse, doc.CreateElement("Ort"), LStBen.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert, null);

                        // PLZ takes precedence. AuslandsPLZ is used only when PLZ is empty and
                        // either its text or its laenderkennzeichen is present.
                        if (!String.IsNullOrEmpty(LStBen.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert))
                        {
                            SetTagValue(ref Adresse, doc.CreateElement("PLZ"), LStBen.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert, null);
                        }
                        else if (!String.IsNullOrEmpty(LStBen.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert) || !String.IsNullOrEmpty(LStBen.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
                        {
                            XmlNode AuslandsPLZ = doc.CreateElement("AuslandsPLZ");
                            // AuslandsPLZ can be attached by this attribute call, by SetTagValue
                            // (which attaches this element name even without text) and by the
                            // explicit append. Each repeat moves the node instead of copying it,
                            // so it appears once, last in Adresse. Example: a laenderkennzeichen
                            // with empty text gives an element carrying only that attribute.
                            SetAttributValue(ref Adresse, ref AuslandsPLZ, doc.CreateAttribute("laenderkennzeichen"), LStBen.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert, null);
                            SetTagValue(ref Adresse, AuslandsPLZ, LStBen.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert, null);
                            Adresse.AppendChild(AuslandsPLZ);
                        }
                    }
                    // The postbox group is keyed on Postfach alone; PostfachOrt and PostfachPLZ
                    // are written only when they have values.
                    if (!String.IsNullOrEmpty(LStBen.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert))
                    {
                        SetTagValue(ref Adresse, doc.CreateElement("PostfachOrt"), LStBen.Value.Felder["Arbeitnehmer.Adresse.PostfachOrt"].Wert, null);
                        SetTagValue(ref Adresse, doc.CreateElement("Postfach"), LStBen.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert, null);
                        SetTagValue(ref Adresse, doc.CreateElement("PostfachPLZ"), LStBen.Value.Felder["Arbeitnehmer.Adresse.PostfachPLZ"].Wert, null);
                    }
                    // Adresse is dropped when neither the street branch nor the postbox branch
                    // added a child.
                    if (Adresse.HasChildNodes)
                        Person.AppendChild(Adresse);
                    Allgemein.AppendChild(Person);

                    lohnsteuerbescheinigung.AppendChild(Allgemein);

                    XmlNode Besteuerungsmerkmale = doc.CreateElement("Besteuerungsmerkmale");
                    // ELStAM slots 1 to 24 are each tested on their own. Example: with gueltig_ab
                    // set only at 1 and 3, two ELStAM elements are written and slot 2 is skipped,
                    // unlike the Zusatz scans, which stop at the first gap.
                    for (int iBesteuerungsmerkmale = 1; iBesteuerungsmerkmale <= 24; iBesteuerungsmerkmale++)
                    {
                        if (!String.IsNullOrEmpty(LStBen.Value.Felder["ELStAM", iBesteuerungsmerkmale].Eigenschaften["gueltig_ab"].Wert))
                        {
                            XmlNode ELStAM = doc.CreateElement("ELStAM");
                            // gueltig_ab was checked to be non-empty, so this call attaches ELStAM
                            // to Besteuerungsmerkmale. The append at the end of this branch just
                            // moves it to the position it already holds.
                            SetAttributValue(ref Besteuerungsmerkmale, ref ELStAM, doc.CreateAttribute("gueltig_ab"), LStBen.Value.Felder["ELStAM", iBesteuerungsmerkmale].Eigenschaften["gueltig_ab"].Wert, null);

                            XmlNode Steuerklasse = doc.CreateElement("Steuerklasse");
                            // Steuerklasse is attached by either call, the text or the faktor
                            // attribute, whichever has a value. With neither value it is left out,
                            // and the second call re-appends it after any earlier attach.
                            SetTagValue(ref ELStAM, Steuerklasse, LStBen.Value.Felder["Steuerklasse", iBesteuerungsmerkmale].Wert, null);
                            SetAttributValue(ref ELStAM, ref Steuerklasse, doc.CreateAttribute("faktor"), LStBen.Value.Felder["Steuerklasse", iBesteuerungsmerkmale].Eigenschaften["faktor"].Wert, null);

                            if (!String.IsNullOrEmpty(LStBen.Value.Felder["Kinder", iBesteuerungsmerkmale].Wert))
                            {
                                SetTagValue(ref ELStAM, doc.CreateElement("Kinder"), LStBen.Value.Felder["Kinder", iBesteuerungsmerkmale].Wert, null);
                            }

                            // Kirchensteuerabzug carries only attributes. It is created only when
                            // konfession is set, and that attribute call also attaches it;
                            // ehegkonfession is added only when present.
                            if (!String.IsNullOrEmpty(LStBen.Value.Felder["Kirchensteuerabzug", iBesteuerungsmerkmale].Eigenschaften["konfession"].Wert))
                            {
                                XmlNode Kirchensteuerabzug = doc.CreateElement("Kirchensteuerabzug");
                                SetAttributValue(ref ELStAM, ref Kirchensteuerabzug, doc.CreateAttribute("konfession"), LStBen.Value.Felder["Kirchensteuerabzug", iBesteuerungsmerkmale].Eigenschaften["konfession"].Wert, null);
                                SetAttributValue(ref ELStAM, ref Kirchensteuerabzug, doc.CreateAttribute("ehegkonfession"), LStBen.Value.Felder["Kirchensteuerabzug", iBesteuerungsmerkmale].Eigenschaften["ehegkonfession"].Wert, null);
                            }

                            // The jahr attribute decides whether Steuerfreibetrag exists; monat,
                            // woche and tag are added only when present.
                            if (!String.IsNullOrEmpty(LStBen.Value.Felder["Steuerfreibetrag", iBesteuerungsmerkmale].Eigenschaften["jahr"].Wert))
                            {
                                XmlNode Steuerfreibetrag = doc.CreateElement("Steuerfreibetrag");
                                SetAttributValue(ref ELStAM, ref Steuerfreibetrag, doc.CreateAttribute("jahr"), LStBen.Value.Felder["Steuerfreibetrag", iBesteuerungsmerkmale].Eigenschaften["jahr"].Wert, null);
                                SetAttributValue(ref ELStAM, ref Steuerfreibetrag, doc.CreateAttribute("monat"), LStBen.Value.Felder["Steuerfreibetrag", iBesteuerungsmerkmale].Eigenschaften["monat"].Wert, null);
                                SetAttributValue(ref ELStAM, ref Steuerfreibetrag, doc.CreateAttribute("woche"), LStBen.Value.Felder["Steuerfreibetrag", iBesteuerungsmerkmale].Eigenschaften["woche"].Wert, null);
                                SetAttributValue(ref ELStAM, ref Steuerfreibetrag, doc.CreateAttribute("tag"), LStBen.Value.Felder["Steuerfreibetrag", iBesteuerungsmerkmale].Eigenschaften["tag"].Wert, null);
                            }

                            // The same attribute-only pattern as Steuerfreibetrag, keyed on jahr.
                            if (!String.IsNullOrEmpty(LStBen.Value.Felder["Hinzurechnungsbetrag", iBesteuerungsmerkmale].Eigenschaften["jahr"].Wert))
                            {
                                XmlNode Hinzurechnungsbetrag = doc.CreateElement("Hinzurechnungsbetrag");
                                SetAttributValue(ref ELStAM, ref Hinzurechnungsbetrag, doc.CreateAttribute("jahr"), LStBen.Value.Felder["Hinzurechnungsbetrag", iBesteuerungsmerkmale].Eigenschaften["jahr"].Wert, null);
                                SetAttributValue(ref ELStAM, ref Hinzurechnungsbetrag, doc.CreateAttribute("monat"), LStBen.Value.Felder["Hinzurechnungsbetrag", iBesteuerungsmerkmale].Eigenschaften["monat"].Wert, null);
                                SetAttributValue(ref ELStAM, ref Hinzurechnungsbetrag, doc.CreateAttribute("woche"), LStBen.Value.Felder["Hinzurechnungsbetrag", iBesteuerungsmerkmale].Eigenschaften["woche"].Wert, null);
                                SetAttributValue(ref ELStAM, ref Hinzurechnungsbetrag, doc.CreateAttribute("tag"), LStBen.Value.Felder["Hinzurechnungsbetrag", iBesteuerungsmerkmale].Eigenschaften["tag"].Wert, null);
                            }
                            Besteuerungsmerkmale.AppendChild(ELStAM);
                        }
                    }

                    // Besteuerungsmerkmale is appended even when no slot produced an ELStAM entry,
                    // in which case it is written empty.
                    lohnsteuerbescheinigung.AppendChild(Besteuerungsmerkmale);

                    // Scalar fields are written only when their value is non-empty and keep the
                    // order of these calls. The indexed groups are placed between them at fixed
                    // points, so their position in the output depends on where each loop sits
                    // here.
                    XmlNode Besteuerungsgrundlagen = doc.CreateElement("Besteuerungsgrundlagen");
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("AnzahlU"), LStBen.Value.Felder["AnzahlU"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("BruttoArbLohn"), LStBen.Value.Felder["BruttoArbLohn"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("LSteuer"), LStBen.Value.Felder["LSteuer"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("Soli"), LStBen.Value.Felder["Soli"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("ArbnKiSteuer"), LStBen.Value.Felder["ArbnKiSteuer"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("EhegKiSteuer"), LStBen.Value.Felder["EhegKiSteuer"].Wert, null);
                    // Up to 12 VBez slots, each keyed on its jahr attribute. The attribute calls
                    // attach the element, so a slot with attributes but no text still yields an
                    // element.
                    for (int iBesteuerungsgrundlagen = 1; iBesteuerungsgrundlagen <= 12; iBesteuerungsgrundlagen++)
                    {
                        if (!String.IsNullOrEmpty(LStBen.Value.Felder["VBez", iBesteuerungsgrundlagen].Eigenschaften["jahr"].Wert))
                        {
                            XmlNode VBEZ = doc.CreateElement("VBez");
                            SetAttributValue(ref Besteuerungsgrundlagen, ref VBEZ, doc.CreateAttribute("jahr"), LStBen.Value.Felder["VBez", iBesteuerungsgrundlagen].Eigenschaften["jahr"].Wert, null);
                            SetAttributValue(ref Besteuerungsgrundlagen, ref VBEZ, doc.CreateAttribute("beginn"), LStBen.Value.Felder["VBez", iBesteuerungsgrundlagen].Eigenschaften["beginn"].Wert, null);
                            SetAttributValue(ref Besteuerungsgrundlagen, ref VBEZ, doc.CreateAttribute("ende"), LStBen.Value.Felder["VBez", iBesteuerungsgrundlagen].Eigenschaften["ende"].Wert, null);
                            SetAttributValue(ref Besteuerungsgrundlagen, ref VBEZ, doc.CreateAttribute("bmgfreibetrag"), LStBen.Value.Felder["VBez", iBesteuerungsgrundlagen].Eigenschaften["bmgfreibetrag"].Wert, null);
                            SetAttributValue(ref Besteuerungsgrundlagen, ref VBEZ, doc.CreateAttribute("einmversbezug"), LStBen.Value.Felder["VBez", iBesteuerungsgrundlagen].Eigenschaften["einmversbezug"].Wert, null);
                            SetTagValue(ref Besteuerungsgrundlagen, VBEZ, LStBen.Value.Felder["VBez", iBesteuerungsgrundlagen].Wert, null);
                        }
                    }
                    // Up to 12 ErmStVBezMKalJahr slots keyed on jahr, checked independently, so
                    // empty slots in between are skipped rather than ending the scan.
                    for (int iBesteuerungsgrundlagen = 1; iBesteuerungsgrundlagen <= 12; iBesteuerungsgrundlagen++)
                    {
                        if (!String.IsNullOrEmpty(LStBen.Value.Felder["ErmStVBezMKalJahr", iBesteuerungsgrundlagen].Eigenschaften["jahr"].Wert))
                        {
                            XmlNode ErmStVBezMKalJahr = doc.CreateElement("ErmStVBezMKalJahr");
                            SetAttributValue(ref Besteuerungsgrundlagen, ref ErmStVBezMKalJahr, doc.CreateAttribute("jahr"), LStBen.Value.Felder["ErmStVBezMKalJahr", iBesteuerungsgrundlagen].Eigenschaften["jahr"].Wert, null);
                            SetTagValue(ref Besteuerungsgrundlagen, ErmStVBezMKalJahr, LStBen.Value.Felder["ErmStVBezMKalJahr", iBesteuerungsgrundlagen].Wert, null);
                        }
                    }
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("ErmStBetrMKalJahr"), LStBen.Value.Felder["ErmStBetrMKalJahr"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("LSteuerMKalJahr"), LStBen.Value.Felder["LSteuerMKalJahr"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("SoliMKalJahr"), LStBen.Value.Felder["SoliMKalJahr"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("KiSteuerArbnMKalJahr"), LStBen.Value.Felder["KiSteuerArbnMKalJahr"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("KiSteuerEhegMKalJahr"), LStBen.Value.Felder["KiSteuerEhegMKalJahr"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("KurzArbGeld"), LStBen.Value.Felder["KurzArbGeld"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("StFreiArbLohnDBA"), LStBen.Value.Felder["StFreiArbLohnDBA"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("StFreiArbLohnATE"), LStBen.Value.Felder["StFreiArbLohnATE"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("StFreiArbgLeistg"), LStBen.Value.Felder["StFreiArbgLeistg"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("PauschArbgLeistg"), LStBen.Value.Felder["PauschArbgLeistg"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("StPflichtArbLohnMKalJahr"), LStBen.Value.Felder["StPflichtArbLohnMKalJahr"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("StFreiVerpfleg"), LStBen.Value.Felder["StFreiVerpfleg"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("StFreiDopHaushalt"), LStBen.Value.Felder["StFreiDopHaushalt"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("ArbgAnteilRenVers"), LStBen.Value.Felder["ArbgAnteilRenVers"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("ArbgAnteilBerufsVers"), LStBen.Value.Felder["ArbgAnteilBerufsVers"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("ArbnAnteilRenVers"), LStBen.Value.Felder["ArbnAnteilRenVers"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("ArbnAnteilBerufsVers"), LStBen.Value.Felder["ArbnAnteilBerufsVers"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("StFreiGeKrankVers"), LStBen.Value.Felder["StFreiGeKrankVers"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("StFreiPrKrankVers"), LStBen.Value.Felder["StFreiPrKrankVers"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("StFreiGePflegeVers"), LStBen.Value.Felder["StFreiGePflegeVers"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("ArbnAnteilKrankVers"), LStBen.Value.Felder["ArbnAnteilKrankVers"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("ArbnAnteilPflegVers"), LStBen.Value.Felder["ArbnAnteilPflegVers"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("ArbnAnteilArblVers"), LStBen.Value.Felder["ArbnAnteilArblVers"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("BeitrPrKrankVers"), LStBen.Value.Felder["BeitrPrKrankVers"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("AusgezKinderGeld"), LStBen.Value.Felder["AusgezKinderGeld"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("FreibetragDbaTuerkei"), LStBen.Value.Felder["FreibetragDbaTuerkei"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("Grossbuchstaben"), LStBen.Value.Felder["Grossbuchstaben"].Wert, null);
                    // Two Kammerbeitrag slots keyed on the bundesland attribute; the amount text
                    // is optional once the attribute is set.
                    for (int iBesteuerungsgrundlagen = 1; iBesteuerungsgrundlagen <= 2; iBesteuerungsgrundlagen++)
                    {
                        if (!String.IsNullOrEmpty(LStBen.Value.Felder["Kammerbeitrag", iBesteuerungsgrundlagen].Eigenschaften["bundesland"].Wert))
                        {
                            XmlNode Kammerbeitrag = doc.CreateElement("Kammerbeitrag");
                            SetAttributValue(ref Besteuerungsgrundlagen, ref Kammerbeitrag, doc.CreateAttribute("bundesland"), LStBen.Value.Felder["Kammerbeitrag", iBesteuerungsgrundlagen].Eigenschaften["bundesland"].Wert, null);
                            SetTagValue(ref Besteuerungsgrundlagen, Kammerbeitrag, LStBen.Value.Felder["Kammerbeitrag", iBesteuerungsgrundlagen].Wert, null);
                        }
                    }
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("ArbnAnteilWBUmlage"), LStBen.Value.Felder["ArbnAnteilWBUmlage"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("ArbgAnteilZusatzVers"), LStBen.Value.Felder["ArbgAnteilZusatzVers"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("ArbnAnteilZusatzVers"), LStBen.Value.Felder["ArbnAnteilZusatzVers"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("AnzahlArbTag"), LStBen.Value.Felder["AnzahlArbTag"].Wert, null);
                    SetTagValue(ref Besteuerungsgrundlagen, doc.CreateElement("StFreiFahrtKAusw"), LStBen.Value.Felder["StFreiFahrtKAusw"].Wert, null);
                    // The same jahr-keyed pattern as ErmStVBezMKalJahr, placed after the
                    // working-day and travel fields.
                    for (int iBesteuerungsgrundlagen = 1; iBesteuerungsgrundlagen <= 12; iBesteuerungsgrundlagen++)
                    {
                        if (!String.IsNullOrEmpty(LStBen.Value.Felder["NErmStVBezMKalJahr", iBesteuerungsgrundlagen].Eigenschaften["jahr"].Wert))
                        {
                            XmlNode NErmStVBezMKalJahr = doc.CreateElement("NErmStVBezMKalJahr");
                            SetAttributValue(ref Besteuerungsgrundlagen, ref NErmStVBezMKalJahr, doc.CreateAttribute("jahr"), LStBen.Value.Felder["NErmStVBezMKalJahr", iBesteuerungsgrundlagen].Eigenschaften["jahr"].Wert, null);
                            SetTagValue(ref Besteuerungsgrundlagen, NErmStVBezMKalJahr, LStBen.Value.Felder["NErmStVBezMKalJahr", iBesteuerungsgrundlagen].Wert, null);
                        }
                    }
                    for (int iBesteuerungsgrundlagen = 1; iBesteuerungsgrundlagen <= 10; iBesteuerungsgrundlagen++)
                    {
                        // Up to 10 Wert slots keyed on their name attribute; a name without a
                        // value still gives an element that carries only that attribute.
                        if (!String.IsNullOrEmpty(LStBen.Value.Felder["Wert", iBesteuerungsgrundlagen].Eigenschaften["name"].Wert))
                        {
                            XmlNode Wert = doc.CreateElement("Wert");
                            SetAttributValue(ref Besteuerungsgrundlagen, ref Wert, doc.CreateAttribute("name"), LStBen.Value.Felder["Wert", iBesteuerungsgrundlagen].Eigenschaften["name"].Wert, null);
                            SetTagValue(ref Besteuerungsgrundlagen, Wert, LStBen.Value.Felder["Wert", iBesteuerungsgrundlagen].Wert, null);
                        }
                    }
                    for (int iBesteuerungsgrundlagen = 1; iBesteuerungsgrundlagen <= 10; iBesteuerungsgrundlagen++)
                    {
                        // Up to 10 Text slots, keyed on name in the same way as Wert.
                        if (!String.IsNullOrEmpty(LStBen.Value.Felder["Text", iBesteuerungsgrundlagen].Eigenschaften["name"].Wert))
                        {
                            XmlNode Text = doc.CreateElement("Text");
                            SetAttributValue(ref Besteuerungsgrundlagen, ref Text, doc.CreateAttribute("name"), LStBen.Value.Felder["Text", iBesteuerungsgrundlagen].Eigenschaften["name"].Wert, null);
                            SetTagValue(ref Besteuerungsgrundlagen, Text, LStBen.Value.Felder["Text", iBesteuerungsgrundlagen].Wert, null);
                        }
                    }

                    // Arbeitgeber is nested inside Besteuerungsgrundlagen, after every amount
                    // field. Its model keys map to differently named elements, for example
                    // Arbeitgeber.Name to ArbGName.
                    XmlNode Arbeitgeber = doc.CreateElement("Arbeitgeber");
                    SetTagValue(ref Arbeitgeber, doc.CreateElement("ArbGName"), LStBen.Value.Felder["Arbeitgeber.Name"].Wert, null);
                    SetTagValue(ref Arbeitgeber, doc.CreateElement("ArbGFANr"), LStBen.Value.Felder["Arbeitgeber.FANr"].Wert, null);
                    SetTagValue(ref Arbeitgeber, doc.CreateElement("ArbGFAName"), LStBen.Value.Felder["Arbeitgeber.FAName"].Wert, null);
                    SetTagValue(ref Arbeitgeber, doc.CreateElement("ArbGStNr"), LStBen.Value.Felder["Arbeitgeber.StNr"].Wert, null);

                    // The employer address branches differently from the employee address. With
                    // Ort set, street fields and PLZ or AuslandsPLZ come first, and a postbox part
                    // follows only if PostfachOrt is set. Without Ort, the postbox part is always
                    // tried.
                    XmlNode Adresse2 = doc.CreateElement("Adresse");
                    if (!String.IsNullOrEmpty(LStBen.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert))
                    {
                        SetTagValue(ref Adresse2, doc.CreateElement("Str"), LStBen.Value.Felder["Arbeitgeber.Adresse.Str"].Wert, null);
                        SetTagValue(ref Adresse2, doc.CreateElement("Hausnummer"), LStBen.Value.Felder["Arbeitgeber.Adresse.Hausnummer"].Wert, null);
                        SetTagValue(ref Adresse2, doc.CreateElement("HNrZusatz"), LStBen.Value.Felder["Arbeitgeber.Adresse.HNrZusatz"].Wert, null);
                        SetTagValue(ref Adresse2, doc.CreateElement("Anschriftenzusatz"), LStBen.Value.Felder["Arbeitgeber.Adresse.Anschriftenzusatz"].Wert, null);
                        SetTagValue(ref Adresse2, doc.CreateElement("Ort"), LStBen.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert, null);

                        if (!String.IsNullOrEmpty(LStBen.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert))
                        {
                            SetTagValue(ref Adresse2, doc.CreateElement("PLZ"), LStBen.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert, null);
                        }
                        else if (!String.IsNullOrEmpty(LStBen.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert) || !String.IsNullOrEmpty(LStBen.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
                        {
                            XmlNode AuslandsPLZ = doc.CreateElement("AuslandsPLZ");
                            SetAttributValue(ref Adresse2, ref AuslandsPLZ, doc.CreateAttribute("laenderkennzeichen"), LStBen.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert, null);
                            SetTagValue(ref Adresse2, AuslandsPLZ, LStBen.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert, null);
                            Adresse2.AppendChild(AuslandsPLZ);
                        }

                        // Postfach decides between Postfach with PostfachPLZ and GKPLZ; each is
                        // still written only when its own value is non-empty.
                        if (!String.IsNullOrEmpty(LStBen.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert))
                        {
                            SetTagValue(ref Adresse2, doc.CreateElement("PostfachOrt"), LStBen.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);

                            if (!String.IsNullOrEmpty(LStBen.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
                            {
                                SetTagValue(ref Adresse2, doc.CreateElement("Postfach"), LStBen.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
                                SetTagValue(ref Adresse2, doc.CreateElement("PostfachPLZ"), LStBen.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
                            }
                            else
                            {
                                SetTagValue(ref Adresse2, doc.CreateElement("GKPLZ"), LStBen.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
                            }
                        }
                    }
                    else
                    {
                        // Without Ort, PostfachOrt is tried first. Example: no Ort, no Postfach
                        // and a GKPLZ value give PostfachOrt, if present, followed by GKPLZ.
                        SetTagValue(ref Adresse2, doc.CreateElement("PostfachOrt"), LStBen.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);

                        if (!String.IsNullOrEmpty(LStBen.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
                        {
                            SetTagValue(ref Adresse2, doc.CreateElement("Postfach"), LStBen.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
                            SetTagValue(ref Adresse2, doc.CreateElement("PostfachPLZ"), LStBen.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
                        }
                        else
                        {
                            SetTagValue(ref Adresse2, doc.CreateElement("GKPLZ"), LStBen.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
                        }
                    }
                    // Adresse2 is appended even when none of its fields had values, so the
                    // employer can end up with an empty Adresse element.
                    Arbeitgeber.AppendChild(Adresse2);

                    // Arbeitgeber becomes the last child of Besteuerungsgrundlagen, after all
                    // indexed groups.
                    Besteuerungsgrundlagen.AppendChild(Arbeitgeber);

                    // This append completes the certificate, making Besteuerungsgrundlagen, with
                    // Arbeitgeber inside it, its last child.
                    lohnsteuerbescheinigung.AppendChild(Besteuerungsgrundlagen);
                }
                #endregion LStBen

                #endregion Nutzdaten
            }
            #endregion Nutzdatenblöcke
            #endregion XML Daten

            // By this point the document holds at least the declaration and the root, so this test
            // and the one below pass, and the method returns true whenever it gets here.
            if (doc.InnerXml.Length > 0)
            {
                this._xmlString = doc.InnerXml;

                if (!String.IsNullOrEmpty(_xmlString))
                {
                    bRet = true;
                }
            }

            return bRet;
        }

        /// <summary>
        /// Sets childNode's text to tagValue, else to defaultValue, else leaves it as it is, then
        /// attaches it to parentNode only when the text is non-empty. Example: tagValue null and
        /// defaultValue GZIP give the text GZIP and an append; both null give no append. A node
        /// that an attribute call already attached stays attached even when this method skips it.
        /// Returns whether it appended.
        /// </summary>
        private bool SetTagValue(ref XmlNode parentNode, XmlNode childNode, string tagValue, String defaultValue)
        {
            bool bRet = false;

            if (parentNode != null && childNode != null)
            {
                if (String.IsNullOrEmpty(tagValue) == false)
                {
                    childNode.InnerText = tagValue;
                }
                else if (String.IsNullOrEmpty(defaultValue) == false)
                {
                    childNode.InnerText = defaultValue;
                }

                // AuslandsPLZ is appended even with empty text because it may carry only its
                // laenderkennzeichen attribute, which would otherwise be lost.
                if (childNode.Name == "AuslandsPLZ")
                {
                    parentNode.AppendChild(childNode);
                    bRet = true;
                }
                else if (String.IsNullOrEmpty(childNode.InnerText) == false)
                {
                    parentNode.AppendChild(childNode);
                    bRet = true;
                }
            }

            return bRet;
        }

        /// <summary>
        /// Sets the attribute to attributeValue, else to defaultValue. Only if one of them is
        /// non-empty is the attribute added to childNode and childNode appended to parentNode.
        /// Attaching the element is therefore a side effect of setting its first non-empty
        /// attribute, and many callers depend on that instead of an explicit append. Each further
        /// call for the same child appends it again, which moves it to the end of parentNode.
        /// </summary>
        private bool SetAttributValue(ref XmlNode parentNode, ref XmlNode childNode, XmlAttribute attribute, String attributeValue, String defaultValue)
        {
            bool bRet = false;

            if (parentNode != null && childNode != null && attribute != null)
            {
                if (String.IsNullOrEmpty(attributeValue) == false)
                {
                    attribute.Value = attributeValue;
                }
                else if (String.IsNullOrEmpty(defaultValue) == false)
                {
                    attribute.Value = defaultValue;
                }

                // A fresh attribute starts with an empty value, so this test is false exactly when
                // neither argument supplied text, and in that case neither the attribute nor the
                // element is attached.
                if (String.IsNullOrEmpty(attribute.Value) == false)
                {
                    childNode.Attributes.Append(attribute);
                    parentNode.AppendChild(childNode);
                    bRet = true;
                }
            }

            return bRet;
        }

        /// <summary>
        /// Must be set before CreateXML; CreateXML reads from the model but never reassigns it.
        /// </summary>
        public ElsterLib Elster
        {
            get { return _elster; }
            set { _elster = value; }
        }

        /// <summary>
        /// Holds the text from the last completed CreateXML; the setter can replace it, and the
        /// next completed build overwrites it.
        /// </summary>
        public String XMLString
        {
            get { return _xmlString; }
            set { _xmlString = value; }
        }
    }
}
