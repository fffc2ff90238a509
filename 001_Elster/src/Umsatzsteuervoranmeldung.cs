/*
 * Builds an ELSTER XML document from the Felder held by the ElsterLib object in Elster and stores
 * it in XMLString. CreateXML writes the transfer header, then walks each Nutzdatenblock and each
 * UStVA in it, adding elements through the CommonMethods helpers. The version and namespace are
 * first written as bracketed placeholders. Once the whole document exists, they are replaced by
 * strings that depend on the year. ReplaceTH then hands the string to Elster.EricCreateTH and
 * keeps its output, so Elster must be set before CreateXML is called.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
	[ComVisible(false)]
	public class Umsatzsteuervoranmeldung
	{
		private string _masterFile;
		private ElsterLib _elster;
		/// <summary>
		/// Holds the finished XML; ReplaceTH overwrites it with the EricCreateTH result when that
		/// call succeeds.
		/// </summary>
		private string _xmlString;

		public Umsatzsteuervoranmeldung()
		{
		}
		#region "Properties"
		public string MasterFile
		{
			get { return _masterFile; }
			set { _masterFile = value; }
		}
		/// <summary>
		/// Must be set before CreateXML, because it supplies the transfer header, the data blocks,
		/// the Steuerart and EricCreateTH.
		/// </summary>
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
		#endregion

		/// <summary>
		/// Returns true only when a year branch below produced a non-empty string and ReplaceTH
		/// succeeded. Jahr is overwritten per data block and Zeitraum per UStVA, so the final
		/// replacement uses the last values seen.
		/// </summary>
		public bool CreateXML()
		{
			bool b = false;
			string Jahr = string.Empty;
			string Zeitraum = string.Empty;
			// Kennzahl field names in output order. The loop below stops at the "*" sentinel, so
			// new codes must go before it, and a code's place in this array is its place in the
			// document.
			string[] Kennzahlen = { "Kz01", "Kz02", "Kz03", "Kz04", "Kz05", "Kz06", "Kz07", "Kz08", "Kz09", "Kz10", "Kz11",
									"Kz12", "Kz13", "Kz14", "Kz15", "Kz16", "Kz17", "Kz18", "Kz19", "Kz20", "Kz21", "Kz22",
									"Kz23", "Kz23_Begruendung", "Kz24", "Kz25", "Kz26", "Kz27", "Kz28", "Kz29", "Kz30", "Kz31",
									"Kz32", "Kz33", "Kz34", "Kz35", "Kz36", "Kz37", "Kz38", "Kz39", "Kz40", "Kz41", "Kz42", "Kz43",
									"Kz44", "Kz45", "Kz46", "Kz47", "Kz48", "Kz49", "Kz50", "Kz51", "Kz52", "Kz53", "Kz54", "Kz55",
									"Kz56", "Kz57", "Kz58", "Kz59", "Kz60", "Kz61", "Kz62", "Kz63", "Kz64", "Kz65", "Kz66", "Kz67",
									"Kz68", "Kz69", "Kz70", "Kz71", "Kz72", "Kz73", "Kz74", "Kz75", "Kz76", "Kz77", "Kz78", "Kz79",
									"Kz80", "Kz81", "Kz82", "Kz83", "Kz84", "Kz85", "Kz86", "Kz87", "Kz88", "Kz89",
									"Kz91", "Kz92", "Kz93", "Kz90", "Kz94","Kz95","Kz96","Kz97","Kz98","Kz99","Kz500","Kz500_Begruendung", "*"};

			XmlDocument doc = new XmlDocument();

			// Declaration-Node
			XmlNode decNode = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
			doc.AppendChild(decNode);

			// Elster-Node
			XmlNode elsterNode = doc.CreateElement("Elster");
			// The namespace is added to the root as a plain xmlns attribute.
			XmlAttribute elsterAttribute = doc.CreateAttribute("xmlns");
			elsterAttribute.Value = "http://www.elster.de/elsterxml/schema/v11";
			elsterNode.Attributes.Append(elsterAttribute);
			doc.AppendChild(elsterNode);

			// TransferHeader-Node
			XmlNode thNode = doc.CreateElement("TransferHeader");
			// The transfer header is read first, so a null Elster fails here with a
			// NullReferenceException.
			Felder felder = this._elster.TransferHeader.Felder;

			// The last argument to SetAttributValue and SetTagValue is passed to CommonMethods as
			// the default value.
			this.SetAttributValue(ref elsterNode, ref thNode, doc.CreateAttribute("version"), felder["TransferHeader"].Eigenschaften["version"].Wert, "11");
			this.SetTagValue(ref thNode, doc.CreateElement("Verfahren"), felder["Verfahren"].Wert, "ElsterAnmeldung");
			this.SetTagValue(ref thNode, doc.CreateElement("DatenArt"), felder["Datenart"].Wert, "UStVA");
			this.SetTagValue(ref thNode, doc.CreateElement("Vorgang"), felder["Vorgang"].Wert, "send-Auth");
			this.SetTagValue(ref thNode, doc.CreateElement("Testmerker"), felder["Testmerker"].Wert, null);
			this.SetTagValue(ref thNode, doc.CreateElement("HerstellerID"), "HERSTELLER_ID", null);
			this.SetTagValue(ref thNode, doc.CreateElement("DatenLieferant"), felder["DatenLieferant"].Wert, null);
			// Datei is appended directly so that its two child elements sit inside it.
			XmlNode dateiNode = doc.CreateElement("Datei");
			thNode.AppendChild(dateiNode);
			this.SetTagValue(ref dateiNode, doc.CreateElement("Verschluesselung"), felder["Datei.Verschluesselung"].Wert, "CMSEncryptedData");
			this.SetTagValue(ref dateiNode, doc.CreateElement("Kompression"), felder["Datei.Kompression"].Wert, "GZIP");			
			this.SetTagValue(ref thNode, doc.CreateElement("VersionClient"), felder["VersionClient"].Wert, null);
			string fieldName = "Info";
			int index = 1;
			// Info entries are read by index from 1 until one is null or empty. The Zusatz element
			// is created whenever the first entry is non-null, so an empty first value still
			// yields an empty Zusatz.
			if (felder[fieldName, 1].Wert != null)
			{
				XmlNode zusatzNode = doc.CreateElement("Zusatz");
				thNode.AppendChild(zusatzNode);
				while (!String.IsNullOrEmpty(felder[fieldName, index].Wert))
				{
					this.SetTagValue(ref zusatzNode, doc.CreateElement(fieldName), felder[fieldName, index].Wert, null);
					index++;
				}
			}

			// Datenteil-Node
			XmlNode datenteilNode = doc.CreateElement("DatenTeil");
			elsterNode.AppendChild(datenteilNode);
			// Each data block gets its own Nutzdatenblock with a header and a payload. From here
			// on felder is reassigned, so the transfer header fields are no longer reached through
			// it.
			foreach (KeyValuePair<string, NutzdatenBlock> nutzdatenBlock in this._elster.Datenteil.NutzdatenBloecke)
			{
				// Nutzdatenblock-Node
				XmlNode nutzdatenblockNode = doc.CreateElement("Nutzdatenblock");
				datenteilNode.AppendChild(nutzdatenblockNode);

				// NutzdatenHeader-Node
				XmlNode nhNode = doc.CreateElement("NutzdatenHeader");
				felder = nutzdatenBlock.Value.NutzdatenHeader.Felder;

				this.SetAttributValue(ref nutzdatenblockNode, ref nhNode, doc.CreateAttribute("version"), felder["NutzdatenHeader"].Eigenschaften["version"].Wert, "11");
				this.SetTagValue(ref nhNode, doc.CreateElement("NutzdatenTicket"), felder["NutzdatenTicket"].Wert, null);

				// thNode is reused for the Empfaenger element, whose id attribute defaults to "F"
				// and whose text is the Empfaenger value; after this it no longer refers to the
				// TransferHeader element.
				thNode = doc.CreateElement("Empfaenger");
				this.SetAttributValue(ref nhNode, ref thNode, doc.CreateAttribute("id"), felder["Empfaenger"].Eigenschaften["id"].Wert, "F");
				this.SetTagValue(ref nhNode, thNode, felder["Empfaenger"].Wert, null);
				nhNode.AppendChild(thNode);

				XmlNode herstellerNode = doc.CreateElement("Hersteller");
				nhNode.AppendChild(herstellerNode);
				this.SetTagValue(ref herstellerNode, doc.CreateElement("ProduktName"), felder["Hersteller.ProduktName"].Wert, null);
				this.SetTagValue(ref herstellerNode, doc.CreateElement("ProduktVersion"), felder["Hersteller.ProduktVersion"].Wert, null);

				this.SetTagValue(ref nhNode, doc.CreateElement("DatenLieferant"), felder["DatenLieferant"].Wert, null);

				// index must be reset, because it still holds the position where the previous Info
				// loop stopped; this loop reads the block header's own fields.
				index = 1;
				if (felder[fieldName, index].Wert != null)
				{
					XmlNode zusatzNode = doc.CreateElement("Zusatz");
					nhNode.AppendChild(zusatzNode);
					while (!String.IsNullOrEmpty(felder[fieldName, index].Wert))
					{
						this.SetTagValue(ref zusatzNode, doc.CreateElement("Info"), felder[fieldName, index].Wert, null);
						index++;
					}
				}

				// Nutzdaten-Node
				XmlNode nduNode = doc.CreateElement("Nutzdaten");
				nutzdatenblockNode.AppendChild(nduNode);

				// Anmeldungssteuern-Node
				XmlNode anmeldungssteuernNode = doc.CreateElement("Anmeldungssteuern");
				// The year comes from the entry stored under "1" (key "1_1"), and reading it
				// creates an empty entry if none exists. A null Jahr converts to 0 and takes the
				// pre-2021 branch, while a non-numeric Jahr throws a FormatException.
				felder = nutzdatenBlock.Value.Nutzdaten.UStVAen["1"].Felder;
				Jahr = felder["Jahr"].Wert;
				// From 2021 on, the element carries xmlns and version placeholders and a single
				// Erstellungsdatum placed before DatenLieferant. Earlier years use an art
				// attribute and write Erstellungsdatum once per UStVA, after DatenLieferant.
				if (Convert.ToInt32(Jahr) >= 2021)
				{
					this.SetAttributValue(ref nduNode, ref anmeldungssteuernNode, doc.CreateAttribute("xmlns"), felder["Anmeldungssteuern"].Eigenschaften["xmlns"].Wert, "[xmlns]");
					this.SetAttributValue(ref nduNode, ref anmeldungssteuernNode, doc.CreateAttribute("version"), felder["Anmeldungssteuern"].Eigenschaften["version"].Wert, "[version]");
					this.SetTagValue(ref anmeldungssteuernNode, doc.CreateElement("Erstellungsdatum"), felder["Erstellungsdatum"].Wert, null);
				}
				else
				{
					this.SetAttributValue(ref nduNode, ref anmeldungssteuernNode, doc.CreateAttribute("art"), felder["Anmeldungssteuern"].Eigenschaften["art"].Wert, "UStVA");
					this.SetAttributValue(ref nduNode, ref anmeldungssteuernNode, doc.CreateAttribute("version"), felder["Anmeldungssteuern"].Eigenschaften["version"].Wert, "[version]");
				}

				// One DatenLieferant element is shared by all UStVA entries of the block, so
				// several entries append several sets of Name, Strasse and the rest to it.
				XmlNode datenLieferantNode = doc.CreateElement("DatenLieferant");
				anmeldungssteuernNode.AppendChild(datenLieferantNode);

				// Each UStVA of the block produces its own Steuerfall with its parties and tax
				// element, while Jahr was read from entry "1" only.
				foreach (KeyValuePair<string, UStVA> uStVA in nutzdatenBlock.Value.Nutzdaten.UStVAen)
				{
					felder = uStVA.Value.Felder;

					this.SetTagValue(ref datenLieferantNode, doc.CreateElement("Name"), felder["DatenLieferant.Name"].Wert, null);
					this.SetTagValue(ref datenLieferantNode, doc.CreateElement("Strasse"), felder["DatenLieferant.Strasse"].Wert, null);
					this.SetTagValue(ref datenLieferantNode, doc.CreateElement("PLZ"), felder["DatenLieferant.PLZ"].Wert, null);
					this.SetTagValue(ref datenLieferantNode, doc.CreateElement("Ort"), felder["DatenLieferant.Ort"].Wert, null);
					this.SetTagValue(ref datenLieferantNode, doc.CreateElement("Telefon"), felder["DatenLieferant.Telefon"].Wert, null);
					this.SetTagValue(ref datenLieferantNode, doc.CreateElement("Email"), felder["DatenLieferant.Email"].Wert, null);
					if (Convert.ToInt32(Jahr) <= 2020)
					{
						this.SetTagValue(ref anmeldungssteuernNode, doc.CreateElement("Erstellungsdatum"), felder["Erstellungsdatum"].Wert, null);
					}

					// Steuerfall-Node
					XmlNode steuerfallNode = doc.CreateElement("Steuerfall");
					anmeldungssteuernNode.AppendChild(steuerfallNode);

					// Berater-Node
					if (felder["Berater.Name"].Wert != null)
					{
						// The Berater, Mandant and Unternehmer elements are written only when
						// their Name field is non-null; their other fields are then all passed on,
						// set or not.
						XmlNode beraterNode = doc.CreateElement("Berater");
						steuerfallNode.AppendChild(beraterNode);
						this.SetTagValue(ref beraterNode, doc.CreateElement("Bezeichnung"), felder["Berater.Bezeichnung"].Wert, null);
						this.SetTagValue(ref beraterNode, doc.CreateElement("Name"), felder["Berater.Name"].Wert, null);
						this.SetTagValue(ref beraterNode, doc.CreateElement("Vorname"), felder["Berater.Vorname"].Wert, null);
						this.SetTagValue(ref beraterNode, doc.CreateElement("Namensvorsatz"), felder["Berater.Namensvorsatz"].Wert, null);
						this.SetTagValue(ref beraterNode, doc.CreateElement("Namenszusatz"), felder["Berater.Namenszusatz"].Wert, null);
						this.SetTagValue(ref beraterNode, doc.CreateElement("Str"), felder["Berater.Str"].Wert, null);
						this.SetTagValue(ref beraterNode, doc.CreateElement("Hausnummer"), felder["Berater.Hausnummer"].Wert, null);
						this.SetTagValue(ref beraterNode, doc.CreateElement("HNrZusatz"), felder["Berater.HNrZusatz"].Wert, null);
						this.SetTagValue(ref beraterNode, doc.CreateElement("AnschriftenZusatz"), felder["Berater.AnschriftenZusatz"].Wert, null);
						this.SetTagValue(ref beraterNode, doc.CreateElement("Ort"), felder["Berater.Ort"].Wert, null);
						this.SetTagValue(ref beraterNode, doc.CreateElement("PLZ"), felder["Berater.PLZ"].Wert, null);
						this.SetTagValue(ref beraterNode, doc.CreateElement("AuslandsPLZ"), felder["Berater.AuslandsPLZ"].Wert, null);
						this.SetTagValue(ref beraterNode, doc.CreateElement("Land"), felder["Berater.Land"].Wert, null);
						this.SetTagValue(ref beraterNode, doc.CreateElement("PostfachOrt"), felder["Berater.PostfachOrt"].Wert, null);
						this.SetTagValue(ref beraterNode, doc.CreateElement("Postfach"), felder["Berater.Postfach"].Wert, null);
						this.SetTagValue(ref beraterNode, doc.CreateElement("PostfachPLZ"), felder["Berater.PostfachPLZ"].Wert, null);
						this.SetTagValue(ref beraterNode, doc.CreateElement("GKPLZ"), felder["Berater.GKPLZ"].Wert, null);
						this.SetTagValue(ref beraterNode, doc.CreateElement("Telefon"), felder["Berater.Telefon"].Wert, null);
						this.SetTagValue(ref beraterNode, doc.CreateElement("Email"), felder["Berater.Email"].Wert, null);
					}

					// Mandant-Node
					if (felder["Mandant.Name"].Wert != null)
					{
						XmlNode mandantNode = doc.CreateElement("Mandant");
						steuerfallNode.AppendChild(mandantNode);
						this.SetTagValue(ref mandantNode, doc.CreateElement("Name"), felder["Mandant.Name"].Wert, null);
						this.SetTagValue(ref mandantNode, doc.CreateElement("Vorname"), felder["Mandant.Vorname"].Wert, null);
						this.SetTagValue(ref mandantNode, doc.CreateElement("MandantenNr"), felder["Mandant.MandantenNr"].Wert, null);
						// A non-empty Bearbeitungskennzeichen takes precedence; otherwise
						// Bearbeiterkennzeichen fills the same element.
						if (!String.IsNullOrEmpty(felder["Mandant.Bearbeitungskennzeichen"].Wert))
						{
							this.SetTagValue(ref mandantNode, doc.CreateElement("Bearbeiterkennzeichen"), felder["Mandant.Bearbeitungskennzeichen"].Wert, null);
						}
						else
						{
							this.SetTagValue(ref mandantNode, doc.CreateElement("Bearbeiterkennzeichen"), felder["Mandant.Bearbeiterkennzeichen"].Wert, null);
						}
					}

					// Unternehmer-Node
					if (felder["Unternehmer.Name"].Wert != null)
					{
						XmlNode unternehmerNode = doc.CreateElement("Unternehmer");
						steuerfallNode.AppendChild(unternehmerNode);
						this.SetTagValue(ref unternehmerNode, doc.CreateElement("Bezeichnung"), felder["Unternehmer.Bezeichnung"].Wert, null);
						this.SetTagValue(ref unternehmerNode, doc.CreateElement("Name"), felder["Unternehmer.Name"].Wert, null);
						this.SetTagValue(ref unternehmerNode, doc.CreateElement("Vorname"), felder["Unternehmer.Vorname"].Wert, null);
						this.SetTagValue(ref unternehmerNode, doc.CreateElement("Namensvorsatz"), felder["Unternehmer.Namensvorsatz"].Wert, null);
						this.SetTagValue(ref unternehmerNode, doc.CreateElement("Namenszusatz"), felder["Unternehmer.Namenszusatz"].Wert, null);
						this.SetTagValue(ref unternehmerNode, doc.CreateElement("Str"), felder["Unternehmer.Str"].Wert, null);
						this.SetTagValue(ref unternehmerNode, doc.CreateElement("Hausnummer"), felder["Unternehmer.Hausnummer"].Wert, null);
						this.SetTagValue(ref unternehmerNode, doc.CreateElement("HNrZusatz"), felder["Unternehmer.HNrZusatz"].Wert, null);
						this.SetTagValue(ref unternehmerNode, doc.CreateElement("AnschriftenZusatz"), felder["Unternehmer.AnschriftenZusatz"].Wert, null);
						this.SetTagValue(ref unternehmerNode, doc.CreateElement("Ort"), felder["Unternehmer.Ort"].Wert, null);
						this.SetTagValue(ref unternehmerNode, doc.CreateElement("PLZ"), felder["Unternehmer.PLZ"].Wert, null);
						this.SetTagValue(ref unternehmerNode, doc.CreateElement("AuslandsPLZ"), felder["Unternehmer.AuslandsPLZ"].Wert, null);
						this.SetTagValue(ref unternehmerNode, doc.CreateElement("Land"), felder["Unternehmer.Land"].Wert, null);
						this.SetTagValue(ref unternehmerNode, doc.CreateElement("PostfachOrt"), felder["Unternehmer.PostfachOrt"].Wert, null);
						this.SetTagValue(ref unternehmerNode, doc.CreateElement("Postfach"), felder["Unternehmer.Postfach"].Wert, null);
						this.SetTagValue(ref unternehmerNode, doc.CreateElement("PostfachPLZ"), felder["Unternehmer.PostfachPLZ"].Wert, null);
						this.SetTagValue(ref unternehmerNode, doc.CreateElement("GKPLZ"), felder["Unternehmer.GKPLZ"].Wert, null);
						this.SetTagValue(ref unternehmerNode, doc.CreateElement("Telefon"), felder["Unternehmer.Telefon"].Wert, null);
						this.SetTagValue(ref unternehmerNode, doc.CreateElement("Email"), felder["Unternehmer.Email"].Wert, null);
					}

					// Art der Steuer
					XmlNode uva = null;
					// uva is non-null only for these three Steuerarten.
					if (this._elster.Steuerart == ElsterLib.Steuerarten.UStVA)
					{
						uva = doc.CreateElement("Umsatzsteuervoranmeldung");
					}
					if (this._elster.Steuerart == ElsterLib.Steuerarten.UStVA_DV)
					{
						uva = doc.CreateElement("Dauerfristverlaengerung");
					}
					if (this._elster.Steuerart == ElsterLib.Steuerarten.UStVA_SV)
					{
						uva = doc.CreateElement("Umsatzsteuersondervorauszahlung");
					}
					steuerfallNode.AppendChild(uva);

					// Umsatzsteuervoranmeldung-Node
					this.SetTagValue(ref uva, doc.CreateElement("Jahr"), felder["Jahr"].Wert, null);
					
					// Only the plain UStVA gets a Zeitraum, and the Zeitraum variable is kept only
					// in that case, which the 2011 version choice below relies on.
					if (this._elster.Steuerart == ElsterLib.Steuerarten.UStVA)
					{
						this.SetTagValue(ref uva, doc.CreateElement("Zeitraum"), felder["Zeitraum"].Wert, null);						// "01" - "12"/"41" - "44"
						Zeitraum = felder["Zeitraum"].Wert;
					}
					
					this.SetTagValue(ref uva, doc.CreateElement("Steuernummer"), felder["Steuernummer"].Wert, null);
					this.SetTagValue(ref uva, doc.CreateElement("WIdNr"), felder["WIdNr"].Wert, null);
					// index restarts at 0 because the Kennzahlen array is zero-based, unlike the
					// Info indexes above; only codes with a non-empty value are written.
					index = 0;
					while (Kennzahlen[index] != "*")
					{
						if (!String.IsNullOrEmpty(felder[Kennzahlen[index]].Wert))
						{
							this.SetTagValue(ref uva, doc.CreateElement(Kennzahlen[index]), felder[Kennzahlen[index]].Wert, null);
						}
						index++;
					}
				}
			}

			// The placeholders are replaced by year. For a 2011 UStVA, Zeitraum 07 to 12 or 43 to
			// 44 gives version 201102, and any other Zeitraum, such as 06 or 41, gives 201101.
			// Years 2012 to 2020 give Jahr plus 01, e.g. 201501. From 2021, e.g. 2022, xmlns
			// becomes the namespace ending in v2022 and version becomes 2022. Years before 2011,
			// and 2011 with another Steuerart, match no branch and leave XMLString unassigned.
			if (doc.InnerXml.Length > 0)
			{
				if (Jahr == "2011" && this._elster.Steuerart == ElsterLib.Steuerarten.UStVA)
				{
					int zeitraum = Convert.ToInt32(Zeitraum);
					if ((zeitraum > 6 && zeitraum <= 12) || (zeitraum > 42 && zeitraum <= 44))
					{
						this._xmlString = doc.InnerXml.Replace("[version]", Jahr + "02");
					}
					else
					{
						this._xmlString = doc.InnerXml.Replace("[version]", Jahr + "01");
					}
				}
				else if (Convert.ToInt32(Jahr) >= 2012 && Convert.ToInt32(Jahr) <= 2020)
				{
					this._xmlString = doc.InnerXml.Replace("[version]", Jahr + "01");
				}
				else if (Convert.ToInt32(Jahr) >= 2021)
				{
					// Setting InnerXml re-parses the document, so the xmlns substitution is
					// already in place when the version substitution copies the text into
					// XMLString.
					doc.InnerXml = doc.InnerXml.Replace("[xmlns]", "http://finkonsens.de/elster/elsteranmeldung/ustva/v" + Jahr);
					this._xmlString = doc.InnerXml.Replace("[version]", Jahr);
				}

				if (!String.IsNullOrEmpty(this._xmlString))
				{
					b = true;
				}
			}

			if (b)
			{
				// The header step runs only after a successful build, and its result becomes the
				// return value.
				b = this.ReplaceTH();
			}

			return b;
		}

		/// <summary>
		/// Passes the built XML and the transfer header fields, with defaults applied by GetValue,
		/// to EricCreateTH. XMLString is replaced by the output only when EricCreateTH reports
		/// success; otherwise it keeps the XML built by CreateXML.
		/// </summary>
		private bool ReplaceTH()
		{
			Felder felder = this._elster.TransferHeader.Felder;
			string xmlString = string.Empty;

			string Verfahren = this.GetValue(felder["Verfahren"].Wert, "ElsterAnmeldung");
			string DatenArt = this.GetValue(felder["Datenart"].Wert, "UStVA");
			string Vorgang = this.GetValue(felder["Vorgang"].Wert, "send-Auth");
			string Testmerker = this.GetValue(felder["Testmerker"].Wert, null);
			string HerstellerID = this.GetValue(felder["HerstellerID"].Wert, null);
			string DatenLieferant = this.GetValue(felder["DatenLieferant"].Wert, null);
			string VersionClient = this.GetValue(felder["VersionClient"].Wert, null);

			bool b = this.Elster.EricCreateTH(this._xmlString, Verfahren, DatenArt, Vorgang, Testmerker, HerstellerID, DatenLieferant, VersionClient, null, ref xmlString);
			if (b)
			{
				this._xmlString = xmlString;
			}

			return b;
		}

		/// <summary>
		/// Returns tagValue if it is non-empty, else defaultValue if that is non-empty, else the
		/// empty string, so it never returns null: GetValue(null, "UStVA") gives "UStVA" and
		/// GetValue("", null) gives "".
		/// </summary>
		public string GetValue(string tagValue, string defaultValue)
		{
			string value = "";
			if (!String.IsNullOrEmpty(tagValue))
			{
				value = tagValue;
			}
			else if (!String.IsNullOrEmpty(defaultValue))
			{
				value = defaultValue;
			}
			return value;
		}
		/// <summary>
		/// Creates a CommonMethods helper on every call, forwards parentNode by ref as the helper
		/// requires, and returns the helper's result.
		/// </summary>
		private bool SetTagValue(ref XmlNode parentNode, XmlNode childNode, string tagValue, string defaultValue)
		{
			bool b = false;
			CommonMethods commonMethods = new CommonMethods();
			if (commonMethods != null)
			{
				b = commonMethods.SetTagValue(ref parentNode, childNode, tagValue, defaultValue);
			}
			return b;
		}
		/// <summary>
		/// Same delegation for attributes, with both nodes passed by ref.
		/// </summary>
		private bool SetAttributValue(ref XmlNode parentNode, ref XmlNode childNode, XmlAttribute attribute, string attributeValue, string defaultValue)
		{
			bool b = false;
			CommonMethods commonMethods = new CommonMethods();
			if (commonMethods != null)
			{
				b = commonMethods.SetAttributValue(ref parentNode, ref childNode, attribute, attributeValue, defaultValue);
			}
			return b;
		}
	}
}
