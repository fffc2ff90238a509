/*
 * Builds an ELSTER XML document in memory from the field collections of an ElsterLib object and
 * stores its markup as a string. The caller assigns Elster and TaxYear, calls CreateXML, then
 * reads XMLString. CreateXML writes the TransferHeader first. It then builds one Nutzdatenblock
 * per NutzdatenBlock, and inside each block one Lohnsteuerbescheinigung element per LStBen entry.
 * Every element and attribute value goes through two private wrappers that forward to
 * CommonMethods, and each wrapper call receives the intended parent node. TaxYear, compared as the
 * exact strings "2009", "2010" and "2011", decides which element names, attributes and optional
 * elements are written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Windows.Forms;

namespace Renlarex.Shared.Elster
{
  /// <summary>
  /// Keeps the input (Elster, TaxYear) and the output (XMLString) of one build. Nothing is reset
  /// between calls, so each CreateXML that reaches its end replaces XMLString with the new markup.
  /// </summary>
  internal class LStB_2009_2011
  {
    private CommonMethods _commonMethods;
    /// <summary>
    /// Source of every value written. It must be assigned through Elster before CreateXML, because
    /// the first TransferHeader lookup dereferences it and throws NullReferenceException when it is
    /// null.
    /// </summary>
    private ElsterLib _elster;
    /// <summary>
    /// Compared only by exact string equality. A value such as "2012", "2010 " or null matches none
    /// of the equality branches and falls into the else branches, which write VBez and
    /// ErmStVBezMKalJahr.
    /// </summary>
    private String _taxYear;
    /// <summary>
    /// Receives the InnerXml of the document built by CreateXML, including the XML declaration.
    /// </summary>
    private String _xmlString;

    public LStB_2009_2011()
    {
      _commonMethods = new CommonMethods();
    }

    /// <summary>
    /// Builds the complete document in one pass and returns true once its markup is stored in
    /// XMLString. Problems such as an unset Elster or a lookup that throws surface as exceptions,
    /// not as a false result.
    /// </summary>
    public Boolean CreateXML()
    {
      Boolean result = false;//Conains success full information about the process of creating the xml file
      Int32 i = 0;//iterative variable for loop

      // Reused below as both the Felder key and the element name for several repeating entries
      // (Steuerfreibetrag, Hinzurechnungsbetrag and the ...MKalJahr group).
      String strName = String.Empty;

      // A fresh document per call, so no nodes carry over from an earlier CreateXML.
      XmlDocument newXmlDocument = new XmlDocument();
      XmlAttribute newAttribute;

      #region XML Header
      // The declaration is appended before the root, because XmlDocument requires an
      // XmlDeclaration to be its first node.
      XmlNode newXmlDeclaration = newXmlDocument.CreateXmlDeclaration("1.0", "UTF-8", null);
      newXmlDocument.AppendChild(newXmlDeclaration);

      XmlNode newMainNode = newXmlDocument.CreateElement("Elster");
      // The default namespace is added as an ordinary attribute on the root, while every element
      // in this method is created by local name only.
      newAttribute = newXmlDocument.CreateAttribute("xmlns"); newAttribute.Value = "http://www.elster.de/elsterxml/schema/v11";
      newMainNode.Attributes.Append(newAttribute);
      newXmlDocument.AppendChild(newMainNode);
      #endregion

      #region TransferHeader

      XmlNode newTransferHeader = newXmlDocument.CreateElement("TransferHeader");
      // The root is passed as the parent, and "11" is passed as the default for the version
      // attribute. This method itself has no AppendChild call for TransferHeader.
      SetAttributValue(ref newMainNode, ref newTransferHeader, newXmlDocument.CreateAttribute("version"), _elster.TransferHeader.Felder["TransferHeader"].Eigenschaften["version"].Wert, "11");

      // Each header value comes from TransferHeader.Felder and is paired with a fixed default
      // string; null is passed wherever no default is given.
      SetTagValue(ref newTransferHeader, newXmlDocument.CreateElement("Verfahren"), _elster.TransferHeader.Felder["Verfahren"].Wert, "ElsterLohn");

      // The Felder key is spelled "Datenart" while the element is "DatenArt"; the lookup uses the
      // key exactly as written here.
      SetTagValue(ref newTransferHeader, newXmlDocument.CreateElement("DatenArt"), _elster.TransferHeader.Felder["Datenart"].Wert, "LStB");
      SetTagValue(ref newTransferHeader, newXmlDocument.CreateElement("Vorgang"), _elster.TransferHeader.Felder["Vorgang"].Wert, "send-Auth");
      SetTagValue(ref newTransferHeader, newXmlDocument.CreateElement("Testmerker"), _elster.TransferHeader.Felder["Testmerker"].Wert, null);

      // SigUser with an empty Sig child is built from no Felder data and is appended directly to
      // TransferHeader.
      XmlNode node = newXmlDocument.CreateElement("SigUser");
      XmlNode secNode = newXmlDocument.CreateElement("Sig");
      node.AppendChild(secNode);
      newTransferHeader.AppendChild(node);


      SetTagValue(ref newTransferHeader, newXmlDocument.CreateElement("HerstellerID"), _elster.TransferHeader.Felder["HerstellerID"].Wert, null);


      SetTagValue(ref newTransferHeader, newXmlDocument.CreateElement("DatenLieferant"), _elster.TransferHeader.Felder["DatenLieferant"].Wert, null);

      // Datei is appended before its children are filled. The tree holds the node itself, so
      // children added afterwards still appear inside it.
      XmlNode newDatei = newXmlDocument.CreateElement("Datei");
      newTransferHeader.AppendChild(newDatei);

      SetTagValue(ref newDatei, newXmlDocument.CreateElement("Verschluesselung"), _elster.TransferHeader.Felder["Datei.Verschluesselung"].Wert, "CMSEncryptedData");
      SetTagValue(ref newDatei, newXmlDocument.CreateElement("Kompression"), _elster.TransferHeader.Felder["Datei.Kompression"].Wert, "GZIP");
      // The default for TransportSchluessel is the OeffentlicherSchlussel property of the
      // ElsterLib instance, not a fixed string.
      SetTagValue(ref newDatei, newXmlDocument.CreateElement("TransportSchluessel"), _elster.TransferHeader.Felder["Datei.TransportSchluessel"].Wert, _elster.OeffentlicherSchlussel);

      SetTagValue(ref newTransferHeader, newXmlDocument.CreateElement("VersionClient"), _elster.TransferHeader.Felder["VersionClient"].Wert, null);


      // Info entries are read from index 1 upward under the key "Zusatz.Info"; i is the running
      // index.
      String strZusatz = "Zusatz.Info";
      i = 1;
      // Zusatz is created only when index 1 has a value, so an empty first slot drops every later
      // Info entry.
      if (!String.IsNullOrEmpty(_elster.TransferHeader.Felder[strZusatz, i].Wert))
      {
        XmlNode newZusatz = newXmlDocument.CreateElement("Zusatz");
        newTransferHeader.AppendChild(newZusatz);
        // This loop has no upper bound and ends at the first null or empty Wert. For example,
        // values at indices 1, 2 and 4 yield two Info elements, and index 4 is never reached.
        for (; !String.IsNullOrEmpty(_elster.TransferHeader.Felder[strZusatz, i].Wert); i++)
          SetTagValue(ref newZusatz, newXmlDocument.CreateElement("Info"), _elster.TransferHeader.Felder[strZusatz, i].Wert, null);
      }
      #endregion

      #region DatenTeil
      // DatenTeil is appended while newMainNode still refers to the root; the variable is
      // reassigned inside the loop below.
      XmlNode newDatenTeil = newXmlDocument.CreateElement("DatenTeil");
      newMainNode.AppendChild(newDatenTeil);

      //Parsing Datenteil data
      foreach (KeyValuePair<String, NutzdatenBlock> kvpNutzdatenBlock in _elster.Datenteil.NutzdatenBloecke)
      {
        // One Nutzdatenblock is built per entry of NutzdatenBloecke, in the dictionary's
        // enumeration order. The entry key is not written anywhere.
        XmlNode newNutzdatenblock = newXmlDocument.CreateElement("Nutzdatenblock");
        newDatenTeil.AppendChild(newNutzdatenblock);

        #region Nutzdatenheader
        // Declared here but assigned only after the header is complete, so Nutzdaten follows
        // NutzdatenHeader inside the block.
        XmlNode newNutzdaten;
        XmlNode newNutzdatenHeader = newXmlDocument.CreateElement("NutzdatenHeader");
        // The header is handed to SetAttributValue with the block as parent and "11" as the
        // default version, just as TransferHeader is.
        SetAttributValue(ref newNutzdatenblock, ref newNutzdatenHeader, newXmlDocument.CreateAttribute("version"), kvpNutzdatenBlock.Value.NutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften["version"].Wert, "11");

        SetTagValue(ref newNutzdatenHeader, newXmlDocument.CreateElement("NutzdatenTicket"), kvpNutzdatenBlock.Value.NutzdatenHeader.Felder["NutzdatenTicket"].Wert, null);

        // This reuses the variable that held the root. From the first block onward newMainNode
        // refers to an Empfaenger element, so code added after this point cannot use it to reach
        // the Elster root.
        newMainNode = newXmlDocument.CreateElement("Empfaenger");
        // The id attribute of Empfaenger gets the default "L".
        SetAttributValue(ref newNutzdatenHeader, ref newMainNode, newXmlDocument.CreateAttribute("id"), kvpNutzdatenBlock.Value.NutzdatenHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert, "L");
        SetTagValue(ref newNutzdatenHeader, newMainNode, kvpNutzdatenBlock.Value.NutzdatenHeader.Felder["Empfaenger"].Wert, null);
        // The two calls above already received NutzdatenHeader as parent. AppendChild removes a
        // node that is already in the tree and re-adds it last, so Empfaenger ends up after
        // NutzdatenTicket and before Hersteller.
        newNutzdatenHeader.AppendChild(newMainNode);

        // Hersteller is appended first and filled afterwards with ProduktName and ProduktVersion.
        XmlNode newHersteller = newXmlDocument.CreateElement("Hersteller");
        newNutzdatenHeader.AppendChild(newHersteller);

        SetTagValue(ref newHersteller, newXmlDocument.CreateElement("ProduktName"), kvpNutzdatenBlock.Value.NutzdatenHeader.Felder["Hersteller.ProduktName"].Wert, null);
        SetTagValue(ref newHersteller, newXmlDocument.CreateElement("ProduktVersion"), kvpNutzdatenBlock.Value.NutzdatenHeader.Felder["Hersteller.ProduktVersion"].Wert, null);


        SetTagValue(ref newNutzdatenHeader, newXmlDocument.CreateElement("DatenLieferant"), kvpNutzdatenBlock.Value.NutzdatenHeader.Felder["DatenLieferant"].Wert, null);

        // Each block resets i to 1 and applies the same Zusatz rule as the TransferHeader: no
        // value at index 1 means no Zusatz element.
        strZusatz = "Zusatz.Info";
        i = 1;
        if (!String.IsNullOrEmpty(kvpNutzdatenBlock.Value.NutzdatenHeader.Felder[strZusatz, i].Wert))
        {
          XmlNode newZusatz = newXmlDocument.CreateElement("Zusatz");
          newNutzdatenHeader.AppendChild(newZusatz);
          // Unbounded like the header loop; it stops at the first null or empty Wert in this
          // block's NutzdatenHeader.
          for (; !String.IsNullOrEmpty(kvpNutzdatenBlock.Value.NutzdatenHeader.Felder[strZusatz, i].Wert); i++)
            SetTagValue(ref newZusatz, newXmlDocument.CreateElement("Info"), kvpNutzdatenBlock.Value.NutzdatenHeader.Felder[strZusatz, i].Wert, null);
        }
        #endregion

        #region Nutzdaten
        // Nutzdaten is appended to the block before any certificate is created.
        newNutzdaten = newXmlDocument.CreateElement("Nutzdaten");
        newNutzdatenblock.AppendChild(newNutzdaten);

        // Each LStBen entry becomes one Lohnsteuerbescheinigung, with lstb.Value supplying all
        // fields. lstb.Key is not used.
        foreach (var lstb in kvpNutzdatenBlock.Value.Nutzdaten.LStBen)
        {
          XmlNode newLHB = newXmlDocument.CreateElement("Lohnsteuerbescheinigung");
          // Three attribute calls pass Nutzdaten as parent for the same certificate node. The art
          // default is "LSTK".
          SetAttributValue(ref newNutzdaten, ref newLHB, newXmlDocument.CreateAttribute("art"), lstb.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["art"].Wert, "LSTK");
          // The version default is the tax year with "01" appended, e.g. TaxYear "2010" gives
          // "201001". A null year gives just "01".
          SetAttributValue(ref newNutzdaten, ref newLHB, newXmlDocument.CreateAttribute("version"), lstb.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["version"].Wert, _taxYear + "01");
          // The namespace text embeds the year, e.g. "2011" produces a "2011-01" segment. It is
          // passed as the default for the xmlns attribute below.
          String strNameSpace = String.Format("http://www.elsterlohn.de/{0}-01/XMLSchema", _taxYear);
          SetAttributValue(ref newNutzdaten, ref newLHB, newXmlDocument.CreateAttribute("xmlns"), lstb.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["xmlns"].Wert, strNameSpace);

          XmlNode newDauer = newXmlDocument.CreateElement("Dauer");
          // The jahr attribute of Dauer has no default.
          SetAttributValue(ref newLHB, ref newDauer, newXmlDocument.CreateAttribute("jahr"), lstb.Value.Felder["Dauer"].Eigenschaften["jahr"].Wert, null);

          SetTagValue(ref newDauer, newXmlDocument.CreateElement("Anfang"), lstb.Value.Felder["Dauer.Anfang"].Wert, null);
          SetTagValue(ref newDauer, newXmlDocument.CreateElement("Ende"), lstb.Value.Felder["Dauer.Ende"].Wert, null);
          // Dauer is appended to the certificate explicitly after Anfang and Ende, so it precedes
          // Allgemein and the later sections.
          newLHB.AppendChild(newDauer);

          #region Allgemein
          // Allgemein is filled completely, including Person, and only then appended to the
          // certificate.
          XmlNode newAllgemein = newXmlDocument.CreateElement("Allgemein");

          SetTagValue(ref newAllgemein, newXmlDocument.CreateElement("ETIN"), lstb.Value.Felder["ETIN"].Wert, null);
          SetTagValue(ref newAllgemein, newXmlDocument.CreateElement("IdNr"), lstb.Value.Felder["IdNr"].Wert, null); ;
          SetTagValue(ref newAllgemein, newXmlDocument.CreateElement("Ordnungsmerkmal"), lstb.Value.Felder["Ordnungsmerkmal"].Wert, null);
          SetTagValue(ref newAllgemein, newXmlDocument.CreateElement("AGS"), lstb.Value.Felder["AGS"].Wert, null);

          #region Person
          XmlNode newPerson = newXmlDocument.CreateElement("Person");
          // The geschlecht value comes from the properties of the "Arbeitnehmer" field. Person is
          // explicitly appended to Allgemein after its name, birth date and address parts.
          SetAttributValue(ref newAllgemein, ref newPerson, newXmlDocument.CreateAttribute("geschlecht"), lstb.Value.Felder["Arbeitnehmer"].Eigenschaften["geschlecht"].Wert, null);

          #region Familienname
          // Familienname is always appended to Person, whatever its children.
          XmlNode newFamilienname = newXmlDocument.CreateElement("Familienname");

          SetTagValue(ref newFamilienname, newXmlDocument.CreateElement("Name"), lstb.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert, null);
          SetTagValue(ref newFamilienname, newXmlDocument.CreateElement("Vorname"), lstb.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert, null);
          SetTagValue(ref newFamilienname, newXmlDocument.CreateElement("Namensvorsatz"), lstb.Value.Felder["Arbeitnehmer.Familienname.Namensvorsatz"].Wert, null);
          SetTagValue(ref newFamilienname, newXmlDocument.CreateElement("Namenszusatz"), lstb.Value.Felder["Arbeitnehmer.Familienname.Namenszusatz"].Wert, null);
          SetTagValue(ref newFamilienname, newXmlDocument.CreateElement("Titel"), lstb.Value.Felder["Arbeitnehmer.Familienname.Titel"].Wert, null);

          newPerson.AppendChild(newFamilienname);
          #endregion

          #region Geburtsname
          // Geburtsname is attached to Person only when at least one of the three calls below
          // added a child to it.
          XmlNode newGeburtsname = newXmlDocument.CreateElement("Geburtsname");

          SetTagValue(ref newGeburtsname, newXmlDocument.CreateElement("Name"), lstb.Value.Felder["Arbeitnehmer.Geburtsname.Name"].Wert, null);
          SetTagValue(ref newGeburtsname, newXmlDocument.CreateElement("Namensvorsatz"), lstb.Value.Felder["Arbeitnehmer.Geburtsname.Namensvorsatz"].Wert, null);
          SetTagValue(ref newGeburtsname, newXmlDocument.CreateElement("Namenszusatz"), lstb.Value.Felder["Arbeitnehmer.Geburtsname.Namenszusatz"].Wert, null);

          if (newGeburtsname.HasChildNodes)
            newPerson.AppendChild(newGeburtsname);
          #endregion

          // Geburtsdatum goes directly under Person, after the name groups and before Adresse.
          SetTagValue(ref newPerson, newXmlDocument.CreateElement("Geburtsdatum"), lstb.Value.Felder["Arbeitnehmer.Geburtsdatum"].Wert, null);

          #region Address
          // The employee address is optional as a whole; see the HasChildNodes check after the two
          // branches.
          XmlNode newAdresse = newXmlDocument.CreateElement("Adresse");
          // The street part is written only when Ort has a value. Without Ort, Str, Hausnummer,
          // HNrZusatz, Anschriftenzusatz, PLZ and AuslandsPLZ are all skipped even when set.
          if (!String.IsNullOrEmpty(lstb.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert))
          {
            SetTagValue(ref newAdresse, newXmlDocument.CreateElement("Str"), lstb.Value.Felder["Arbeitnehmer.Adresse.Str"].Wert, null);
            SetTagValue(ref newAdresse, newXmlDocument.CreateElement("Hausnummer"), lstb.Value.Felder["Arbeitnehmer.Adresse.Hausnummer"].Wert, null);
            SetTagValue(ref newAdresse, newXmlDocument.CreateElement("HNrZusatz"), lstb.Value.Felder["Arbeitnehmer.Adresse.HNrZusatz"].Wert, null);
            SetTagValue(ref newAdresse, newXmlDocument.CreateElement("Anschriftenzusatz"), lstb.Value.Felder["Arbeitnehmer.Adresse.Anschriftenzusatz"].Wert, null);

            SetTagValue(ref newAdresse, newXmlDocument.CreateElement("Ort"), lstb.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert, null);
            // A domestic PLZ takes precedence; AuslandsPLZ is considered only when PLZ is null or
            // empty.
            if (!String.IsNullOrEmpty(lstb.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert))
              SetTagValue(ref newAdresse, newXmlDocument.CreateElement("PLZ"), lstb.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert, null);
            else
            {
              // Either a foreign postcode or a laenderkennzeichen alone is enough to create
              // AuslandsPLZ.
              if (!String.IsNullOrEmpty(lstb.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert) || !String.IsNullOrEmpty(lstb.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
              {
                XmlNode newAuslandsPLZ = newXmlDocument.CreateElement("AuslandsPLZ");
                SetAttributValue(ref newAdresse, ref newAuslandsPLZ, newXmlDocument.CreateAttribute("laenderkennzeichen"), lstb.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert, null);
                SetTagValue(ref newAdresse, newAuslandsPLZ, lstb.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert, null);
                // AppendChild places AuslandsPLZ last in Adresse at this point, after Ort.
                newAdresse.AppendChild(newAuslandsPLZ);
              }
            }
          }
          // The Postfach group depends only on Postfach and is independent of Ort. PostfachOrt and
          // PostfachPLZ are passed even when they are empty.
          if (!String.IsNullOrEmpty(lstb.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert))
          {
            SetTagValue(ref newAdresse, newXmlDocument.CreateElement("PostfachOrt"), lstb.Value.Felder["Arbeitnehmer.Adresse.PostfachOrt"].Wert, null);
            SetTagValue(ref newAdresse, newXmlDocument.CreateElement("Postfach"), lstb.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert, null);
            SetTagValue(ref newAdresse, newXmlDocument.CreateElement("PostfachPLZ"), lstb.Value.Felder["Arbeitnehmer.Adresse.PostfachPLZ"].Wert, null);
          }

          // Adresse joins Person only if one of the branches above added a child. For example,
          // empty Ort and empty Postfach leave it out entirely.
          if (newAdresse.HasChildNodes)
            newPerson.AppendChild(newAdresse);
          newAllgemein.AppendChild(newPerson);
          #endregion

          #endregion


          newLHB.AppendChild(newAllgemein);
          #endregion

          #region Besteuerungsmerkmale
          // Collects the repeating tax features and is appended to the certificate after all five
          // loops.
          XmlNode newBesteuerungsmerkmale = newXmlDocument.CreateElement("Besteuerungsmerkmale");

          // Up to 12 tax-class entries are read from index 1, stopping at the first empty Wert.
          // Entries must be contiguous: values at 1, 2 and 5 emit only two Steuerklasse elements.
          for (int j = 1; j <= 12; j++)
          {
            if (String.IsNullOrEmpty(lstb.Value.Felder["Steuerklasse", j].Wert))
              break;

            XmlNode newSteuerklasse = newXmlDocument.CreateElement("Steuerklasse");
            SetAttributValue(ref newBesteuerungsmerkmale, ref newSteuerklasse, newXmlDocument.CreateAttribute("gueltig_ab"), lstb.Value.Felder["Steuerklasse", j].Eigenschaften["gueltig_ab"].Wert, null);
            // The faktor attribute is written only for 2010 and 2011. For 2009 it is never read.
            if( _taxYear=="2010" || _taxYear=="2011")
              SetAttributValue(ref newBesteuerungsmerkmale, ref newSteuerklasse, newXmlDocument.CreateAttribute("faktor"), lstb.Value.Felder["Steuerklasse", j].Eigenschaften["faktor"].Wert, null);
            
            SetTagValue(ref newBesteuerungsmerkmale, newSteuerklasse, lstb.Value.Felder["Steuerklasse", j].Wert, null);
          }

          // Same 12-entry, stop-at-first-gap rule as Steuerklasse, keyed on the Wert of each
          // Kinder entry.
          for (int j = 1; j <= 12; j++)
          {
            if (String.IsNullOrEmpty(lstb.Value.Felder["Kinder", j].Wert))
              break;

            XmlNode newKinder = newXmlDocument.CreateElement("Kinder");
            SetAttributValue(ref newBesteuerungsmerkmale, ref newKinder, newXmlDocument.CreateAttribute("gueltig_ab"), lstb.Value.Felder["Kinder", j].Eigenschaften["gueltig_ab"].Wert, null);
            SetTagValue(ref newBesteuerungsmerkmale, newKinder, lstb.Value.Felder["Kinder", j].Wert, null);
          }

          for (int j = 1; j <= 12; j++)
          {
            // Church-tax entries are detected by their gueltig_ab attribute rather than by Wert.
            // Only attributes are set on them, with no element text.
            if (String.IsNullOrEmpty(lstb.Value.Felder["Kirchensteuerabzug", j].Eigenschaften["gueltig_ab"].Wert))
              break;

            XmlNode newKirchensteuererabzug = newXmlDocument.CreateElement("Kirchensteuerabzug");
            SetAttributValue(ref newBesteuerungsmerkmale, ref newKirchensteuererabzug, newXmlDocument.CreateAttribute("gueltig_ab"), lstb.Value.Felder["Kirchensteuerabzug", j].Eigenschaften["gueltig_ab"].Wert, null);
            SetAttributValue(ref newBesteuerungsmerkmale, ref newKirchensteuererabzug, newXmlDocument.CreateAttribute("ehegkonfession"), lstb.Value.Felder["Kirchensteuerabzug", j].Eigenschaften["ehegkonfession"].Wert, null);
            SetAttributValue(ref newBesteuerungsmerkmale, ref newKirchensteuererabzug, newXmlDocument.CreateAttribute("konfession"), lstb.Value.Felder["Kirchensteuerabzug", j].Eigenschaften["konfession"].Wert, null);
          }

          // The Felder key and the element name are the same string, so a different key would also
          // change the element name.
          strName = "Steuerfreibetrag";
          for (int j = 1; j <= 12; j++)
          {
            // Detection uses gueltig_ab, so an entry holding an amount without a gueltig_ab date
            // ends the loop.
            if (String.IsNullOrEmpty(lstb.Value.Felder[strName, j].Eigenschaften["gueltig_ab"].Wert))
              break;

            XmlNode newSteuerfreibetrag = newXmlDocument.CreateElement(strName);
            SetAttributValue(ref newBesteuerungsmerkmale, ref newSteuerfreibetrag, newXmlDocument.CreateAttribute("gueltig_ab"), lstb.Value.Felder[strName, j].Eigenschaften["gueltig_ab"].Wert, null);

            SetTagValue(ref newBesteuerungsmerkmale, newSteuerfreibetrag, lstb.Value.Felder[strName, j].Wert, null);
          }

          strName = "Hinzurechnungsbetrag";
          // Same 12-entry rule as Steuerfreibetrag, also detected by gueltig_ab.
          for (int j = 1; j <= 12; j++)
          {
            if (String.IsNullOrEmpty(lstb.Value.Felder[strName, j].Eigenschaften["gueltig_ab"].Wert))
              break;

            XmlNode newHinzurechnungsbetrag = newXmlDocument.CreateElement(strName);
            SetAttributValue(ref newBesteuerungsmerkmale, ref newHinzurechnungsbetrag, newXmlDocument.CreateAttribute("gueltig_ab"), lstb.Value.Felder[strName, j].Eigenschaften["gueltig_ab"].Wert, null);

            SetTagValue(ref newBesteuerungsmerkmale, newHinzurechnungsbetrag, lstb.Value.Felder[strName, j].Wert, null);
          }

          newLHB.AppendChild(newBesteuerungsmerkmale);
          #endregion

          #region Besteuerungsgrundlagen
          // Holds the amounts of one certificate. The employer data is nested at its end before it
          // is appended to the certificate.
          XmlNode newBesteuerungsgrundlagen = newXmlDocument.CreateElement("Besteuerungsgrundlagen");

          SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("AnzahlU"), lstb.Value.Felder["AnzahlU"].Wert, null);

          XmlNode newBruttoArbLohn = newXmlDocument.CreateElement("BruttoArbLohn");
          // The lStTab attribute with default "A" is written only for 2009. BruttoArbLohn then
          // gets its text in every year.
          if (_taxYear == "2009")
            SetAttributValue(ref newBesteuerungsgrundlagen, ref newBruttoArbLohn, newXmlDocument.CreateAttribute("lStTab"), lstb.Value.Felder["BruttoArbLohn"].Eigenschaften["lStTab"].Wert, "A");
          SetTagValue(ref newBesteuerungsgrundlagen, newBruttoArbLohn, lstb.Value.Felder["BruttoArbLohn"].Wert, null);

          SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("LSteuer"), lstb.Value.Felder["LSteuer"].Wert, null);

          // Falls back to SoliZuschlag only when Soli's Wert is null. An empty string in Soli is
          // passed through as it is, without a fallback.
          if (lstb.Value.Felder["Soli"].Wert != null)
            SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("Soli"), lstb.Value.Felder["Soli"].Wert, null);
          else
            SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("Soli"), lstb.Value.Felder["SoliZuschlag"].Wert, null);

          SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("ArbnKiSteuer"), lstb.Value.Felder["ArbnKiSteuer"].Wert, null);
          SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("EhegKiSteuer"), lstb.Value.Felder["EhegKiSteuer"].Wert, null);


          // For 2009 the name is StBegVBez, and for every other year string it is VBez. The name
          // serves as both Felder key and element name, so data must be stored under the key
          // matching TaxYear.
          String strStBegVBez = String.Empty;
          if (_taxYear == "2009")
            strStBegVBez = "StBegVBez";
          else
            strStBegVBez = "VBez";

          for (int j = 1; j <= 12; j++)
          {
            // The loop stops at the first entry without a jahr attribute value, at most 12
            // entries.
            if (String.IsNullOrEmpty(lstb.Value.Felder[strStBegVBez, j].Eigenschaften["jahr"].Wert))
              break;

            XmlNode newStBegVBez = newXmlDocument.CreateElement(strStBegVBez);
            SetAttributValue(ref newBesteuerungsgrundlagen, ref newStBegVBez, newXmlDocument.CreateAttribute("jahr"), lstb.Value.Felder[strStBegVBez, j].Eigenschaften["jahr"].Wert, null);
            // Five attributes (jahr, beginn, ende, bmgfreibetrag, einmversbezug) are set in this
            // order before the element text.
            SetAttributValue(ref newBesteuerungsgrundlagen, ref newStBegVBez, newXmlDocument.CreateAttribute("beginn"), lstb.Value.Felder[strStBegVBez, j].Eigenschaften["beginn"].Wert, null);
            SetAttributValue(ref newBesteuerungsgrundlagen, ref newStBegVBez, newXmlDocument.CreateAttribute("ende"), lstb.Value.Felder[strStBegVBez, j].Eigenschaften["ende"].Wert, null);
            SetAttributValue(ref newBesteuerungsgrundlagen, ref newStBegVBez, newXmlDocument.CreateAttribute("bmgfreibetrag"), lstb.Value.Felder[strStBegVBez, j].Eigenschaften["bmgfreibetrag"].Wert, null);
            SetAttributValue(ref newBesteuerungsgrundlagen, ref newStBegVBez, newXmlDocument.CreateAttribute("einmversbezug"), lstb.Value.Felder[strStBegVBez, j].Eigenschaften["einmversbezug"].Wert, null);
            SetTagValue(ref newBesteuerungsgrundlagen, newStBegVBez, lstb.Value.Felder[strStBegVBez, j].Wert, null);
          }

          // Same year-based naming rule as above: StBegVBezMKalJahr for 2009, ErmStVBezMKalJahr
          // otherwise. Detection uses jahr.
          strName = String.Empty;
          if (_taxYear == "2009")
            strName = "StBegVBezMKalJahr";
          else
            strName = "ErmStVBezMKalJahr";
          for (int j = 1; j <= 12; j++)
          {
            if (String.IsNullOrEmpty(lstb.Value.Felder[strName, j].Eigenschaften["jahr"].Wert))
              break;

            XmlNode newStBegVBez = newXmlDocument.CreateElement(strName);
            SetAttributValue(ref newBesteuerungsgrundlagen, ref newStBegVBez, newXmlDocument.CreateAttribute("jahr"), lstb.Value.Felder[strName, j].Eigenschaften["jahr"].Wert, null);
            SetTagValue(ref newBesteuerungsgrundlagen, newStBegVBez, lstb.Value.Felder[strName, j].Wert, null);
          }

          SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("ErmStBetrMKalJahr"), lstb.Value.Felder["ErmStBetrMKalJahr"].Wert, null);
          SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("LSteuerMKalJahr"), lstb.Value.Felder["LSteuerMKalJahr"].Wert, null);
          SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("SoliMKalJahr"), lstb.Value.Felder["SoliMKalJahr"].Wert, null);
          // Uses KiSteuerMKalJahr only when KiSteuerArbnMKalJahr's Wert is null, not when it is
          // empty. The element name is KiSteuerArbnMKalJahr either way.
          if (lstb.Value.Felder["KiSteuerArbnMKalJahr"].Wert != null)
            SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("KiSteuerArbnMKalJahr"), lstb.Value.Felder["KiSteuerArbnMKalJahr"].Wert, null);
          else
            SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("KiSteuerArbnMKalJahr"), lstb.Value.Felder["KiSteuerMKalJahr"].Wert, null);
          SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("KiSteuerEhegMKalJahr"), lstb.Value.Felder["KiSteuerEhegMKalJahr"].Wert, null);

          SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("KurzArbGeld"), lstb.Value.Felder["KurzArbGeld"].Wert, null);

          //nach Doppelbesteuerungsabkommen steuerfreier Arbeitslohn
          SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("StFreiArbLohnDBA"), lstb.Value.Felder["StFreiArbLohnDBA"].Wert, null);

          SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("StFreiArbLohnATE"), lstb.Value.Felder["StFreiArbLohnATE"].Wert, null);

          SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("StFreiArbgLeistg"), lstb.Value.Felder["StFreiArbgLeistg"].Wert, null);

          SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("PauschArbgLeistg"), lstb.Value.Felder["PauschArbgLeistg"].Wert, null);

          SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("StPflichtArbLohnMKalJahr"), lstb.Value.Felder["StPflichtArbLohnMKalJahr"].Wert, null);

          //steuerfreier Verpflegungskostenzuschuss
          SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("StFreiVerpfleg"), lstb.Value.Felder["StFreiVerpfleg"].Wert, null);

          SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("StFreiDopHaushalt"), lstb.Value.Felder["StFreiDopHaushalt"].Wert, null);


          SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("ArbgAnteilRenVers"), lstb.Value.Felder["ArbgAnteilRenVers"].Wert, null);
          // The BerufsVers elements are written only for 2011, each right after its RenVers
          // counterpart.
          if (_taxYear == "2011")
            SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("ArbgAnteilBerufsVers"), lstb.Value.Felder["ArbgAnteilBerufsVers"].Wert, null);

          SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("ArbnAnteilRenVers"), lstb.Value.Felder["ArbnAnteilRenVers"].Wert, null);
          if (_taxYear == "2011")
            SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("ArbnAnteilBerufsVers"), lstb.Value.Felder["ArbnAnteilBerufsVers"].Wert, null);

          SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("StFreiArbgZuschKrankVers"), lstb.Value.Felder["StFreiArbgZuschKrankVers"].Wert, null);
          // For 2009 a single ArbnAnteilSozVers is written, and for 2010 and 2011 four separate
          // elements are written instead. Any other year string writes none of these five.
          if (_taxYear == "2009")
            SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("ArbnAnteilSozVers"), lstb.Value.Felder["ArbnAnteilSozVers"].Wert, null);
          if (_taxYear == "2010" || _taxYear == "2011")
          {
            SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("ArbnAnteilKrankVers"), lstb.Value.Felder["ArbnAnteilKrankVers"].Wert, null);
            SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("ArbnAnteilPflegVers"), lstb.Value.Felder["ArbnAnteilPflegVers"].Wert, null);
            SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("ArbnAnteilArblVers"), lstb.Value.Felder["ArbnAnteilArblVers"].Wert, null);
            SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("BeitrPrKrankVers"), lstb.Value.Felder["BeitrPrKrankVers"].Wert, null);
          }


          SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("AusgezKinderGeld"), lstb.Value.Felder["AusgezKinderGeld"].Wert, null);

          //Grossbuchstaben im Datenteil der elektronischen Lohnsteuerbescheinigung verwendet?
          SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("Grossbuchstaben"), lstb.Value.Felder["Grossbuchstaben"].Wert, null);

          //Kammerbeitrag
          for (int j = 1; j <= 2; j++)
          {
            // At most two Kammerbeitrag entries are read, detected by the bundesland attribute; a
            // third stored entry is ignored.
            XmlNode newKammerbeitrag;

            if (String.IsNullOrEmpty(lstb.Value.Felder["Kammerbeitrag", j].Eigenschaften["bundesland"].Wert))
              break;

            newKammerbeitrag = newXmlDocument.CreateElement("Kammerbeitrag");
            SetAttributValue(ref newBesteuerungsgrundlagen, ref newKammerbeitrag, newXmlDocument.CreateAttribute("bundesland"), lstb.Value.Felder["Kammerbeitrag", j].Eigenschaften["bundesland"].Wert, null);
            SetTagValue(ref newBesteuerungsgrundlagen, newKammerbeitrag, lstb.Value.Felder["Kammerbeitrag", j].Wert, null);
          }

          SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("ArbnAnteilWBUmlage"), lstb.Value.Felder["ArbnAnteilWBUmlage"].Wert, null);

          SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("ArbgAnteilZusatzVers"), lstb.Value.Felder["ArbgAnteilZusatzVers"].Wert, null);
          SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("ArbnAnteilZusatzVers"), lstb.Value.Felder["ArbnAnteilZusatzVers"].Wert, null);

          SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("AnzahlArbTag"), lstb.Value.Felder["AnzahlArbTag"].Wert, null);

          SetTagValue(ref newBesteuerungsgrundlagen, newXmlDocument.CreateElement("StFreiFahrtKAusw"), lstb.Value.Felder["StFreiFahrtKAusw"].Wert, null);



          // NErmStVBezMKalJahr exists only for 2010 and 2011, with at most two entries detected by
          // jahr.
          if (_taxYear == "2010" || _taxYear == "2011")
          {
            for (int j = 1; j <= 2; j++)
            {
              XmlNode newNErmStVBezMKalJahr;

              if (String.IsNullOrEmpty(lstb.Value.Felder["NErmStVBezMKalJahr", j].Eigenschaften["jahr"].Wert))
                break;

              newNErmStVBezMKalJahr = newXmlDocument.CreateElement("NErmStVBezMKalJahr");
              SetAttributValue(ref newBesteuerungsgrundlagen, ref newNErmStVBezMKalJahr, newXmlDocument.CreateAttribute("jahr"), lstb.Value.Felder["NErmStVBezMKalJahr", j].Eigenschaften["jahr"].Wert, null);

              SetTagValue(ref newBesteuerungsgrundlagen, newNErmStVBezMKalJahr, lstb.Value.Felder["NErmStVBezMKalJahr", j].Wert, null);
            }
          }


          // At most ten Wert entries are read, detected by their name attribute and stopping at
          // the first gap.
          for (int j = 1; j <= 10; j++)
          {
            XmlNode newWert;

            if (String.IsNullOrEmpty(lstb.Value.Felder["Wert", j].Eigenschaften["name"].Wert))
              break;

            newWert = newXmlDocument.CreateElement("Wert");
            SetAttributValue(ref newBesteuerungsgrundlagen, ref newWert, newXmlDocument.CreateAttribute("name"), lstb.Value.Felder["Wert", j].Eigenschaften["name"].Wert, null);

            SetTagValue(ref newBesteuerungsgrundlagen, newWert, lstb.Value.Felder["Wert", j].Wert, null);
          }

          // At most ten Text entries are read under the same name-attribute rule as Wert.
          for (int j = 1; j <= 10; j++)
          {
            XmlNode newText;

            if (String.IsNullOrEmpty(lstb.Value.Felder["Text", j].Eigenschaften["name"].Wert))
              break;

            newText = newXmlDocument.CreateElement("Text");
            SetAttributValue(ref newBesteuerungsgrundlagen, ref newText, newXmlDocument.CreateAttribute("name"), lstb.Value.Felder["Text", j].Eigenschaften["name"].Wert, null);

            SetTagValue(ref newBesteuerungsgrundlagen, newText, lstb.Value.Felder["Text", j].Wert, null);
          }
          #endregion

          // Arbeitgeber goes inside Besteuerungsgrundlagen, after the Wert and Text entries, not
          // directly under the certificate.
          XmlNode newArbeitgeber = newXmlDocument.CreateElement("Arbeitgeber");

          // The Felder keys (Arbeitgeber.Name, .FANr, .FAName, .StNr) differ from the element
          // names ArbGName, ArbGFANr, ArbGFAName and ArbGStNr.
          SetTagValue(ref newArbeitgeber, newXmlDocument.CreateElement("ArbGName"), lstb.Value.Felder["Arbeitgeber.Name"].Wert, null);
          SetTagValue(ref newArbeitgeber, newXmlDocument.CreateElement("ArbGFANr"), lstb.Value.Felder["Arbeitgeber.FANr"].Wert, null);
          SetTagValue(ref newArbeitgeber, newXmlDocument.CreateElement("ArbGFAName"), lstb.Value.Felder["Arbeitgeber.FAName"].Wert, null);
          SetTagValue(ref newArbeitgeber, newXmlDocument.CreateElement("ArbGStNr"), lstb.Value.Felder["Arbeitgeber.StNr"].Wert, null);

          XmlNode newArbAdresse = newXmlDocument.CreateElement("Adresse");

          // With Ort set, the street part and PLZ or AuslandsPLZ are chosen the same way as for
          // the employee.
          if (!String.IsNullOrEmpty(lstb.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert))
          {
            SetTagValue(ref newArbAdresse, newXmlDocument.CreateElement("Str"), lstb.Value.Felder["Arbeitgeber.Adresse.Str"].Wert, null);
            SetTagValue(ref newArbAdresse, newXmlDocument.CreateElement("Hausnummer"), lstb.Value.Felder["Arbeitgeber.Adresse.Hausnummer"].Wert, null);
            SetTagValue(ref newArbAdresse, newXmlDocument.CreateElement("HNrZusatz"), lstb.Value.Felder["Arbeitgeber.Adresse.HNrZusatz"].Wert, null);
            SetTagValue(ref newArbAdresse, newXmlDocument.CreateElement("Anschriftenzusatz"), lstb.Value.Felder["Arbeitgeber.Adresse.Anschriftenzusatz"].Wert, null);

            SetTagValue(ref newArbAdresse, newXmlDocument.CreateElement("Ort"), lstb.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert, null);

            if (!String.IsNullOrEmpty(lstb.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert))
              SetTagValue(ref newArbAdresse, newXmlDocument.CreateElement("PLZ"), lstb.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert, null);
            else
            {
              if (!String.IsNullOrEmpty(lstb.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert) || !String.IsNullOrEmpty(lstb.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
              {
                XmlNode newAuslandsPLZ = newXmlDocument.CreateElement("AuslandsPLZ");
                SetAttributValue(ref newArbAdresse, ref newAuslandsPLZ, newXmlDocument.CreateAttribute("laenderkennzeichen"), lstb.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert, null);
                SetTagValue(ref newArbAdresse, newAuslandsPLZ, lstb.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert, null);
                newArbAdresse.AppendChild(newAuslandsPLZ);
              }
            }

            // With Ort present, post-office data is added only when PostfachOrt is set. It then
            // gets Postfach plus PostfachPLZ, or GKPLZ when Postfach is empty.
            if (!String.IsNullOrEmpty(lstb.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert))
            {
              SetTagValue(ref newArbAdresse, newXmlDocument.CreateElement("PostfachOrt"), lstb.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);
              if (!String.IsNullOrEmpty(lstb.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
              {
                SetTagValue(ref newArbAdresse, newXmlDocument.CreateElement("Postfach"), lstb.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
                SetTagValue(ref newArbAdresse, newXmlDocument.CreateElement("PostfachPLZ"), lstb.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
              }
              else
                SetTagValue(ref newArbAdresse, newXmlDocument.CreateElement("GKPLZ"), lstb.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
            }
          }
          else
          {
            // Without Ort, PostfachOrt is always passed, even when empty, followed by the same
            // choice between Postfach with PostfachPLZ and GKPLZ.
            SetTagValue(ref newArbAdresse, newXmlDocument.CreateElement("PostfachOrt"), lstb.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);

            if (!String.IsNullOrEmpty(lstb.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
            {
              SetTagValue(ref newArbAdresse, newXmlDocument.CreateElement("Postfach"), lstb.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
              SetTagValue(ref newArbAdresse, newXmlDocument.CreateElement("PostfachPLZ"), lstb.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
            }
            else
              SetTagValue(ref newArbAdresse, newXmlDocument.CreateElement("GKPLZ"), lstb.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
          }
          // Unlike the employee address, the employer Adresse is appended even when it has no
          // children.
          newArbeitgeber.AppendChild(newArbAdresse);
          newBesteuerungsgrundlagen.AppendChild(newArbeitgeber);

          // Besteuerungsgrundlagen becomes the last section of the certificate, after Dauer,
          // Allgemein and Besteuerungsmerkmale.
          newLHB.AppendChild(newBesteuerungsgrundlagen);
          #endregion
        }
        }
      #endregion

      // The document holds at least the declaration and the root by now, so InnerXml is non-empty
      // and reaching this point yields true.
      if (newXmlDocument.InnerXml.Length > 0)
      {
        // InnerXml contains the declaration and the whole tree as one string.
        _xmlString = newXmlDocument.InnerXml;
        if (!String.IsNullOrEmpty(_xmlString))
          result = true;
      }
      return result;
    }


    /// <summary>
    /// Forwards to a new CommonMethods instance on each call. parentNode is passed by ref, so the
    /// callee may replace the caller's variable. Every call in CreateXML discards the Boolean
    /// result.
    /// </summary>
    private Boolean SetTagValue(ref XmlNode parentNode, XmlNode childNode, String tagValue, String defaultValue)
    {
      CommonMethods objCommonMethods = new CommonMethods();
      return objCommonMethods.SetTagValue(ref parentNode, childNode, tagValue, defaultValue);
    }
    /// <summary>
    /// Both nodes are passed by ref, so CommonMethods may replace the caller's variables, such as
    /// newMainNode or newLHB. Like SetTagValue, its result is ignored by every caller here.
    /// </summary>
    private Boolean SetAttributValue(ref XmlNode parentNode, ref XmlNode childNode, XmlAttribute attribute, String attributeValue, String defaultValue)
    {
      CommonMethods objCommonMethods = new CommonMethods();
      return objCommonMethods.SetAttributValue(ref parentNode, ref childNode, attribute, attributeValue, defaultValue);
    }

    /// <summary>
    /// Has no validation; a null value leads to NullReferenceException at the start of CreateXML.
    /// </summary>
    public ElsterLib Elster { get => _elster; set => _elster = value; }
    /// <summary>
    /// Must hold the year as a four-character string such as "2010" before CreateXML runs, since
    /// every year check is a plain string comparison.
    /// </summary>
    public string TaxYear { get => _taxYear; set => _taxYear = value; }
    /// <summary>
    /// Settable from outside, but the next CreateXML that reaches its end overwrites it.
    /// </summary>
    public string XMLString { get => _xmlString; set => _xmlString = value; }
  }
}
