/*
 * Builds the Elster XML document for wage-tax certificates from the field tables of an ElsterLib.
 * The caller assigns Elster, calls CreateXML, then reads XMLString. CreateXML writes the
 * TransferHeader, then for each Nutzdatenblock its header and every Lohnsteuerbescheinigung with
 * Dauer, Allgemein, Besteuerungsmerkmale and Besteuerungsgrundlagen. Every value goes through
 * SetTagValue or SetAttributValue, which add a node only when a value or fallback is present.
 * Element order in the output is the order of the last append of each node, so moving a call moves
 * the element.
 */
using System.Collections.Generic;
using System.Xml;


namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// The instance keeps its input in Elster and its output in XMLString; CreateXML reads the
    /// first and replaces the second.
    /// </summary>
    internal class LStB_2012
    {
        private CommonMethods _commonMethods;
        /// <summary>
        /// Source of every field value read by CreateXML. It is only set through the Elster
        /// property and is dereferenced without a null check, so it must be assigned before
        /// CreateXML runs.
        /// </summary>
        private ElsterLib _elster;
        /// <summary>
        /// Holds the serialized document after CreateXML reaches its end. It can also be written
        /// directly through XMLString, and it keeps its old content if CreateXML throws.
        /// </summary>
        private string _xmlString;
        private string _taxYear = string.Empty;


        /// <summary>
        /// Konstruktor
        /// Standardeinstellungen / Objkete
        /// </summary>
        public LStB_2012()
        {
            _commonMethods = new CommonMethods();
        }


        /// <summary>
        /// Methode erstellt das XML Dokument für die Meldung der
        /// Lohnsteuerbescheinigung
        /// </summary>
        /// <returns></returns>
        public bool CreateXML()
        {

            // Nothing in CreateXML catches exceptions, so a failing field lookup escapes the
            // method and result is never returned in that case.
            bool result = false;
            // 1-based index into the numbered Zusatz.Info fields. It is reused for the
            // TransferHeader and reset for each NutzdatenHeader.
            int iLoop = 0;

            // erstellen des XML Dokuments
            XmlDocument document = new XmlDocument();

            // Deklaration des Dokuments
            XmlNode xmlDeclaration = document.CreateXmlDeclaration("1.0", "UTF-8", null);
            // The declaration is appended before the root, so it heads the text that InnerXml
            // produces at the end. InnerXml is a string, so the encoding named in the declaration
            // is only text here.
            document.AppendChild(xmlDeclaration);

            // Add the root element, <Elster>
            XmlNode xmlRoot = document.CreateElement("Elster");
            // The namespace is added as a plain attribute named xmlns on an element created
            // without a namespace URI. Elements created later with CreateElement(name) keep an
            // empty NamespaceURI in the DOM.
            XmlAttribute aNamspace = document.CreateAttribute("xmlns");
            aNamspace.Value = "http://www.elster.de/elsterxml/schema/v11";
            xmlRoot.Attributes.Append(aNamspace);

            // Nodes attached below xmlRoot become part of the serialized document from here on.
            document.AppendChild(xmlRoot);


            // Reused for the Empfaenger element of each NutzdatenHeader.
            XmlNode xmlRootChild;


            // TransferHeader
            XmlNode xselsterrootTransferHeader = document.CreateElement("TransferHeader");
            // Ok
            SetAttributValue(
                ref xmlRoot,
                ref xselsterrootTransferHeader,
                document.CreateAttribute("version"),
                _elster.TransferHeader.Felder["TransferHeader"].Eigenschaften["version"].Wert,
                "11");
            // Ok
            SetTagValue(
                ref xselsterrootTransferHeader,
                document.CreateElement("Verfahren"),
                _elster.TransferHeader.Felder["Verfahren"].Wert,
                "ElsterLohn");
            // Ok
            SetTagValue(
                ref xselsterrootTransferHeader,
                document.CreateElement("DatenArt"),
                _elster.TransferHeader.Felder["Datenart"].Wert,
                "LStB");
            // Ok
            SetTagValue(
                ref xselsterrootTransferHeader,
                document.CreateElement("Vorgang"),
                _elster.TransferHeader.Felder["Vorgang"].Wert,
                "send-Auth");
            // Ok
            SetTagValue(
                ref xselsterrootTransferHeader,
                document.CreateElement("Testmerker"),
                _elster.TransferHeader.Felder["Testmerker"].Wert, null);

            // TransferHeader is already in the root at this point, because its version attribute
            // falls back to "11" and is therefore never empty. SigUser with an empty Sig child is
            // added unconditionally between Testmerker and HerstellerID.
            XmlNode xelsterrootTransferHeaderelsterrootSigUser = document.CreateElement("SigUser");
            xelsterrootTransferHeaderelsterrootSigUser.AppendChild(document.CreateElement("Sig"));

            xselsterrootTransferHeader.AppendChild(xelsterrootTransferHeaderelsterrootSigUser);

            // Ok
            SetTagValue(
                ref xselsterrootTransferHeader,
                document.CreateElement("HerstellerID"),
                _elster.TransferHeader.Felder["HerstellerID"].Wert, null);
            // Ok
            SetTagValue(
                ref xselsterrootTransferHeader,
                document.CreateElement("DatenLieferant"),
                _elster.TransferHeader.Felder["DatenLieferant"].Wert, null);

            // Datei
            XmlNode xselsterrootTransferHeaderDatei = document.CreateElement("Datei");
            // Datei is attached before its children are filled. This works because the DOM links
            // nodes by reference; a node's position among its siblings depends only on when
            // AppendChild runs on it.
            xselsterrootTransferHeader.AppendChild(xselsterrootTransferHeaderDatei);
            // Verschluesselung and Kompression have literal fallbacks, so both elements are
            // written even when their fields are empty.
            SetTagValue(
                ref xselsterrootTransferHeaderDatei,
                document.CreateElement("Verschluesselung"),
                _elster.TransferHeader.Felder["Datei.Verschluesselung"].Wert,
                "CMSEncryptedData");
            SetTagValue(
                ref xselsterrootTransferHeaderDatei,
                document.CreateElement("Kompression"),
                _elster.TransferHeader.Felder["Datei.Kompression"].Wert,
                "GZIP");
            // TransportSchluessel falls back to the ElsterLib's OeffentlicherSchlussel, so it is
            // omitted only when both are empty.
            SetTagValue(
                ref xselsterrootTransferHeaderDatei,
                document.CreateElement("TransportSchluessel"),
                _elster.TransferHeader.Felder["Datei.TransportSchluessel"].Wert,
                _elster.OeffentlicherSchlussel);



            // VersionClient
            SetTagValue(
                ref xselsterrootTransferHeader,
                document.CreateElement("VersionClient"),
                _elster.TransferHeader.Felder["VersionClient"].Wert, null);

            // Zusatz
            string sFieldgroup = "Zusatz.Info";
            // Zusatz.Info entries are numbered from 1, and the first empty Wert ends the list. An
            // empty entry 1 therefore means no Zusatz element at all, even if later entries are
            // filled.
            iLoop = 1;
            // Ok
            if (string.IsNullOrEmpty(_elster.TransferHeader.Felder[sFieldgroup, iLoop].Wert) == false)
            {
                // Zusatz is created only when at least one Info will follow, so no empty Zusatz
                // group is written.
                XmlNode xselsterrootTransferHeaderZusatz = document.CreateElement("Zusatz");
                xselsterrootTransferHeader.AppendChild(xselsterrootTransferHeaderZusatz);

                // For example, Info 1 "a", Info 2 "b" and Info 3 empty write two Info children and
                // leave iLoop at 3.
                while (string.IsNullOrEmpty(_elster.TransferHeader.Felder[sFieldgroup, iLoop].Wert) == false)
                {
                    SetTagValue(
                        ref xselsterrootTransferHeaderZusatz,
                        document.CreateElement("Info"),
                        _elster.TransferHeader.Felder[sFieldgroup, iLoop].Wert, null);
                    iLoop++;
                }
            }



            // Datenteil
            XmlNode xselsterrootDatenteil = document.CreateElement("DatenTeil");
            // DatenTeil is appended to the root after TransferHeader, so it follows it in the
            // output.
            xmlRoot.AppendChild(xselsterrootDatenteil);


            // für die Nutzdatenblöcke
            foreach (KeyValuePair<string, NutzdatenBlock> nutzDatenBlock in _elster.Datenteil.NutzdatenBloecke)
            {
                // One Nutzdatenblock is written per entry, in the order the collection enumerates
                // them; the entry key itself is not written.
                XmlNode xelsterDatenteilNutzdatenblock = document.CreateElement("Nutzdatenblock");
                xselsterrootDatenteil.AppendChild(xelsterDatenteilNutzdatenblock);

                // Nutzdatenheader
                XmlNode xelsterDatenteilnutzdatenblockelsterNutzdatenHeader = document.CreateElement("NutzdatenHeader");
                // Ok
                SetAttributValue(
                    ref xelsterDatenteilNutzdatenblock,
                    ref xelsterDatenteilnutzdatenblockelsterNutzdatenHeader,
                    document.CreateAttribute("version"),
                        nutzDatenBlock.Value.NutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften["version"].Wert,
                        "11");
                // NutzdatenHeader is already attached to the block, because its version attribute
                // falls back to "11". NutzdatenTicket is omitted when empty.
                SetTagValue(
                    ref xelsterDatenteilnutzdatenblockelsterNutzdatenHeader,
                    document.CreateElement("NutzdatenTicket"),
                    nutzDatenBlock.Value.NutzdatenHeader.Felder["NutzdatenTicket"].Wert, null);
                // Empfaenger gets both an id attribute and a text value. The attribute call
                // attaches it, the text call re-attaches it when text is present, and the explicit
                // AppendChild attaches it once more. Re-appending moves the node instead of
                // duplicating it, so exactly one Empfaenger ends up after NutzdatenTicket.
                xmlRootChild = document.CreateElement("Empfaenger");
                SetAttributValue(
                    ref xelsterDatenteilnutzdatenblockelsterNutzdatenHeader,
                    ref xmlRootChild,
                    document.CreateAttribute("id"),
                    nutzDatenBlock.Value.NutzdatenHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert,
                    "L");

                // With an empty Empfaenger field the element has no text, but it is still present
                // through its id attribute, which falls back to "L".
                SetTagValue(
                    ref xelsterDatenteilnutzdatenblockelsterNutzdatenHeader,
                    xmlRootChild,
                    nutzDatenBlock.Value.NutzdatenHeader.Felder["Empfaenger"].Wert, null);
                // Keeps Empfaenger last in the header regardless of which of the two calls
                // attached it.
                xelsterDatenteilnutzdatenblockelsterNutzdatenHeader.AppendChild(xmlRootChild);

                // Hersteller
                XmlNode xelsterDatenteilnutzdatenblockelsterNutzdatenHeaderHersteller =
                    document.CreateElement("Hersteller");
                // Hersteller is attached unconditionally, so it stays as an empty element when
                // ProduktName and ProduktVersion are both empty.
                xelsterDatenteilnutzdatenblockelsterNutzdatenHeader.AppendChild(
                    xelsterDatenteilnutzdatenblockelsterNutzdatenHeaderHersteller);
                SetTagValue(
                    ref xelsterDatenteilnutzdatenblockelsterNutzdatenHeaderHersteller,
                    document.CreateElement("ProduktName"),
                    nutzDatenBlock.Value.NutzdatenHeader.Felder["Hersteller.ProduktName"].Wert, null);
                SetTagValue(
                    ref xelsterDatenteilnutzdatenblockelsterNutzdatenHeaderHersteller,
                    document.CreateElement("ProduktVersion"),
                    nutzDatenBlock.Value.NutzdatenHeader.Felder["Hersteller.ProduktVersion"].Wert, null);

                // DatenLieferant of the block header follows Hersteller and comes before any
                // Zusatz.
                SetTagValue(
                    ref xelsterDatenteilnutzdatenblockelsterNutzdatenHeader,
                    document.CreateElement("DatenLieferant"),
                    nutzDatenBlock.Value.NutzdatenHeader.Felder["DatenLieferant"].Wert, null);

                // Zusatz
                sFieldgroup = "Zusatz.Info";
                // Same numbered Zusatz.Info pattern as the TransferHeader, read from this block's
                // header fields. iLoop is reset so the earlier count does not carry over.
                iLoop = 1;

                if (string.IsNullOrEmpty(nutzDatenBlock.Value.NutzdatenHeader.Felder[sFieldgroup, iLoop].Wert) ==
                    false)
                {
                    XmlNode xelsterDatenteilnutzdatenblockelsterNutzdatenHeaderZusatz =
                        document.CreateElement("Zusatz");
                    xelsterDatenteilnutzdatenblockelsterNutzdatenHeader.AppendChild(
                        xelsterDatenteilnutzdatenblockelsterNutzdatenHeaderZusatz);

                    while (
                        string.IsNullOrEmpty(nutzDatenBlock.Value.NutzdatenHeader.Felder[sFieldgroup, iLoop].Wert) ==
                        false)
                    {
                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenHeaderZusatz,
                            document.CreateElement("Info"),
                            nutzDatenBlock.Value.NutzdatenHeader.Felder[sFieldgroup, iLoop].Wert,
                            null);
                        iLoop++;
                    }
                }

                // Nutzdaten
                XmlNode xelsterDatenteilnutzdatenblockelsterNutzdaten = document.CreateElement("Nutzdaten");
                // Nutzdaten follows NutzdatenHeader inside the block, and every
                // Lohnsteuerbescheinigung of the block is attached to it.
                xelsterDatenteilNutzdatenblock.AppendChild(xelsterDatenteilnutzdatenblockelsterNutzdaten);

                // Lohnsteuerbescheinigungen
                foreach (KeyValuePair<string, LStB> lStB in nutzDatenBlock.Value.Nutzdaten.LStBen)
                {
                    // Element Lohnsteuerbescheinigung
                    XmlNode xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigung =
                        document.CreateElement("Lohnsteuerbescheinigung");
                    // Each of the three attribute calls re-appends the certificate to Nutzdaten.
                    // Because art falls back to "LSTK", the element is attached even without an
                    // art value, and the certificates keep the loop order.
                    SetAttributValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdaten,
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigung,
                        document.CreateAttribute("art"),
                        lStB.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["art"].Wert,
                        "LSTK");
                    // version falls back to a fixed literal when the field is empty.
                    SetAttributValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdaten,
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigung,
                        document.CreateAttribute("version"),
                        lStB.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["version"].Wert,
                        "201201");
                    // The fallback namespace is built with string.Format from a fixed year
                    // literal; a filled xmlns field replaces it.
                    string sNameSpace = string.Format("http://www.elsterlohn.de/{0}-01/XMLSchema", "2012");
                    // Written out as an ordinary attribute. Children created afterwards with
                    // CreateElement(name) still have an empty NamespaceURI in the DOM.
                    SetAttributValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdaten,
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigung,
                        document.CreateAttribute("xmlns"),
                        lStB.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["xmlns"].Wert,
                        sNameSpace);

                    // Dauer
                    XmlNode xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungDauer =
                        document.CreateElement("Dauer");
                    // The jahr call attaches Dauer only when jahr is non-empty, but the explicit
                    // AppendChild after Anfang and Ende attaches it regardless. Since nothing else
                    // is appended to the certificate before that, Dauer is always its first child.
                    SetAttributValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigung,
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungDauer,
                        document.CreateAttribute("jahr"),
                        lStB.Value.Felder["Dauer"].Eigenschaften["jahr"].Wert, null);
                    // Anfang and Ende are filled while Dauer may still be detached. They appear in
                    // this order, and empty ones are omitted.
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungDauer,
                        document.CreateElement("Anfang"),
                        lStB.Value.Felder["Dauer.Anfang"].Wert, null);
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungDauer,
                        document.CreateElement("Ende"),
                        lStB.Value.Felder["Dauer.Ende"].Wert, null);
                    // From here on the certificate's child order is Dauer, Allgemein,
                    // Besteuerungsmerkmale, Besteuerungsgrundlagen, matching the order of the
                    // AppendChild calls that follow.
                    xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigung.AppendChild(
                        xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungDauer);

                    // Allgemein
                    XmlNode xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemein =
                        document.CreateElement("Allgemein");
                    // Ok
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemein,
                        document.CreateElement("ETIN"),
                        lStB.Value.Felder["ETIN"].Wert, null);
                    // Ok
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemein,
                        document.CreateElement("IdNr"),
                        lStB.Value.Felder["IdNr"].Wert, null);
                    // Ok
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemein,
                        document.CreateElement("Ordnungsmerkmal"),
                        lStB.Value.Felder["Ordnungsmerkmal"].Wert, null);
                    // Ok
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemein,
                        document.CreateElement("AGS"),
                        lStB.Value.Felder["AGS"].Wert, null);

                    // Person
                    XmlNode xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPerson =
                        document.CreateElement("Person");
                    // Person is attached to Allgemein here only if geschlecht is set. The
                    // unconditional append after the address block attaches it in any case, after
                    // ETIN, IdNr, Ordnungsmerkmal and AGS.
                    SetAttributValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemein,
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPerson,
                        document.CreateAttribute("geschlecht"),
                        lStB.Value.Felder["Arbeitnehmer"].Eigenschaften["geschlecht"].Wert,
                        null);

                    // Familienname
                    // Ok
                    XmlNode xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonFamilienname =
                        document.CreateElement("Familienname");
                    // Name parts appear in the order Name, Vorname, Namensvorsatz, Namenszusatz,
                    // Titel, and empty parts are left out.
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonFamilienname,
                        document.CreateElement("Name"),
                        lStB.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert, null);
                    // Ok
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonFamilienname,
                        document.CreateElement("Vorname"),
                        lStB.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert, null);
                    // Ok
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonFamilienname,
                        document.CreateElement("Namensvorsatz"),
                        lStB.Value.Felder["Arbeitnehmer.Familienname.Namensvorsatz"].Wert, null);
                    // Ok
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonFamilienname,
                        document.CreateElement("Namenszusatz"),
                        lStB.Value.Felder["Arbeitnehmer.Familienname.Namenszusatz"].Wert, null);
                    // Ok
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonFamilienname,
                        document.CreateElement("Titel"),
                        lStB.Value.Felder["Arbeitnehmer.Familienname.Titel"].Wert, null);
                    // Familienname is attached even when all five parts are empty, unlike
                    // Geburtsname and Adresse, which are checked with HasChildNodes first.
                    xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPerson.AppendChild(
                        xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonFamilienname);

                    // Geburtsname
                    XmlNode xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonGeburtsname =
                        document.CreateElement("Geburtsname");
                    // The Geburtsname parts are collected in a detached element and attached only
                    // if at least one was appended.
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonGeburtsname,
                        document.CreateElement("Name"),
                        lStB.Value.Felder["Arbeitnehmer.Geburtsname.Name"].Wert, null);
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonGeburtsname,
                        document.CreateElement("Namensvorsatz"),
                        lStB.Value.Felder["Arbeitnehmer.Geburtsname.Namensvorsatz"].Wert, null);
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonGeburtsname,
                        document.CreateElement("Namenszusatz"),
                        lStB.Value.Felder["Arbeitnehmer.Geburtsname.Namenszusatz"].Wert, null);
                    // HasChildNodes is true only if one of Name, Namensvorsatz or Namenszusatz was
                    // non-empty, because only then did SetTagValue append a child.
                    if (xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonGeburtsname.HasChildNodes)
                        xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPerson.AppendChild(
                            xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonGeburtsname);

                    // Geburtsdatum
                    // Ok
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPerson,
                        document.CreateElement("Geburtsdatum"),
                        lStB.Value.Felder["Arbeitnehmer.Geburtsdatum"].Wert, null);

                    // Adresse
                    XmlNode xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonAdresse =
                        document.CreateElement("Adresse");
                    // The street part depends on Ort alone: with Ort empty, Str, Hausnummer,
                    // HNrZusatz, Anschriftenzusatz and PLZ are dropped even if filled. Postfach
                    // data is handled separately below.
                    if (string.IsNullOrEmpty(lStB.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert) == false)
                    {
                        // Street lines come before Ort in the output, in the order Str,
                        // Hausnummer, HNrZusatz, Anschriftenzusatz.
                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonAdresse,
                            document.CreateElement("Str"),
                            lStB.Value.Felder["Arbeitnehmer.Adresse.Str"].Wert, null);
                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonAdresse,
                            document.CreateElement("Hausnummer"),
                            lStB.Value.Felder["Arbeitnehmer.Adresse.Hausnummer"].Wert, null);
                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonAdresse,
                            document.CreateElement("HNrZusatz"),
                            lStB.Value.Felder["Arbeitnehmer.Adresse.HNrZusatz"].Wert, null);
                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonAdresse,
                            document.CreateElement("Anschriftenzusatz"),
                            lStB.Value.Felder["Arbeitnehmer.Adresse.Anschriftenzusatz"].Wert, null);
                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonAdresse,
                            document.CreateElement("Ort"),
                            lStB.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert, null);
                        // A domestic PLZ takes precedence. AuslandsPLZ is consulted only when PLZ
                        // is empty, so the two never appear together.
                        if (string.IsNullOrEmpty(lStB.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert) == false)
                        {
                            SetTagValue(
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonAdresse,
                                document.CreateElement("PLZ"),
                                lStB.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert, null);
                        }
                        else if (string.IsNullOrEmpty(lStB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert) == false ||
                            string.IsNullOrEmpty(
                                lStB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"]
                                    .Wert) == false)
                        {
                            // Entered when either the foreign code or its laenderkennzeichen is
                            // set. For example, an empty code with laenderkennzeichen set gives an
                            // AuslandsPLZ element carrying only the attribute.
                            XmlNode xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonAdresseAuslandsPLZ =
                                document.CreateElement("AuslandsPLZ");
                            // Attaches AuslandsPLZ to Adresse only when laenderkennzeichen is
                            // non-empty.
                            SetAttributValue(
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonAdresse,
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonAdresseAuslandsPLZ,
                                document.CreateAttribute("laenderkennzeichen"),
                                lStB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"]
                                    .Wert,
                                null);
                            // SetTagValue attaches nodes named AuslandsPLZ even with empty text,
                            // and the following AppendChild moves the node again. The element
                            // therefore appears once, last among the street-part children.
                            SetTagValue(
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonAdresse,
                                xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonAdresseAuslandsPLZ,
                                lStB.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert, null);
                            xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonAdresse.AppendChild(
                                xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonAdresseAuslandsPLZ);
                        }
                    }
                    // The Postfach part is keyed on Postfach alone and does not depend on Ort, so
                    // one Adresse can carry street and Postfach data together. PostfachOrt is
                    // written before Postfach and PostfachPLZ.
                    if (string.IsNullOrEmpty(lStB.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert) == false)
                    {
                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonAdresse,
                            document.CreateElement("PostfachOrt"),
                            lStB.Value.Felder["Arbeitnehmer.Adresse.PostfachOrt"].Wert, null);
                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonAdresse,
                            document.CreateElement("Postfach"),
                            lStB.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert, null);
                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonAdresse,
                            document.CreateElement("PostfachPLZ"),
                            lStB.Value.Felder["Arbeitnehmer.Adresse.PostfachPLZ"].Wert, null);
                    }
                    // With Ort and Postfach both empty no child was added, and Adresse is left out
                    // entirely.
                    if (xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonAdresse.HasChildNodes)
                        xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPerson.AppendChild(
                            xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPersonAdresse);
                    // Attaches Person unconditionally. If the geschlecht call already attached it,
                    // nothing was appended to Allgemein since then, so its position does not
                    // change.
                    xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemein.AppendChild(
                        xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemeinPerson);
                    // Allgemein becomes the certificate's second child, after Dauer.
                    xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigung.AppendChild(
                        xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungAllgemein);

                    // ********************************************************************************************
                    // Besteuerungsmerkmale
                    XmlNode
                        xelsterDatenteilNutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmale =
                            document.CreateElement("Besteuerungsmerkmale");

                    // At most 12 ELStAM entries, numbered from 1. The first entry without
                    // gueltig_ab ends the loop, so with entries 1 and 3 filled only entry 1 is
                    // written.
                    for (int i = 1; i <= 12; i++)
                    {
                        if (string.IsNullOrEmpty(lStB.Value.Felder["ELStAM", i].Eigenschaften["gueltig_ab"].Wert))
                        {
                            break;
                        }

                        // ELStAM is attached to Besteuerungsmerkmale by the gueltig_ab call, since
                        // that value was checked to be non-empty just above.
                        XmlNode xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltam =
                            document.CreateElement("ELStAM");
                        SetAttributValue(
                            ref xelsterDatenteilNutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmale,
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltam,
                            document.CreateAttribute("gueltig_ab"),
                            lStB.Value.Felder["ELStAM", i].Eigenschaften["gueltig_ab"].Wert, null);

                        // Steuerklasse is kept in a variable because both its text and its faktor
                        // attribute are set on the same node.
                        XmlNode xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltamelsterSteuerklasse =
                            document.CreateElement("Steuerklasse");
                        // Ok
                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltam,
                            xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltamelsterSteuerklasse,
                            lStB.Value.Felder["Steuerklasse", i].Wert, null);
                        // The faktor call re-attaches Steuerklasse when faktor is set. This also
                        // covers an empty Steuerklasse value, which then yields an element with
                        // only the faktor attribute.
                        SetAttributValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltam,
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltamelsterSteuerklasse,
                            document.CreateAttribute("faktor"),
                            lStB.Value.Felder["Steuerklasse", i].Eigenschaften["faktor"].Wert, null);

                        // Kinder is placed after Steuerklasse and before Kirchensteuerabzug inside
                        // the ELStAM.
                        if (string.IsNullOrEmpty(lStB.Value.Felder["Kinder", i].Wert) == false)
                        {
                            // Ok
                            SetTagValue(
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltam,
                                document.CreateElement("Kinder"),
                                lStB.Value.Felder["Kinder", i].Wert, null);
                        }

                        // Kirchensteuerabzug is created only when konfession is set and carries
                        // attributes only, no text. The konfession call attaches it, and
                        // ehegkonfession is added only when non-empty.
                        if (string.IsNullOrEmpty(lStB.Value.Felder["Kirchensteuerabzug", i].Eigenschaften["konfession"].Wert) ==
                            false)
                        {
                            XmlNode xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltamelsterKirchensteuerabzug =
                                document.CreateElement("Kirchensteuerabzug");
                            // Ok
                            SetAttributValue(
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltam,
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltamelsterKirchensteuerabzug,
                                document.CreateAttribute("konfession"),
                                lStB.Value.Felder["Kirchensteuerabzug", i].Eigenschaften["konfession"].Wert, null);
                            // Ok
                            SetAttributValue(
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltam,
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltamelsterKirchensteuerabzug,
                                document.CreateAttribute("ehegkonfession"),
                                lStB.Value.Felder["Kirchensteuerabzug", i].Eigenschaften["ehegkonfession"].Wert, null);
                        }

                        // Steuerfreibetrag is entered on jahr, which also attaches it. monat,
                        // woche and tag are added as further attributes when set; the element
                        // carries no text.
                        if (string.IsNullOrEmpty(lStB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["jahr"].Wert) ==
                            false)
                        {
                            XmlNode xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltamelsterSteuerfreibetrag =
                                document.CreateElement("Steuerfreibetrag");
                            SetAttributValue(
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltam,
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltamelsterSteuerfreibetrag,
                                document.CreateAttribute("jahr"),
                                lStB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["jahr"].Wert, null);
                            SetAttributValue(
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltam,
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltamelsterSteuerfreibetrag,
                                document.CreateAttribute("monat"),
                                lStB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["monat"].Wert, null);
                            SetAttributValue(
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltam,
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltamelsterSteuerfreibetrag,
                                document.CreateAttribute("woche"),
                                lStB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["woche"].Wert, null);
                            SetAttributValue(
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltam,
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltamelsterSteuerfreibetrag,
                                document.CreateAttribute("tag"),
                                lStB.Value.Felder["Steuerfreibetrag", i].Eigenschaften["tag"].Wert, null);
                        }

                        // Same pattern as Steuerfreibetrag. Hinzurechnungsbetrag is entered on
                        // jahr and carries only the jahr, monat, woche and tag attributes.
                        if (string.IsNullOrEmpty(lStB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["jahr"].Wert) ==
                            false)
                        {
                            XmlNode xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltamelsterHinzurechnungsbetrag =
                                document.CreateElement("Hinzurechnungsbetrag");
                            SetAttributValue(
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltam,
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltamelsterHinzurechnungsbetrag,
                                document.CreateAttribute("jahr"),
                                lStB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["jahr"].Wert, null);
                            SetAttributValue(
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltam,
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltamelsterHinzurechnungsbetrag,
                                document.CreateAttribute("monat"),
                                lStB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["monat"].Wert, null);
                            SetAttributValue(
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltam,
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltamelsterHinzurechnungsbetrag,
                                document.CreateAttribute("woche"),
                                lStB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["woche"].Wert, null);
                            SetAttributValue(
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltam,
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltamelsterHinzurechnungsbetrag,
                                document.CreateAttribute("tag"),
                                lStB.Value.Felder["Hinzurechnungsbetrag", i].Eigenschaften["tag"].Wert, null);
                        }

                        // Re-appends the ELStAM already attached by the gueltig_ab call. Since it
                        // is the last child at this point, its position stays the same.
                        xelsterDatenteilNutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmale.AppendChild(
                            xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmaleelsterEltam);
                    }
                    // Besteuerungsmerkmale is attached even when no ELStAM was written, leaving an
                    // empty element in that case.
                    xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigung.AppendChild(
                        xelsterDatenteilNutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsmerkmale);

                    // ********************************************************************************************
                    // Besteuerungsgrundlagen
                    XmlNode
                        xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen =
                            document.CreateElement("Besteuerungsgrundlagen");

                    // Ok
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("AnzahlU"),
                        lStB.Value.Felder["AnzahlU"].Wert, null);

                    // Ok
                    XmlNode
                        xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterBruttoArbLohn
                            = document.CreateElement("BruttoArbLohn");

                    // Besteuerungsgrundlagen is still detached. It is filled through the rest of
                    // the loop body and attached to the certificate at the very end, so its
                    // children follow the order of the calls below.
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterBruttoArbLohn,
                        lStB.Value.Felder["BruttoArbLohn"].Wert, null);
                    
                    // Ok
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("LSteuer"),
                        lStB.Value.Felder["LSteuer"].Wert, null);
                    // Ok
                    if (lStB.Value.Felder["Soli"].Wert !=null)
                    {
                        // The source is chosen on null, not on empty. A Soli field whose Wert is
                        // an empty string selects this branch, and SetTagValue then omits the
                        // element without consulting SoliZuschlag.
                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                            document.CreateElement("Soli"),
                            lStB.Value.Felder["Soli"].Wert, null);
                    }
                    else
                    {
                        // Both branches write an element named Soli; only the field it is read
                        // from differs.
                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                            document.CreateElement("Soli"),
                            lStB.Value.Felder["SoliZuschlag"].Wert, null);

                    }
                    // Ok
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("ArbnKiSteuer"),
                        lStB.Value.Felder["ArbnKiSteuer"].Wert, null);
                    // Ok
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("EhegKiSteuer"),
                        lStB.Value.Felder["EhegKiSteuer"].Wert, null);

                    // VBez
                    string sElementName = string.Empty;
                    sElementName = "VBez";
                    // Up to 12 VBez entries, stopping at the first entry without jahr. Each entry
                    // has up to five attributes and an optional text.
                    for (int i = 1; i <= 12; i++)
                    {
                        if (string.IsNullOrEmpty(lStB.Value.Felder[sElementName, i].Eigenschaften["jahr"].Wert) == true)
                        {
                            break;
                        }

                        XmlNode
                            xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterVBez
                                = document.CreateElement(sElementName);
                        // The jahr call attaches VBez, because jahr is known to be non-empty. The
                        // beginn, ende, bmgfreibetrag and einmversbezug calls only add their
                        // attribute when set, and move the element to the end, where it already
                        // is.
                        SetAttributValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterVBez,
                            document.CreateAttribute("jahr"),
                            lStB.Value.Felder[sElementName, i].Eigenschaften["jahr"].Wert, null);
                        SetAttributValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterVBez,
                            document.CreateAttribute("beginn"),
                            lStB.Value.Felder[sElementName, i].Eigenschaften["beginn"].Wert, null);
                        SetAttributValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterVBez,
                            document.CreateAttribute("ende"),
                            lStB.Value.Felder[sElementName, i].Eigenschaften["ende"].Wert, null);
                        SetAttributValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterVBez,
                            document.CreateAttribute("bmgfreibetrag"),
                            lStB.Value.Felder[sElementName, i].Eigenschaften["bmgfreibetrag"].Wert, null);
                        SetAttributValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterVBez,
                            document.CreateAttribute("einmversbezug"),
                            lStB.Value.Felder[sElementName, i].Eigenschaften["einmversbezug"].Wert, null);
                        // VBez text is optional; an entry with only attributes stays, since it was
                        // attached through jahr.
                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                            xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterVBez,
                            lStB.Value.Felder[sElementName, i].Wert, null);
                    }

                    //**************
                    // ErmStVBezMKalJahr
                    sElementName = string.Empty;
                    sElementName = "ErmStVBezMKalJahr";
                    // Up to 12 ErmStVBezMKalJahr entries, each with only a jahr attribute and a
                    // text, ending at the first entry without jahr.
                    for (int i = 1; i <= 12; i++)
                    {
                        if (string.IsNullOrEmpty(lStB.Value.Felder[sElementName, i].Eigenschaften["jahr"].Wert) == true)
                        {
                            break;
                        }
                        XmlNode xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterErmStVBezMKalJahr =
                            document.CreateElement(sElementName);
                        SetAttributValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterErmStVBezMKalJahr,
                            document.CreateAttribute("jahr"),
                            lStB.Value.Felder[sElementName, i].Eigenschaften["jahr"].Wert, null);
                        // The element was already attached through jahr, so an empty text leaves
                        // an element carrying only the attribute.
                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                            xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterErmStVBezMKalJahr,
                            lStB.Value.Felder[sElementName, i].Wert, null);
                    }


                    // ErmStBetrMKalJahr
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("ErmStBetrMKalJahr"),
                        lStB.Value.Felder["ErmStBetrMKalJahr"].Wert, null);

                    // LSteuerMKalJahr
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("LSteuerMKalJahr"),
                        lStB.Value.Felder["LSteuerMKalJahr"].Wert, null);
                    
                    // SoliMKalJahr
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("SoliMKalJahr"),
                        lStB.Value.Felder["SoliMKalJahr"].Wert, null);

                    // KiSteuerMKalJahr
                    if (lStB.Value.Felder["KiSteuerArbnMKalJahr"].Wert != null)
                    {
                        // The output element is always named KiSteuerArbnMKalJahr. The field
                        // KiSteuerMKalJahr is read only when KiSteuerArbnMKalJahr's Wert is null;
                        // an empty string suppresses the element instead.
                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                            document.CreateElement("KiSteuerArbnMKalJahr"),
                            lStB.Value.Felder["KiSteuerArbnMKalJahr"].Wert, null);
                    }
                    else
                    {
                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                            document.CreateElement("KiSteuerArbnMKalJahr"),
                            lStB.Value.Felder["KiSteuerMKalJahr"].Wert, null);
                    }

                    // KiSteuerEhegMKalJahr
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("KiSteuerEhegMKalJahr"),
                        lStB.Value.Felder["KiSteuerEhegMKalJahr"].Wert, null);
                    
                    // KurzArbGeld
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("KurzArbGeld"),
                        lStB.Value.Felder["KurzArbGeld"].Wert, null);

                    // StFreiArbLohnDBA
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("StFreiArbLohnDBA"),
                        lStB.Value.Felder["StFreiArbLohnDBA"].Wert, null);
                    
                    // StFreiArbLohnATE
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("StFreiArbLohnATE"),
                        lStB.Value.Felder["StFreiArbLohnATE"].Wert, null);
                    
                    // StFreiArbgLeistg
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("StFreiArbgLeistg"),
                        lStB.Value.Felder["StFreiArbgLeistg"].Wert, null);

                    // PauschArbgLeistg
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("PauschArbgLeistg"),
                        lStB.Value.Felder["PauschArbgLeistg"].Wert, null);

                    // StPflichtArbLohnMKalJahr
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("StPflichtArbLohnMKalJahr"),
                        lStB.Value.Felder["StPflichtArbLohnMKalJahr"].Wert, null);
                    
                    // StFreiVerpfleg
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("StFreiVerpfleg"),
                        lStB.Value.Felder["StFreiVerpfleg"].Wert, null);
                    
                    // StFreiDopHaushalt
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("StFreiDopHaushalt"),
                        lStB.Value.Felder["StFreiDopHaushalt"].Wert, null);
                    //**************
                    // ArbgAnteilRenVers
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("ArbgAnteilRenVers"),
                        lStB.Value.Felder["ArbgAnteilRenVers"].Wert, null);
                    // ArbgAnteilBerufsVers
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("ArbgAnteilBerufsVers"),
                        lStB.Value.Felder["ArbgAnteilBerufsVers"].Wert, null);
                    // ArbnAnteilRenVers
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("ArbnAnteilRenVers"),
                        lStB.Value.Felder["ArbnAnteilRenVers"].Wert, null);
                    // ArbnAnteilBerufsVers
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("ArbnAnteilBerufsVers"),
                        lStB.Value.Felder["ArbnAnteilBerufsVers"].Wert, null);

                    // StFreiGeKrankVers richtige Schreibweise
                    if (lStB.Value.Felder["StFreiGeKrankVers"].Wert != null)
                    {
                        // The fallback field is read only when the Wert of StFreiGeKrankVers is
                        // null. An empty string stays in this branch, and the element is omitted.
                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                            document.CreateElement("StFreiGeKrankVers"),
                            lStB.Value.Felder["StFreiGeKrankVers"].Wert, null);
                    }
                    // falsche Schreibweise aus Versionen kleiner 2.3.2 wird noch bedient aber nur noch lesend
                    else
                    {
                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                            document.CreateElement("StFreiGeKrankVers"),
                            lStB.Value.Felder["StFreiArbgZuschKrankVers"].Wert, null);
                    }   

                    // StFreiPrKrankVers
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("StFreiPrKrankVers"),
                        lStB.Value.Felder["StFreiPrKrankVers"].Wert, null);

                    // StFreiGePflegeVers
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("StFreiGePflegeVers"),
                        lStB.Value.Felder["StFreiGePflegeVers"].Wert, null);

                    // ArbnAnteilKrankVers
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("ArbnAnteilKrankVers"),
                        lStB.Value.Felder["ArbnAnteilKrankVers"].Wert, null);

                    // ArbnAnteilPflegVers
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("ArbnAnteilPflegVers"),
                        lStB.Value.Felder["ArbnAnteilPflegVers"].Wert, null);

                    // ArbnAnteilArblVers
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("ArbnAnteilArblVers"),
                        lStB.Value.Felder["ArbnAnteilArblVers"].Wert, null);

                    // BeitrPrKrankVers
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("BeitrPrKrankVers"),
                        lStB.Value.Felder["BeitrPrKrankVers"].Wert, null);

                    // AusgezKinderGeld
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("AusgezKinderGeld"),
                        lStB.Value.Felder["AusgezKinderGeld"].Wert, null);

                    // Grossbuchstaben
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("Grossbuchstaben"),
                        lStB.Value.Felder["Grossbuchstaben"].Wert, null);

                    // Kammerbeitrag
                    for (int i = 1; i <= 2; i++)
                    {
                        // At most two Kammerbeitrag entries, keyed by bundesland. The element is
                        // created before the check and is simply left unattached when the loop
                        // breaks.
                        XmlNode
                            xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterKammerbeitrag
                                = document.CreateElement("Kammerbeitrag");

                        if (string.IsNullOrEmpty(lStB.Value.Felder["Kammerbeitrag", i].Eigenschaften["bundesland"].Wert) ==
                            true)
                        {
                            break;
                        }
                        // Attaches Kammerbeitrag with its bundesland attribute; the text added
                        // next is optional.
                        SetAttributValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterKammerbeitrag,
                            document.CreateAttribute("bundesland"),
                            lStB.Value.Felder["Kammerbeitrag", i].Eigenschaften["bundesland"].Wert, null);
                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                            xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterKammerbeitrag,
                            lStB.Value.Felder["Kammerbeitrag", i].Wert, null);
                    }

                    // ArbnAnteilWBUmlage
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("ArbnAnteilWBUmlage"),
                        lStB.Value.Felder["ArbnAnteilWBUmlage"].Wert, null);

                    // ArbgAnteilZusatzVers
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("ArbgAnteilZusatzVers"),
                        lStB.Value.Felder["ArbgAnteilZusatzVers"].Wert, null);

                    // ArbnAnteilZusatzVers
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("ArbnAnteilZusatzVers"),
                        lStB.Value.Felder["ArbnAnteilZusatzVers"].Wert, null);

                    // AnzahlArbTag
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("AnzahlArbTag"),
                        lStB.Value.Felder["AnzahlArbTag"].Wert, null);

                    // StFreiFahrtKAusw
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("StFreiFahrtKAusw"),
                        lStB.Value.Felder["StFreiFahrtKAusw"].Wert, null);

                    // NErmStVBezMKalJahr
                    for (int i = 1; i <= 2; i++)
                    {
                        // At most two NErmStVBezMKalJahr entries, each with a jahr attribute and a
                        // text, ending at the first entry without jahr.
                        XmlNode
                            xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterNErmStVBezMKalJahr
                                = document.CreateElement("NErmStVBezMKalJahr");
                        if (string.IsNullOrEmpty(lStB.Value.Felder["NErmStVBezMKalJahr", i].Eigenschaften["jahr"].Wert) ==
                            true)
                        {
                            break;
                        }
                        SetAttributValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterNErmStVBezMKalJahr,
                            document.CreateAttribute("jahr"),
                            lStB.Value.Felder["NErmStVBezMKalJahr", i].Eigenschaften["jahr"].Wert, null);
                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                            xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterNErmStVBezMKalJahr,
                            lStB.Value.Felder["NErmStVBezMKalJahr", i].Wert, null);
                    }

                    // StFreiArbgZuschBerufsVers
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                        document.CreateElement("StFreiArbgZuschBerufsVers"),
                        lStB.Value.Felder["StFreiArbgZuschBerufsVers"].Wert, null);

                    // Wert
                    for (int i = 1; i <= 10; i++)
                    {
                        // Up to 10 Wert entries, keyed by their name attribute. The first entry
                        // without a name ends the list.
                        if (string.IsNullOrEmpty(lStB.Value.Felder["Wert", i].Eigenschaften["name"].Wert) == true)
                        {
                            break;
                        }

                        XmlNode xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterWert =
                            document.CreateElement("Wert");
                        // The name call attaches the element, because name is known to be
                        // non-empty; the text is optional.
                        SetAttributValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterWert,
                            document.CreateAttribute("name"),
                            lStB.Value.Felder["Wert", i].Eigenschaften["name"].Wert, null);

                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                            xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterWert,
                            lStB.Value.Felder["Wert", i].Wert, null);
                    }

                    // Text
                    for (int i = 1; i <= 10; i++)
                    {
                        // Up to 10 Text entries, following the same rules as Wert and written
                        // after all Wert elements.
                        if (string.IsNullOrEmpty(lStB.Value.Felder["Text", i].Eigenschaften["name"].Wert) == true)
                        {
                            break;
                        }

                        XmlNode xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterText =
                            document.CreateElement("Text");
                        SetAttributValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterText,
                            document.CreateAttribute("name"),
                            lStB.Value.Felder["Text", i].Eigenschaften["name"].Wert, null);
                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen,
                            xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterText,
                            lStB.Value.Felder["Text", i].Wert, null);
                    }

                    // Arbeitgeber
                    XmlNode
                        xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeber
                            = document.CreateElement("Arbeitgeber");

                    // Ok
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeber,
                        document.CreateElement("ArbGName"),
                        lStB.Value.Felder["Arbeitgeber.Name"].Wert, null);
                    // Ok
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeber,
                        document.CreateElement("ArbGFANr"),
                        lStB.Value.Felder["Arbeitgeber.FANr"].Wert, null);
                    // Element names use the ArbG prefix while the field keys use Arbeitgeber.*.
                    // FAName and StNr follow FANr in that order.
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeber,
                        document.CreateElement("ArbGFAName"),
                        lStB.Value.Felder["Arbeitgeber.FAName"].Wert, null);
                    SetTagValue(
                        ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeber,
                        document.CreateElement("ArbGStNr"),
                        lStB.Value.Felder["Arbeitgeber.StNr"].Wert, null);


                    // Adresse
                    XmlNode
                        xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeberelsterAdresse
                            =
                            document.CreateElement("Adresse");
                    // With Ort set, the street lines, Ort and one of PLZ or AuslandsPLZ are
                    // written, then optional Postfach data. Without Ort, only the Postfach or
                    // GKPLZ part in the else branch is written.
                    if (string.IsNullOrEmpty(lStB.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert) == false)
                    {
                        //Ok
                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeberelsterAdresse,
                            document.CreateElement("Str"),
                            lStB.Value.Felder["Arbeitgeber.Adresse.Str"].Wert, null);
                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeberelsterAdresse,
                            document.CreateElement("Hausnummer"),
                            lStB.Value.Felder["Arbeitgeber.Adresse.Hausnummer"].Wert, null);
                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeberelsterAdresse,
                            document.CreateElement("HNrZusatz"),
                            lStB.Value.Felder["Arbeitgeber.Adresse.HNrZusatz"].Wert, null);
                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeberelsterAdresse,
                            document.CreateElement("Anschriftenzusatz"),
                            lStB.Value.Felder["Arbeitgeber.Adresse.Anschriftenzusatz"].Wert, null);
                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeberelsterAdresse,
                            document.CreateElement("Ort"),
                            lStB.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert, null);
                        // As for the employee, PLZ takes precedence and AuslandsPLZ is used only
                        // when PLZ is empty.
                        if (string.IsNullOrEmpty(lStB.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert) == false)
                        {
                            SetTagValue(
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeberelsterAdresse,
                                document.CreateElement("PLZ"),
                                lStB.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert, null);
                        }
                        else if (string.IsNullOrEmpty(lStB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert) == false ||
                            string.IsNullOrEmpty(
                                lStB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"]
                                    .Wert) == false)
                        {
                            XmlNode
                                xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeberelsterAdresseelsterAuslandsPLZ
                                    = document.CreateElement("AuslandsPLZ");
                            // Mirrors the employee AuslandsPLZ handling: the node is attached by
                            // the attribute call, the name rule in SetTagValue and the explicit
                            // append, and ends up once.
                            SetAttributValue(
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeberelsterAdresse,
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeberelsterAdresseelsterAuslandsPLZ,
                                document.CreateAttribute("laenderkennzeichen"),
                                lStB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"]
                                    .Wert,
                                null);
                            SetTagValue(
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeberelsterAdresse,
                                xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeberelsterAdresseelsterAuslandsPLZ,
                                lStB.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert, null);
                            xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeberelsterAdresse.AppendChild(
                                xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeberelsterAdresseelsterAuslandsPLZ);
                        }
                        // Unlike the employee address, this part is entered on PostfachOrt. It
                        // then writes Postfach with PostfachPLZ, or GKPLZ when Postfach is empty.
                        // For example, PostfachOrt set, Postfach empty and GKPLZ set writes
                        // PostfachOrt followed by GKPLZ.
                        if (string.IsNullOrEmpty(lStB.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert) == false)
                        {
                            SetTagValue(
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeberelsterAdresse,
                                document.CreateElement("PostfachOrt"),
                                lStB.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);
                            if (string.IsNullOrEmpty(lStB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert) == false)
                            {
                                SetTagValue(
                                    ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeberelsterAdresse,
                                    document.CreateElement("Postfach"),
                                    lStB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
                                SetTagValue(
                                    ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeberelsterAdresse,
                                    document.CreateElement("PostfachPLZ"),
                                    lStB.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
                            }
                            else
                            {
                                SetTagValue(
                                    ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeberelsterAdresse,
                                    document.CreateElement("GKPLZ"),
                                    lStB.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
                            }
                        }
                    }
                    else
                    {
                        // Without Ort, PostfachOrt is attempted directly and SetTagValue drops it
                        // if empty. The choice between Postfach with PostfachPLZ and GKPLZ follows
                        // regardless of PostfachOrt.
                        SetTagValue(
                            ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeberelsterAdresse,
                            document.CreateElement("PostfachOrt"),
                            lStB.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);
                        if (string.IsNullOrEmpty(lStB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert) == false)
                        {
                            // Ok
                            SetTagValue(
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeberelsterAdresse,
                                document.CreateElement("Postfach"),
                                lStB.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
                            SetTagValue(
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeberelsterAdresse,
                                document.CreateElement("PostfachPLZ"),
                                lStB.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
                        }
                        else
                        {
                            SetTagValue(
                                ref xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeberelsterAdresse,
                                document.CreateElement("GKPLZ"),
                                lStB.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
                        }
                    }
                    // Adresse is attached to Arbeitgeber without a HasChildNodes check, so an
                    // empty Adresse element appears when no address field produced a child.
                    xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeber.AppendChild(
                        xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeberelsterAdresse);
                    // Arbeitgeber is the last child of Besteuerungsgrundlagen, after the Wert and
                    // Text entries.
                    xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen.AppendChild(
                        xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagenelsterArbeitgeber);
                    // Besteuerungsgrundlagen becomes the certificate's fourth child, after Dauer,
                    // Allgemein and Besteuerungsmerkmale.
                    xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigung.AppendChild(
                        xelsterDatenteilnutzdatenblockelsterNutzdatenLohnsteuerbescheinigungBesteuerungsgrundlagen);
                    // ende Besteuerungsgrundlagen

                }

            }

            // InnerXml serializes the whole document including the declaration. Because the
            // declaration and root are always appended, the text is non-empty once this point is
            // reached, so result becomes true whenever no exception was thrown.
            if (document.InnerXml.Length > 0)
            {
                // XMLString is replaced only here, so earlier content stays when the method throws
                // before this point.
                _xmlString = document.InnerXml;
                if (string.IsNullOrEmpty(_xmlString) == false)
                {
                    result = true;
                }
            }
            return result;


        }
        /// <summary>
        /// Methode setzt den Wert eines Elements
        /// </summary>
        /// <param name="parentNode"></param>
        /// <param name="childNode"></param>
        /// <param name="tagValue"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        private bool SetTagValue(ref XmlNode parentNode, XmlNode childNode, string tagValue,
                                        string defaultValue)
        {
            // Passes the call to CommonMethods.SetTagValue on a new instance for each call. The
            // return value reports whether the child was attached, which CreateXML does not use.
            CommonMethods commonMethods = new CommonMethods();
            return commonMethods.SetTagValue(ref parentNode, childNode, tagValue, defaultValue);
        }

        /// <summary>
        /// Methode setzt die Attributwerte
        /// </summary>
        /// <param name="parentNode"></param>
        /// <param name="childNode"></param>
        /// <param name="attribute"></param>
        /// <param name="attributeValue"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        private bool SetAttributValue(ref XmlNode parentNode, ref XmlNode childNode,
                                             XmlAttribute attribute,
                                             string attributeValue,
                                             string defaultValue)
        {
            // Passes the call to CommonMethods.SetAttributValue on a new instance. Each call
            // re-appends childNode to parentNode when the attribute ends up non-empty.
            CommonMethods commonMethods = new CommonMethods();
            return commonMethods.SetAttributValue(ref parentNode, ref childNode, attribute, attributeValue, defaultValue);
        }


        /// <summary>
        /// Elster
        /// </summary>
        public ElsterLib Elster
        {
            get
            {
                return _elster;
            }
            // No validation is done here. Assigning null makes a later CreateXML throw at its
            // first field access.
            set
            {
                _elster = value;
            }
        }

        public string XMLString
        {
            get
            {
                return _xmlString;
            }
            // A value set here is replaced when CreateXML reaches its end; CreateXML itself never
            // reads it.
            set
            {
                _xmlString = value;
            }
        }
    }
}
