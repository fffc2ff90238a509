using System;
using System.Collections.Generic;



namespace Renlarex.Shared.Elster
{
    class LStB_2023
    {
        private ElsterLib _elster;
        private string _xmlString;

        public bool CreateXML()
        {
            bool retVal = false;
            

            System.Xml.XmlDocument root = new System.Xml.XmlDocument();
            System.Xml.XmlNode docNode = root.CreateXmlDeclaration("1.0", "UTF-8", null);
            root.AppendChild(docNode);

            System.Xml.XmlNode xmlDoc = root.CreateElement("Elster");
            System.Xml.XmlAttribute xmlDoc_attribut = root.CreateAttribute("xmlns");
            xmlDoc_attribut.Value = "http://www.elster.de/elsterxml/schema/v11"; //v11
            if (xmlDoc.Attributes != null)
            {
                xmlDoc.Attributes.Append(xmlDoc_attribut);
            }
            root.AppendChild(xmlDoc);

            // TransferHeader
            System.Xml.XmlNode transferHeader = root.CreateElement("TransferHeader");
            SetAttributValue(ref xmlDoc, ref transferHeader, root.CreateAttribute("version"), _elster.TransferHeader.Felder["TransferHeader"].Eigenschaften["version"].Wert, "11");
            SetTagValue(ref transferHeader, root.CreateElement("Verfahren"), _elster.TransferHeader.Felder["Verfahren"].Wert, "ElsterLohn");
            SetTagValue(ref transferHeader, root.CreateElement("DatenArt"), _elster.TransferHeader.Felder["Datenart"].Wert, "LStB");
            SetTagValue(ref transferHeader, root.CreateElement("Vorgang"), _elster.TransferHeader.Felder["Vorgang"].Wert, "send-Auth");
            SetTagValue(ref transferHeader, root.CreateElement("Testmerker"), _elster.TransferHeader.Felder["Testmerker"].Wert);

            System.Xml.XmlNode sigUserNode = root.CreateElement("SigUser");
            System.Xml.XmlNode sigNode = root.CreateElement("Sig");

            sigUserNode.AppendChild(sigNode);
            transferHeader.AppendChild(sigUserNode);

            SetTagValue(ref transferHeader, root.CreateElement("HerstellerID"), _elster.TransferHeader.Felder["HerstellerID"].Wert);
            SetTagValue(ref transferHeader, root.CreateElement("DatenLieferant"), _elster.TransferHeader.Felder["DatenLieferant"].Wert);

            System.Xml.XmlNode datei = root.CreateElement("Datei");
            transferHeader.AppendChild(datei);
            SetTagValue(ref datei, root.CreateElement("Verschluesselung"), _elster.TransferHeader.Felder["Datei.Verschluesselung"].Wert, "CMSEncryptedData");
            SetTagValue(ref datei, root.CreateElement("Kompression"), _elster.TransferHeader.Felder["Datei.Kompression"].Wert, "GZIP");
            SetTagValue(ref datei, root.CreateElement("TransportSchluessel"), _elster.TransferHeader.Felder["Datei.TransportSchluessel"].Wert, _elster.OeffentlicherSchlussel);

            SetTagValue(ref transferHeader, root.CreateElement("VersionClient"), _elster.TransferHeader.Felder["VersionClient"].Wert);

            if (!String.IsNullOrEmpty(_elster.TransferHeader.Felder["Zusatz.Info", 1].Wert))
            {
                System.Xml.XmlNode transferHeaderZusatz = root.CreateElement("Zusatz");
                transferHeader.AppendChild(transferHeaderZusatz);
                for (int i = 1; !String.IsNullOrEmpty(_elster.TransferHeader.Felder["Zusatz.Info", i].Wert); i++)
                {
                    SetTagValue(ref transferHeaderZusatz, root.CreateElement("Info"), _elster.TransferHeader.Felder["Zusatz.Info", i].Wert);
                }
            }

            // DatenTeil
            System.Xml.XmlNode datenTeilNode = root.CreateElement("DatenTeil");
            xmlDoc.AppendChild(datenTeilNode);

            // Nutzdatenbloecke
            foreach (KeyValuePair<string, NutzdatenBlock> nutzdatenBlock in _elster.Datenteil.NutzdatenBloecke)
            {
                System.Xml.XmlNode nutzdatenBlockNode = root.CreateElement("Nutzdatenblock");
                datenTeilNode.AppendChild(nutzdatenBlockNode);

                // NutzdatenHeader
                System.Xml.XmlNode nutzdatenHeader = root.CreateElement("NutzdatenHeader");
                SetAttributValue(ref nutzdatenBlockNode, ref nutzdatenHeader, root.CreateAttribute("version"), nutzdatenBlock.Value.NutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften["version"].Wert, "11");
                SetTagValue(ref nutzdatenHeader, root.CreateElement("NutzdatenTicket"), nutzdatenBlock.Value.NutzdatenHeader.Felder["NutzdatenTicket"].Wert);

                System.Xml.XmlNode nutzdatenEmpfaenger = root.CreateElement("Empfaenger");
                SetAttributValue(ref nutzdatenHeader, ref nutzdatenEmpfaenger, root.CreateAttribute("id"), nutzdatenBlock.Value.NutzdatenHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert, "L");
                SetTagValue(ref nutzdatenHeader, nutzdatenEmpfaenger, nutzdatenBlock.Value.NutzdatenHeader.Felder["Empfaenger"].Wert);
                nutzdatenHeader.AppendChild(nutzdatenEmpfaenger);

                // Hersteller
                System.Xml.XmlNode nutzdatenHeaderHersteller = root.CreateElement("Hersteller");
                nutzdatenHeader.AppendChild(nutzdatenHeaderHersteller);
                SetTagValue(ref nutzdatenHeaderHersteller, root.CreateElement("ProduktName"), nutzdatenBlock.Value.NutzdatenHeader.Felder["Hersteller.ProduktName"].Wert);
                SetTagValue(ref nutzdatenHeaderHersteller, root.CreateElement("ProduktVersion"), nutzdatenBlock.Value.NutzdatenHeader.Felder["Hersteller.ProduktVersion"].Wert);
                
                SetTagValue(ref nutzdatenHeader, root.CreateElement("DatenLieferant"), nutzdatenBlock.Value.NutzdatenHeader.Felder["DatenLieferant"].Wert);

                if (!String.IsNullOrEmpty(nutzdatenBlock.Value.NutzdatenHeader.Felder["Zusatz.Info", 1].Wert))
                {
                    System.Xml.XmlNode nutzdatenHeaderZusatz = root.CreateElement("Zusatz");
                    nutzdatenHeader.AppendChild(nutzdatenHeaderZusatz);
                    for (int i = 1; !String.IsNullOrEmpty(nutzdatenBlock.Value.NutzdatenHeader.Felder["Zusatz.Info", i].Wert); i++)
                    {
                        SetTagValue(ref nutzdatenHeaderZusatz, root.CreateElement("Info"), nutzdatenBlock.Value.NutzdatenHeader.Felder["Zusatz.Info", i].Wert);
                    }
                }

                // Nutzdaten
                System.Xml.XmlNode nutzdatenNode = root.CreateElement("Nutzdaten");
                nutzdatenBlockNode.AppendChild(nutzdatenNode);

                foreach (KeyValuePair<string, LStB> nutzDatenLSTB in nutzdatenBlock.Value.Nutzdaten.LStBen)
                {
                    System.Xml.XmlNode lohnSteuerbescheinigung = root.CreateElement("Lohnsteuerbescheinigung");
                    SetAttributValue(ref nutzdatenNode, ref lohnSteuerbescheinigung, root.CreateAttribute("art"), nutzDatenLSTB.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["art"].Wert, "ELStAM");
                    SetAttributValue(ref nutzdatenNode, ref lohnSteuerbescheinigung, root.CreateAttribute("version"), nutzDatenLSTB.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["version"].Wert, "202301");
                    SetAttributValue(ref nutzdatenNode, ref lohnSteuerbescheinigung, root.CreateAttribute("xmlns"), nutzDatenLSTB.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["xmlns"].Wert, "http://finkonsens.de/rms/elo/lstb/v202301");

                    System.Xml.XmlNode lstbAnweisung = root.CreateElement("Anweisung");
                    SetAttributValue(ref lohnSteuerbescheinigung, ref lstbAnweisung, root.CreateAttribute("art"), nutzDatenLSTB.Value.Felder["Anweisung"].Eigenschaften["art"].Wert, "Neu");

                    SetTagValue(ref lstbAnweisung, root.CreateElement("KmId"), nutzDatenLSTB.Value.Felder["Anweisung.KmId"].Wert);
                    SetTagValue(ref lstbAnweisung, root.CreateElement("RefKmId"), nutzDatenLSTB.Value.Felder["Anweisung.RefKmId"].Wert);

                    System.Xml.XmlNode lstbDauer = root.CreateElement("Dauer");
                    SetAttributValue(ref lohnSteuerbescheinigung, ref lstbDauer, root.CreateAttribute("jahr"), nutzDatenLSTB.Value.Felder["Dauer"].Eigenschaften["jahr"].Wert);

                    SetTagValue(ref lstbDauer, root.CreateElement("Anfang"), nutzDatenLSTB.Value.Felder["Dauer.Anfang"].Wert);
                    SetTagValue(ref lstbDauer, root.CreateElement("Ende"), nutzDatenLSTB.Value.Felder["Dauer.Ende"].Wert);

                    lohnSteuerbescheinigung.AppendChild(lstbDauer);

                    System.Xml.XmlNode lstbAllgemein = root.CreateElement("Allgemein");
                    SetTagValue(ref lstbAllgemein, root.CreateElement("ETIN"), nutzDatenLSTB.Value.Felder["ETIN"].Wert);
                    SetTagValue(ref lstbAllgemein, root.CreateElement("IdNr"), nutzDatenLSTB.Value.Felder["IdNr"].Wert);
                    SetTagValue(ref lstbAllgemein, root.CreateElement("Ordnungsmerkmal"), nutzDatenLSTB.Value.Felder["Ordnungsmerkmal"].Wert);

                    // Person
                    System.Xml.XmlNode lstbPerson = root.CreateElement("Person");
                    SetAttributValue(ref lstbAllgemein, ref lstbPerson, root.CreateAttribute("geschlecht"), nutzDatenLSTB.Value.Felder["Arbeitnehmer"].Eigenschaften["geschlecht"].Wert);

                    System.Xml.XmlNode lstbPersonFamilienname = root.CreateElement("Familienname");
                    if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert) && !String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert))
                    {
                        SetTagValue(ref lstbPersonFamilienname, root.CreateElement("Name"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert);
                        SetTagValue(ref lstbPersonFamilienname, root.CreateElement("Vorname"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert);
                        
                    }

                    else if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Eigenschaften["art"].Wert))
                    {
                        System.Xml.XmlNode lstbPersonFamilienameBlock = root.CreateElement("Blockname");
                        SetAttributValue(ref lstbPersonFamilienname, ref lstbPersonFamilienameBlock, root.CreateAttribute("art"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Eigenschaften["art"].Wert);
                        SetTagValue(ref lstbPersonFamilienname, lstbPersonFamilienameBlock, nutzDatenLSTB.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Wert);    
                    }

                    SetTagValue(ref lstbPersonFamilienname, root.CreateElement("Namensvorsatz"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Familienname.Namensvorsatz"].Wert);
                    SetTagValue(ref lstbPersonFamilienname, root.CreateElement("Namenszusatz"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Familienname.Namenszusatz"].Wert);
                    SetTagValue(ref lstbPersonFamilienname, root.CreateElement("Titel"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Familienname.Titel"].Wert);
                    lstbPerson.AppendChild(lstbPersonFamilienname);

                    System.Xml.XmlNode lstbPersonGeburtsname = root.CreateElement("Geburtsname");
                    SetTagValue(ref lstbPersonGeburtsname, root.CreateElement("Name"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Geburtsname.Name"].Wert);
                    SetTagValue(ref lstbPersonGeburtsname, root.CreateElement("Namensvorsatz"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Geburtsname.Namensvorsatz"].Wert);
                    SetTagValue(ref lstbPersonGeburtsname, root.CreateElement("Namenszusatz"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Geburtsname.Namenszusatz"].Wert);

                    lstbPerson.AppendChild(lstbPersonGeburtsname);

                    SetTagValue(ref lstbPerson, root.CreateElement("Geburtsdatum"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Geburtsdatum"].Wert);

                    // Person Adresse
                    System.Xml.XmlNode lstbPersonAdresse = root.CreateElement("Adresse");
                    if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert))
                    {
                        SetTagValue(ref lstbPersonAdresse, root.CreateElement("Str"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.Str"].Wert);
                        SetTagValue(ref lstbPersonAdresse, root.CreateElement("Hausnummer"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.Hausnummer"].Wert);
                        SetTagValue(ref lstbPersonAdresse, root.CreateElement("HNrZusatz"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.HNrZusatz"].Wert);
                        SetTagValue(ref lstbPersonAdresse, root.CreateElement("Anschriftenzusatz"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.Anschriftenzusatz"].Wert);
                        SetTagValue(ref lstbPersonAdresse, root.CreateElement("Ort"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert);

                        if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert))
                        {
                            SetTagValue(ref lstbPersonAdresse, root.CreateElement("PLZ"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert);
                        }
                        else if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert) || !String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
                        {
                            System.Xml.XmlNode lstbArbeitnehmerAdresseAuslandsPLZ = root.CreateElement("AuslandsPLZ");
                            SetAttributValue(ref lstbPersonAdresse, ref lstbArbeitnehmerAdresseAuslandsPLZ, root.CreateAttribute("laenderkennzeichen"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert);
                            SetTagValue(ref lstbPersonAdresse, lstbArbeitnehmerAdresseAuslandsPLZ, nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert);
                            lstbPersonAdresse.AppendChild(lstbArbeitnehmerAdresseAuslandsPLZ);
                        }
                        
                    }

                    if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert))
                    {
                        SetTagValue(ref lstbPersonAdresse, root.CreateElement("PostfachOrt"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.PostfachOrt"].Wert);
                        SetTagValue(ref lstbPersonAdresse, root.CreateElement("Postfach"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert);
                        SetTagValue(ref lstbPersonAdresse, root.CreateElement("PostfachPLZ"), nutzDatenLSTB.Value.Felder["Arbeitnehmer.Adresse.PostfachPLZ"].Wert);                           
                    }

                    lstbPerson.AppendChild(lstbPersonAdresse);
                    lstbAllgemein.AppendChild(lstbPerson);

                    lohnSteuerbescheinigung.AppendChild(lstbAllgemein);

                    // Besteuerungsmerkmale
                    System.Xml.XmlNode lstbBesteuerungsmerkmale = root.CreateElement("Besteuerungsmerkmale");
                    for(int i = 1; i <= 24; i++)
                    {
                        if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["ELStAM", i].Eigenschaften["gueltig_ab"].Wert))
                        {
                            System.Xml.XmlNode lstbBesteuerungsmerkmaleELStAM = root.CreateElement("ELStAM");
                            SetAttributValue(ref lstbBesteuerungsmerkmale, ref lstbBesteuerungsmerkmaleELStAM, root.CreateAttribute("gueltig_ab"), nutzDatenLSTB.Value.Felder["ELStAM", i].Eigenschaften["gueltig_ab"].Wert);


                            System.Xml.XmlNode lstbBesteuerungsmerkmaleELStAMSteuerklasse = root.CreateElement("Steuerklasse");
                            SetTagValue(ref lstbBesteuerungsmerkmaleELStAM, lstbBesteuerungsmerkmaleELStAMSteuerklasse, nutzDatenLSTB.Value.Felder["Steuerklasse", i].Wert);
                            SetAttributValue(ref lstbBesteuerungsmerkmaleELStAM, ref lstbBesteuerungsmerkmaleELStAMSteuerklasse, root.CreateAttribute("faktor"), nutzDatenLSTB.Value.Felder["Steuerklasse", i].Eigenschaften["faktor"].Wert);

                            if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Kinder", i].Wert))
                            {
                                SetTagValue(ref lstbBesteuerungsmerkmaleELStAM, root.CreateElement("Kinder"), nutzDatenLSTB.Value.Felder["Kinder", i].Wert);
                            }

                            if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Kirchensteuerabzug", i].Eigenschaften["konfession"].Wert))
                            {
                                System.Xml.XmlNode lstbBesteuerungsmerkmaleELStAMKirchensteuerabzug = root.CreateElement("Kirchensteuerabzug");
                                SetAttributValue(ref lstbBesteuerungsmerkmaleELStAM, ref lstbBesteuerungsmerkmaleELStAMKirchensteuerabzug, root.CreateAttribute("konfession"), nutzDatenLSTB.Value.Felder["Kirchensteuerabzug", i].Eigenschaften["konfession"].Wert);
                                SetAttributValue(ref lstbBesteuerungsmerkmaleELStAM, ref lstbBesteuerungsmerkmaleELStAMKirchensteuerabzug, root.CreateAttribute("ehegkonfession"), nutzDatenLSTB.Value.Felder["Kirchensteuerabzug", i].Eigenschaften["ehegkonfession"].Wert);
                            }

                            if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["jahr"].Wert))
                            {
                                System.Xml.XmlNode lstbBesteuerungsmerkmaleELStAMSteuerfreibetrag = root.CreateElement("Steuerfreibetrag");
                                SetAttributValue(ref lstbBesteuerungsmerkmaleELStAM, ref lstbBesteuerungsmerkmaleELStAMSteuerfreibetrag, root.CreateAttribute("jahr"), nutzDatenLSTB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["jahr"].Wert);
                                SetAttributValue(ref lstbBesteuerungsmerkmaleELStAM, ref lstbBesteuerungsmerkmaleELStAMSteuerfreibetrag, root.CreateAttribute("monat"), nutzDatenLSTB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["monat"].Wert);
                                SetAttributValue(ref lstbBesteuerungsmerkmaleELStAM, ref lstbBesteuerungsmerkmaleELStAMSteuerfreibetrag, root.CreateAttribute("woche"), nutzDatenLSTB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["woche"].Wert);
                                SetAttributValue(ref lstbBesteuerungsmerkmaleELStAM, ref lstbBesteuerungsmerkmaleELStAMSteuerfreibetrag, root.CreateAttribute("tag"), nutzDatenLSTB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["tag"].Wert);
                            }

                            if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["jahr"].Wert))
                            {
                                System.Xml.XmlNode lstbBesteuerungsmerkmaleELStAMHinzurechnungsbetrag = root.CreateElement("Hinzurechnungsbetrag");
                                SetAttributValue(ref lstbBesteuerungsmerkmaleELStAM, ref lstbBesteuerungsmerkmaleELStAMHinzurechnungsbetrag, root.CreateAttribute("jahr"), nutzDatenLSTB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["jahr"].Wert);
                                SetAttributValue(ref lstbBesteuerungsmerkmaleELStAM, ref lstbBesteuerungsmerkmaleELStAMHinzurechnungsbetrag, root.CreateAttribute("monat"), nutzDatenLSTB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["monat"].Wert);
                                SetAttributValue(ref lstbBesteuerungsmerkmaleELStAM, ref lstbBesteuerungsmerkmaleELStAMHinzurechnungsbetrag, root.CreateAttribute("woche"), nutzDatenLSTB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["woche"].Wert);
                                SetAttributValue(ref lstbBesteuerungsmerkmaleELStAM, ref lstbBesteuerungsmerkmaleELStAMHinzurechnungsbetrag, root.CreateAttribute("tag"), nutzDatenLSTB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["tag"].Wert);
                            }

                            lstbBesteuerungsmerkmale.AppendChild(lstbBesteuerungsmerkmaleELStAM);
                        }
                    }
                    lohnSteuerbescheinigung.AppendChild(lstbBesteuerungsmerkmale);

                    // Besteuerungsgrundlagen

                    System.Xml.XmlNode lstbBesteuerungsgrundlagen = root.CreateElement("Besteuerungsgrundlagen");
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("AnzahlU"), nutzDatenLSTB.Value.Felder["AnzahlU"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("BruttoArbLohn"), nutzDatenLSTB.Value.Felder["BruttoArbLohn"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("LSteuer"), nutzDatenLSTB.Value.Felder["LSteuer"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("Soli"), nutzDatenLSTB.Value.Felder["Soli"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("ArbnKiSteuer"), nutzDatenLSTB.Value.Felder["ArbnKiSteuer"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("EhegKiSteuer"), nutzDatenLSTB.Value.Felder["EhegKiSteuer"].Wert);

                    for (int i = 1; i <= 12; i++)
                    {
                        if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["VBez", i].Eigenschaften["jahr"].Wert))
                        {
                            System.Xml.XmlNode lstbBesteuerungsgrundlagenMonate = root.CreateElement("VBez");
                            SetAttributValue(ref lstbBesteuerungsgrundlagen, ref lstbBesteuerungsgrundlagenMonate, root.CreateAttribute("jahr"), nutzDatenLSTB.Value.Felder["VBez", i].Eigenschaften["jahr"].Wert);
                            SetAttributValue(ref lstbBesteuerungsgrundlagen, ref lstbBesteuerungsgrundlagenMonate, root.CreateAttribute("beginn"), nutzDatenLSTB.Value.Felder["VBez", i].Eigenschaften["beginn"].Wert);
                            SetAttributValue(ref lstbBesteuerungsgrundlagen, ref lstbBesteuerungsgrundlagenMonate, root.CreateAttribute("ende"), nutzDatenLSTB.Value.Felder["VBez", i].Eigenschaften["ende"].Wert);
                            SetAttributValue(ref lstbBesteuerungsgrundlagen, ref lstbBesteuerungsgrundlagenMonate, root.CreateAttribute("bmgfreibetrag"), nutzDatenLSTB.Value.Felder["VBez", i].Eigenschaften["bmgfreibetrag"].Wert);
                            SetAttributValue(ref lstbBesteuerungsgrundlagen, ref lstbBesteuerungsgrundlagenMonate, root.CreateAttribute("einmversbezug"), nutzDatenLSTB.Value.Felder["VBez", i].Eigenschaften["einmversbezug"].Wert);

                            SetTagValue(ref lstbBesteuerungsgrundlagen, lstbBesteuerungsgrundlagenMonate, nutzDatenLSTB.Value.Felder["VBez", i].Wert);
                        }
                    }

                    for (int i = 1; i <= 12; i++)
                    {
                        if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["ErmStVBezMKalJahr", i].Eigenschaften["jahr"].Wert))
                        {
                            System.Xml.XmlNode lstbBesteuerungsgrundlagenMonate = root.CreateElement("ErmStVBezMKalJahr");
                            SetAttributValue(ref lstbBesteuerungsgrundlagen, ref lstbBesteuerungsgrundlagenMonate, root.CreateAttribute("jahr"), nutzDatenLSTB.Value.Felder["ErmStVBezMKalJahr", i].Eigenschaften["jahr"].Wert);
                            SetTagValue(ref lstbBesteuerungsgrundlagen, lstbBesteuerungsgrundlagenMonate, nutzDatenLSTB.Value.Felder["ErmStVBezMKalJahr", i].Wert);
                            
                        }
                    }

                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("ErmStBetrMKalJahr"), nutzDatenLSTB.Value.Felder["ErmStBetrMKalJahr"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("LSteuerMKalJahr"), nutzDatenLSTB.Value.Felder["LSteuerMKalJahr"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("SoliMKalJahr"), nutzDatenLSTB.Value.Felder["SoliMKalJahr"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("KiSteuerArbnMKalJahr"), nutzDatenLSTB.Value.Felder["KiSteuerArbnMKalJahr"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("KiSteuerEhegMKalJahr"), nutzDatenLSTB.Value.Felder["KiSteuerEhegMKalJahr"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("KurzArbGeld"), nutzDatenLSTB.Value.Felder["KurzArbGeld"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("StFreiArbLohnDBA"), nutzDatenLSTB.Value.Felder["StFreiArbLohnDBA"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("StFreiArbLohnATE"), nutzDatenLSTB.Value.Felder["StFreiArbLohnATE"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("StFreiArbgLeistg"), nutzDatenLSTB.Value.Felder["StFreiArbgLeistg"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("PauschArbgLeistg"), nutzDatenLSTB.Value.Felder["PauschArbgLeistg"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("StPflichtArbLohnMKalJahr"), nutzDatenLSTB.Value.Felder["StPflichtArbLohnMKalJahr"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("StFreiVerpfleg"), nutzDatenLSTB.Value.Felder["StFreiVerpfleg"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("StFreiDopHaushalt"), nutzDatenLSTB.Value.Felder["StFreiDopHaushalt"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("ArbgAnteilRenVers"), nutzDatenLSTB.Value.Felder["ArbgAnteilRenVers"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("ArbgAnteilBerufsVers"), nutzDatenLSTB.Value.Felder["ArbgAnteilBerufsVers"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("ArbnAnteilRenVers"), nutzDatenLSTB.Value.Felder["ArbnAnteilRenVers"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("ArbnAnteilBerufsVers"), nutzDatenLSTB.Value.Felder["ArbnAnteilBerufsVers"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("StFreiGeKrankVers"), nutzDatenLSTB.Value.Felder["StFreiGeKrankVers"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("StFreiPrKrankVers"), nutzDatenLSTB.Value.Felder["StFreiPrKrankVers"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("StFreiGePflegeVers"), nutzDatenLSTB.Value.Felder["StFreiGePflegeVers"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("ArbnAnteilKrankVers"), nutzDatenLSTB.Value.Felder["ArbnAnteilKrankVers"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("ArbnAnteilPflegVers"), nutzDatenLSTB.Value.Felder["ArbnAnteilPflegVers"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("ArbnAnteilArblVers"), nutzDatenLSTB.Value.Felder["ArbnAnteilArblVers"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("BeitrPrKrankVers"), nutzDatenLSTB.Value.Felder["BeitrPrKrankVers"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("AusgezKinderGeld"), nutzDatenLSTB.Value.Felder["AusgezKinderGeld"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("FreibetragDbaTuerkei"), nutzDatenLSTB.Value.Felder["FreibetragDbaTuerkei"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("Grossbuchstaben"), nutzDatenLSTB.Value.Felder["Grossbuchstaben"].Wert);
                    
                    for (int i = 1; i <= 2; i++)
                    {
                        if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Kammerbeitrag", i].Eigenschaften["bundesland"].Wert))
                        {
                            System.Xml.XmlNode lstbBesteuerungsgrundlagenKammerbetrag = root.CreateElement("Kammerbeitrag");
                            SetAttributValue(ref lstbBesteuerungsgrundlagen, ref lstbBesteuerungsgrundlagenKammerbetrag, root.CreateAttribute("bundesland"), nutzDatenLSTB.Value.Felder["Kammerbeitrag", i].Eigenschaften["bundesland"].Wert);
                            SetTagValue(ref lstbBesteuerungsgrundlagen, lstbBesteuerungsgrundlagenKammerbetrag, nutzDatenLSTB.Value.Felder["Kammerbeitrag",i].Wert);
                        }

                    }
                    
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("ArbnAnteilWBUmlage"), nutzDatenLSTB.Value.Felder["ArbnAnteilWBUmlage"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("ArbgAnteilZusatzVers"), nutzDatenLSTB.Value.Felder["ArbgAnteilZusatzVers"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("ArbnAnteilZusatzVers"), nutzDatenLSTB.Value.Felder["ArbnAnteilZusatzVers"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("AnzahlArbTag"), nutzDatenLSTB.Value.Felder["AnzahlArbTag"].Wert);
                    SetTagValue(ref lstbBesteuerungsgrundlagen, root.CreateElement("StFreiFahrtKAusw"), nutzDatenLSTB.Value.Felder["StFreiFahrtKAusw"].Wert);

                    for (int i = 1; i <= 12; i++)
                    {
                        if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["NErmStVBezMKalJahr", i].Eigenschaften["jahr"].Wert))
                        {
                            System.Xml.XmlNode lstbBesteuerungsgrundlagenSStVBez = root.CreateElement("NErmStVBezMKalJahr");
                            SetAttributValue(ref lstbBesteuerungsgrundlagen, ref lstbBesteuerungsgrundlagenSStVBez, root.CreateAttribute("jahr"), nutzDatenLSTB.Value.Felder["NErmStVBezMKalJahr", i].Eigenschaften["jahr"].Wert);
                            SetTagValue(ref lstbBesteuerungsgrundlagen, lstbBesteuerungsgrundlagenSStVBez, nutzDatenLSTB.Value.Felder["NErmStVBezMKalJahr", i].Wert);
                        }
                        
                    }

                    for (int i = 1; i <= 10; i++)
                    {
                        if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Wert", i].Eigenschaften["name"].Wert))
                        {
                            System.Xml.XmlNode lstbBesteuerungsgrundlagenWert = root.CreateElement("Wert");
                            SetAttributValue(ref lstbBesteuerungsgrundlagen, ref lstbBesteuerungsgrundlagenWert, root.CreateAttribute("name"), nutzDatenLSTB.Value.Felder["Wert", i].Eigenschaften["name"].Wert);

                            SetTagValue(ref lstbBesteuerungsgrundlagen, lstbBesteuerungsgrundlagenWert, nutzDatenLSTB.Value.Felder["Wert", i].Wert);
                        }
                    }

                    for (int i = 1; i <= 10; i++)
                    {
                        if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Text", i].Eigenschaften["name"].Wert))
                        {
                            System.Xml.XmlNode lstbBesteuerungsgrundlagenText = root.CreateElement("Text");
                            SetAttributValue(ref lstbBesteuerungsgrundlagen, ref lstbBesteuerungsgrundlagenText, root.CreateAttribute("name"), nutzDatenLSTB.Value.Felder["Text", i].Eigenschaften["name"].Wert);

                            SetTagValue(ref lstbBesteuerungsgrundlagen, lstbBesteuerungsgrundlagenText, nutzDatenLSTB.Value.Felder["Text", i].Wert);
                        }
                    }

                    // Arbeitgeber

                    System.Xml.XmlNode lstbArbeitgeber = root.CreateElement("Arbeitgeber");
                    SetTagValue(ref lstbArbeitgeber, root.CreateElement("ArbGName"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Name"].Wert);
                    SetTagValue(ref lstbArbeitgeber, root.CreateElement("ArbGFANr"), nutzDatenLSTB.Value.Felder["Arbeitgeber.FANr"].Wert);
                    SetTagValue(ref lstbArbeitgeber, root.CreateElement("ArbGFAName"), nutzDatenLSTB.Value.Felder["Arbeitgeber.FAName"].Wert);
                    SetTagValue(ref lstbArbeitgeber, root.CreateElement("ArbGStNr"), nutzDatenLSTB.Value.Felder["Arbeitgeber.StNr"].Wert);

                    // Arbeitgeber Adresse
                    System.Xml.XmlNode arbeitgeberAdresse = root.CreateElement("Adresse");
                    if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert))
                    {
                        SetTagValue(ref arbeitgeberAdresse, root.CreateElement("Str"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.Str"].Wert);
                        SetTagValue(ref arbeitgeberAdresse, root.CreateElement("Hausnummer"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.Hausnummer"].Wert);
                        SetTagValue(ref arbeitgeberAdresse, root.CreateElement("HNrZusatz"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.HNrZusatz"].Wert);
                        SetTagValue(ref arbeitgeberAdresse, root.CreateElement("Anschriftenzusatz"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.Anschriftenzusatz"].Wert);
                        SetTagValue(ref arbeitgeberAdresse, root.CreateElement("Ort"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert);

                        if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert))
                        {
                            SetTagValue(ref arbeitgeberAdresse, root.CreateElement("PLZ"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert);
                        }
                        else if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert) || !String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
                        {
                            System.Xml.XmlNode lstbArbeitgeberAdresseAuslandsPLZ = root.CreateElement("AuslandsPLZ");
                            SetAttributValue(ref arbeitgeberAdresse, ref lstbArbeitgeberAdresseAuslandsPLZ, root.CreateAttribute("laenderkennzeichen"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert);
                            SetTagValue(ref arbeitgeberAdresse, lstbArbeitgeberAdresseAuslandsPLZ, nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert);
                            arbeitgeberAdresse.AppendChild(lstbArbeitgeberAdresseAuslandsPLZ);
                        }

                        if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert))
                        {
                            SetTagValue(ref arbeitgeberAdresse, root.CreateElement("PostfachOrt"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert);
                            if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
                            {
                                SetTagValue(ref arbeitgeberAdresse, root.CreateElement("Postfach"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert);
                                SetTagValue(ref arbeitgeberAdresse, root.CreateElement("PostfachPLZ"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert);
                            }
                            else
                            {
                                SetTagValue(ref arbeitgeberAdresse, root.CreateElement("GKPLZ"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert);
                            }

                        }
                        

                    }
                    else
                    {
                        SetTagValue(ref arbeitgeberAdresse, root.CreateElement("PostfachOrt"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert);
                        if (!String.IsNullOrEmpty(nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
                        {
                            SetTagValue(ref arbeitgeberAdresse, root.CreateElement("Postfach"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert);
                            SetTagValue(ref arbeitgeberAdresse, root.CreateElement("PostfachPLZ"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert);
                        }
                        else
                        {
                            SetTagValue(ref arbeitgeberAdresse, root.CreateElement("GKPLZ"), nutzDatenLSTB.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert);
                        }                        
                    }

                    lstbArbeitgeber.AppendChild(arbeitgeberAdresse);
                    lstbBesteuerungsgrundlagen.AppendChild(lstbArbeitgeber);
                    lohnSteuerbescheinigung.AppendChild(lstbBesteuerungsgrundlagen);
                }
            }

            if(root.InnerXml.Length > 0)
            {
                _xmlString = root.InnerXml;
                if(!String.IsNullOrEmpty(_xmlString))
                {
                    retVal = true;
                }
            }

            return retVal;
        }

        
        private bool SetTagValue(ref System.Xml.XmlNode parentNode, System.Xml.XmlNode childNode, string tagValue, string defaultValue = null)
        {
            bool retVal = false;
            if (parentNode != null && childNode != null)
            {
                if (!String.IsNullOrEmpty(tagValue))
                {
                    childNode.InnerText = tagValue;
                } 
                else if (!String.IsNullOrEmpty(defaultValue))
                {
                    childNode.InnerText = defaultValue;
                }

                if(childNode.Name == "AuslandsPLZ")
                {
                    parentNode.AppendChild(childNode);
                    retVal = true;
                }
                else if (!String.IsNullOrEmpty(childNode.InnerText))
                {
                    parentNode.AppendChild(childNode);
                    retVal = true;
                }

            }
            return retVal;
        }

        private bool SetAttributValue(ref System.Xml.XmlNode parentNode, ref System.Xml.XmlNode childNode, System.Xml.XmlAttribute attribute, string attributeValue, string defaultValue = null)
        {
            bool retVal = false;
            if (parentNode != null && childNode != null && attribute != null)
            {
                if (!String.IsNullOrEmpty(attributeValue))
                {
                    attribute.Value = attributeValue;
                }
                else if (!String.IsNullOrEmpty(defaultValue))
                {
                    attribute.Value = defaultValue;
                }

                if (!String.IsNullOrEmpty(attribute.Value))
                {
                    childNode.Attributes.Append(attribute);
                    parentNode.AppendChild(childNode);
                    retVal = true;
                }
            }
            return retVal;
        }

        public ElsterLib Elster
        {
            get { return _elster; }
            set { _elster = value; }
        }

        public string XMLString
        {
            get { return _xmlString; }
            set { _xmlString = value; }
        }
    }

    }
