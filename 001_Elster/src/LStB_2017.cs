/*
 * Builds an Elster XML transfer document, with TransferHeader and DatenTeil, from the field values
 * in an ElsterLib object and keeps the result as a string. CreateXML walks the ElsterLib data from
 * the top down. It writes the TransferHeader from _elster.TransferHeader, then one Nutzdatenblock
 * per entry of _elster.Datenteil.NutzdatenBloecke, and inside each block one
 * Lohnsteuerbescheinigung element per entry of its LStBen. Nearly every element and attribute goes
 * through SetTagValue or SetAttributValue. These fill in the value or a default and attach the
 * node only when the result is not empty, so optional parts disappear from the output. The Elster
 * property must be set before CreateXML is called, and XMLString then holds the serialized
 * document.
 */
using System.Collections.Generic;
using System;
using System.Xml;

namespace Renlarex.Shared.Elster
{
	/// <summary>
	/// XML Struktur für die LStB 2017
	/// </summary>
	class LStB_2017
	{

		#region private Member
		/// <summary>
		/// Source of every value written by CreateXML, read through its TransferHeader, Datenteil
		/// and OeffentlicherSchlussel members. If it is still null when CreateXML runs, the first
		/// field lookup throws a NullReferenceException.
		/// </summary>
		private ElsterLib _elster;

		/// <summary>
		/// Receives the serialized document when CreateXML succeeds. It stays null until then
		/// unless a value is assigned through XMLString.
		/// </summary>
		private string _xmlString;
		#endregion

