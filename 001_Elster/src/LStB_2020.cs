/*
 * Builds one ELSTER XML document for wage tax certificates from the field values held in an
 * ElsterLib object and keeps the result as a string. CreateXML writes the TransferHeader first,
 * then one Nutzdatenblock per entry of NutzdatenBloecke, with one Lohnsteuerbescheinigung for each
 * LStB entry in that block. Values are read from Felder by key, and by key plus index for repeated
 * groups. Each element and attribute passes through SetTagValue or SetAttributValue; these drop
 * empty values and attach the node to its parent as a side effect, so output order follows the
 * last append of each node. Elster must be set before CreateXML runs; XMLString is written only
 * when the run produces a non-empty document.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Renlarex.Shared.Elster
{
    class LStB_2020
    {
        //Initialisiere Property für die Klasse
        private ElsterLib _elster;
        /// <summary>
        /// CreateXML reads this object right away, on its first TransferHeader lookup, so it must
        /// be non-null before that call.
        /// </summary>
        public ElsterLib Elster
        {
            get { return _elster; }
            set { _elster = value; }
        }

        private string _xmlString;
        /// <summary>
        /// Holds the serialized document after a successful CreateXML; a run that yields no text
        /// leaves the earlier value in place, and a value set here from outside is replaced by the
        /// next successful run.
        /// </summary>
        public string XMLString
        {
            get { return _xmlString; }
            set { _xmlString = value; }
        }

        /// <summary>
        /// Methode zum Erstellen der XML-Datei
        /// </summary>
        public bool CreateXML()
        {
            //Initialisiere Return-Wert
            bool result = false;

            //Initialisiere Hilfsvariable für Index
            int i = 0;

            //Temp Variable für definierte Felder
            string tempfeld = string.Empty;

            //Initialisiere XML
            XmlDocument xmlDoc = new XmlDocument();

            // Fügt Kopfdaten ein -----------------------------------------
            XmlNode dec = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
            // The declaration is appended before the root element so it comes first in InnerXml.
            xmlDoc.AppendChild(dec);

            // Erstellt Root Elemente pro Weiterleitung
            XmlNode root = xmlDoc.CreateElement("Elster");

            // hängt den Wert eines Attribut an den Knoten an
            XmlAttribute attr = xmlDoc.CreateAttribute("xmlns");
            attr.Value = @"http://www.elster.de/elsterxml/schema/v11";
            if (root.Attributes != null)
                root.Attributes.Append(attr);

            // hängt die Root Knoten an Dokument an
            xmlDoc.AppendChild(root);
            
            // TransferHeader is attached to the Elster root by the SetAttributValue call below,
            // because its version attribute always has a value (the field or the fallback "11");
            // children added afterwards still land inside it because the node is shared by
            // reference.
            XmlNode transferHeader = xmlDoc.CreateElement("TransferHeader");
            SetAttributValue(ref root, ref transferHeader, xmlDoc.CreateAttribute("version"), _elster.TransferHeader.Felder["TransferHeader"].Eigenschaften["version"].Wert, "11");
            // In each call the field value wins and the last argument is the fallback; with a null
            // fallback an empty field means the tag is left out entirely, as with Testmerker,
            // HerstellerID and DatenLieferant.
            SetTagValue(ref transferHeader, xmlDoc.CreateElement("Verfahren"), _elster.TransferHeader.Felder["Verfahren"].Wert, "ElsterLohn");
            SetTagValue(ref transferHeader, xmlDoc.CreateElement("DatenArt"), _elster.TransferHeader.Felder["Datenart"].Wert, "LStB");
            SetTagValue(ref transferHeader, xmlDoc.CreateElement("Vorgang"), _elster.TransferHeader.Felder["Vorgang"].Wert, "send-Auth");  
            SetTagValue(ref transferHeader, xmlDoc.CreateElement("Testmerker"), _elster.TransferHeader.Felder["Testmerker"].Wert, null);            
            //Signierte Benutzers LST1 & LStB
            XmlNode sigUser = xmlDoc.CreateElement("SigUser");
            // SigUser with its Sig child is always emitted and always empty, since nothing in this
            // method writes text into them; append order places it after Testmerker and before
            // HerstellerID.
            XmlNode sig = xmlDoc.CreateElement("Sig");
            sigUser.AppendChild(sig);
            transferHeader.AppendChild(sigUser);
            SetTagValue(ref transferHeader, xmlDoc.CreateElement("HerstellerID"), _elster.TransferHeader.Felder["HerstellerID"].Wert, null);
            SetTagValue(ref transferHeader, xmlDoc.CreateElement("DatenLieferant"), _elster.TransferHeader.Felder["DatenLieferant"].Wert, null);
            //------------------------------------
            //Datei
            XmlNode datei = xmlDoc.CreateElement("Datei");
            // Datei is attached before its children are filled; Verschluesselung and Kompression
            // have non-empty fallbacks, so Datei always holds at least those two, while
            // TransportSchluessel falls back to OeffentlicherSchlussel and is dropped if both are
            // empty.
            transferHeader.AppendChild(datei);
            SetTagValue(ref datei, xmlDoc.CreateElement("Verschluesselung"), _elster.TransferHeader.Felder["Datei.Verschluesselung"].Wert, "CMSEncryptedData");
            SetTagValue(ref datei, xmlDoc.CreateElement("Kompression"), _elster.TransferHeader.Felder["Datei.Kompression"].Wert, "GZIP");
            SetTagValue(ref datei, xmlDoc.CreateElement("TransportSchluessel"), _elster.TransferHeader.Felder["Datei.TransportSchluessel"].Wert, _elster.OeffentlicherSchlussel);           
            SetTagValue(ref transferHeader, xmlDoc.CreateElement("VersionClient"), _elster.TransferHeader.Felder["VersionClient"].Wert, null);            
            //Zusatz            
            tempfeld = "Zusatz.Info"; i = 1; //Hilfsvariable für mehrere Datensätze zuweisung
            // Zusatz is created only when the first indexed Info slot has text, so no empty Zusatz
            // element is written.
            if (!string.IsNullOrEmpty(_elster.TransferHeader.Felder[tempfeld, i].Wert))
            {
                XmlNode zusatzTH = xmlDoc.CreateElement("Zusatz");
                transferHeader.AppendChild(zusatzTH);
                // Slots are read from index 1 upward and the loop stops at the first empty one:
                // with slot 1 = "a", slot 2 = "b" and slot 3 empty, two Info elements are written
                // and slot 4 is never read, even if it is filled.
                for (; !string.IsNullOrEmpty(_elster.TransferHeader.Felder[tempfeld, i].Wert); i++)
                {
                    SetTagValue(ref zusatzTH, xmlDoc.CreateElement("Info"), _elster.TransferHeader.Felder[tempfeld, i].Wert, null);
                }
            }
            //Datenteil
            XmlNode datenteil = xmlDoc.CreateElement("DatenTeil");
            // DatenTeil follows TransferHeader under the Elster root and receives one
            // Nutzdatenblock per entry, in the order NutzdatenBloecke enumerates them.
            root.AppendChild(datenteil);
            foreach (KeyValuePair<string, NutzdatenBlock> nb in _elster.Datenteil.NutzdatenBloecke)
            {
                XmlNode nutzdatenblock = xmlDoc.CreateElement("Nutzdatenblock");
                datenteil.AppendChild(nutzdatenblock);

                //--------------NutzdatenHeader
                XmlNode nutzdatenhheader = xmlDoc.CreateElement("NutzdatenHeader");
                // The version attribute (fallback "11") is what attaches NutzdatenHeader to the
                // block, so NutzdatenHeader always precedes Nutzdaten, which is appended later.
                SetAttributValue(ref nutzdatenblock, ref nutzdatenhheader, xmlDoc.CreateAttribute("version"), nb.Value.NutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften["version"].Wert, "11");
                SetTagValue(ref nutzdatenhheader, xmlDoc.CreateElement("NutzdatenTicket"), nb.Value.NutzdatenHeader.Felder["NutzdatenTicket"].Wert, null);
                //Empfaenger
                root = xmlDoc.CreateElement("Empfaenger");
                // The id attribute falls back to "L", so this call always attaches Empfaenger; the
                // text call and the explicit append that follow only move it to the end again,
                // which keeps it right after NutzdatenTicket and present even when its text is
                // empty.
                SetAttributValue(ref nutzdatenhheader, ref root, xmlDoc.CreateAttribute("id"), nb.Value.NutzdatenHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert, "L");
                SetTagValue(ref nutzdatenhheader, root, nb.Value.NutzdatenHeader.Felder["Empfaenger"].Wert, null);
                nutzdatenhheader.AppendChild(root);

                // Hersteller is attached before its children and stays in the output even when
                // both product fields are empty.
                XmlNode hersteller = xmlDoc.CreateElement("Hersteller");
                nutzdatenhheader.AppendChild(hersteller);
                SetTagValue(ref hersteller, xmlDoc.CreateElement("ProduktName"), nb.Value.NutzdatenHeader.Felder["Hersteller.ProduktName"].Wert, null);
                SetTagValue(ref hersteller, xmlDoc.CreateElement("ProduktVersion"), nb.Value.NutzdatenHeader.Felder["Hersteller.ProduktVersion"].Wert, null);
                //DatenLieferant
                SetTagValue(ref nutzdatenhheader, xmlDoc.CreateElement("DatenLieferant"), nb.Value.NutzdatenHeader.Felder["DatenLieferant"].Wert, null);                
                //Zusatz            
                tempfeld = "Zusatz.Info"; i = 1; //Hilfsvariable für mehrere Datensätze zuweisung
                // Same first-gap rule as the TransferHeader Zusatz, but read from this block's own
                // NutzdatenHeader fields.
                if (!string.IsNullOrEmpty(nb.Value.NutzdatenHeader.Felder[tempfeld, i].Wert))
                {
                    XmlNode zusatzND = xmlDoc.CreateElement("Zusatz");
                    nutzdatenhheader.AppendChild(zusatzND);
                    for (; !string.IsNullOrEmpty(nb.Value.NutzdatenHeader.Felder[tempfeld, i].Wert); i++)
                    {
                        SetTagValue(ref zusatzND, xmlDoc.CreateElement("Info"), nb.Value.NutzdatenHeader.Felder[tempfeld, i].Wert, null);
                    }
                }
                //--------------Nutzdaten              
                XmlNode nutzdaten = xmlDoc.CreateElement("Nutzdaten");
                // Nutzdaten is attached even when the block holds no LStB entries, which gives an
                // empty element.
                nutzdatenblock.AppendChild(nutzdaten);
                // Each LStB entry becomes one Lohnsteuerbescheinigung whose sections are appended
                // in a fixed order: Anweisung, Dauer, Allgemein, Besteuerungsmerkmale,
                // Besteuerungsgrundlagen.
                foreach (KeyValuePair<string, LStB> lstb in nb.Value.Nutzdaten.LStBen)
                {
                    //Lohnsteuerbescheinigung                
                    XmlNode lohnsteuerbescheinigung = xmlDoc.CreateElement("Lohnsteuerbescheinigung");
                    // All three attributes have non-empty fallbacks, so the first call attaches
                    // the element; the two later calls add their attributes and re-append it,
                    // which only moves it to the end of Nutzdaten, where it already is.
                    SetAttributValue(ref nutzdaten, ref lohnsteuerbescheinigung, xmlDoc.CreateAttribute("art"), lstb.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["art"].Wert, "ELStAM");
                    SetAttributValue(ref nutzdaten, ref lohnsteuerbescheinigung, xmlDoc.CreateAttribute("version"), lstb.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["version"].Wert, "202001");
                    SetAttributValue(ref nutzdaten, ref lohnsteuerbescheinigung, xmlDoc.CreateAttribute("xmlns"), lstb.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["xmlns"].Wert, @"http://www.elsterlohn.de/2020-01/XMLSchema");
                    //Anweisung
                    XmlNode anweisung = xmlDoc.CreateElement("Anweisung");
                    // The art attribute (fallback "Neu") attaches Anweisung; KmId and RefKmId are
                    // then filled in place and each is dropped when empty.
                    SetAttributValue(ref lohnsteuerbescheinigung, ref anweisung, xmlDoc.CreateAttribute("art"), lstb.Value.Felder["Anweisung"].Eigenschaften["art"].Wert, "Neu");
                    SetTagValue(ref anweisung, xmlDoc.CreateElement("KmId"), lstb.Value.Felder["Anweisung.KmId"].Wert, null);
                    SetTagValue(ref anweisung, xmlDoc.CreateElement("RefKmId"), lstb.Value.Felder["Anweisung.RefKmId"].Wert, null);

                    XmlNode dauer = xmlDoc.CreateElement("Dauer");
                    // Dauer is attached here only when jahr has a value; the explicit append after
                    // its children makes it present in either case.
                    SetAttributValue(ref lohnsteuerbescheinigung, ref dauer, xmlDoc.CreateAttribute("jahr"), lstb.Value.Felder["Dauer"].Eigenschaften["jahr"].Wert, null);
                    SetTagValue(ref dauer, xmlDoc.CreateElement("Anfang"), lstb.Value.Felder["Dauer.Anfang"].Wert, null);
                    SetTagValue(ref dauer, xmlDoc.CreateElement("Ende"), lstb.Value.Felder["Dauer.Ende"].Wert, null);
                    lohnsteuerbescheinigung.AppendChild(dauer);
                    
                    //Allgemein
                    XmlNode allgemein = xmlDoc.CreateElement("Allgemein");
                    // Allgemein is built detached and joins the certificate only after Person is
                    // complete, so its position after Dauer is fixed by that later append.
                    SetTagValue(ref allgemein, xmlDoc.CreateElement("ETIN"), lstb.Value.Felder["ETIN"].Wert, null);
                    SetTagValue(ref allgemein, xmlDoc.CreateElement("IdNr"), lstb.Value.Felder["IdNr"].Wert, null);
                    SetTagValue(ref allgemein, xmlDoc.CreateElement("Ordnungsmerkmal"), lstb.Value.Felder["Ordnungsmerkmal"].Wert, null);

                    //Person     
                    XmlNode person = xmlDoc.CreateElement("Person");
                    // A non-empty geschlecht attaches Person to Allgemein now; otherwise the
                    // append after the address attaches it, so Person is always present and always
                    // follows Ordnungsmerkmal.
                    SetAttributValue(ref allgemein, ref person, xmlDoc.CreateAttribute("geschlecht"), lstb.Value.Felder["Arbeitnehmer"].Eigenschaften["geschlecht"].Wert, null);
                    XmlNode familienname = xmlDoc.CreateElement("Familienname");
                    // Name and Vorname are written only as a pair; if either is empty the
                    // Blockname form is used instead, and only when its art attribute is set, so
                    // with one name part missing and no art Familienname gets neither form.
                    if (!string.IsNullOrEmpty(lstb.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert) && !string.IsNullOrEmpty(lstb.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert))
                    {
                        SetTagValue(ref familienname, xmlDoc.CreateElement("Name"), lstb.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert, null);
                        SetTagValue(ref familienname, xmlDoc.CreateElement("Vorname"), lstb.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert, null);
                    }
                    else if (!string.IsNullOrEmpty(lstb.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Eigenschaften["art"].Wert))
                    {
                        XmlNode blockname = xmlDoc.CreateElement("Blockname");
                        // The art attribute attaches Blockname; the text call then re-appends it
                        // at the end of Familienname, so it appears once and stays even with empty
                        // text, ahead of Namensvorsatz.
                        SetAttributValue(ref familienname, ref blockname, xmlDoc.CreateAttribute("art"), lstb.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Eigenschaften["art"].Wert, null);
                        SetTagValue(ref familienname, blockname, lstb.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Wert, null);
                    }
                    SetTagValue(ref familienname, xmlDoc.CreateElement("Namensvorsatz"), lstb.Value.Felder["Arbeitnehmer.Familienname.Namensvorsatz"].Wert, null);
                    SetTagValue(ref familienname, xmlDoc.CreateElement("Namenszusatz"), lstb.Value.Felder["Arbeitnehmer.Familienname.Namenszusatz"].Wert, null);
                    SetTagValue(ref familienname, xmlDoc.CreateElement("Titel"), lstb.Value.Felder["Arbeitnehmer.Familienname.Titel"].Wert, null);
                    // Familienname is always appended, even when none of its children were
                    // written.
                    person.AppendChild(familienname);
                   
                    XmlNode geburtsname = xmlDoc.CreateElement("Geburtsname");
                    SetTagValue(ref geburtsname, xmlDoc.CreateElement("Name"), lstb.Value.Felder["Arbeitnehmer.Geburtsname.Name"].Wert, null);
                    SetTagValue(ref geburtsname, xmlDoc.CreateElement("Namensvorsatz"), lstb.Value.Felder["Arbeitnehmer.Geburtsname.Namensvorsatz"].Wert, null);
                    SetTagValue(ref geburtsname, xmlDoc.CreateElement("Namenszusatz"), lstb.Value.Felder["Arbeitnehmer.Geburtsname.Namenszusatz"].Wert, null);
                    // Unlike Familienname, Geburtsname is left out when none of its three fields
                    // produced a child.
                    if (geburtsname.HasChildNodes)
                        person.AppendChild(geburtsname);

                    SetTagValue(ref person, xmlDoc.CreateElement("Geburtsdatum"), lstb.Value.Felder["Arbeitnehmer.Geburtsdatum"].Wert, null);

                    XmlNode adresse = xmlDoc.CreateElement("Adresse");
                    // Street fields are written only when Ort has a value; a domestic PLZ takes
                    // precedence, and AuslandsPLZ is used only when PLZ is empty and either its
                    // value or its country code is set.
                    if (!string.IsNullOrEmpty(lstb.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert))
                    {
                        SetTagValue(ref adresse, xmlDoc.CreateElement("Str"), lstb.Value.Felder["Arbeitnehmer.Adresse.Str"].Wert, null);
                        SetTagValue(ref adresse, xmlDoc.CreateElement("Hausnummer"), lstb.Value.Felder["Arbeitnehmer.Adresse.Hausnummer"].Wert, null);
                        SetTagValue(ref adresse, xmlDoc.CreateElement("HNrZusatz"), lstb.Value.Felder["Arbeitnehmer.Adresse.HNrZusatz"].Wert, null);
                        SetTagValue(ref adresse, xmlDoc.CreateElement("Anschriftenzusatz"), lstb.Value.Felder["Arbeitnehmer.Adresse.Anschriftenzusatz"].Wert, null);
                        SetTagValue(ref adresse, xmlDoc.CreateElement("Ort"), lstb.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert, null);
                        if (!string.IsNullOrEmpty(lstb.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert))
                        {
                            SetTagValue(ref adresse, xmlDoc.CreateElement("PLZ"), lstb.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert, null);
                        }
                        else if (!string.IsNullOrEmpty(lstb.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert) || !string.IsNullOrEmpty(lstb.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
                        {
                            XmlNode auslandsplz = xmlDoc.CreateElement("AuslandsPLZ");
                            // A set country code attaches AuslandsPLZ here; SetTagValue appends it
                            // regardless of text because it special-cases that element name, so
                            // the element can carry only the attribute, only the text, or both,
                            // and the explicit append only moves it to the end again.
                            SetAttributValue(ref adresse, ref auslandsplz, xmlDoc.CreateAttribute("laenderkennzeichen"), lstb.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert, null);
                            SetTagValue(ref adresse, auslandsplz, lstb.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert, null);
                            adresse.AppendChild(auslandsplz);
                        }
                    }
                    // The postbox group depends only on Postfach being set, not on Ort, so the
                    // employee address can carry street fields, postbox fields, or both.
                    if (!string.IsNullOrEmpty(lstb.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert))
                    {
                        SetTagValue(ref adresse, xmlDoc.CreateElement("PostfachOrt"), lstb.Value.Felder["Arbeitnehmer.Adresse.PostfachOrt"].Wert, null);
                        SetTagValue(ref adresse, xmlDoc.CreateElement("Postfach"), lstb.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert, null);
                        SetTagValue(ref adresse, xmlDoc.CreateElement("PostfachPLZ"), lstb.Value.Felder["Arbeitnehmer.Adresse.PostfachPLZ"].Wert, null);
                    }
                    // An Adresse with no children is left out of Person.
                    if (adresse.HasChildNodes)
                        person.AppendChild(adresse);
                    allgemein.AppendChild(person);
                    lohnsteuerbescheinigung.AppendChild(allgemein);

                    //Besteuerungsmerkmale
                    XmlNode besteuerungsmerkmal = xmlDoc.CreateElement("Besteuerungsmerkmale");
                    //Mehrere ELStAMs
                    for (int j = 1; j <= 24; j++)
                    {
                        if (!string.IsNullOrEmpty(lstb.Value.Felder["ELStAM", j].Eigenschaften["gueltig_ab"].Wert))
                        {
                            XmlNode elstam = xmlDoc.CreateElement("ELStAM");
                            // gueltig_ab is non-empty here, so this attaches ELStAM to
                            // Besteuerungsmerkmale at once; the append at the end of the slot only
                            // moves it to the end, where it already is.
                            SetAttributValue(ref besteuerungsmerkmal, ref elstam, xmlDoc.CreateAttribute("gueltig_ab"), lstb.Value.Felder["ELStAM", j].Eigenschaften["gueltig_ab"].Wert, null);
                            //Steuerklasse
                            XmlNode steuerklasse = xmlDoc.CreateElement("Steuerklasse");
                            // Steuerklasse is attached by its text or, if that is empty, by its
                            // faktor attribute; with both empty it is left out of the ELStAM
                            // element.
                            SetTagValue(ref elstam, steuerklasse, lstb.Value.Felder["Steuerklasse", j].Wert, null);
                            SetAttributValue(ref elstam, ref steuerklasse, xmlDoc.CreateAttribute("faktor"), lstb.Value.Felder["Steuerklasse", j].Eigenschaften["faktor"].Wert, null);
                            if (!string.IsNullOrEmpty(lstb.Value.Felder["Kinder", j].Wert))
                            {
                                SetTagValue(ref elstam, xmlDoc.CreateElement("Kinder"), lstb.Value.Felder["Kinder", j].Wert, null);
                            }
                            //Kirchensteuerabzug
                            if (!string.IsNullOrEmpty(lstb.Value.Felder["Kirchensteuerabzug", j].Eigenschaften["konfession"].Wert))
                            {
                                // Written only when konfession is set, which also attaches the
                                // element; ehegkonfession is added only when it has a value, and
                                // the element carries attributes only.
                                XmlNode kiStAbzug = xmlDoc.CreateElement("Kirchensteuerabzug");
                                SetAttributValue(ref elstam, ref kiStAbzug, xmlDoc.CreateAttribute("konfession"), lstb.Value.Felder["Kirchensteuerabzug", j].Eigenschaften["konfession"].Wert, null);
                                SetAttributValue(ref elstam, ref kiStAbzug, xmlDoc.CreateAttribute("ehegkonfession"), lstb.Value.Felder["Kirchensteuerabzug", j].Eigenschaften["ehegkonfession"].Wert, null);
                            }
                            //Steuerfreibetrag
                            if (!string.IsNullOrEmpty(lstb.Value.Felder["Steuerfreibetrag", j].Eigenschaften["jahr"].Wert))
                            {
                                // The jahr attribute gates and attaches the element; monat, woche
                                // and tag are added only when they have values, and the element
                                // has no text.
                                XmlNode steuerfreibetrag = xmlDoc.CreateElement("Steuerfreibetrag");                                
                                SetAttributValue(ref elstam, ref steuerfreibetrag, xmlDoc.CreateAttribute("jahr"), lstb.Value.Felder["Steuerfreibetrag", j].Eigenschaften["jahr"].Wert, null);
                                SetAttributValue(ref elstam, ref steuerfreibetrag, xmlDoc.CreateAttribute("monat"), lstb.Value.Felder["Steuerfreibetrag", j].Eigenschaften["monat"].Wert, null);
                                SetAttributValue(ref elstam, ref steuerfreibetrag, xmlDoc.CreateAttribute("woche"), lstb.Value.Felder["Steuerfreibetrag", j].Eigenschaften["woche"].Wert, null);
                                SetAttributValue(ref elstam, ref steuerfreibetrag, xmlDoc.CreateAttribute("tag"), lstb.Value.Felder["Steuerfreibetrag", j].Eigenschaften["tag"].Wert, null);
                            }
                            //Hinzurechnung
                            if (!string.IsNullOrEmpty(lstb.Value.Felder["Hinzurechnungsbetrag", j].Eigenschaften["jahr"].Wert))
                            {
                                // Same pattern as Steuerfreibetrag, with jahr as the gate.
                                XmlNode hinzurechnungsbetrag = xmlDoc.CreateElement("Hinzurechnungsbetrag");
                                SetAttributValue(ref elstam, ref hinzurechnungsbetrag, xmlDoc.CreateAttribute("jahr"), lstb.Value.Felder["Hinzurechnungsbetrag", j].Eigenschaften["jahr"].Wert, null);
                                SetAttributValue(ref elstam, ref hinzurechnungsbetrag, xmlDoc.CreateAttribute("monat"), lstb.Value.Felder["Hinzurechnungsbetrag", j].Eigenschaften["monat"].Wert, null);
                                SetAttributValue(ref elstam, ref hinzurechnungsbetrag, xmlDoc.CreateAttribute("woche"), lstb.Value.Felder["Hinzurechnungsbetrag", j].Eigenschaften["woche"].Wert, null);
                                SetAttributValue(ref elstam, ref hinzurechnungsbetrag, xmlDoc.CreateAttribute("tag"), lstb.Value.Felder["Hinzurechnungsbetrag", j].Eigenschaften["tag"].Wert, null);
                            }
                            besteuerungsmerkmal.AppendChild(elstam);
                        }
                    }
                    // Besteuerungsmerkmale is appended even when no ELStAM slot was filled, which
                    // yields an empty element.
                    lohnsteuerbescheinigung.AppendChild(besteuerungsmerkmal);

                    //Besteuerungsgrundlagen     
                    XmlNode besteuerungsgrundlagen = xmlDoc.CreateElement("Besteuerungsgrundlagen");
                    //Hauptangaben
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("AnzahlU"), lstb.Value.Felder["AnzahlU"].Wert, null);                    
                    // Each single amount is written as given when non-empty and omitted otherwise;
                    // no formatting or range check happens here.
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("BruttoArbLohn"), lstb.Value.Felder["BruttoArbLohn"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("LSteuer"), lstb.Value.Felder["LSteuer"].Wert, null);                    
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("Soli"), lstb.Value.Felder["Soli"].Wert, null);            
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("ArbnKiSteuer"), lstb.Value.Felder["ArbnKiSteuer"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("EhegKiSteuer"), lstb.Value.Felder["EhegKiSteuer"].Wert, null);
                    //VBez
                    for (int j = 1; j <= 12; j++)
                    {
                        // VBez slots 1 to 12 are gated on jahr, and that attribute attaches the
                        // element; the other attributes and the text are added afterwards, so a
                        // slot with jahr but no amount yields an element that has attributes only.
                        if (!string.IsNullOrEmpty(lstb.Value.Felder["VBez", j].Eigenschaften["jahr"].Wert))
                        {
                            XmlNode vbez = xmlDoc.CreateElement("VBez");
                            SetAttributValue(ref besteuerungsgrundlagen, ref vbez, xmlDoc.CreateAttribute("jahr"), lstb.Value.Felder["VBez", j].Eigenschaften["jahr"].Wert, null);
                            SetAttributValue(ref besteuerungsgrundlagen, ref vbez, xmlDoc.CreateAttribute("beginn"), lstb.Value.Felder["VBez", j].Eigenschaften["beginn"].Wert, null);
                            SetAttributValue(ref besteuerungsgrundlagen, ref vbez, xmlDoc.CreateAttribute("ende"), lstb.Value.Felder["VBez", j].Eigenschaften["ende"].Wert, null);
                            SetAttributValue(ref besteuerungsgrundlagen, ref vbez, xmlDoc.CreateAttribute("bmgfreibetrag"), lstb.Value.Felder["VBez", j].Eigenschaften["bmgfreibetrag"].Wert, null);
                            SetAttributValue(ref besteuerungsgrundlagen, ref vbez, xmlDoc.CreateAttribute("einmversbezug"), lstb.Value.Felder["VBez", j].Eigenschaften["einmversbezug"].Wert, null);
                            SetTagValue(ref besteuerungsgrundlagen, vbez, lstb.Value.Felder["VBez", j].Wert, null);
                        }
                    }
                    //ErmStVBezMKalJahr
                    for (int j = 1; j <= 12; j++)
                    {
                        // Same jahr gate as VBez, with jahr as the only attribute.
                        if (!string.IsNullOrEmpty(lstb.Value.Felder["ErmStVBezMKalJahr", j].Eigenschaften["jahr"].Wert))
                        {
                            XmlNode ermstvbezmkaljahr = xmlDoc.CreateElement("ErmStVBezMKalJahr");
                            SetAttributValue(ref besteuerungsgrundlagen, ref ermstvbezmkaljahr, xmlDoc.CreateAttribute("jahr"), lstb.Value.Felder["ErmStVBezMKalJahr", j].Eigenschaften["jahr"].Wert, null);
                            SetTagValue(ref besteuerungsgrundlagen, ermstvbezmkaljahr, lstb.Value.Felder["ErmStVBezMKalJahr", j].Wert, null);
                        }
                    }
                    // Because of append order these amounts always come after every VBez and
                    // ErmStVBezMKalJahr element.
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("ErmStBetrMKalJahr"), lstb.Value.Felder["ErmStBetrMKalJahr"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("LSteuerMKalJahr"), lstb.Value.Felder["LSteuerMKalJahr"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("SoliMKalJahr"), lstb.Value.Felder["SoliMKalJahr"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("KiSteuerArbnMKalJahr"), lstb.Value.Felder["KiSteuerArbnMKalJahr"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("KiSteuerEhegMKalJahr"), lstb.Value.Felder["KiSteuerEhegMKalJahr"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("KurzArbGeld"), lstb.Value.Felder["KurzArbGeld"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("StFreiArbLohnDBA"), lstb.Value.Felder["StFreiArbLohnDBA"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("StFreiArbLohnATE"), lstb.Value.Felder["StFreiArbLohnATE"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("StFreiArbgLeistg"), lstb.Value.Felder["StFreiArbgLeistg"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("PauschArbgLeistg"), lstb.Value.Felder["PauschArbgLeistg"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("StPflichtArbLohnMKalJahr"), lstb.Value.Felder["StPflichtArbLohnMKalJahr"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("StFreiVerpfleg"), lstb.Value.Felder["StFreiVerpfleg"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("StFreiDopHaushalt"), lstb.Value.Felder["StFreiDopHaushalt"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("ArbgAnteilRenVers"), lstb.Value.Felder["ArbgAnteilRenVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("ArbgAnteilBerufsVers"), lstb.Value.Felder["ArbgAnteilBerufsVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("ArbnAnteilRenVers"), lstb.Value.Felder["ArbnAnteilRenVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("ArbnAnteilBerufsVers"), lstb.Value.Felder["ArbnAnteilBerufsVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("StFreiGeKrankVers"), lstb.Value.Felder["StFreiGeKrankVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("StFreiPrKrankVers"), lstb.Value.Felder["StFreiPrKrankVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("StFreiGePflegeVers"), lstb.Value.Felder["StFreiGePflegeVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("ArbnAnteilKrankVers"), lstb.Value.Felder["ArbnAnteilKrankVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("ArbnAnteilPflegVers"), lstb.Value.Felder["ArbnAnteilPflegVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("ArbnAnteilArblVers"), lstb.Value.Felder["ArbnAnteilArblVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("BeitrPrKrankVers"), lstb.Value.Felder["BeitrPrKrankVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("AusgezKinderGeld"), lstb.Value.Felder["AusgezKinderGeld"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("FreibetragDbaTuerkei"), lstb.Value.Felder["FreibetragDbaTuerkei"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("Grossbuchstaben"), lstb.Value.Felder["Grossbuchstaben"].Wert, null);
                    //Kammerbeitrag
                    for (int j = 1; j <= 2; j++)
                    {
                        // Only two Kammerbeitrag slots are read, each gated on its bundesland
                        // attribute; slot 2 is written even when slot 1 is empty.
                        if (!string.IsNullOrEmpty(lstb.Value.Felder["Kammerbeitrag", j].Eigenschaften["bundesland"].Wert))
                        {
                            XmlNode kammerbeitrag = xmlDoc.CreateElement("Kammerbeitrag");
                            SetAttributValue(ref besteuerungsgrundlagen, ref kammerbeitrag, xmlDoc.CreateAttribute("bundesland"), lstb.Value.Felder["Kammerbeitrag", j].Eigenschaften["bundesland"].Wert, null);
                            SetTagValue(ref besteuerungsgrundlagen, kammerbeitrag, lstb.Value.Felder["Kammerbeitrag", j].Wert, null);
                        }
                          
                    }
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("ArbnAnteilWBUmlage"), lstb.Value.Felder["ArbnAnteilWBUmlage"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("ArbgAnteilZusatzVers"), lstb.Value.Felder["ArbgAnteilZusatzVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("ArbnAnteilZusatzVers"), lstb.Value.Felder["ArbnAnteilZusatzVers"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("AnzahlArbTag"), lstb.Value.Felder["AnzahlArbTag"].Wert, null);
                    SetTagValue(ref besteuerungsgrundlagen, xmlDoc.CreateElement("StFreiFahrtKAusw"), lstb.Value.Felder["StFreiFahrtKAusw"].Wert, null);
                    //NKZ 
                    for (int j = 1; j <= 12; j++)
                    {
                        // These slots follow the same jahr rule as VBez and land after
                        // StFreiFahrtKAusw in the output.
                        if (!string.IsNullOrEmpty(lstb.Value.Felder["NErmStVBezMKalJahr", j].Eigenschaften["jahr"].Wert))
                        {
                            XmlNode nermstvbezmkaljahr = xmlDoc.CreateElement("NErmStVBezMKalJahr");
                            SetAttributValue(ref besteuerungsgrundlagen, ref nermstvbezmkaljahr, xmlDoc.CreateAttribute("jahr"), lstb.Value.Felder["NErmStVBezMKalJahr", j].Eigenschaften["jahr"].Wert, null);
                            SetTagValue(ref besteuerungsgrundlagen, nermstvbezmkaljahr, lstb.Value.Felder["NErmStVBezMKalJahr", j].Wert, null);
                        }
                    }
                    //Wert
                    for (int j = 1; j <= 10; j++)
                    {
                        // Up to ten Wert entries, gated on their name attribute; a named entry
                        // without a value is still written, carrying only the name.
                        if (!string.IsNullOrEmpty(lstb.Value.Felder["Wert", j].Eigenschaften["name"].Wert))
                        {
                            XmlNode wert = xmlDoc.CreateElement("Wert");
                            SetAttributValue(ref besteuerungsgrundlagen, ref wert, xmlDoc.CreateAttribute("name"), lstb.Value.Felder["Wert", j].Eigenschaften["name"].Wert, null);
                            SetTagValue(ref besteuerungsgrundlagen, wert, lstb.Value.Felder["Wert", j].Wert, null);
                        }
                    }
                    //Text
                    for (int j = 1; j <= 10; j++)
                    {
                        // Up to ten Text entries under the same name-attribute rule as Wert.
                        if (!string.IsNullOrEmpty(lstb.Value.Felder["Text", j].Eigenschaften["name"].Wert))
                        {
                            XmlNode text = xmlDoc.CreateElement("Text");
                            SetAttributValue(ref besteuerungsgrundlagen, ref text, xmlDoc.CreateAttribute("name"), lstb.Value.Felder["Text", j].Eigenschaften["name"].Wert, null);
                            SetTagValue(ref besteuerungsgrundlagen, text, lstb.Value.Felder["Text", j].Wert, null);
                        }
                    }

                    //Arbeitgeber 
                    XmlNode arbeitgeber = xmlDoc.CreateElement("Arbeitgeber");
                    // Arbeitgeber is filled detached and appended after all amounts, so it is the
                    // last child of Besteuerungsgrundlagen.
                    SetTagValue(ref arbeitgeber, xmlDoc.CreateElement("ArbGName"), lstb.Value.Felder["Arbeitgeber.Name"].Wert, null);
                    SetTagValue(ref arbeitgeber, xmlDoc.CreateElement("ArbGFANr"), lstb.Value.Felder["Arbeitgeber.FANr"].Wert, null);
                    SetTagValue(ref arbeitgeber, xmlDoc.CreateElement("ArbGFAName"), lstb.Value.Felder["Arbeitgeber.FAName"].Wert, null);
                    SetTagValue(ref arbeitgeber, xmlDoc.CreateElement("ArbGStNr"), lstb.Value.Felder["Arbeitgeber.StNr"].Wert, null);

                    XmlNode arbgadresse = xmlDoc.CreateElement("Adresse");
                    // With Ort set, the street form is written and postbox fields are added only
                    // if PostfachOrt is also set; without Ort, only the postbox form is tried.
                    if (!string.IsNullOrEmpty(lstb.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert))
                    {
                        SetTagValue(ref arbgadresse, xmlDoc.CreateElement("Str"), lstb.Value.Felder["Arbeitgeber.Adresse.Str"].Wert, null);
                        SetTagValue(ref arbgadresse, xmlDoc.CreateElement("Hausnummer"), lstb.Value.Felder["Arbeitgeber.Adresse.Hausnummer"].Wert, null);
                        SetTagValue(ref arbgadresse, xmlDoc.CreateElement("HNrZusatz"), lstb.Value.Felder["Arbeitgeber.Adresse.HNrZusatz"].Wert, null);
                        SetTagValue(ref arbgadresse, xmlDoc.CreateElement("Anschriftenzusatz"), lstb.Value.Felder["Arbeitgeber.Adresse.Anschriftenzusatz"].Wert, null);
                        SetTagValue(ref arbgadresse, xmlDoc.CreateElement("Ort"), lstb.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert, null);
                        if (!string.IsNullOrEmpty(lstb.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert))
                        {
                            SetTagValue(ref arbgadresse, xmlDoc.CreateElement("PLZ"), lstb.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert, null);
                        }

                        else if (!string.IsNullOrEmpty(lstb.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert) || !string.IsNullOrEmpty(lstb.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
                        {
                            XmlNode auslandsplz = xmlDoc.CreateElement("AuslandsPLZ");
                            SetAttributValue(ref arbgadresse, ref auslandsplz, xmlDoc.CreateAttribute("laenderkennzeichen"), lstb.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert, null);
                            SetTagValue(ref arbgadresse, auslandsplz, lstb.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert, null);
                            arbgadresse.AppendChild(auslandsplz);
                        }
                        // In the postbox form a non-empty Postfach selects Postfach plus
                        // PostfachPLZ, otherwise GKPLZ is written: PostfachOrt set and Postfach
                        // empty gives PostfachOrt followed by GKPLZ.
                        if (!string.IsNullOrEmpty(lstb.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert))
                        {
                            SetTagValue(ref arbgadresse, xmlDoc.CreateElement("PostfachOrt"), lstb.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);
                            if (!string.IsNullOrEmpty(lstb.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
                            {
                                SetTagValue(ref arbgadresse, xmlDoc.CreateElement("Postfach"), lstb.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
                                SetTagValue(ref arbgadresse, xmlDoc.CreateElement("PostfachPLZ"), lstb.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
                            }
                            else
                            {
                                SetTagValue(ref arbgadresse, xmlDoc.CreateElement("GKPLZ"), lstb.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
                            }
                        }

                    }
                    else
                    {
                        // In this branch PostfachOrt is written only when it has a value, but the
                        // Postfach or GKPLZ choice runs either way, so a GKPLZ can appear without
                        // a PostfachOrt.
                        SetTagValue(ref arbgadresse, xmlDoc.CreateElement("PostfachOrt"), lstb.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);
                        if (!string.IsNullOrEmpty(lstb.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
                        {
                            SetTagValue(ref arbgadresse, xmlDoc.CreateElement("Postfach"), lstb.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
                            SetTagValue(ref arbgadresse, xmlDoc.CreateElement("PostfachPLZ"), lstb.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
                        }
                        else
                        {
                            SetTagValue(ref arbgadresse, xmlDoc.CreateElement("GKPLZ"), lstb.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
                        }
                    }
                    // Unlike the employee Adresse, the employer Adresse is appended even when it
                    // has no children.
                    arbeitgeber.AppendChild(arbgadresse);
                    besteuerungsgrundlagen.AppendChild(arbeitgeber);
                    // Besteuerungsgrundlagen is appended last, after Besteuerungsmerkmale, which
                    // completes this certificate.
                    lohnsteuerbescheinigung.AppendChild(besteuerungsgrundlagen);
                }

            }

            //Die Inhalte zusammenstellen
            if (xmlDoc.InnerXml.Length > 0)
            {
                // InnerXml serializes the whole document, declaration included and without
                // indentation; result becomes true only for a non-empty string.
                this._xmlString = xmlDoc.InnerXml;
                if (!string.IsNullOrEmpty(_xmlString))
                    result = true;
            }

            // A false result means XMLString still holds whatever it held before this call.
            return result;
        }

        /// <summary>
        /// Einfügung der Knoten in Baumstruktur
        /// </summary>
        /// <param name="parentNode">Elternknoten</param>
        /// <param name="childNode">Einzufügender Knoten</param>
        /// <param name="tagValue">Wert des Knotens</param>
        /// <param name="defaultValue">Standardwert, falls kein Wert vorhanden ist</param>
        /// <returns>true, wenn der Knoten eingefügt wurde</returns>
        private bool SetTagValue(ref XmlNode parentNode, XmlNode childNode, string tagValue, string defaultValue)
        {
            // True only when this call appended the child; the callers in this method use the side
            // effect and not this value.
            bool result = false;
            // A null parent or child leaves both untouched and returns false.
            if (parentNode != null && childNode != null)
            {
                // The field value wins over the default; when both are empty InnerText is not
                // touched, so the node keeps any text it had. Setting InnerText replaces the
                // node's children but keeps its attributes, so callers can add attributes before
                // or after this call.
                if (!string.IsNullOrEmpty(tagValue))
                    childNode.InnerText = tagValue;
                else if (!string.IsNullOrEmpty(defaultValue))
                    childNode.InnerText = defaultValue;

                // AuslandsPLZ is appended even without text so a country code alone still produces
                // the element; any other element is appended only when it ends up with text.
                // Appending a node that is already a child moves it to the last position.
                if (childNode.Name == "AuslandsPLZ")
                {
                    parentNode.AppendChild(childNode);
                    result = true;
                }
                else if (!string.IsNullOrEmpty(childNode.InnerText))
                {
                    parentNode.AppendChild(childNode);
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Sets one attribute on childNode and, as a side effect, attaches childNode to parentNode;
        /// code such as the Dauer, Empfaenger and ELStAM sections relies on this append to place
        /// its element.
        /// </summary>
        private bool SetAttributValue(ref XmlNode parentNode, ref XmlNode childNode, XmlAttribute attribute, string attributeValue, string defaultValue)
        {
            // The attribute takes the field value, else the default; if both are empty it is not
            // added, the child is not appended, and false is returned.
            bool result = false;
            if (parentNode != null && childNode != null && attribute != null)
            {
                if (!string.IsNullOrEmpty(attributeValue))
                    attribute.Value = attributeValue;
                else if (!string.IsNullOrEmpty(defaultValue))
                    attribute.Value = defaultValue;

                if (!string.IsNullOrEmpty(attribute.Value))
                {
                    // Appending an attribute whose name is already on the element replaces the old
                    // one; re-appending the child moves it to the end of the parent, so each
                    // successful call also makes the child the parent's last node.
                    childNode.Attributes.Append(attribute);
                    parentNode.AppendChild(childNode);
                    result = true;
                }
            }
            return result;
        }
    }    
}
