/*
 * Builds an Elster transfer document with Lohnsteuerbescheinigung records from the field tables of
 * an ElsterLib instance, and keeps the serialized text in XMLString. CreateXML first writes the
 * transfer header, then each Nutzdatenblock and each LStB inside it, creating elements in document
 * order and filling them through two helpers. SetTagValue attaches a child only when it ends up
 * with text, and SetAttributValue attaches a child only when its attribute ends up with a value,
 * so empty fields leave elements out instead of writing them blank. Callers assign Elster, call
 * CreateXML, then read XMLString.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Renlarex.Shared.Elster
{
	/// <summary>
	/// Holds one ElsterLib input and the XML text last produced from it; both are plain instance
	/// fields exposed through the properties at the end.
	/// </summary>
	class LStB_2024
	{
		/// <summary>
		/// Source of every value written; starts null and CreateXML dereferences it on its first
		/// header lookup, so Elster must be assigned before CreateXML is called.
		/// </summary>
		private ElsterLib _elster = null;

		/// <summary>
		/// Filled by CreateXML once the document is serialized; null until then unless a caller
		/// sets XMLString directly.
		/// </summary>
		private string _xmlString = null;



		/// <summary>
		/// Returns true once the document is built and its InnerXml stored in _xmlString. Values
		/// come from Felder, looked up by name or by name plus a 1-based index for repeated fields;
		/// Wert supplies element text and Eigenschaften[...] supplies attribute values.
		/// </summary>
		public bool CreateXML()
		{
			bool erfolg = false;

			XmlDocument xmlDokument = new XmlDocument();

			// The declaration is the first child, so the stored string begins with it.
			XmlNode xmlDeclarationNode = xmlDokument.CreateXmlDeclaration("1.0", "UTF-8", null);
			xmlDokument.AppendChild(xmlDeclarationNode);

			XmlNode xmlElsterNode = xmlDokument.CreateElement("Elster");
			// The namespace is added as an ordinary xmlns attribute on an element that was created
			// without a namespace.
			XmlAttribute xmlElsterNodeNamespaceAttribute = xmlDokument.CreateAttribute("xmlns");
			xmlElsterNodeNamespaceAttribute.Value = "http://www.elster.de/elsterxml/schema/v11";
			if (xmlElsterNode.Attributes != null)
			{
				xmlElsterNode.Attributes.Append(xmlElsterNodeNamespaceAttribute);
			}
			xmlDokument.AppendChild(xmlElsterNode);

			XmlNode xmlTransferHeaderNode = xmlDokument.CreateElement("TransferHeader");
			// The version attribute defaults to "11", so this call always attaches TransferHeader
			// to Elster; children added afterwards still appear inside it because the node is
			// already part of the tree.
			SetAttributValue(ref xmlElsterNode, ref xmlTransferHeaderNode, xmlDokument.CreateAttribute("version"),
				_elster.TransferHeader.Felder["TransferHeader"].Eigenschaften["version"].Wert, "11");
			// Each header field falls back to its literal default only when the stored value is
			// null or empty; calls passing a null default, such as Testmerker, omit the element
			// when the value is empty.
			SetTagValue(ref xmlTransferHeaderNode, xmlDokument.CreateElement("Verfahren"), _elster.TransferHeader.Felder["Verfahren"].Wert, "ElsterLohn");
			SetTagValue(ref xmlTransferHeaderNode, xmlDokument.CreateElement("DatenArt"), _elster.TransferHeader.Felder["Datenart"].Wert, "LStB");
			SetTagValue(ref xmlTransferHeaderNode, xmlDokument.CreateElement("Vorgang"), _elster.TransferHeader.Felder["Vorgang"].Wert, "send-Auth");
			SetTagValue(ref xmlTransferHeaderNode, xmlDokument.CreateElement("Testmerker"), _elster.TransferHeader.Felder["Testmerker"].Wert, null);
			// SigUser with an empty Sig child is written in every case, independent of any field.
			XmlNode sigUserNode = xmlDokument.CreateElement("SigUser");
			XmlNode sigNode = xmlDokument.CreateElement("Sig");
			sigUserNode.AppendChild(sigNode);
			xmlTransferHeaderNode.AppendChild(sigUserNode);
			SetTagValue(ref xmlTransferHeaderNode, xmlDokument.CreateElement("HerstellerID"), _elster.TransferHeader.Felder["HerstellerID"].Wert, null);
			SetTagValue(ref xmlTransferHeaderNode, xmlDokument.CreateElement("DatenLieferant"), _elster.TransferHeader.Felder["DatenLieferant"].Wert, null);
			// Datei is attached before its children are filled, so it is written even if they end
			// up absent; TransportSchluessel falls back to OeffentlicherSchlussel rather than to a
			// literal.
			XmlNode dateiNode = xmlDokument.CreateElement("Datei");
			xmlTransferHeaderNode.AppendChild(dateiNode);
			SetTagValue(ref dateiNode, xmlDokument.CreateElement("Verschluesselung"), _elster.TransferHeader.Felder["Datei.Verschluesselung"].Wert, "CMSEncryptedData");
			SetTagValue(ref dateiNode, xmlDokument.CreateElement("Kompression"), _elster.TransferHeader.Felder["Datei.Kompression"].Wert, "GZIP");
			SetTagValue(ref dateiNode, xmlDokument.CreateElement("TransportSchluessel"), _elster.TransferHeader.Felder["Datei.TransportSchluessel"].Wert, _elster.OeffentlicherSchlussel);
			SetTagValue(ref xmlTransferHeaderNode, xmlDokument.CreateElement("VersionClient"), _elster.TransferHeader.Felder["VersionClient"].Wert, null);
			// Zusatz.Info values are read at indexes 1, 2, 3 … until the first null or empty one.
			// With values at 1 and 2, an empty 3 and a value at 4, only two Info elements are
			// written. Zusatz itself appears only when index 1 has a value.
			string lastField = "Zusatz.Info";
			int lastIndex = 1;
			if (!String.IsNullOrEmpty(_elster.TransferHeader.Felder[lastField, lastIndex].Wert))
			{
				XmlNode zusatzInfoNode = xmlDokument.CreateElement("Zusatz");
				xmlTransferHeaderNode.AppendChild(zusatzInfoNode);
				while (!String.IsNullOrEmpty(_elster.TransferHeader.Felder[lastField, lastIndex].Wert))
				{
					SetTagValue(ref zusatzInfoNode, xmlDokument.CreateElement("Info"), _elster.TransferHeader.Felder[lastField, lastIndex].Wert, null);
					lastIndex++;
				}
			}

			// DatenTeil lands after TransferHeader because TransferHeader was already attached to
			// Elster by the version attribute step.
			XmlNode xmlDatenTeilNode = xmlDokument.CreateElement("DatenTeil");
			xmlElsterNode.AppendChild(xmlDatenTeilNode);

			// One Nutzdatenblock element per dictionary entry, in the dictionary's enumeration
			// order; the key itself is not written.
			foreach (KeyValuePair<string, NutzdatenBlock> kvpNutzdatenBlock in _elster.Datenteil.NutzdatenBloecke)
			{
				XmlNode xmlNutzdatenBlockNode = xmlDokument.CreateElement("Nutzdatenblock");
				xmlDatenTeilNode.AppendChild(xmlNutzdatenBlockNode);

				XmlNode xmlNutzdatenHeaderNode = xmlDokument.CreateElement("NutzdatenHeader");
				// The version default of "11" means every block gets its NutzdatenHeader attached
				// here, ahead of Nutzdaten.
				SetAttributValue(ref xmlNutzdatenBlockNode, ref xmlNutzdatenHeaderNode, xmlDokument.CreateAttribute("version"),
					kvpNutzdatenBlock.Value.NutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften["version"].Wert, "11");
				SetTagValue(ref xmlNutzdatenHeaderNode, xmlDokument.CreateElement("NutzdatenTicket"), kvpNutzdatenBlock.Value.NutzdatenHeader.Felder["NutzdatenTicket"].Wert, null);
				XmlNode empfaengerNode = xmlDokument.CreateElement("Empfaenger");
				// Empfaenger gets its id attribute (default "L") and is attached by
				// SetAttributValue. The SetTagValue and AppendChild calls that follow append the
				// same node again; AppendChild first removes a node from its current parent, so
				// Empfaenger ends up once, right after NutzdatenTicket.
				SetAttributValue(ref xmlNutzdatenHeaderNode, ref empfaengerNode, xmlDokument.CreateAttribute("id"),
					kvpNutzdatenBlock.Value.NutzdatenHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert, "L");
				SetTagValue(ref xmlNutzdatenHeaderNode, empfaengerNode, kvpNutzdatenBlock.Value.NutzdatenHeader.Felder["Empfaenger"].Wert, null);
				xmlNutzdatenHeaderNode.AppendChild(empfaengerNode);
				// Hersteller is attached before its children, so it is written even when
				// ProduktName and ProduktVersion are both empty.
				XmlNode herstellerNode = xmlDokument.CreateElement("Hersteller");
				xmlNutzdatenHeaderNode.AppendChild(herstellerNode);
				SetTagValue(ref herstellerNode, xmlDokument.CreateElement("ProduktName"), kvpNutzdatenBlock.Value.NutzdatenHeader.Felder["Hersteller.ProduktName"].Wert, null);
				SetTagValue(ref herstellerNode, xmlDokument.CreateElement("ProduktVersion"), kvpNutzdatenBlock.Value.NutzdatenHeader.Felder["Hersteller.ProduktVersion"].Wert, null);
				SetTagValue(ref xmlNutzdatenHeaderNode, xmlDokument.CreateElement("DatenLieferant"), kvpNutzdatenBlock.Value.NutzdatenHeader.Felder["DatenLieferant"].Wert, null);
				// The same stop-at-first-empty rule as the transfer header, restarted at index 1
				// for each block's own NutzdatenHeader.
				lastField = "Zusatz.Info";
				lastIndex = 1;
				if (!String.IsNullOrEmpty(kvpNutzdatenBlock.Value.NutzdatenHeader.Felder[lastField, lastIndex].Wert))
				{
					XmlNode zusatzInfoNode = xmlDokument.CreateElement("Zusatz");
					xmlNutzdatenHeaderNode.AppendChild(zusatzInfoNode);
					while (!String.IsNullOrEmpty(kvpNutzdatenBlock.Value.NutzdatenHeader.Felder[lastField, lastIndex].Wert))
					{
						SetTagValue(ref zusatzInfoNode, xmlDokument.CreateElement("Info"), kvpNutzdatenBlock.Value.NutzdatenHeader.Felder[lastField, lastIndex].Wert, null);
						lastIndex++;
					}
				}

				// Nutzdaten is attached in every block, even when LStBen holds no entries.
				XmlNode datenNode = xmlDokument.CreateElement("Nutzdaten");
				xmlNutzdatenBlockNode.AppendChild(datenNode);

				// Each LStB entry produces one Lohnsteuerbescheinigung element under this block's
				// Nutzdaten.
				foreach (KeyValuePair<string, LStB> kvpLStB in kvpNutzdatenBlock.Value.Nutzdaten.LStBen)
				{
					XmlNode lstbNode = xmlDokument.CreateElement("Lohnsteuerbescheinigung");
					// All three attributes have literal defaults, so the first call already
					// attaches the record to Nutzdaten and the next two re-append it while it is
					// still the last child, leaving its position unchanged; every record carries
					// xmlns, version and art.
					SetAttributValue(ref datenNode, ref lstbNode, xmlDokument.CreateAttribute("xmlns"),
						kvpLStB.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["xmlns"].Wert, "http://finkonsens.de/rms/elo/lstb/v202401");
					SetAttributValue(ref datenNode, ref lstbNode, xmlDokument.CreateAttribute("version"),
						kvpLStB.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["version"].Wert, "202401");
					SetAttributValue(ref datenNode, ref lstbNode, xmlDokument.CreateAttribute("art"),
						kvpLStB.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["art"].Wert, "ELStAM");
					XmlNode anweisungNode = xmlDokument.CreateElement("Anweisung");
					// The art default "Neu" guarantees Anweisung is attached as the record's first
					// child; KmId and RefKmId appear only when non-empty.
					SetAttributValue(ref lstbNode, ref anweisungNode, xmlDokument.CreateAttribute("art"),
						kvpLStB.Value.Felder["Anweisung"].Eigenschaften["art"].Wert, "Neu");
					SetTagValue(ref anweisungNode, xmlDokument.CreateElement("KmId"), kvpLStB.Value.Felder["Anweisung.KmId"].Wert, null);
					SetTagValue(ref anweisungNode, xmlDokument.CreateElement("RefKmId"), kvpLStB.Value.Felder["Anweisung.RefKmId"].Wert, null);
					// Dauer is attached by the attribute call when jahr is set and again by the
					// AppendChild below in every case, so it always follows Anweisung exactly
					// once.
					XmlNode dauerNode = xmlDokument.CreateElement("Dauer");
					SetAttributValue(ref lstbNode, ref dauerNode, xmlDokument.CreateAttribute("jahr"),
						kvpLStB.Value.Felder["Dauer"].Eigenschaften["jahr"].Wert, null);
					SetTagValue(ref dauerNode, xmlDokument.CreateElement("Anfang"), kvpLStB.Value.Felder["Dauer.Anfang"].Wert, null);
					SetTagValue(ref dauerNode, xmlDokument.CreateElement("Ende"), kvpLStB.Value.Felder["Dauer.Ende"].Wert, null);
					lstbNode.AppendChild(dauerNode);

					// Allgemein is filled while still detached and attached only after its
					// children are in place; its order is ETIN, IdNr, Ordnungsmerkmal, then
					// Person.
					XmlNode allgemeinNode = xmlDokument.CreateElement("Allgemein");
					SetTagValue(ref allgemeinNode, xmlDokument.CreateElement("ETIN"), kvpLStB.Value.Felder["ETIN"].Wert, null);
					SetTagValue(ref allgemeinNode, xmlDokument.CreateElement("IdNr"), kvpLStB.Value.Felder["IdNr"].Wert, null);
					SetTagValue(ref allgemeinNode, xmlDokument.CreateElement("Ordnungsmerkmal"), kvpLStB.Value.Felder["Ordnungsmerkmal"].Wert, null);
					XmlNode personNode = xmlDokument.CreateElement("Person");
					// geschlecht has no default, so Person may or may not be attached here; the
					// AppendChild right after attaches it in every case.
					SetAttributValue(ref allgemeinNode, ref personNode, xmlDokument.CreateAttribute("geschlecht"),
						kvpLStB.Value.Felder["Arbeitnehmer"].Eigenschaften["geschlecht"].Wert, null);
					allgemeinNode.AppendChild(personNode);
					// Name and Vorname are written only as a pair. If either is missing, Blockname
					// is used when its art attribute is set; otherwise neither form appears.
					// Familienname is attached to Person in every case, even with no children.
					XmlNode familiennameNode = xmlDokument.CreateElement("Familienname");
					if (!String.IsNullOrEmpty(kvpLStB.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert)
						&& !String.IsNullOrEmpty(kvpLStB.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert))
					{
						SetTagValue(ref familiennameNode, xmlDokument.CreateElement("Name"), kvpLStB.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert, null);
						SetTagValue(ref familiennameNode, xmlDokument.CreateElement("Vorname"), kvpLStB.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert, null);
					}
					else if (!String.IsNullOrEmpty(kvpLStB.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Eigenschaften["art"].Wert))
					{
						XmlNode blocknameNode = xmlDokument.CreateElement("Blockname");
						// The branch condition ensures art is non-empty, so this call attaches
						// Blockname; the SetTagValue call then moves it to the end of Familienname
						// only if it also has text.
						SetAttributValue(ref familiennameNode, ref blocknameNode, xmlDokument.CreateAttribute("art"),
							kvpLStB.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Eigenschaften["art"].Wert, null);
						SetTagValue(ref familiennameNode, blocknameNode, kvpLStB.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Wert, null);
					}
					SetTagValue(ref familiennameNode, xmlDokument.CreateElement("Namensvorsatz"), kvpLStB.Value.Felder["Arbeitnehmer.Familienname.Namensvorsatz"].Wert, null);
					SetTagValue(ref familiennameNode, xmlDokument.CreateElement("Namenszusatz"), kvpLStB.Value.Felder["Arbeitnehmer.Familienname.Namenszusatz"].Wert, null);
					SetTagValue(ref familiennameNode, xmlDokument.CreateElement("Titel"), kvpLStB.Value.Felder["Arbeitnehmer.Familienname.Titel"].Wert, null);
					personNode.AppendChild(familiennameNode);
					XmlNode geburtsnameNode = xmlDokument.CreateElement("Geburtsname");
					SetTagValue(ref geburtsnameNode, xmlDokument.CreateElement("Name"), kvpLStB.Value.Felder["Arbeitnehmer.Geburtsname.Name"].Wert, null);
					SetTagValue(ref geburtsnameNode, xmlDokument.CreateElement("Namensvorsatz"), kvpLStB.Value.Felder["Arbeitnehmer.Geburtsname.Namensvorsatz"].Wert, null);
					SetTagValue(ref geburtsnameNode, xmlDokument.CreateElement("Namenszusatz"), kvpLStB.Value.Felder["Arbeitnehmer.Geburtsname.Namenszusatz"].Wert, null);
					// Geburtsname is written only when at least one of Name, Namensvorsatz or
					// Namenszusatz had a value.
					if (geburtsnameNode.HasChildNodes)
						personNode.AppendChild(geburtsnameNode);
					SetTagValue(ref personNode, xmlDokument.CreateElement("Geburtsdatum"), kvpLStB.Value.Felder["Arbeitnehmer.Geburtsdatum"].Wert, null);
					XmlNode arbnAdresseNode = xmlDokument.CreateElement("Adresse");
					// The street part (Str through Ort, then a postcode) is written only when Ort
					// is set. PLZ takes precedence; AuslandsPLZ is considered only when PLZ is
					// empty.
					if (!String.IsNullOrEmpty(kvpLStB.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert))
					{
						SetTagValue(ref arbnAdresseNode, xmlDokument.CreateElement("Str"), kvpLStB.Value.Felder["Arbeitnehmer.Adresse.Str"].Wert, null);
						SetTagValue(ref arbnAdresseNode, xmlDokument.CreateElement("Hausnummer"), kvpLStB.Value.Felder["Arbeitnehmer.Adresse.Hausnummer"].Wert, null);
						SetTagValue(ref arbnAdresseNode, xmlDokument.CreateElement("HNrZusatz"), kvpLStB.Value.Felder["Arbeitnehmer.Adresse.HNrZusatz"].Wert, null);
						SetTagValue(ref arbnAdresseNode, xmlDokument.CreateElement("Anschriftenzusatz"), kvpLStB.Value.Felder["Arbeitnehmer.Adresse.Anschriftenzusatz"].Wert, null);
						SetTagValue(ref arbnAdresseNode, xmlDokument.CreateElement("Ort"), kvpLStB.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert, null);
						if (!String.IsNullOrEmpty(kvpLStB.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert))
						{
							SetTagValue(ref arbnAdresseNode, xmlDokument.CreateElement("PLZ"), kvpLStB.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert, null);
						}
						else if (!String.IsNullOrEmpty(kvpLStB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert)
							|| !String.IsNullOrEmpty(kvpLStB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
						{
							// AuslandsPLZ is built when either its text or its laenderkennzeichen
							// is set. SetTagValue attaches a node with this name even when its
							// text is empty, so the element can appear with only the attribute;
							// the repeated appends leave it once, at the end of Adresse.
							XmlNode auslandsplzNode = xmlDokument.CreateElement("AuslandsPLZ");
							SetAttributValue(ref arbnAdresseNode, ref auslandsplzNode, xmlDokument.CreateAttribute("laenderkennzeichen"),
								kvpLStB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert, null);
							SetTagValue(ref arbnAdresseNode, auslandsplzNode, kvpLStB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert, null);
							arbnAdresseNode.AppendChild(auslandsplzNode);
						}
					}
					// The Postfach group depends only on Postfach, not on Ort; PostfachOrt and
					// PostfachPLZ are added alongside it only when they are non-empty.
					if (!String.IsNullOrEmpty(kvpLStB.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert))
					{
						SetTagValue(ref arbnAdresseNode, xmlDokument.CreateElement("PostfachOrt"), kvpLStB.Value.Felder["Arbeitnehmer.Adresse.PostfachOrt"].Wert, null);
						SetTagValue(ref arbnAdresseNode, xmlDokument.CreateElement("Postfach"), kvpLStB.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert, null);
						SetTagValue(ref arbnAdresseNode, xmlDokument.CreateElement("PostfachPLZ"), kvpLStB.Value.Felder["Arbeitnehmer.Adresse.PostfachPLZ"].Wert, null);
					}
					// Adresse is left out when neither the street part nor the Postfach group
					// added anything.
					if (arbnAdresseNode.HasChildNodes)
						personNode.AppendChild(arbnAdresseNode);
					// Allgemein is attached after Dauer, so the record reads Anweisung, Dauer,
					// Allgemein.
					lstbNode.AppendChild(allgemeinNode);

					// ELStAM slots 1 to 24 are checked individually, and each one is written only
					// if its gueltig_ab is set. Unlike Zusatz.Info, an empty slot is skipped and
					// later slots are still read. Besteuerungsmerkmale is attached even when no
					// slot qualifies.
					XmlNode besteuerungsmerkmaleNode = xmlDokument.CreateElement("Besteuerungsmerkmale");
					for (int i = 1; i <= 24; i++)
					{
						if (!String.IsNullOrEmpty(kvpLStB.Value.Felder["ELStAM", i].Eigenschaften["gueltig_ab"].Wert))
						{
							XmlNode elstamNode = xmlDokument.CreateElement("ELStAM");
							SetAttributValue(ref besteuerungsmerkmaleNode, ref elstamNode, xmlDokument.CreateAttribute("gueltig_ab"),
								kvpLStB.Value.Felder["ELStAM", i].Eigenschaften["gueltig_ab"].Wert, null);
							// Steuerklasse is attached by SetTagValue when it has text and by
							// SetAttributValue when faktor is set. When both apply, the second
							// call moves it to the end of ELStAM, which is where it already is.
							XmlNode steuerklasseNode = xmlDokument.CreateElement("Steuerklasse");
							SetTagValue(ref elstamNode, steuerklasseNode, kvpLStB.Value.Felder["Steuerklasse", i].Wert, null);
							SetAttributValue(ref elstamNode, ref steuerklasseNode, xmlDokument.CreateAttribute("faktor"),
								kvpLStB.Value.Felder["Steuerklasse", i].Eigenschaften["faktor"].Wert, null);
							if (!String.IsNullOrEmpty(kvpLStB.Value.Felder["Kinder", i].Wert))
							{
								SetTagValue(ref elstamNode, xmlDokument.CreateElement("Kinder"), kvpLStB.Value.Felder["Kinder", i].Wert, null);
							}
							// Kirchensteuerabzug carries no text. It is keyed on konfession, which
							// attaches it through the first attribute call; ehegkonfession is
							// added only when non-empty.
							if (!String.IsNullOrEmpty(kvpLStB.Value.Felder["Kirchensteuerabzug", i].Eigenschaften["konfession"].Wert))
							{
								XmlNode kirchensteuerNode = xmlDokument.CreateElement("Kirchensteuerabzug");
								SetAttributValue(ref elstamNode, ref kirchensteuerNode, xmlDokument.CreateAttribute("konfession"),
									kvpLStB.Value.Felder["Kirchensteuerabzug", i].Eigenschaften["konfession"].Wert, null);
								SetAttributValue(ref elstamNode, ref kirchensteuerNode, xmlDokument.CreateAttribute("ehegkonfession"),
									kvpLStB.Value.Felder["Kirchensteuerabzug", i].Eigenschaften["ehegkonfession"].Wert, null);
							}
							// Steuerfreibetrag needs jahr to appear at all; monat, woche and tag
							// are each added only when non-empty, and each call leaves the node as
							// the last child of ELStAM.
							if (!String.IsNullOrEmpty(kvpLStB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["jahr"].Wert))
							{
								XmlNode steuerfreibetragNode = xmlDokument.CreateElement("Steuerfreibetrag");
								SetAttributValue(ref elstamNode, ref steuerfreibetragNode, xmlDokument.CreateAttribute("jahr"),
									kvpLStB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["jahr"].Wert, null);
								SetAttributValue(ref elstamNode, ref steuerfreibetragNode, xmlDokument.CreateAttribute("monat"),
									kvpLStB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["monat"].Wert, null);
								SetAttributValue(ref elstamNode, ref steuerfreibetragNode, xmlDokument.CreateAttribute("woche"),
									kvpLStB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["woche"].Wert, null);
								SetAttributValue(ref elstamNode, ref steuerfreibetragNode, xmlDokument.CreateAttribute("tag"),
									kvpLStB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["tag"].Wert, null);
							}
							// Same rule as Steuerfreibetrag: jahr decides whether the element
							// exists, and the other three attributes are optional.
							if (!String.IsNullOrEmpty(kvpLStB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["jahr"].Wert))
							{
								XmlNode hinzurechnungsbetragNode = xmlDokument.CreateElement("Hinzurechnungsbetrag");
								SetAttributValue(ref elstamNode, ref hinzurechnungsbetragNode, xmlDokument.CreateAttribute("jahr"),
									kvpLStB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["jahr"].Wert, null);
								SetAttributValue(ref elstamNode, ref hinzurechnungsbetragNode, xmlDokument.CreateAttribute("monat"),
									kvpLStB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["monat"].Wert, null);
								SetAttributValue(ref elstamNode, ref hinzurechnungsbetragNode, xmlDokument.CreateAttribute("woche"),
									kvpLStB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["woche"].Wert, null);
								SetAttributValue(ref elstamNode, ref hinzurechnungsbetragNode, xmlDokument.CreateAttribute("tag"),
									kvpLStB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["tag"].Wert, null);
							}
							// ELStAM child order is Steuerklasse, Kinder, Kirchensteuerabzug,
							// Steuerfreibetrag, Hinzurechnungsbetrag, following the order of the
							// calls above.
							besteuerungsmerkmaleNode.AppendChild(elstamNode);
						}
					}
					lstbNode.AppendChild(besteuerungsmerkmaleNode);

					// Children are appended in exactly the sequence of the calls below. Empty
					// single values are skipped, and the indexed groups (VBez, ErmStVBezMKalJahr,
					// Kammerbeitrag, NErmStVBezMKalJahr, Wert, Text) sit at fixed positions
					// between them.
					XmlNode besteuerungsgrundlagenNode = xmlDokument.CreateElement("Besteuerungsgrundlagen");
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("AnzahlU"), kvpLStB.Value.Felder["AnzahlU"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("BruttoArbLohn"), kvpLStB.Value.Felder["BruttoArbLohn"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("LSteuer"), kvpLStB.Value.Felder["LSteuer"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("Soli"), kvpLStB.Value.Felder["Soli"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("ArbnKiSteuer"), kvpLStB.Value.Felder["ArbnKiSteuer"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("EhegKiSteuer"), kvpLStB.Value.Felder["EhegKiSteuer"].Wert, null);
					// VBez slots 1 to 12 are keyed on jahr; an empty slot is skipped without
					// ending the loop. The attribute calls attach the node, and the text is added
					// last.
					for (int i = 1; i <= 12; i++)
					{
						if (!String.IsNullOrEmpty(kvpLStB.Value.Felder["VBez", i].Eigenschaften["jahr"].Wert))
						{
							XmlNode vbezNode = xmlDokument.CreateElement("VBez");
							SetAttributValue(ref besteuerungsgrundlagenNode, ref vbezNode, xmlDokument.CreateAttribute("jahr"),
								kvpLStB.Value.Felder["VBez", i].Eigenschaften["jahr"].Wert, null);
							SetAttributValue(ref besteuerungsgrundlagenNode, ref vbezNode, xmlDokument.CreateAttribute("beginn"),
								kvpLStB.Value.Felder["VBez", i].Eigenschaften["beginn"].Wert, null);
							SetAttributValue(ref besteuerungsgrundlagenNode, ref vbezNode, xmlDokument.CreateAttribute("ende"),
								kvpLStB.Value.Felder["VBez", i].Eigenschaften["ende"].Wert, null);
							SetAttributValue(ref besteuerungsgrundlagenNode, ref vbezNode, xmlDokument.CreateAttribute("bmgfreibetrag"),
								kvpLStB.Value.Felder["VBez", i].Eigenschaften["bmgfreibetrag"].Wert, null);
							SetAttributValue(ref besteuerungsgrundlagenNode, ref vbezNode, xmlDokument.CreateAttribute("einmversbezug"),
								kvpLStB.Value.Felder["VBez", i].Eigenschaften["einmversbezug"].Wert, null);
							SetTagValue(ref besteuerungsgrundlagenNode, vbezNode, kvpLStB.Value.Felder["VBez", i].Wert, null);
						}
					}
					// ErmStVBezMKalJahr slots 1 to 12 are keyed on jahr, with the amount as text.
					for (int i = 1; i <= 12; i++)
					{
						if (!String.IsNullOrEmpty(kvpLStB.Value.Felder["ErmStVBezMKalJahr", i].Eigenschaften["jahr"].Wert))
						{
							XmlNode ermstvbezmkaljahrNode = xmlDokument.CreateElement("ErmStVBezMKalJahr");
							SetAttributValue(ref besteuerungsgrundlagenNode, ref ermstvbezmkaljahrNode, xmlDokument.CreateAttribute("jahr"),
								kvpLStB.Value.Felder["ErmStVBezMKalJahr", i].Eigenschaften["jahr"].Wert, null);
							SetTagValue(ref besteuerungsgrundlagenNode, ermstvbezmkaljahrNode, kvpLStB.Value.Felder["ErmStVBezMKalJahr", i].Wert, null);
						}
					}
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("ErmStBetrMKalJahr"), kvpLStB.Value.Felder["ErmStBetrMKalJahr"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("LSteuerMKalJahr"), kvpLStB.Value.Felder["LSteuerMKalJahr"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("SoliMKalJahr"), kvpLStB.Value.Felder["SoliMKalJahr"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("KiSteuerArbnMKalJahr"), kvpLStB.Value.Felder["KiSteuerArbnMKalJahr"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("KiSteuerEhegMKalJahr"), kvpLStB.Value.Felder["KiSteuerEhegMKalJahr"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("KurzArbGeld"), kvpLStB.Value.Felder["KurzArbGeld"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("StFreiArbLohnDBA"), kvpLStB.Value.Felder["StFreiArbLohnDBA"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("StFreiArbLohnATE"), kvpLStB.Value.Felder["StFreiArbLohnATE"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("StFreiArbgLeistg"), kvpLStB.Value.Felder["StFreiArbgLeistg"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("PauschArbgLeistg"), kvpLStB.Value.Felder["PauschArbgLeistg"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("StPflichtArbLohnMKalJahr"), kvpLStB.Value.Felder["StPflichtArbLohnMKalJahr"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("StFreiVerpfleg"), kvpLStB.Value.Felder["StFreiVerpfleg"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("StFreiDopHaushalt"), kvpLStB.Value.Felder["StFreiDopHaushalt"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("ArbgAnteilRenVers"), kvpLStB.Value.Felder["ArbgAnteilRenVers"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("ArbgAnteilBerufsVers"), kvpLStB.Value.Felder["ArbgAnteilBerufsVers"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("ArbnAnteilRenVers"), kvpLStB.Value.Felder["ArbnAnteilRenVers"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("ArbnAnteilBerufsVers"), kvpLStB.Value.Felder["ArbnAnteilBerufsVers"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("StFreiGeKrankVers"), kvpLStB.Value.Felder["StFreiGeKrankVers"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("StFreiPrKrankVers"), kvpLStB.Value.Felder["StFreiPrKrankVers"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("StFreiGePflegeVers"), kvpLStB.Value.Felder["StFreiGePflegeVers"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("ArbnAnteilKrankVers"), kvpLStB.Value.Felder["ArbnAnteilKrankVers"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("ArbnAnteilPflegVers"), kvpLStB.Value.Felder["ArbnAnteilPflegVers"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("ArbnAnteilArblVers"), kvpLStB.Value.Felder["ArbnAnteilArblVers"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("BeitrPrKrankVers"), kvpLStB.Value.Felder["BeitrPrKrankVers"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("FreibetragDbaTuerkei"), kvpLStB.Value.Felder["FreibetragDbaTuerkei"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("Grossbuchstaben"), kvpLStB.Value.Felder["Grossbuchstaben"].Wert, null);
					// Only two Kammerbeitrag slots are read, each keyed on bundesland.
					for (int i = 1; i <= 2; i++)
					{
						if (!String.IsNullOrEmpty(kvpLStB.Value.Felder["Kammerbeitrag", i].Eigenschaften["bundesland"].Wert))
						{
							XmlNode kammerbeitragNode = xmlDokument.CreateElement("Kammerbeitrag");
							SetAttributValue(ref besteuerungsgrundlagenNode, ref kammerbeitragNode, xmlDokument.CreateAttribute("bundesland"),
								kvpLStB.Value.Felder["Kammerbeitrag", i].Eigenschaften["bundesland"].Wert, null);
							SetTagValue(ref besteuerungsgrundlagenNode, kammerbeitragNode, kvpLStB.Value.Felder["Kammerbeitrag", i].Wert, null);
						}
					}
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("ArbnAnteilWBUmlage"), kvpLStB.Value.Felder["ArbnAnteilWBUmlage"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("ArbgAnteilZusatzVers"), kvpLStB.Value.Felder["ArbgAnteilZusatzVers"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("ArbnAnteilZusatzVers"), kvpLStB.Value.Felder["ArbnAnteilZusatzVers"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("AnzahlArbTag"), kvpLStB.Value.Felder["AnzahlArbTag"].Wert, null);
					SetTagValue(ref besteuerungsgrundlagenNode, xmlDokument.CreateElement("StFreiFahrtKAusw"), kvpLStB.Value.Felder["StFreiFahrtKAusw"].Wert, null);
					// NErmStVBezMKalJahr follows the same 1-to-12, jahr-keyed pattern as
					// ErmStVBezMKalJahr, but at a later position.
					for (int i = 1; i <= 12; i++)
					{
						if (!String.IsNullOrEmpty(kvpLStB.Value.Felder["NErmStVBezMKalJahr", i].Eigenschaften["jahr"].Wert))
						{
							XmlNode nermstvbezmkaljahrNode = xmlDokument.CreateElement("NErmStVBezMKalJahr");
							SetAttributValue(ref besteuerungsgrundlagenNode, ref nermstvbezmkaljahrNode, xmlDokument.CreateAttribute("jahr"),
								kvpLStB.Value.Felder["NErmStVBezMKalJahr", i].Eigenschaften["jahr"].Wert, null);
							SetTagValue(ref besteuerungsgrundlagenNode, nermstvbezmkaljahrNode, kvpLStB.Value.Felder["NErmStVBezMKalJahr", i].Wert, null);
						}
					}
					// Up to ten Wert entries are keyed on their name attribute. Text is optional:
					// a slot with a name but no value still yields an element that carries only
					// the name, because SetAttributValue has already attached it.
					for (int i = 1; i <= 10; i++)
					{
						if (!String.IsNullOrEmpty(kvpLStB.Value.Felder["Wert", i].Eigenschaften["name"].Wert))
						{
							XmlNode wertNode = xmlDokument.CreateElement("Wert");
							SetAttributValue(ref besteuerungsgrundlagenNode, ref wertNode, xmlDokument.CreateAttribute("name"),
								kvpLStB.Value.Felder["Wert", i].Eigenschaften["name"].Wert, null);
							SetTagValue(ref besteuerungsgrundlagenNode, wertNode, kvpLStB.Value.Felder["Wert", i].Wert, null);
						}
					}
					// Text entries follow the same ten-slot, name-keyed rule as Wert.
					for (int i = 1; i <= 10; i++)
					{
						if (!String.IsNullOrEmpty(kvpLStB.Value.Felder["Text", i].Eigenschaften["name"].Wert))
						{
							XmlNode textNode = xmlDokument.CreateElement("Text");
							SetAttributValue(ref besteuerungsgrundlagenNode, ref textNode, xmlDokument.CreateAttribute("name"),
								kvpLStB.Value.Felder["Text", i].Eigenschaften["name"].Wert, null);
							SetTagValue(ref besteuerungsgrundlagenNode, textNode, kvpLStB.Value.Felder["Text", i].Wert, null);
						}
					}
					// Arbeitgeber is nested inside Besteuerungsgrundlagen as its last child and is
					// attached even if all of its fields are empty. Stored field names differ from
					// element names here: Arbeitgeber.Name is written as ArbGName, and so on.
					XmlNode arbeitgeberNode = xmlDokument.CreateElement("Arbeitgeber");
					SetTagValue(ref arbeitgeberNode, xmlDokument.CreateElement("ArbGName"), kvpLStB.Value.Felder["Arbeitgeber.Name"].Wert, null);
					SetTagValue(ref arbeitgeberNode, xmlDokument.CreateElement("ArbGFANr"), kvpLStB.Value.Felder["Arbeitgeber.FANr"].Wert, null);
					SetTagValue(ref arbeitgeberNode, xmlDokument.CreateElement("ArbGFAName"), kvpLStB.Value.Felder["Arbeitgeber.FAName"].Wert, null);
					SetTagValue(ref arbeitgeberNode, xmlDokument.CreateElement("ArbGStNr"), kvpLStB.Value.Felder["Arbeitgeber.StNr"].Wert, null);
					XmlNode arbgAdresseNode = xmlDokument.CreateElement("Adresse");
					// With Ort, the street part is written, followed by an optional PostfachOrt
					// group; without Ort, only that group is written. Within the group, Postfach
					// and PostfachPLZ are used when Postfach is set, and GKPLZ otherwise.
					if (!String.IsNullOrEmpty(kvpLStB.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert))
					{
						SetTagValue(ref arbgAdresseNode, xmlDokument.CreateElement("Str"), kvpLStB.Value.Felder["Arbeitgeber.Adresse.Str"].Wert, null);
						SetTagValue(ref arbgAdresseNode, xmlDokument.CreateElement("Hausnummer"), kvpLStB.Value.Felder["Arbeitgeber.Adresse.Hausnummer"].Wert, null);
						SetTagValue(ref arbgAdresseNode, xmlDokument.CreateElement("HNrZusatz"), kvpLStB.Value.Felder["Arbeitgeber.Adresse.HNrZusatz"].Wert, null);
						SetTagValue(ref arbgAdresseNode, xmlDokument.CreateElement("Anschriftenzusatz"), kvpLStB.Value.Felder["Arbeitgeber.Adresse.Anschriftenzusatz"].Wert, null);
						SetTagValue(ref arbgAdresseNode, xmlDokument.CreateElement("Ort"), kvpLStB.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert, null);
						if (!String.IsNullOrEmpty(kvpLStB.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert))
						{
							SetTagValue(ref arbgAdresseNode, xmlDokument.CreateElement("PLZ"), kvpLStB.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert, null);
						}
						else if (!String.IsNullOrEmpty(kvpLStB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert)
							|| !String.IsNullOrEmpty(kvpLStB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
						{
							XmlNode auslandsplzNode = xmlDokument.CreateElement("AuslandsPLZ");
							SetAttributValue(ref arbgAdresseNode, ref auslandsplzNode, xmlDokument.CreateAttribute("laenderkennzeichen"),
								kvpLStB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert, null);
							SetTagValue(ref arbgAdresseNode, auslandsplzNode, kvpLStB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert, null);
							arbgAdresseNode.AppendChild(auslandsplzNode);
						}
						// In this branch the group requires PostfachOrt. In the else branch below
						// there is no such check: PostfachOrt is simply omitted when empty, and
						// Postfach or GKPLZ is still considered.
						if (!String.IsNullOrEmpty(kvpLStB.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert))
						{
							SetTagValue(ref arbgAdresseNode, xmlDokument.CreateElement("PostfachOrt"), kvpLStB.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);
							if (!String.IsNullOrEmpty(kvpLStB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
							{
								SetTagValue(ref arbgAdresseNode, xmlDokument.CreateElement("Postfach"), kvpLStB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
								SetTagValue(ref arbgAdresseNode, xmlDokument.CreateElement("PostfachPLZ"), kvpLStB.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
							}
							else
							{
								SetTagValue(ref arbgAdresseNode, xmlDokument.CreateElement("GKPLZ"), kvpLStB.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
							}
						}
					}
					else
					{
						SetTagValue(ref arbgAdresseNode, xmlDokument.CreateElement("PostfachOrt"), kvpLStB.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);
						if (!String.IsNullOrEmpty(kvpLStB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
						{
							SetTagValue(ref arbgAdresseNode, xmlDokument.CreateElement("Postfach"), kvpLStB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
							SetTagValue(ref arbgAdresseNode, xmlDokument.CreateElement("PostfachPLZ"), kvpLStB.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
						}
						else
						{
							SetTagValue(ref arbgAdresseNode, xmlDokument.CreateElement("GKPLZ"), kvpLStB.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
						}
					}
					// The employer Adresse is attached in every case, even with no children,
					// unlike the employee Adresse.
					arbeitgeberNode.AppendChild(arbgAdresseNode);
					besteuerungsgrundlagenNode.AppendChild(arbeitgeberNode);

					// Besteuerungsgrundlagen is the record's last child, after
					// Besteuerungsmerkmale.
					lstbNode.AppendChild(besteuerungsgrundlagenNode);
				}
			}

			// InnerXml includes at least the declaration and the Elster root, so it is non-empty
			// and the method returns true whenever execution reaches this point.
			if (xmlDokument.InnerXml.Length > 0)
			{
				_xmlString = xmlDokument.InnerXml;
				if (!String.IsNullOrEmpty(_xmlString))
				{
					erfolg = true;
				}
			}

			return erfolg;
		}

		/// <summary>
		/// Sets childNode's text to tagValue, or to defaultValue when tagValue is null or empty,
		/// then appends childNode to parentNode if it has text; returns whether it appended. If
		/// both values are empty, any text the node already had is kept. A node that is already in
		/// the tree is moved to the end of parentNode. parentNode is passed by ref but only read.
		/// </summary>
		private bool SetTagValue(ref XmlNode parentNode, XmlNode childNode, string tagValue, string defaultValue)
		{
			bool erfolg = false;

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
				// AuslandsPLZ is the only name attached without text, so a foreign postcode given
				// only by laenderkennzeichen still produces its element.
				if (childNode.Name == "AuslandsPLZ")
				{
					parentNode.AppendChild(childNode);
					erfolg = true;
				}
				else if (!String.IsNullOrEmpty(childNode.InnerText))
				{
					parentNode.AppendChild(childNode);
					erfolg = true;
				}
			}

			return erfolg;
		}

		/// <summary>
		/// Sets attribute to attributeValue, or to defaultValue when that is empty, and only when a
		/// value results adds the attribute to childNode and appends childNode to parentNode;
		/// returns whether that happened. A non-empty default therefore guarantees that childNode
		/// is attached.
		/// </summary>
		private bool SetAttributValue(ref XmlNode parentNode, ref XmlNode childNode, XmlAttribute attribute, string attributeValue, string defaultValue)
		{
			bool erfolg = false;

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
				// The resulting value is what decides: a freshly created attribute with neither
				// value stays empty, so neither the attribute nor childNode is attached.
				if (!String.IsNullOrEmpty(attribute.Value))
				{
					childNode.Attributes.Append(attribute);
					parentNode.AppendChild(childNode);
					erfolg = true;
				}
			}

			return erfolg;
		}

		/// <summary>
		/// Must be assigned before CreateXML runs.
		/// </summary>
		public ElsterLib Elster
		{
			get { return _elster; }
			set { _elster = value; }
		}

		/// <summary>
		/// Meaningful after CreateXML returns true; the next CreateXML run overwrites any value set
		/// here.
		/// </summary>
		public string XMLString
		{
			get { return _xmlString; }
			set { _xmlString = value; }
		}
	}
}