		#region Public-Methoden
		/// <summary>
		/// Builds the whole tree and returns true once the serialized text is stored in _xmlString.
		/// The order of the AppendChild calls decides the order of elements in the output, so
		/// moving statements here changes the document structure. No exceptions are caught, so a
		/// failing field lookup reaches the caller.
		/// </summary>
		public bool CreateXML()
		{
			bool ret = false;
            // Running index for the numbered Zusatz.Info entries, which start at 1. It is reused
            // for the transfer header and for every NutzdatenHeader.
            int i = 0;

			#region Root-Element erstellen (XML-Version, Encoding, Elster-Element
			XmlDocument xmlDoc = new XmlDocument();

			// The declaration becomes the first child of the document, so InnerXml is never empty
			// from here on; the check near the end relies on that.
			XmlNode xmlProlog = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
			xmlDoc.AppendChild(xmlProlog);

			XmlNode mainNode = xmlDoc.CreateElement("Elster");

			XmlAttribute xmlnsAttribute;
			// The default namespace is added as a plain attribute named xmlns on an element
			// created without a namespace URI. All child elements below are also created without
			// one.
			xmlnsAttribute = xmlDoc.CreateAttribute("xmlns");
			xmlnsAttribute.Value = "http://www.elster.de/elsterxml/schema/v11";
			mainNode.Attributes.Append(xmlnsAttribute);

			xmlDoc.AppendChild(mainNode);

            #endregion

			#region TransferHeader

            #region TransferHeader
            XmlNode nodeTransferHeader = xmlDoc.CreateElement("TransferHeader");
			// Because the default "11" is never empty, this call always attaches TransferHeader to
			// the Elster root. The SetTagValue calls that follow fill the node after it is already
			// attached.
			SetAttributValue(ref mainNode, ref nodeTransferHeader, xmlDoc.CreateAttribute("version"), _elster.TransferHeader.Felder["TransferHeader"].Eigenschaften["version"].Wert, "11");
			// Each call writes the field value, or the default when the field is empty, and
			// appends the child only if the resulting text is non-empty. Testmerker has no
			// default, so it is omitted when its field is empty.
			SetTagValue(ref nodeTransferHeader, xmlDoc.CreateElement("Verfahren"), _elster.TransferHeader.Felder["Verfahren"].Wert, "ElsterLohn");
            SetTagValue(ref nodeTransferHeader, xmlDoc.CreateElement("DatenArt"), _elster.TransferHeader.Felder["Datenart"].Wert, "LStB");
			SetTagValue(ref nodeTransferHeader, xmlDoc.CreateElement("Vorgang"), _elster.TransferHeader.Felder["Vorgang"].Wert, "send-Auth");
			SetTagValue(ref nodeTransferHeader, xmlDoc.CreateElement("Testmerker"), _elster.TransferHeader.Felder["Testmerker"].Wert, null);
            #endregion

            #region SigUser
            // SigUser, with an empty Sig child, is always appended between Testmerker and
            // HerstellerID, and no field is read for it.
            XmlNode nodeSigUser = xmlDoc.CreateElement("SigUser");
			XmlNode nodeSigUserSig = xmlDoc.CreateElement("Sig");
			nodeSigUser.AppendChild(nodeSigUserSig);
			nodeTransferHeader.AppendChild(nodeSigUser);
            #endregion

			SetTagValue(ref nodeTransferHeader, xmlDoc.CreateElement("HerstellerID"), _elster.TransferHeader.Felder["HerstellerID"].Wert, null);
            SetTagValue(ref nodeTransferHeader, xmlDoc.CreateElement("DatenLieferant"), _elster.TransferHeader.Felder["DatenLieferant"].Wert, null);
            
			string ident; //Identifikator der Tags

			#region Datei
			XmlNode nodeDatei = xmlDoc.CreateElement("Datei");
			nodeTransferHeader.AppendChild(nodeDatei);

			// Datei holds the transport settings. TransportSchluessel falls back to the public key
			// held by the ElsterLib object when its own field is empty.
			SetTagValue(ref nodeDatei, xmlDoc.CreateElement("Verschluesselung"), _elster.TransferHeader.Felder["Datei.Verschluesselung"].Wert, "CMSEncryptedData");
			SetTagValue(ref nodeDatei, xmlDoc.CreateElement("Kompression"), _elster.TransferHeader.Felder["Datei.Kompression"].Wert, "GZIP");
			SetTagValue(ref nodeDatei, xmlDoc.CreateElement("TransportSchluessel"), _elster.TransferHeader.Felder["Datei.TransportSchluessel"].Wert, _elster.OeffentlicherSchlussel);

            #endregion

			SetTagValue(ref nodeTransferHeader, xmlDoc.CreateElement("VersionClient"), _elster.TransferHeader.Felder["VersionClient"].Wert, null);

			// Zusatz.Info entries are read by index from 1. The Zusatz element is created only if
			// entry 1 has a value, and the loop stops at the first empty entry. Example: if
			// entries 1, 2 and 4 are set, Info elements are written for 1 and 2 only.
			ident = "Zusatz.Info";
			i = 1;
			if (!string.IsNullOrEmpty(_elster.TransferHeader.Felder[ident, i].Wert))
				{
				XmlNode ndZusatz = xmlDoc.CreateElement("Zusatz");
				nodeTransferHeader.AppendChild(ndZusatz);

				// The loop ends only when the indexed lookup yields null or empty for some i.
				while (!string.IsNullOrEmpty(_elster.TransferHeader.Felder[ident, i].Wert))
				{
					SetTagValue(ref ndZusatz, xmlDoc.CreateElement("Info"), _elster.TransferHeader.Felder[ident, i].Wert, null);
					i++;
				}
			}
			#endregion

			#region DatenTeil

			// DatenTeil is appended to the root after TransferHeader, so it follows the header in
			// the output.
			XmlNode nodeDatenteil = xmlDoc.CreateElement("DatenTeil");
			mainNode.AppendChild(nodeDatenteil);

			#region Nutzdatenblock
			// One Nutzdatenblock is written per dictionary entry. Only the block object in Value
			// is used; the key is not.
			foreach (KeyValuePair<string, NutzdatenBlock> nutzdatenblockpair in _elster.Datenteil.NutzdatenBloecke)
			{
				XmlNode nodeNutzdatenblock = xmlDoc.CreateElement("Nutzdatenblock");
				nodeDatenteil.AppendChild(nodeNutzdatenblock);

                #region Nutzdaten Header
				XmlNode nodeNutzdatenHeader = xmlDoc.CreateElement("NutzdatenHeader");
				// With default "11" this always attaches NutzdatenHeader to the block, ahead of
				// the Nutzdaten element that is appended later in the loop body.
				SetAttributValue(ref nodeNutzdatenblock, ref nodeNutzdatenHeader, xmlDoc.CreateAttribute("version"), nutzdatenblockpair.Value.NutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften["version"].Wert, "11");

				SetTagValue(ref nodeNutzdatenHeader, xmlDoc.CreateElement("NutzdatenTicket"), nutzdatenblockpair.Value.NutzdatenHeader.Felder["NutzdatenTicket"].Wert, null);
               
				XmlNode nodeEmpfaenger = xmlDoc.CreateElement("Empfaenger");
				// The id attribute (default "L") attaches Empfaenger to the header. SetTagValue
				// then sets its text, and the explicit AppendChild attaches it once more.
				// Appending a node that is already a child moves it to the end instead of
				// duplicating it. Since it is already last, the element appears once, right after
				// NutzdatenTicket, even when its text is empty.
				SetAttributValue(ref nodeNutzdatenHeader, ref nodeEmpfaenger, xmlDoc.CreateAttribute("id"), nutzdatenblockpair.Value.NutzdatenHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert, "L");
				SetTagValue(ref nodeNutzdatenHeader, nodeEmpfaenger, nutzdatenblockpair.Value.NutzdatenHeader.Felder["Empfaenger"].Wert, null);
				nodeNutzdatenHeader.AppendChild(nodeEmpfaenger);
               
				XmlNode nodeHersteller = xmlDoc.CreateElement("Hersteller");
				nodeNutzdatenHeader.AppendChild(nodeHersteller);

				SetTagValue(ref nodeHersteller, xmlDoc.CreateElement("ProduktName"), nutzdatenblockpair.Value.NutzdatenHeader.Felder["Hersteller.ProduktName"].Wert, null);
				SetTagValue(ref nodeHersteller, xmlDoc.CreateElement("ProduktVersion"), nutzdatenblockpair.Value.NutzdatenHeader.Felder["Hersteller.ProduktVersion"].Wert, null);

				SetTagValue(ref nodeNutzdatenHeader, xmlDoc.CreateElement("DatenLieferant"), nutzdatenblockpair.Value.NutzdatenHeader.Felder["DatenLieferant"].Wert, null);
				
				// Uses the same Zusatz.Info scheme as the TransferHeader, here read from this
				// block's NutzdatenHeader fields and stopping at the first empty index.
				ident = "Zusatz.Info";
				i = 1;
				if (!string.IsNullOrEmpty(nutzdatenblockpair.Value.NutzdatenHeader.Felder[ident, i].Wert))
				{
					XmlNode ndNdhZusatz = xmlDoc.CreateElement("Zusatz");
					nodeNutzdatenHeader.AppendChild(ndNdhZusatz);

					while (!string.IsNullOrEmpty(nutzdatenblockpair.Value.NutzdatenHeader.Felder[ident, i].Wert))
					{
						SetTagValue(ref ndNdhZusatz, xmlDoc.CreateElement("Info"), nutzdatenblockpair.Value.NutzdatenHeader.Felder[ident, i].Wert, null);
						i++;
					}
				}
				#endregion

				// Nutzdaten is attached to every block, even one whose LStBen is empty.
				XmlNode nodeNutzdaten = xmlDoc.CreateElement("Nutzdaten");
				nodeNutzdatenblock.AppendChild(nodeNutzdaten);

				#region Versanstalt
				// Each LStBen entry becomes one Lohnsteuerbescheinigung element; the dictionary
				// key is not used.
				foreach (KeyValuePair<string, LStB> lstbpair in nutzdatenblockpair.Value.Nutzdaten.LStBen)
				{
					XmlNode ndLStb = xmlDoc.CreateElement("Lohnsteuerbescheinigung");

					// All three attribute calls append the node to Nutzdaten. The non-empty
					// defaults make the first call attach it, and the later calls only move it to
					// the end, where it already is.
					SetAttributValue(ref nodeNutzdaten, ref ndLStb, xmlDoc.CreateAttribute("art"), lstbpair.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["art"].Wert, "ELStAM");
					SetAttributValue(ref nodeNutzdaten, ref ndLStb, xmlDoc.CreateAttribute("version"), lstbpair.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["version"].Wert, "201701");
					SetAttributValue(ref nodeNutzdaten, ref ndLStb, xmlDoc.CreateAttribute("xmlns"), lstbpair.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["xmlns"].Wert, "http://www.elsterlohn.de/2017-01/XMLSchema");


					// Anweisung is attached only through its art attribute, which defaults to
					// "Neu", so it is always present and is the first child of the certificate.
					// KmId and RefKmId are added only when they have values.
					XmlNode ndLStbAnweisung = xmlDoc.CreateElement("Anweisung");
					SetAttributValue(ref ndLStb, ref ndLStbAnweisung, xmlDoc.CreateAttribute("art"), lstbpair.Value.Felder["Anweisung"].Eigenschaften["art"].Wert, "Neu");
					SetTagValue(ref ndLStbAnweisung, xmlDoc.CreateElement("KmId"), lstbpair.Value.Felder["Anweisung.KmId"].Wert, null);
					SetTagValue(ref ndLStbAnweisung, xmlDoc.CreateElement("RefKmId"), lstbpair.Value.Felder["Anweisung.RefKmId"].Wert, null);

					// Dauer is attached by the jahr attribute when that is set, and again by the
					// AppendChild below. It is therefore always present after Anweisung, even when
					// jahr, Anfang and Ende are all empty.
					XmlNode ndLStbDauer = xmlDoc.CreateElement("Dauer");
					SetAttributValue(ref ndLStb, ref ndLStbDauer, xmlDoc.CreateAttribute("jahr"), lstbpair.Value.Felder["Dauer"].Eigenschaften["jahr"].Wert, null);
					SetTagValue(ref ndLStbDauer, xmlDoc.CreateElement("Anfang"), lstbpair.Value.Felder["Dauer.Anfang"].Wert, null);
					SetTagValue(ref ndLStbDauer, xmlDoc.CreateElement("Ende"), lstbpair.Value.Felder["Dauer.Ende"].Wert, null);
					ndLStb.AppendChild(ndLStbDauer);

					// Allgemein is filled here but attached to the certificate only after Person
					// and the address are built, which keeps it after Dauer.
					XmlNode ndLStbAllg = xmlDoc.CreateElement("Allgemein");
					SetTagValue(ref ndLStbAllg, xmlDoc.CreateElement("ETIN"), lstbpair.Value.Felder["ETIN"].Wert, null);
					SetTagValue(ref ndLStbAllg, xmlDoc.CreateElement("IdNr"), lstbpair.Value.Felder["IdNr"].Wert, null);
					SetTagValue(ref ndLStbAllg, xmlDoc.CreateElement("Ordnungsmerkmal"), lstbpair.Value.Felder["Ordnungsmerkmal"].Wert, null);

					XmlNode ndLStbPerson = xmlDoc.CreateElement("Person");
					// Person is attached when geschlecht is set and again unconditionally by the
					// next line, so it always follows ETIN, IdNr and Ordnungsmerkmal.
					SetAttributValue(ref ndLStbAllg, ref ndLStbPerson, xmlDoc.CreateAttribute("geschlecht"), lstbpair.Value.Felder["Arbeitnehmer"].Eigenschaften["geschlecht"].Wert, null);
					ndLStbAllg.AppendChild(ndLStbPerson);

					XmlNode ndLStbFamname = xmlDoc.CreateElement("Familienname");
					// The name is written either as separate Name and Vorname, which needs both to
					// be non-empty, or otherwise as Blockname when Blockname's art attribute is
					// set. If neither holds, Familienname gets only the optional Namensvorsatz,
					// Namenszusatz and Titel. Example: Name set, Vorname empty and art set gives a
					// Blockname element and no Name.
					if (!string.IsNullOrEmpty(lstbpair.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert) && !string.IsNullOrEmpty(lstbpair.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert))
					{
						SetTagValue(ref ndLStbFamname, xmlDoc.CreateElement("Name"), lstbpair.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert, null);
						SetTagValue(ref ndLStbFamname, xmlDoc.CreateElement("Vorname"), lstbpair.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert, null);
					}
					else if (!string.IsNullOrEmpty(lstbpair.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Eigenschaften["art"].Wert))
					{
						// The art attribute attaches Blockname to Familienname. SetTagValue then
						// sets its text and re-appends it in place.
						XmlNode ndLStbFamnameBlockname = xmlDoc.CreateElement("Blockname");
						SetAttributValue(ref ndLStbFamname, ref ndLStbFamnameBlockname, xmlDoc.CreateAttribute("art"), lstbpair.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Eigenschaften["art"].Wert, null);
						SetTagValue(ref ndLStbFamname, ndLStbFamnameBlockname, lstbpair.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Wert, null);
					}

					SetTagValue(ref ndLStbFamname, xmlDoc.CreateElement("Namensvorsatz"), lstbpair.Value.Felder["Arbeitnehmer.Familienname.Namensvorsatz"].Wert, null);
					SetTagValue(ref ndLStbFamname, xmlDoc.CreateElement("Namenszusatz"), lstbpair.Value.Felder["Arbeitnehmer.Familienname.Namenszusatz"].Wert, null);
					SetTagValue(ref ndLStbFamname, xmlDoc.CreateElement("Titel"), lstbpair.Value.Felder["Arbeitnehmer.Familienname.Titel"].Wert, null);
					// Familienname is always attached to Person, even when none of its children
					// got a value.
					ndLStbPerson.AppendChild(ndLStbFamname);

					XmlNode ndLStbGebname = xmlDoc.CreateElement("Geburtsname");
					SetTagValue(ref ndLStbGebname, xmlDoc.CreateElement("Name"), lstbpair.Value.Felder["Arbeitnehmer.Geburtsname.Name"].Wert, null);
					SetTagValue(ref ndLStbGebname, xmlDoc.CreateElement("Namensvorsatz"), lstbpair.Value.Felder["Arbeitnehmer.Geburtsname.Namensvorsatz"].Wert, null);
					SetTagValue(ref ndLStbGebname, xmlDoc.CreateElement("Namenszusatz"), lstbpair.Value.Felder["Arbeitnehmer.Geburtsname.Namenszusatz"].Wert, null);
					// Geburtsname is written only when at least one of its three parts produced a
					// child.
					if (ndLStbGebname.HasChildNodes)
						ndLStbPerson.AppendChild(ndLStbGebname);

					SetTagValue(ref ndLStbPerson, xmlDoc.CreateElement("Geburtsdatum"), lstbpair.Value.Felder["Arbeitnehmer.Geburtsdatum"].Wert, null);

					XmlNode ndLStbAdresse = xmlDoc.CreateElement("Adresse");
					// The street part of the employee address, including PLZ or AuslandsPLZ, is
					// written only when Ort is set. Each part inside it is skipped on its own when
					// empty.
					if (!string.IsNullOrEmpty(lstbpair.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert))
					{
						SetTagValue(ref ndLStbAdresse, xmlDoc.CreateElement("Str"), lstbpair.Value.Felder["Arbeitnehmer.Adresse.Str"].Wert, null);
						SetTagValue(ref ndLStbAdresse, xmlDoc.CreateElement("Hausnummer"), lstbpair.Value.Felder["Arbeitnehmer.Adresse.Hausnummer"].Wert, null);
						SetTagValue(ref ndLStbAdresse, xmlDoc.CreateElement("HNrZusatz"), lstbpair.Value.Felder["Arbeitnehmer.Adresse.HNrZusatz"].Wert, null);
						SetTagValue(ref ndLStbAdresse, xmlDoc.CreateElement("Anschriftenzusatz"), lstbpair.Value.Felder["Arbeitnehmer.Adresse.Anschriftenzusatz"].Wert, null);
						SetTagValue(ref ndLStbAdresse, xmlDoc.CreateElement("Ort"), lstbpair.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert, null);

						// A domestic PLZ takes precedence. AuslandsPLZ is considered only when PLZ
						// is empty and either its text or its laenderkennzeichen is set.
						if (!string.IsNullOrEmpty(lstbpair.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert))
						{
							SetTagValue(ref ndLStbAdresse, xmlDoc.CreateElement("PLZ"), lstbpair.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert, null);
						}
						else if (!string.IsNullOrEmpty(lstbpair.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert) || !string.IsNullOrEmpty(lstbpair.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
						{
							// SetTagValue always appends an element named AuslandsPLZ, even with
							// empty text, so this branch always produces the element. It carries
							// the country attribute only when laenderkennzeichen is set. The
							// repeated appends move the same node and never add copies.
							XmlNode ndLStbAdresseAuslandsPLZ = xmlDoc.CreateElement("AuslandsPLZ");
							SetAttributValue(ref ndLStbAdresse, ref ndLStbAdresseAuslandsPLZ, xmlDoc.CreateAttribute("laenderkennzeichen"), lstbpair.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert, null);
							SetTagValue(ref ndLStbAdresse, ndLStbAdresseAuslandsPLZ, lstbpair.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert, null);
							ndLStbAdresse.AppendChild(ndLStbAdresseAuslandsPLZ);
						}
					}

					// Postfach und Postfach - PLZ können nur mit dem Postfach - Ort auftreten
					if (!string.IsNullOrEmpty(lstbpair.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert))
					{
						// This block depends only on Postfach, not on Ort, so an address can
						// consist of post-box data alone. PostfachOrt comes first and is skipped
						// when empty.
						SetTagValue(ref ndLStbAdresse, xmlDoc.CreateElement("PostfachOrt"), lstbpair.Value.Felder["Arbeitnehmer.Adresse.PostfachOrt"].Wert, null);
						
						SetTagValue(ref ndLStbAdresse, xmlDoc.CreateElement("Postfach"), lstbpair.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert, null);
						SetTagValue(ref ndLStbAdresse, xmlDoc.CreateElement("PostfachPLZ"), lstbpair.Value.Felder["Arbeitnehmer.Adresse.PostfachPLZ"].Wert, null);
					}

					// Adresse is attached to Person only when it received at least one child.
					if (ndLStbAdresse.HasChildNodes)
						ndLStbPerson.AppendChild(ndLStbAdresse);
					// Appending Allgemein here gives the certificate the child order Anweisung,
					// Dauer, Allgemein, Besteuerungsmerkmale, Besteuerungsgrundlagen.
					ndLStb.AppendChild(ndLStbAllg);

					XmlNode ndLStbMerkm = xmlDoc.CreateElement("Besteuerungsmerkmale");
					// Up to 24 numbered ELStAM entries are checked. Each entry with a gueltig_ab
					// value becomes an ELStAM element, and empty entries are skipped without
					// ending the loop. Example: entries 1 and 3 set with 2 empty gives two ELStAM
					// elements, for 1 and 3.
					for (int e = 1; e <= 24; e++)
					{
						if (!string.IsNullOrEmpty(lstbpair.Value.Felder["ELStAM", e].Eigenschaften["gueltig_ab"].Wert))
						{
							XmlNode ndLStbMerkmELStAM = xmlDoc.CreateElement("ELStAM");
							// gueltig_ab is known to be non-empty here, so this call attaches
							// ELStAM to Besteuerungsmerkmale. The AppendChild further down only
							// moves it to the end, where it already is.
							SetAttributValue(ref ndLStbMerkm, ref ndLStbMerkmELStAM, xmlDoc.CreateAttribute("gueltig_ab"), lstbpair.Value.Felder["ELStAM", e].Eigenschaften["gueltig_ab"].Wert, null);

							XmlNode ndLStbMerkmSteuerkl = xmlDoc.CreateElement("Steuerklasse");
							// Steuerklasse is attached by its text or by its faktor attribute,
							// whichever is non-empty. With both empty it is left out; with only
							// faktor set it appears without text.
							SetTagValue(ref ndLStbMerkmELStAM, ndLStbMerkmSteuerkl, lstbpair.Value.Felder["Steuerklasse", e].Wert, null);
							SetAttributValue(ref ndLStbMerkmELStAM, ref ndLStbMerkmSteuerkl, xmlDoc.CreateAttribute("faktor"), lstbpair.Value.Felder["Steuerklasse", e].Eigenschaften["faktor"].Wert, null);

							if (!string.IsNullOrEmpty(lstbpair.Value.Felder["Kinder", e].Wert))
							{
								SetTagValue(ref ndLStbMerkmELStAM, xmlDoc.CreateElement("Kinder"), lstbpair.Value.Felder["Kinder", e].Wert, null);
							}
							// Kirchensteuerabzug, Steuerfreibetrag and Hinzurechnungsbetrag are
							// attribute-only elements. Each is attached by its first attribute
							// call, which succeeds because the if condition tests that same value.
							// The further attributes are added only when they have values.
							if (!string.IsNullOrEmpty(lstbpair.Value.Felder["Kirchensteuerabzug", e].Eigenschaften["konfession"].Wert))
							{
								XmlNode ndLStbMerkmKiStAbz = xmlDoc.CreateElement("Kirchensteuerabzug");
								SetAttributValue(ref ndLStbMerkmELStAM, ref ndLStbMerkmKiStAbz, xmlDoc.CreateAttribute("konfession"), lstbpair.Value.Felder["Kirchensteuerabzug", e].Eigenschaften["konfession"].Wert, null);
								SetAttributValue(ref ndLStbMerkmELStAM, ref ndLStbMerkmKiStAbz, xmlDoc.CreateAttribute("ehegkonfession"), lstbpair.Value.Felder["Kirchensteuerabzug", e].Eigenschaften["ehegkonfession"].Wert, null);
							}
							if (!string.IsNullOrEmpty(lstbpair.Value.Felder["Steuerfreibetrag", e].Eigenschaften["jahr"].Wert))
							{
								XmlNode ndLStbMerkmStfrtr = xmlDoc.CreateElement("Steuerfreibetrag");
								SetAttributValue(ref ndLStbMerkmELStAM, ref ndLStbMerkmStfrtr, xmlDoc.CreateAttribute("jahr"), lstbpair.Value.Felder["Steuerfreibetrag", e].Eigenschaften["jahr"].Wert, null);
								SetAttributValue(ref ndLStbMerkmELStAM, ref ndLStbMerkmStfrtr, xmlDoc.CreateAttribute("monat"), lstbpair.Value.Felder["Steuerfreibetrag", e].Eigenschaften["monat"].Wert, null);
								SetAttributValue(ref ndLStbMerkmELStAM, ref ndLStbMerkmStfrtr, xmlDoc.CreateAttribute("woche"), lstbpair.Value.Felder["Steuerfreibetrag", e].Eigenschaften["woche"].Wert, null);
								SetAttributValue(ref ndLStbMerkmELStAM, ref ndLStbMerkmStfrtr, xmlDoc.CreateAttribute("tag"), lstbpair.Value.Felder["Steuerfreibetrag", e].Eigenschaften["tag"].Wert, null);
							}
							if (!string.IsNullOrEmpty(lstbpair.Value.Felder["Hinzurechnungsbetrag", e].Eigenschaften["jahr"].Wert))
							{
								XmlNode ndLStbMerkmHzrb = xmlDoc.CreateElement("Hinzurechnungsbetrag");
								SetAttributValue(ref ndLStbMerkmELStAM, ref ndLStbMerkmHzrb, xmlDoc.CreateAttribute("jahr"), lstbpair.Value.Felder["Hinzurechnungsbetrag", e].Eigenschaften["jahr"].Wert, null);
								SetAttributValue(ref ndLStbMerkmELStAM, ref ndLStbMerkmHzrb, xmlDoc.CreateAttribute("monat"), lstbpair.Value.Felder["Hinzurechnungsbetrag", e].Eigenschaften["monat"].Wert, null);
								SetAttributValue(ref ndLStbMerkmELStAM, ref ndLStbMerkmHzrb, xmlDoc.CreateAttribute("woche"), lstbpair.Value.Felder["Hinzurechnungsbetrag", e].Eigenschaften["woche"].Wert, null);
								SetAttributValue(ref ndLStbMerkmELStAM, ref ndLStbMerkmHzrb, xmlDoc.CreateAttribute("tag"), lstbpair.Value.Felder["Hinzurechnungsbetrag", e].Eigenschaften["tag"].Wert, null);
							}
							ndLStbMerkm.AppendChild(ndLStbMerkmELStAM);
						}
					}
					// Besteuerungsmerkmale is attached even when no ELStAM entry was written,
					// which leaves an empty element.
					ndLStb.AppendChild(ndLStbMerkm);

					XmlNode ndLStbGrundl = xmlDoc.CreateElement("Besteuerungsgrundlagen");
					// The amounts are written in this fixed order, each only when its field is
					// non-empty. None of them has a default.
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("AnzahlU"), lstbpair.Value.Felder["AnzahlU"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("BruttoArbLohn"), lstbpair.Value.Felder["BruttoArbLohn"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("LSteuer"), lstbpair.Value.Felder["LSteuer"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("Soli"), lstbpair.Value.Felder["Soli"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("ArbnKiSteuer"), lstbpair.Value.Felder["ArbnKiSteuer"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("EhegKiSteuer"), lstbpair.Value.Felder["EhegKiSteuer"].Wert, null);
					// Up to 12 VBez entries, each written when its jahr attribute is set. The
					// other attributes are optional. The final SetTagValue sets the amount as text
					// and re-appends the node without moving it.
					for (int j = 1; j <= 12; j++)
					{
						if (!string.IsNullOrEmpty(lstbpair.Value.Felder["VBez", j].Eigenschaften["jahr"].Wert))
						{
							XmlNode ndLStbGrundlVBez = xmlDoc.CreateElement("VBez");
							SetAttributValue(ref ndLStbGrundl, ref ndLStbGrundlVBez, xmlDoc.CreateAttribute("jahr"), lstbpair.Value.Felder["VBez", j].Eigenschaften["jahr"].Wert, null);
							SetAttributValue(ref ndLStbGrundl, ref ndLStbGrundlVBez, xmlDoc.CreateAttribute("beginn"), lstbpair.Value.Felder["VBez", j].Eigenschaften["beginn"].Wert, null);
							SetAttributValue(ref ndLStbGrundl, ref ndLStbGrundlVBez, xmlDoc.CreateAttribute("ende"), lstbpair.Value.Felder["VBez", j].Eigenschaften["ende"].Wert, null);
							SetAttributValue(ref ndLStbGrundl, ref ndLStbGrundlVBez, xmlDoc.CreateAttribute("bmgfreibetrag"), lstbpair.Value.Felder["VBez", j].Eigenschaften["bmgfreibetrag"].Wert, null);
							SetAttributValue(ref ndLStbGrundl, ref ndLStbGrundlVBez, xmlDoc.CreateAttribute("einmversbezug"), lstbpair.Value.Felder["VBez", j].Eigenschaften["einmversbezug"].Wert, null);
							SetTagValue(ref ndLStbGrundl, ndLStbGrundlVBez, lstbpair.Value.Felder["VBez", j].Wert, null);
						}
					}

					// Follows the same pattern for up to 12 ErmStVBezMKalJahr entries keyed by
					// jahr; they come after all VBez elements.
					for (int j = 1; j <= 12; j++)
					{
						if (!string.IsNullOrEmpty(lstbpair.Value.Felder["ErmStVBezMKalJahr", j].Eigenschaften["jahr"].Wert))
						{
							XmlNode ndLStbGrundlErmStVBezMKalJahr = xmlDoc.CreateElement("ErmStVBezMKalJahr");
							SetAttributValue(ref ndLStbGrundl, ref ndLStbGrundlErmStVBezMKalJahr, xmlDoc.CreateAttribute("jahr"), lstbpair.Value.Felder["ErmStVBezMKalJahr", j].Eigenschaften["jahr"].Wert, null);
							SetTagValue(ref ndLStbGrundl, ndLStbGrundlErmStVBezMKalJahr, lstbpair.Value.Felder["ErmStVBezMKalJahr", j].Wert, null);
						}
					}

					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("ErmStBetrMKalJahr"), lstbpair.Value.Felder["ErmStBetrMKalJahr"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("LSteuerMKalJahr"), lstbpair.Value.Felder["LSteuerMKalJahr"].Wert, null);

					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("SoliMKalJahr"), lstbpair.Value.Felder["SoliMKalJahr"].Wert, null);
					
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("KiSteuerArbnMKalJahr"), lstbpair.Value.Felder["KiSteuerArbnMKalJahr"].Wert, null);
					
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("KiSteuerEhegMKalJahr"), lstbpair.Value.Felder["KiSteuerEhegMKalJahr"].Wert, null);
					
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("KurzArbGeld"), lstbpair.Value.Felder["KurzArbGeld"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("StFreiArbLohnDBA"), lstbpair.Value.Felder["StFreiArbLohnDBA"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("StFreiArbLohnATE"), lstbpair.Value.Felder["StFreiArbLohnATE"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("StFreiArbgLeistg"), lstbpair.Value.Felder["StFreiArbgLeistg"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("PauschArbgLeistg"), lstbpair.Value.Felder["PauschArbgLeistg"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("StPflichtArbLohnMKalJahr"), lstbpair.Value.Felder["StPflichtArbLohnMKalJahr"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("StFreiVerpfleg"), lstbpair.Value.Felder["StFreiVerpfleg"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("StFreiDopHaushalt"), lstbpair.Value.Felder["StFreiDopHaushalt"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("ArbgAnteilRenVers"), lstbpair.Value.Felder["ArbgAnteilRenVers"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("ArbgAnteilBerufsVers"), lstbpair.Value.Felder["ArbgAnteilBerufsVers"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("ArbnAnteilRenVers"), lstbpair.Value.Felder["ArbnAnteilRenVers"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("ArbnAnteilBerufsVers"), lstbpair.Value.Felder["ArbnAnteilBerufsVers"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("StFreiGeKrankVers"), lstbpair.Value.Felder["StFreiGeKrankVers"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("StFreiPrKrankVers"), lstbpair.Value.Felder["StFreiPrKrankVers"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("StFreiGePflegeVers"), lstbpair.Value.Felder["StFreiGePflegeVers"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("ArbnAnteilKrankVers"), lstbpair.Value.Felder["ArbnAnteilKrankVers"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("ArbnAnteilPflegVers"), lstbpair.Value.Felder["ArbnAnteilPflegVers"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("ArbnAnteilArblVers"), lstbpair.Value.Felder["ArbnAnteilArblVers"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("BeitrPrKrankVers"), lstbpair.Value.Felder["BeitrPrKrankVers"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("AusgezKinderGeld"), lstbpair.Value.Felder["AusgezKinderGeld"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("FreibetragDbaTuerkei"), lstbpair.Value.Felder["FreibetragDbaTuerkei"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("Grossbuchstaben"), lstbpair.Value.Felder["Grossbuchstaben"].Wert, null);
					// At most two Kammerbeitrag entries, each written only when bundesland is set,
					// with the amount as element text.
					for (int j = 1; j <= 2; j++)
					{
						if (!string.IsNullOrEmpty(lstbpair.Value.Felder["Kammerbeitrag", j].Eigenschaften["bundesland"].Wert))
						{
							XmlNode ndLStbGrundlKabe = xmlDoc.CreateElement("Kammerbeitrag");
							SetAttributValue(ref ndLStbGrundl, ref ndLStbGrundlKabe, xmlDoc.CreateAttribute("bundesland"), lstbpair.Value.Felder["Kammerbeitrag", j].Eigenschaften["bundesland"].Wert, null);
							SetTagValue(ref ndLStbGrundl, ndLStbGrundlKabe, lstbpair.Value.Felder["Kammerbeitrag", j].Wert, null);
						}
					}
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("ArbnAnteilWBUmlage"), lstbpair.Value.Felder["ArbnAnteilWBUmlage"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("ArbgAnteilZusatzVers"), lstbpair.Value.Felder["ArbgAnteilZusatzVers"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("ArbnAnteilZusatzVers"), lstbpair.Value.Felder["ArbnAnteilZusatzVers"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("AnzahlArbTag"), lstbpair.Value.Felder["AnzahlArbTag"].Wert, null);
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("StFreiFahrtKAusw"), lstbpair.Value.Felder["StFreiFahrtKAusw"].Wert, null);

					// Up to 12 NErmStVBezMKalJahr entries, built like ErmStVBezMKalJahr but placed
					// here, after StFreiFahrtKAusw.
					for (int j = 1; j <= 12; j++)
					{
						if (!string.IsNullOrEmpty(lstbpair.Value.Felder["NErmStVBezMKalJahr", j].Eigenschaften["jahr"].Wert))
						{
							XmlNode ndLStbGrundlNErmStVBezMKalJahr = xmlDoc.CreateElement("NErmStVBezMKalJahr");
							SetAttributValue(ref ndLStbGrundl, ref ndLStbGrundlNErmStVBezMKalJahr, xmlDoc.CreateAttribute("jahr"), lstbpair.Value.Felder["NErmStVBezMKalJahr", j].Eigenschaften["jahr"].Wert, null);
							SetTagValue(ref ndLStbGrundl, ndLStbGrundlNErmStVBezMKalJahr, lstbpair.Value.Felder["NErmStVBezMKalJahr", j].Wert, null);
						}
					}
					SetTagValue(ref ndLStbGrundl, xmlDoc.CreateElement("StFreiArbgZuschBerufsVers"), lstbpair.Value.Felder["StFreiArbgZuschBerufsVers"].Wert, null);
					// Up to 10 Wert entries here and 10 Text entries in the next loop, each
					// written only when its name attribute is set. Gaps in the numbering are
					// skipped.
					for (int j = 1; j <= 10; j++)
					{
						if (!string.IsNullOrEmpty(lstbpair.Value.Felder["Wert", j].Eigenschaften["name"].Wert))
						{
							XmlNode ndLStbGrundlWert = xmlDoc.CreateElement("Wert");
							SetAttributValue(ref ndLStbGrundl, ref ndLStbGrundlWert, xmlDoc.CreateAttribute("name"), lstbpair.Value.Felder["Wert", j].Eigenschaften["name"].Wert, null);
							SetTagValue(ref ndLStbGrundl, ndLStbGrundlWert, lstbpair.Value.Felder["Wert", j].Wert, null);
						}
					}
					for (int j = 1; j <= 10; j++)
					{
						if (!string.IsNullOrEmpty(lstbpair.Value.Felder["Text", j].Eigenschaften["name"].Wert))
						{
							XmlNode ndLStbGrundlText = xmlDoc.CreateElement("Text");
							SetAttributValue(ref ndLStbGrundl, ref ndLStbGrundlText, xmlDoc.CreateAttribute("name"), lstbpair.Value.Felder["Text", j].Eigenschaften["name"].Wert, null);
							SetTagValue(ref ndLStbGrundl, ndLStbGrundlText, lstbpair.Value.Felder["Text", j].Wert, null);
						}
					}

					// The employer data sits inside Besteuerungsgrundlagen, after all amounts.
					// Field keys such as Arbeitgeber.Name map to element names with the ArbG
					// prefix.
					XmlNode ndLStbGrundlAbeg = xmlDoc.CreateElement("Arbeitgeber");
					SetTagValue(ref ndLStbGrundlAbeg, xmlDoc.CreateElement("ArbGName"), lstbpair.Value.Felder["Arbeitgeber.Name"].Wert, null);
					SetTagValue(ref ndLStbGrundlAbeg, xmlDoc.CreateElement("ArbGFANr"), lstbpair.Value.Felder["Arbeitgeber.FANr"].Wert, null);
					SetTagValue(ref ndLStbGrundlAbeg, xmlDoc.CreateElement("ArbGFAName"), lstbpair.Value.Felder["Arbeitgeber.FAName"].Wert, null);
					SetTagValue(ref ndLStbGrundlAbeg, xmlDoc.CreateElement("ArbGStNr"), lstbpair.Value.Felder["Arbeitgeber.StNr"].Wert, null);
					XmlNode ndLStbGrundlAbegAdr = xmlDoc.CreateElement("Adresse");
					// With Ort set, the street address and PLZ or AuslandsPLZ come first, and
					// post-box data follows only if PostfachOrt is set. Without Ort, only the
					// post-box handling in the else branch runs.
					if (!string.IsNullOrEmpty(lstbpair.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert))
					{
						SetTagValue(ref ndLStbGrundlAbegAdr, xmlDoc.CreateElement("Str"), lstbpair.Value.Felder["Arbeitgeber.Adresse.Str"].Wert, null);
						SetTagValue(ref ndLStbGrundlAbegAdr, xmlDoc.CreateElement("Hausnummer"), lstbpair.Value.Felder["Arbeitgeber.Adresse.Hausnummer"].Wert, null);
						SetTagValue(ref ndLStbGrundlAbegAdr, xmlDoc.CreateElement("HNrZusatz"), lstbpair.Value.Felder["Arbeitgeber.Adresse.HNrZusatz"].Wert, null);
						SetTagValue(ref ndLStbGrundlAbegAdr, xmlDoc.CreateElement("Anschriftenzusatz"), lstbpair.Value.Felder["Arbeitgeber.Adresse.Anschriftenzusatz"].Wert, null);
						SetTagValue(ref ndLStbGrundlAbegAdr, xmlDoc.CreateElement("Ort"), lstbpair.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert, null);

						if (!string.IsNullOrEmpty(lstbpair.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert))
						{
							SetTagValue(ref ndLStbGrundlAbegAdr, xmlDoc.CreateElement("PLZ"), lstbpair.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert, null);
						}
						else if (!string.IsNullOrEmpty(lstbpair.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert) || !string.IsNullOrEmpty(lstbpair.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
						{
							XmlNode ndLStbAdresseAuslandsPLZ = xmlDoc.CreateElement("AuslandsPLZ");
							SetAttributValue(ref ndLStbGrundlAbegAdr, ref ndLStbAdresseAuslandsPLZ, xmlDoc.CreateAttribute("laenderkennzeichen"), lstbpair.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert, null);
							SetTagValue(ref ndLStbGrundlAbegAdr, ndLStbAdresseAuslandsPLZ, lstbpair.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert, null);
							ndLStbGrundlAbegAdr.AppendChild(ndLStbAdresseAuslandsPLZ);
						}

						if (!string.IsNullOrEmpty(lstbpair.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert))
						{
							SetTagValue(ref ndLStbGrundlAbegAdr, xmlDoc.CreateElement("PostfachOrt"), lstbpair.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);
							// Postfach and PostfachPLZ are written when Postfach is set, otherwise
							// GKPLZ. Example: PostfachOrt and GKPLZ set with Postfach empty gives
							// PostfachOrt followed by GKPLZ.
							if (!string.IsNullOrEmpty(lstbpair.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
							{
								SetTagValue(ref ndLStbGrundlAbegAdr, xmlDoc.CreateElement("Postfach"), lstbpair.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
								SetTagValue(ref ndLStbGrundlAbegAdr, xmlDoc.CreateElement("PostfachPLZ"), lstbpair.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
							}
							else
								SetTagValue(ref ndLStbGrundlAbegAdr, xmlDoc.CreateElement("GKPLZ"), lstbpair.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
						}
					}
					else
					{
						// Without Ort, the employer address holds only PostfachOrt plus either
						// Postfach with PostfachPLZ or GKPLZ, each skipped when empty.
						SetTagValue(ref ndLStbGrundlAbegAdr, xmlDoc.CreateElement("PostfachOrt"), lstbpair.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);
						if (!string.IsNullOrEmpty(lstbpair.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
						{
							SetTagValue(ref ndLStbGrundlAbegAdr, xmlDoc.CreateElement("Postfach"), lstbpair.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
							SetTagValue(ref ndLStbGrundlAbegAdr, xmlDoc.CreateElement("PostfachPLZ"), lstbpair.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
						}
						else
							SetTagValue(ref ndLStbGrundlAbegAdr, xmlDoc.CreateElement("GKPLZ"), lstbpair.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
					}
					// Unlike the employee address, the employer Adresse is attached even when it
					// has no children.
					ndLStbGrundlAbeg.AppendChild(ndLStbGrundlAbegAdr);

					ndLStbGrundl.AppendChild(ndLStbGrundlAbeg);

					// Besteuerungsgrundlagen is attached last, after Besteuerungsmerkmale.
					ndLStb.AppendChild(ndLStbGrundl);

				}
				#endregion
			}
			#endregion

			#endregion

			// The declaration appended at the start keeps InnerXml non-empty. In practice this
			// stores the serialized tree and the method returns true.
			if (xmlDoc.InnerXml.Length > 0)
			{
				_xmlString = xmlDoc.InnerXml;

				if (!string.IsNullOrEmpty(_xmlString))
					ret = true;
			}
			
			return ret;
		}
		#endregion

		#region privat methods
		/// <summary>
		/// Sets childNode's text to tagValue, or to defaultValue when tagValue is null or empty. It
		/// appends childNode to parentNode only if the text is then non-empty, except that an
		/// element named AuslandsPLZ is always appended. When both inputs are empty, any text the
		/// node already had is kept and counts. Example: tagValue "" with default "GZIP" writes
		/// GZIP and appends; both null on a fresh element appends nothing and returns false.
		/// </summary>
		private bool SetTagValue(ref XmlNode parentNode, XmlNode childNode, string tagValue, string defaultValue)
		{
			bool ret = false;

			if (parentNode != null && childNode != null)
			{
				if (!string.IsNullOrEmpty(tagValue))
				{
					childNode.InnerText = tagValue;
				}
				else if (!string.IsNullOrEmpty(defaultValue))
				{
					childNode.InnerText = defaultValue;
				}

				// AuslandsPLZ is the only exception to the empty-text rule, so callers get the
				// element even when only its country attribute is set.
				if (childNode.Name == "AuslandsPLZ")
				{
					parentNode.AppendChild(childNode);
					ret = true;
				}
				else
					if (!string.IsNullOrEmpty(childNode.InnerText))
					{
						parentNode.AppendChild(childNode);
						ret = true;
					}

			}
			return ret;
		}

		/// <summary>
		/// Sets the attribute to attributeValue, or else to defaultValue. Only when that value is
		/// non-empty does it add the attribute to childNode and append childNode to parentNode,
		/// returning true. Most container elements are attached this way, so a container whose
		/// attribute stays empty is not attached by this call. Calling it again for a child already
		/// under the parent moves the child to the last position and adds no second copy.
		/// </summary>
		private bool SetAttributValue(ref XmlNode parentNode, ref XmlNode childNode, XmlAttribute attribute, string attributeValue, string defaultValue)
		{
			bool ret = false;

			if (parentNode != null && childNode != null && attribute != null)
			{
				if (!string.IsNullOrEmpty(attributeValue))
				{
					attribute.Value = attributeValue;
				}
				else
					if (!string.IsNullOrEmpty(defaultValue))
				{
					attribute.Value = defaultValue;
				}

				// A freshly created attribute has an empty value, so when both inputs are empty
				// nothing is added and false is returned.
				if (!string.IsNullOrEmpty(attribute.Value))
				{
					childNode.Attributes.Append(attribute);
					parentNode.AppendChild(childNode);
					ret = true;
				}
			}
			return ret;
		}

		#endregion

		#region Eigenschaften
		/// <summary>
		/// ElsterLib-Objekt
		/// </summary>
		public ElsterLib Elster { set { _elster = value; } get { return _elster; } }

		/// <summary>
		/// XML-String
		/// </summary>
		public string XMLString
		{
			// Replaces the stored XML from outside; the next successful CreateXML overwrites it.
			set
			{
				_xmlString = value;
			}
			// Returns null until CreateXML has succeeded or a value has been assigned.
			get
			{
				return _xmlString;
			}
		}
		#endregion
	}

}
