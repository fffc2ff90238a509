/*
 * Turns the field values of an ElsterLib model into one XML string. The string holds a
 * TransferHeader, then a DatenTeil with one Nutzdatenblock per NutzdatenBlock, each holding a
 * NutzdatenHeader and one Lohnsteuerbescheinigung element per LStBen entry. CreateXML reads the
 * model in a fixed order and builds every element through two helpers. SetTagValue attaches an
 * element only when it ends up with text; SetAttributValue attaches an element as soon as it
 * carries a non-empty attribute. Both helpers append to the parent at the moment they are called,
 * so the order of calls decides the order of siblings in the output. The Elster property must be
 * set before CreateXML runs, and a successful run leaves the result in XMLString.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Holds the model to read from and the last XML string built from it. CreateXML reads the
    /// first and writes the second, and the two properties expose both to callers.
    /// </summary>
    class LStB_2021
    {
        /// <summary>
        /// Source model for CreateXML. It is dereferenced without a null check, so it must be
        /// assigned through the Elster property before CreateXML is called, or a
        /// NullReferenceException results.
        /// </summary>
        private ElsterLib _elster;
        /// <summary>
        /// Serialized document from the last CreateXML call that returned true. A call that does
        /// not reach the assignment leaves the earlier value in place.
        /// </summary>
        private string _xmlString;

        /// <summary>
        /// Builds a fresh XmlDocument on every call, so repeated calls never mix output. Optional
        /// model values that are null or empty produce no element. Values passed with a default,
        /// such as the version attributes "11", Verfahren, DatenArt, Vorgang, Verschluesselung and
        /// Kompression, always appear. Fields are looked up by name through Felder["name"] or by
        /// name and running number through Felder["name", n], and attributes through
        /// Eigenschaften["name"]. Returns true after storing the document in _xmlString.
        /// </summary>
        public bool CreateXML()
        {
            bool isCreated = false;

            // XmlDocument erstellen
            XmlDocument doc = new XmlDocument();
            // The declaration is appended first, so it precedes the root element in the serialized
            // string.
            XmlNode Header = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc.AppendChild(Header);

            // The default namespace is attached as an ordinary attribute named xmlns. The
            // CreateElement calls in this method pass no namespace URI.
            XmlNode rootNode = doc.CreateElement("Elster");
            XmlAttribute nsn = doc.CreateAttribute("xmlns");
            nsn.Value = @"http://www.elster.de/elsterxml/schema/v11";
            // CreateElement returns an element, whose Attributes collection exists, so this branch
            // always runs.
            if (rootNode.Attributes != null)
            {
                rootNode.Attributes.Append(nsn);
            }
            // The root is attached to the document here. Later steps only need it to hang
            // TransferHeader and DatenTeil from it, which is why the variable can be rebound
            // further down.
            doc.AppendChild(rootNode);

            // TransferHeader erstellen
            XmlNode transferHeader = doc.CreateElement("TransferHeader");
            // Attaches TransferHeader to the root together with its version attribute. The default
            // "11" is non-empty, so TransferHeader is always attached, and at this point, before
            // DatenTeil.
            SetAttributValue(ref rootNode, ref transferHeader,
                             doc.CreateAttribute("version"),
                             _elster.TransferHeader.Felder["TransferHeader"].Eigenschaften["version"].Wert, "11");
            // Each call adds its element to TransferHeader in call order. With these defaults,
            // Verfahren, DatenArt and Vorgang are always written, while Testmerker is left out
            // when the model value is null or empty.
            SetTagValue(ref transferHeader, doc.CreateElement("Verfahren"), _elster.TransferHeader.Felder["Verfahren"].Wert, "ElsterLohn");
            SetTagValue(ref transferHeader, doc.CreateElement("DatenArt"), _elster.TransferHeader.Felder["Datenart"].Wert, "LStB");
            SetTagValue(ref transferHeader, doc.CreateElement("Vorgang"), _elster.TransferHeader.Felder["Vorgang"].Wert, "send-Auth");
            SetTagValue(ref transferHeader, doc.CreateElement("Testmerker"), _elster.TransferHeader.Felder["Testmerker"].Wert, null);
            // SigUser with an empty Sig child is always written, whatever the model holds.
            XmlNode sigUser = doc.CreateElement("SigUser");
            XmlNode sig = doc.CreateElement("Sig");
            sigUser.AppendChild(sig);
            transferHeader.AppendChild(sigUser);
            // HerstellerID and DatenLieferant have no default and are omitted when their model
            // value is null or empty.
            SetTagValue(ref transferHeader, doc.CreateElement("HerstellerID"), _elster.TransferHeader.Felder["HerstellerID"].Wert, null);
            SetTagValue(ref transferHeader, doc.CreateElement("DatenLieferant"), _elster.TransferHeader.Felder["DatenLieferant"].Wert, null);
            // Datei is attached before its children are filled, so its position under
            // TransferHeader is fixed here. With the defaults below it always holds
            // Verschluesselung and Kompression.
            XmlNode datei = doc.CreateElement("Datei");
            transferHeader.AppendChild(datei);
            SetTagValue(ref datei, doc.CreateElement("Verschluesselung"), _elster.TransferHeader.Felder["Datei.Verschluesselung"].Wert, "CMSEncryptedData");
            SetTagValue(ref datei, doc.CreateElement("Kompression"), _elster.TransferHeader.Felder["Datei.Kompression"].Wert, "GZIP");
            // TransportSchluessel falls back to _elster.OeffentlicherSchlussel when the field is
            // empty, and is omitted only when both are null or empty.
            SetTagValue(ref datei, doc.CreateElement("TransportSchluessel"), _elster.TransferHeader.Felder["Datei.TransportSchluessel"].Wert, _elster.OeffentlicherSchlussel);
            // VersionClient comes after Datei and before any Zusatz, matching the call order.
            SetTagValue(ref transferHeader, doc.CreateElement("VersionClient"), _elster.TransferHeader.Felder["VersionClient"].Wert, null);
            // Zusatz entries are addressed by the pair strFeld/intWert, numbered from 1. Both
            // variables are reset to the same start before the per-block Zusatz loop further down.
            String strFeld = "Zusatz.Info";
            Int32 intWert = 1;
            // The Zusatz element is created only when Info number 1 has a value, so an empty
            // Zusatz is never written.
            if (!String.IsNullOrEmpty(_elster.TransferHeader.Felder[strFeld, intWert].Wert))
            {
                XmlNode zusatz = doc.CreateElement("Zusatz");
                transferHeader.AppendChild(zusatz);
                // Stops at the first number whose value is null or empty. With Info 1 and 2 set, 3
                // empty and 4 set, only two Info elements are written and 4 is never read.
                while (!String.IsNullOrEmpty(_elster.TransferHeader.Felder[strFeld, intWert].Wert))
                {
                    SetTagValue(ref zusatz, doc.CreateElement("Info"), _elster.TransferHeader.Felder[strFeld, intWert].Wert, null);
                    intWert++;
                }
            }

            // Datenteil erstellen
            XmlNode datenTeil = doc.CreateElement("DatenTeil");
            // DatenTeil follows TransferHeader under the root. It is attached even when the model
            // has no NutzdatenBloecke, in which case it stays empty.
            rootNode.AppendChild(datenTeil);
            // One Nutzdatenblock per entry, in the order the collection enumerates them. The
            // dictionary key itself is not written.
            foreach (KeyValuePair<String, NutzdatenBlock> nutzdatenBlock in _elster.Datenteil.NutzdatenBloecke)
            {
                XmlNode nutzdatenblock = doc.CreateElement("Nutzdatenblock");
                datenTeil.AppendChild(nutzdatenblock);

                // Nutzdatenheader erstellen
                XmlNode nh = doc.CreateElement("NutzdatenHeader");
                // Attaches NutzdatenHeader to the block with its version attribute, which defaults
                // to "11". It is therefore always present and comes before Nutzdaten, which is
                // attached later.
                SetAttributValue(ref nutzdatenblock, ref nh,
                              doc.CreateAttribute("version"),
                              nutzdatenBlock.Value.NutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften["version"].Wert, "11");
                // NutzdatenTicket is omitted when the model value is null or empty.
                SetTagValue(ref nh, doc.CreateElement("NutzdatenTicket"), nutzdatenBlock.Value.NutzdatenHeader.Felder["NutzdatenTicket"].Wert, null);
                nsn = doc.CreateAttribute("id");
                // rootNode and nsn are rebound to build Empfaenger. The Elster root and DatenTeil
                // are already part of the document, so the rebinding leaves the tree unchanged.
                // From here on rootNode refers to the current Empfaenger, not to the root.
                rootNode = doc.CreateElement("Empfaenger"); //Weiterverwendung
                // The id attribute defaults to "L", so Empfaenger is always attached to
                // NutzdatenHeader.
                SetAttributValue(ref nh, ref rootNode, nsn, nutzdatenBlock.Value.NutzdatenHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert, "L");
                // Sets the Empfaenger text when the value is non-empty; otherwise the element
                // keeps only its id attribute. Re-appending an already attached node moves it to
                // the end of nh, where it already is, so this call and the next AppendChild do not
                // change the order.
                SetTagValue(ref nh, rootNode, nutzdatenBlock.Value.NutzdatenHeader.Felder["Empfaenger"].Wert, null);
                nh.AppendChild(rootNode);
                // Hersteller is always attached, even when ProduktName and ProduktVersion are both
                // omitted.
                XmlNode hersteller = doc.CreateElement("Hersteller");
                nh.AppendChild(hersteller);
                SetTagValue(ref hersteller, doc.CreateElement("ProduktName"), nutzdatenBlock.Value.NutzdatenHeader.Felder["Hersteller.ProduktName"].Wert, null);
                SetTagValue(ref hersteller, doc.CreateElement("ProduktVersion"), nutzdatenBlock.Value.NutzdatenHeader.Felder["Hersteller.ProduktVersion"].Wert, null);
                SetTagValue(ref nh, doc.CreateElement("DatenLieferant"), nutzdatenBlock.Value.NutzdatenHeader.Felder["DatenLieferant"].Wert, null);
                // Same numbering rule as for the TransferHeader Zusatz, restarted at 1 for each
                // block.
                strFeld = "Zusatz.Info";
                intWert = 1;
                if (!String.IsNullOrEmpty(nutzdatenBlock.Value.NutzdatenHeader.Felder[strFeld, intWert].Wert))
                {
                    XmlNode zusatz = doc.CreateElement("Zusatz");
                    nh.AppendChild(zusatz);
                    // Stops at the first empty Info, so numbering gaps end the list just as in the
                    // TransferHeader.
                    while (!String.IsNullOrEmpty(nutzdatenBlock.Value.NutzdatenHeader.Felder[strFeld, intWert].Wert))
                    {
                        SetTagValue(ref zusatz, doc.CreateElement("Info"), nutzdatenBlock.Value.NutzdatenHeader.Felder[strFeld, intWert].Wert, null);
                        intWert++;
                    }
                }

                // Nutzdaten erstellen
                XmlNode nd = doc.CreateElement("Nutzdaten");
                // Nutzdaten is always attached, right after NutzdatenHeader.
                nutzdatenblock.AppendChild(nd);
                // One Lohnsteuerbescheinigung element per LStBen entry, in enumeration order; the
                // key is not written.
                foreach (KeyValuePair<String, LStB> lohnsteuerbescheinigung in nutzdatenBlock.Value.Nutzdaten.LStBen)
                {
                    //----------------------------------------------------------------------
                    // Lohnsteuerbescheinigung
                    XmlNode nodeLStBescheinigung = doc.CreateElement("Lohnsteuerbescheinigung");
                    // The first of three SetAttributValue calls attaches the element to Nutzdaten.
                    // The next two append it again, which leaves it in place because nothing else
                    // was added in between. All three attributes have defaults, so the element is
                    // always written with art, version and xmlns.
                    SetAttributValue(ref nd, ref nodeLStBescheinigung,
                                  doc.CreateAttribute("art"),
                                  lohnsteuerbescheinigung.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["art"].Wert
                                  , "ELStAM");
                    SetAttributValue(ref nd, ref nodeLStBescheinigung,
                                  doc.CreateAttribute("version"),
                                  lohnsteuerbescheinigung.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["version"].Wert
                                  , "202101");
                    SetAttributValue(ref nd, ref nodeLStBescheinigung,
                                  doc.CreateAttribute("xmlns"),
                                  lohnsteuerbescheinigung.Value.Felder["Lohnsteuerbescheinigung"].Eigenschaften["xmlns"].Wert
                                  , "http://www.elsterlohn.de/2021-01/XMLSchema");

                    //----------------------------------------------------------------------
                    // Anweisung
                    XmlNode nodeAnweisung = doc.CreateElement("Anweisung");
                    // Attaches Anweisung as the first child of the certificate element. Its art
                    // attribute defaults to "Neu", so the element is always present.
                    SetAttributValue(ref nodeLStBescheinigung, ref nodeAnweisung,
                                  doc.CreateAttribute("art"),
                                  lohnsteuerbescheinigung.Value.Felder["Anweisung"].Eigenschaften["art"].Wert
                                  , "Neu");
                    // KmId and RefKmId are each written only when non-empty.
                    SetTagValue(ref nodeAnweisung, doc.CreateElement("KmId"), lohnsteuerbescheinigung.Value.Felder["Anweisung.KmId"].Wert, null);
                    SetTagValue(ref nodeAnweisung, doc.CreateElement("RefKmId"), lohnsteuerbescheinigung.Value.Felder["Anweisung.RefKmId"].Wert, null);

                    //----------------------------------------------------------------------
                    // Dauer
                    XmlNode nodeDauer = doc.CreateElement("Dauer");
                    // jahr has no default. With an empty jahr, Dauer is not attached here but by
                    // the explicit AppendChild below, and then carries no attribute. Either way it
                    // ends up right after Anweisung.
                    SetAttributValue(ref nodeLStBescheinigung, ref nodeDauer,
                                  doc.CreateAttribute("jahr"),
                                  lohnsteuerbescheinigung.Value.Felder["Dauer"].Eigenschaften["jahr"].Wert
                                  , null);
                    // Anfang and Ende become children of Dauer, not siblings, so they do not
                    // disturb Dauer's position.
                    SetTagValue(ref nodeDauer, doc.CreateElement("Anfang"), lohnsteuerbescheinigung.Value.Felder["Dauer.Anfang"].Wert, null);
                    SetTagValue(ref nodeDauer, doc.CreateElement("Ende"), lohnsteuerbescheinigung.Value.Felder["Dauer.Ende"].Wert, null);
                    // When jahr was set, Dauer is already the last child, so this call leaves it
                    // where it is.
                    nodeLStBescheinigung.AppendChild(nodeDauer);

                    //----------------------------------------------------------------------
                    // Allgemein
                    XmlNode nodeAllgemein = doc.CreateElement("Allgemein");
                    // Allgemein is filled first and attached to the certificate only after Person
                    // is complete, so it follows Dauer.
                    SetTagValue(ref nodeAllgemein, doc.CreateElement("ETIN"), lohnsteuerbescheinigung.Value.Felder["ETIN"].Wert, null);
                    SetTagValue(ref nodeAllgemein, doc.CreateElement("IdNr"), lohnsteuerbescheinigung.Value.Felder["IdNr"].Wert, null);
                    SetTagValue(ref nodeAllgemein, doc.CreateElement("Ordnungsmerkmal"), lohnsteuerbescheinigung.Value.Felder["Ordnungsmerkmal"].Wert, null);
                    // Person  
                    XmlNode nodePerson = doc.CreateElement("Person");
                    // Person gets the geschlecht attribute and is attached to Allgemein here only
                    // if the value is non-empty; otherwise the later explicit AppendChild attaches
                    // it without the attribute. In both cases Person comes after ETIN, IdNr and
                    // Ordnungsmerkmal.
                    SetAttributValue(ref nodeAllgemein, ref nodePerson,
                                  doc.CreateAttribute("geschlecht"),
                                  lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer"].Eigenschaften["geschlecht"].Wert
                                  , null);
                    // Familienname is always attached to Person, even when none of its children is
                    // written.
                    XmlNode nodeFamilienname = doc.CreateElement("Familienname");
                    // Name and Vorname are written only as a pair, when both are non-empty. For
                    // example, with Name set and Vorname empty, no Name element is written and the
                    // Blockname branch is tried instead.
                    if (!String.IsNullOrEmpty(lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert) &&
                        !String.IsNullOrEmpty(lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert))
                    {
                        SetTagValue(ref nodeFamilienname, doc.CreateElement("Name"), lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Familienname.Name"].Wert, null);
                        SetTagValue(ref nodeFamilienname, doc.CreateElement("Vorname"), lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Familienname.Vorname"].Wert, null);
                    }
                    else
                    {
                        // Whether a Blockname is written depends on its art attribute, not on its
                        // text value.
                        if (!String.IsNullOrEmpty(lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Eigenschaften["art"].Wert))
                        {
                            XmlNode nodeBlockname = doc.CreateElement("Blockname");
                            // Blockname is attached as soon as art is set. The text added by the
                            // next call appears only if present, so art without text gives an
                            // empty Blockname that carries only the attribute.
                            SetAttributValue(ref nodeFamilienname, ref nodeBlockname,
                                             doc.CreateAttribute("art"),
                                             lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Eigenschaften["art"].Wert, null);
                            SetTagValue(ref nodeFamilienname, nodeBlockname, lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Familienname.Blockname"].Wert, null);
                        }
                    }
                    // These three follow whichever name form was chosen, in this order, and each
                    // is omitted when empty.
                    SetTagValue(ref nodeFamilienname, doc.CreateElement("Namensvorsatz"), lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Familienname.Namensvorsatz"].Wert, null);
                    SetTagValue(ref nodeFamilienname, doc.CreateElement("Namenszusatz"), lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Familienname.Namenszusatz"].Wert, null);
                    SetTagValue(ref nodeFamilienname, doc.CreateElement("Titel"), lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Familienname.Titel"].Wert, null);
                    nodePerson.AppendChild(nodeFamilienname);

                    // Geburtsname children are collected first; the HasChildNodes check below
                    // means an empty Geburtsname is never written.
                    XmlNode nodeGeburtsname = doc.CreateElement("Geburtsname");
                    SetTagValue(ref nodeGeburtsname, doc.CreateElement("Name"), lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Geburtsname.Name"].Wert, null);
                    SetTagValue(ref nodeGeburtsname, doc.CreateElement("Namensvorsatz"), lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Geburtsname.Namensvorsatz"].Wert, null);
                    SetTagValue(ref nodeGeburtsname, doc.CreateElement("Namenszusatz"), lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Geburtsname.Namenszusatz"].Wert, null);
                    if (nodeGeburtsname.HasChildNodes)
                        nodePerson.AppendChild(nodeGeburtsname);
                    // Geburtsdatum follows Familienname and any Geburtsname, and is omitted when
                    // empty.
                    SetTagValue(ref nodePerson, doc.CreateElement("Geburtsdatum"), lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Geburtsdatum"].Wert, null);

                    // The street-address fields are written only when Ort is non-empty. Within
                    // that group, Str, Hausnummer, HNrZusatz and Anschriftenzusatz are each
                    // dropped when empty.
                    XmlNode nodeAdresse = doc.CreateElement("Adresse");
                    if (!String.IsNullOrEmpty(lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert))
                    {
                        SetTagValue(ref nodeAdresse, doc.CreateElement("Str"), lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Adresse.Str"].Wert, null);
                        SetTagValue(ref nodeAdresse, doc.CreateElement("Hausnummer"), lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Adresse.Hausnummer"].Wert, null);
                        SetTagValue(ref nodeAdresse, doc.CreateElement("HNrZusatz"), lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Adresse.HNrZusatz"].Wert, null);
                        SetTagValue(ref nodeAdresse, doc.CreateElement("Anschriftenzusatz"), lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Adresse.Anschriftenzusatz"].Wert, null);
                        SetTagValue(ref nodeAdresse, doc.CreateElement("Ort"), lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Adresse.Ort"].Wert, null);
                        // A domestic PLZ takes precedence. AuslandsPLZ is considered only when PLZ
                        // is null or empty, so the two never appear together.
                        if (!String.IsNullOrEmpty(lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert))
                        {
                            SetTagValue(ref nodeAdresse, doc.CreateElement("PLZ"), lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Adresse.PLZ"].Wert, null);
                        }
                        else
                        {
                            // AuslandsPLZ is written when either its value or its
                            // laenderkennzeichen attribute is set.
                            if (!String.IsNullOrEmpty(lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert) || !String.IsNullOrEmpty(lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
                            {
                                XmlNode nodeAuslandsPLZ = doc.CreateElement("AuslandsPLZ");
                                // With an empty laenderkennzeichen, this call does not attach the
                                // element. SetTagValue always appends elements named AuslandsPLZ,
                                // even with empty text, and the following AppendChild only moves
                                // it to the end, where it already is. For example, with only
                                // laenderkennzeichen set, the output is an AuslandsPLZ element
                                // with that attribute and no text.
                                SetAttributValue(ref nodeAdresse, ref nodeAuslandsPLZ,
                                                  doc.CreateAttribute("laenderkennzeichen"),
                                                  lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert, null);
                                SetTagValue(ref nodeAdresse, nodeAuslandsPLZ, lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Wert, null);
                                nodeAdresse.AppendChild(nodeAuslandsPLZ);
                            }
                        }
                    }
                    // The postbox group does not depend on Ort. With Ort empty and Postfach set,
                    // Adresse holds only the postbox elements, and PostfachOrt and PostfachPLZ
                    // each appear only when non-empty.
                    if (!String.IsNullOrEmpty(lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert))
                    {
                        SetTagValue(ref nodeAdresse, doc.CreateElement("PostfachOrt"), lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Adresse.PostfachOrt"].Wert, null);
                        SetTagValue(ref nodeAdresse, doc.CreateElement("Postfach"), lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Adresse.Postfach"].Wert, null);
                        SetTagValue(ref nodeAdresse, doc.CreateElement("PostfachPLZ"), lohnsteuerbescheinigung.Value.Felder["Arbeitnehmer.Adresse.PostfachPLZ"].Wert, null);
                    }
                    // Adresse is attached only when at least one child was added, so no empty
                    // Adresse is written for the employee.
                    if (nodeAdresse.HasChildNodes)
                        nodePerson.AppendChild(nodeAdresse);
                    // Person is appended here in every case. If geschlecht already attached it,
                    // this keeps it last in Allgemein.
                    nodeAllgemein.AppendChild(nodePerson);
                    nodeLStBescheinigung.AppendChild(nodeAllgemein);

                    //----------------------------------------------------------------------
                    // Besteuerungsmerkmale
                    XmlNode nodeBesteuerungsmerkmale = doc.CreateElement("Besteuerungsmerkmale");
                    // Up to 24 numbered ELStAM entries. Unlike the Zusatz loops, every number is
                    // checked, so gaps are allowed: with numbers 1 and 3 set, two ELStAM elements
                    // are written.
                    for (int intPeriode = 1; intPeriode <= 24; intPeriode++)
                    {
                        // The gueltig_ab attribute decides whether a number is used at all. The
                        // other fields of a number with an empty gueltig_ab are never read.
                        if (!String.IsNullOrEmpty(lohnsteuerbescheinigung.Value.Felder["ELStAM", intPeriode].Eigenschaften["gueltig_ab"].Wert))
                        {
                            XmlNode nodeELStAM = doc.CreateElement("ELStAM");
                            // The if condition guarantees a non-empty gueltig_ab, so this call
                            // always attaches ELStAM to Besteuerungsmerkmale.
                            SetAttributValue(ref nodeBesteuerungsmerkmale, ref nodeELStAM,
                                            doc.CreateAttribute("gueltig_ab"),
                                            lohnsteuerbescheinigung.Value.Felder["ELStAM", intPeriode].Eigenschaften["gueltig_ab"].Wert, null);
                            XmlNode nodeSteuerklasse = doc.CreateElement("Steuerklasse");
                            // Steuerklasse is written when either its value or its faktor is set.
                            // The attribute call appends the element again, which does not move it
                            // because nothing was added in between.
                            SetTagValue(ref nodeELStAM, nodeSteuerklasse, lohnsteuerbescheinigung.Value.Felder["Steuerklasse", intPeriode].Wert, null);
                            SetAttributValue(ref nodeELStAM, ref nodeSteuerklasse,
                                            doc.CreateAttribute("faktor"),
                                            lohnsteuerbescheinigung.Value.Felder["Steuerklasse", intPeriode].Eigenschaften["faktor"].Wert, null);
                            // Kinder is written only when non-empty.
                            if (!String.IsNullOrEmpty(lohnsteuerbescheinigung.Value.Felder["Kinder", intPeriode].Wert))
                            {
                                SetTagValue(ref nodeELStAM, doc.CreateElement("Kinder"), lohnsteuerbescheinigung.Value.Felder["Kinder", intPeriode].Wert, null);
                            }
                            // Kirchensteuerabzug exists only when konfession is set. It has
                            // attributes and no text, and ehegkonfession is added only when
                            // non-empty.
                            if (!String.IsNullOrEmpty(lohnsteuerbescheinigung.Value.Felder["Kirchensteuerabzug", intPeriode].Eigenschaften["konfession"].Wert))
                            {
                                XmlNode nodeKirchensteuer = doc.CreateElement("Kirchensteuerabzug");
                                SetAttributValue(ref nodeELStAM, ref nodeKirchensteuer,
                                                doc.CreateAttribute("konfession"),
                                                lohnsteuerbescheinigung.Value.Felder["Kirchensteuerabzug", intPeriode].Eigenschaften["konfession"].Wert, null);
                                SetAttributValue(ref nodeELStAM, ref nodeKirchensteuer,
                                                doc.CreateAttribute("ehegkonfession"),
                                                lohnsteuerbescheinigung.Value.Felder["Kirchensteuerabzug", intPeriode].Eigenschaften["ehegkonfession"].Wert, null);
                            }
                            // Steuerfreibetrag is keyed on jahr. monat, woche and tag are each
                            // added only when non-empty, and the element has attributes but no
                            // text.
                            if (!String.IsNullOrEmpty(lohnsteuerbescheinigung.Value.Felder["Steuerfreibetrag", intPeriode].Eigenschaften["jahr"].Wert))
                            {
                                XmlNode nodeSteuerfreibetrag = doc.CreateElement("Steuerfreibetrag");
                                SetAttributValue(ref nodeELStAM, ref nodeSteuerfreibetrag,
                                                 doc.CreateAttribute("jahr"),
                                                 lohnsteuerbescheinigung.Value.Felder["Steuerfreibetrag", intPeriode].Eigenschaften["jahr"].Wert, null);
                                SetAttributValue(ref nodeELStAM, ref nodeSteuerfreibetrag,
                                                 doc.CreateAttribute("monat"),
                                                 lohnsteuerbescheinigung.Value.Felder["Steuerfreibetrag", intPeriode].Eigenschaften["monat"].Wert, null);
                                SetAttributValue(ref nodeELStAM, ref nodeSteuerfreibetrag,
                                                 doc.CreateAttribute("woche"),
                                                 lohnsteuerbescheinigung.Value.Felder["Steuerfreibetrag", intPeriode].Eigenschaften["woche"].Wert, null);
                                SetAttributValue(ref nodeELStAM, ref nodeSteuerfreibetrag,
                                                 doc.CreateAttribute("tag"),
                                                 lohnsteuerbescheinigung.Value.Felder["Steuerfreibetrag", intPeriode].Eigenschaften["tag"].Wert, null);
                            }
                            // Hinzurechnungsbetrag follows the same rules as Steuerfreibetrag,
                            // keyed on its own jahr attribute.
                            if (!String.IsNullOrEmpty(lohnsteuerbescheinigung.Value.Felder["Hinzurechnungsbetrag", intPeriode].Eigenschaften["jahr"].Wert))
                            {
                                XmlNode nodeHinzurechnungsbetrag = doc.CreateElement("Hinzurechnungsbetrag");
                                SetAttributValue(ref nodeELStAM, ref nodeHinzurechnungsbetrag,
                                                 doc.CreateAttribute("jahr"),
                                                 lohnsteuerbescheinigung.Value.Felder["Hinzurechnungsbetrag", intPeriode].Eigenschaften["jahr"].Wert, null);
                                SetAttributValue(ref nodeELStAM, ref nodeHinzurechnungsbetrag,
                                                 doc.CreateAttribute("monat"),
                                                 lohnsteuerbescheinigung.Value.Felder["Hinzurechnungsbetrag", intPeriode].Eigenschaften["monat"].Wert, null);
                                SetAttributValue(ref nodeELStAM, ref nodeHinzurechnungsbetrag,
                                                 doc.CreateAttribute("woche"),
                                                 lohnsteuerbescheinigung.Value.Felder["Hinzurechnungsbetrag", intPeriode].Eigenschaften["woche"].Wert, null);
                                SetAttributValue(ref nodeELStAM, ref nodeHinzurechnungsbetrag,
                                                 doc.CreateAttribute("tag"),
                                                 lohnsteuerbescheinigung.Value.Felder["Hinzurechnungsbetrag", intPeriode].Eigenschaften["tag"].Wert, null);
                            }
                            // ELStAM was already attached by the gueltig_ab call, and its children
                            // were added inside it, so this call does not change its position.
                            nodeBesteuerungsmerkmale.AppendChild(nodeELStAM);
                        }
                    }
                    // Besteuerungsmerkmale is always attached, even when no number had a
                    // gueltig_ab.
                    nodeLStBescheinigung.AppendChild(nodeBesteuerungsmerkmale);

                    //----------------------------------------------------------------------
                    // Besteuerungsgrundlagen
                    XmlNode nodeBesteuerungsgrundlagen = doc.CreateElement("Besteuerungsgrundlagen");
                    // The single-value elements of Besteuerungsgrundlagen are written in exactly
                    // this call order, each omitted when null or empty. Reordering these calls
                    // reorders the output.
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("AnzahlU"), lohnsteuerbescheinigung.Value.Felder["AnzahlU"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("BruttoArbLohn"), lohnsteuerbescheinigung.Value.Felder["BruttoArbLohn"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("LSteuer"), lohnsteuerbescheinigung.Value.Felder["LSteuer"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("Soli"), lohnsteuerbescheinigung.Value.Felder["Soli"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("ArbnKiSteuer"), lohnsteuerbescheinigung.Value.Felder["ArbnKiSteuer"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("EhegKiSteuer"), lohnsteuerbescheinigung.Value.Felder["EhegKiSteuer"].Wert, null);
                    // Up to 12 VBez entries. Gaps are allowed, and an entry is used only when its
                    // jahr attribute is set.
                    for (int intPeriode = 1; intPeriode <= 12; intPeriode++)
                    {
                        if (!String.IsNullOrEmpty(lohnsteuerbescheinigung.Value.Felder["VBez", intPeriode].Eigenschaften["jahr"].Wert))
                        {
                            XmlNode nodeVBez = doc.CreateElement("VBez");
                            // The jahr call attaches VBez. beginn, ende, bmgfreibetrag and
                            // einmversbezug are added only when non-empty, and the text comes from
                            // the VBez value via SetTagValue.
                            SetAttributValue(ref nodeBesteuerungsgrundlagen, ref nodeVBez,
                                             doc.CreateAttribute("jahr"),
                                             lohnsteuerbescheinigung.Value.Felder["VBez", intPeriode].Eigenschaften["jahr"].Wert, null);
                            SetAttributValue(ref nodeBesteuerungsgrundlagen, ref nodeVBez,
                                             doc.CreateAttribute("beginn"),
                                             lohnsteuerbescheinigung.Value.Felder["VBez", intPeriode].Eigenschaften["beginn"].Wert, null);
                            SetAttributValue(ref nodeBesteuerungsgrundlagen, ref nodeVBez,
                                             doc.CreateAttribute("ende"),
                                             lohnsteuerbescheinigung.Value.Felder["VBez", intPeriode].Eigenschaften["ende"].Wert, null);
                            SetAttributValue(ref nodeBesteuerungsgrundlagen, ref nodeVBez,
                                             doc.CreateAttribute("bmgfreibetrag"),
                                             lohnsteuerbescheinigung.Value.Felder["VBez", intPeriode].Eigenschaften["bmgfreibetrag"].Wert, null);
                            SetAttributValue(ref nodeBesteuerungsgrundlagen, ref nodeVBez,
                                             doc.CreateAttribute("einmversbezug"),
                                             lohnsteuerbescheinigung.Value.Felder["VBez", intPeriode].Eigenschaften["einmversbezug"].Wert, null);
                            SetTagValue(ref nodeBesteuerungsgrundlagen, nodeVBez, lohnsteuerbescheinigung.Value.Felder["VBez", intPeriode].Wert, null);
                        }
                    }
                    // Up to 12 ErmStVBezMKalJahr entries, each keyed on jahr. An entry with jahr
                    // but no value is written with the attribute only.
                    for (int intPeriode = 1; intPeriode <= 12; intPeriode++)
                    {
                        if (!String.IsNullOrEmpty(lohnsteuerbescheinigung.Value.Felder["ErmStVBezMKalJahr", intPeriode].Eigenschaften["jahr"].Wert))
                        {
                            XmlNode nodeErmStVBezMKalJahr = doc.CreateElement("ErmStVBezMKalJahr");
                            SetAttributValue(ref nodeBesteuerungsgrundlagen, ref nodeErmStVBezMKalJahr,
                                             doc.CreateAttribute("jahr"),
                                             lohnsteuerbescheinigung.Value.Felder["ErmStVBezMKalJahr", intPeriode].Eigenschaften["jahr"].Wert, null);
                            SetTagValue(ref nodeBesteuerungsgrundlagen, nodeErmStVBezMKalJahr, lohnsteuerbescheinigung.Value.Felder["ErmStVBezMKalJahr", intPeriode].Wert, null);
                        }
                    }
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("ErmStBetrMKalJahr"), lohnsteuerbescheinigung.Value.Felder["ErmStBetrMKalJahr"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("LSteuerMKalJahr"), lohnsteuerbescheinigung.Value.Felder["LSteuerMKalJahr"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("SoliMKalJahr"), lohnsteuerbescheinigung.Value.Felder["SoliMKalJahr"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("KiSteuerArbnMKalJahr"), lohnsteuerbescheinigung.Value.Felder["KiSteuerArbnMKalJahr"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("KiSteuerEhegMKalJahr"), lohnsteuerbescheinigung.Value.Felder["KiSteuerEhegMKalJahr"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("KurzArbGeld"), lohnsteuerbescheinigung.Value.Felder["KurzArbGeld"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("StFreiArbLohnDBA"), lohnsteuerbescheinigung.Value.Felder["StFreiArbLohnDBA"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("StFreiArbLohnATE"), lohnsteuerbescheinigung.Value.Felder["StFreiArbLohnATE"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("StFreiArbgLeistg"), lohnsteuerbescheinigung.Value.Felder["StFreiArbgLeistg"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("PauschArbgLeistg"), lohnsteuerbescheinigung.Value.Felder["PauschArbgLeistg"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("StPflichtArbLohnMKalJahr"), lohnsteuerbescheinigung.Value.Felder["StPflichtArbLohnMKalJahr"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("StFreiVerpfleg"), lohnsteuerbescheinigung.Value.Felder["StFreiVerpfleg"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("StFreiDopHaushalt"), lohnsteuerbescheinigung.Value.Felder["StFreiDopHaushalt"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("ArbgAnteilRenVers"), lohnsteuerbescheinigung.Value.Felder["ArbgAnteilRenVers"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("ArbgAnteilBerufsVers"), lohnsteuerbescheinigung.Value.Felder["ArbgAnteilBerufsVers"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("ArbnAnteilRenVers"), lohnsteuerbescheinigung.Value.Felder["ArbnAnteilRenVers"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("ArbnAnteilBerufsVers"), lohnsteuerbescheinigung.Value.Felder["ArbnAnteilBerufsVers"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("StFreiGeKrankVers"), lohnsteuerbescheinigung.Value.Felder["StFreiGeKrankVers"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("StFreiPrKrankVers"), lohnsteuerbescheinigung.Value.Felder["StFreiPrKrankVers"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("StFreiGePflegeVers"), lohnsteuerbescheinigung.Value.Felder["StFreiGePflegeVers"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("ArbnAnteilKrankVers"), lohnsteuerbescheinigung.Value.Felder["ArbnAnteilKrankVers"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("ArbnAnteilPflegVers"), lohnsteuerbescheinigung.Value.Felder["ArbnAnteilPflegVers"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("ArbnAnteilArblVers"), lohnsteuerbescheinigung.Value.Felder["ArbnAnteilArblVers"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("BeitrPrKrankVers"), lohnsteuerbescheinigung.Value.Felder["BeitrPrKrankVers"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("AusgezKinderGeld"), lohnsteuerbescheinigung.Value.Felder["AusgezKinderGeld"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("FreibetragDbaTuerkei"), lohnsteuerbescheinigung.Value.Felder["FreibetragDbaTuerkei"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("Grossbuchstaben"), lohnsteuerbescheinigung.Value.Felder["Grossbuchstaben"].Wert, null);
                    // Only numbers 1 and 2 are read for Kammerbeitrag, and an entry is used only
                    // when bundesland is set.
                    for (int intPeriode = 1; intPeriode <= 2; intPeriode++)
                    {
                        if (!String.IsNullOrEmpty(lohnsteuerbescheinigung.Value.Felder["Kammerbeitrag", intPeriode].Eigenschaften["bundesland"].Wert))
                        {
                            XmlNode nodeKammerbeitrag = doc.CreateElement("Kammerbeitrag");
                            SetAttributValue(ref nodeBesteuerungsgrundlagen, ref nodeKammerbeitrag,
                                             doc.CreateAttribute("bundesland"),
                                             lohnsteuerbescheinigung.Value.Felder["Kammerbeitrag", intPeriode].Eigenschaften["bundesland"].Wert, null);
                            SetTagValue(ref nodeBesteuerungsgrundlagen, nodeKammerbeitrag, lohnsteuerbescheinigung.Value.Felder["Kammerbeitrag", intPeriode].Wert, null);
                        }
                    }
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("ArbnAnteilWBUmlage"), lohnsteuerbescheinigung.Value.Felder["ArbnAnteilWBUmlage"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("ArbgAnteilZusatzVers"), lohnsteuerbescheinigung.Value.Felder["ArbgAnteilZusatzVers"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("ArbnAnteilZusatzVers"), lohnsteuerbescheinigung.Value.Felder["ArbnAnteilZusatzVers"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("AnzahlArbTag"), lohnsteuerbescheinigung.Value.Felder["AnzahlArbTag"].Wert, null);
                    SetTagValue(ref nodeBesteuerungsgrundlagen, doc.CreateElement("StFreiFahrtKAusw"), lohnsteuerbescheinigung.Value.Felder["StFreiFahrtKAusw"].Wert, null);
                    // Up to 12 NErmStVBezMKalJahr entries, handled like ErmStVBezMKalJahr.
                    for (int intPeriode = 1; intPeriode <= 12; intPeriode++)
                    {
                        if (!String.IsNullOrEmpty(lohnsteuerbescheinigung.Value.Felder["NErmStVBezMKalJahr", intPeriode].Eigenschaften["jahr"].Wert))
                        {
                            XmlNode nodeNErmStVBezMKalJahr = doc.CreateElement("NErmStVBezMKalJahr");
                            SetAttributValue(ref nodeBesteuerungsgrundlagen, ref nodeNErmStVBezMKalJahr,
                                             doc.CreateAttribute("jahr"),
                                             lohnsteuerbescheinigung.Value.Felder["NErmStVBezMKalJahr", intPeriode].Eigenschaften["jahr"].Wert, null);
                            SetTagValue(ref nodeBesteuerungsgrundlagen, nodeNErmStVBezMKalJahr, lohnsteuerbescheinigung.Value.Felder["NErmStVBezMKalJahr", intPeriode].Wert, null);
                        }
                    }
                    // Up to 10 Wert entries keyed on the name attribute. A name with an empty
                    // value gives a Wert element that has only the attribute.
                    for (int intPeriode = 1; intPeriode <= 10; intPeriode++)
                    {
                        if (!String.IsNullOrEmpty(lohnsteuerbescheinigung.Value.Felder["Wert", intPeriode].Eigenschaften["name"].Wert))
                        {
                            XmlNode nodeWert = doc.CreateElement("Wert");
                            SetAttributValue(ref nodeBesteuerungsgrundlagen, ref nodeWert,
                                             doc.CreateAttribute("name"),
                                             lohnsteuerbescheinigung.Value.Felder["Wert", intPeriode].Eigenschaften["name"].Wert, null);
                            SetTagValue(ref nodeBesteuerungsgrundlagen, nodeWert, lohnsteuerbescheinigung.Value.Felder["Wert", intPeriode].Wert, null);
                        }
                    }
                    // Up to 10 Text entries, with the same rule as Wert.
                    for (int intPeriode = 1; intPeriode <= 10; intPeriode++)
                    {
                        if (!String.IsNullOrEmpty(lohnsteuerbescheinigung.Value.Felder["Text", intPeriode].Eigenschaften["name"].Wert))
                        {
                            XmlNode nodeText = doc.CreateElement("Text");
                            SetAttributValue(ref nodeBesteuerungsgrundlagen, ref nodeText,
                                             doc.CreateAttribute("name"),
                                             lohnsteuerbescheinigung.Value.Felder["Text", intPeriode].Eigenschaften["name"].Wert, null);
                            SetTagValue(ref nodeBesteuerungsgrundlagen, nodeText, lohnsteuerbescheinigung.Value.Felder["Text", intPeriode].Wert, null);
                        }
                    }
                    // Arbeitgeber is nested inside Besteuerungsgrundlagen as its last child and is
                    // always written. Its ArbG elements are each omitted when the model value is
                    // empty.
                    XmlNode nodeArbeitgeber = doc.CreateElement("Arbeitgeber");
                    SetTagValue(ref nodeArbeitgeber, doc.CreateElement("ArbGName"), lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.Name"].Wert, null);
                    SetTagValue(ref nodeArbeitgeber, doc.CreateElement("ArbGFANr"), lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.FANr"].Wert, null);
                    SetTagValue(ref nodeArbeitgeber, doc.CreateElement("ArbGFAName"), lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.FAName"].Wert, null);
                    SetTagValue(ref nodeArbeitgeber, doc.CreateElement("ArbGStNr"), lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.StNr"].Wert, null);
                    // The employer address is always attached to Arbeitgeber, even when it has no
                    // children, unlike the employee Adresse.
                    XmlNode nodeAdresse2 = doc.CreateElement("Adresse");
                    // With Ort set, the street fields and PLZ or AuslandsPLZ are written first,
                    // and postbox fields only when PostfachOrt is set.
                    if (!String.IsNullOrEmpty(lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert))
                    {
                        SetTagValue(ref nodeAdresse2, doc.CreateElement("Str"), lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.Adresse.Str"].Wert, null);
                        SetTagValue(ref nodeAdresse2, doc.CreateElement("Hausnummer"), lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.Adresse.Hausnummer"].Wert, null);
                        SetTagValue(ref nodeAdresse2, doc.CreateElement("HNrZusatz"), lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.Adresse.HNrZusatz"].Wert, null);
                        SetTagValue(ref nodeAdresse2, doc.CreateElement("Anschriftenzusatz"), lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.Adresse.Anschriftenzusatz"].Wert, null);
                        SetTagValue(ref nodeAdresse2, doc.CreateElement("Ort"), lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.Adresse.Ort"].Wert, null);
                        // Same test as String.IsNullOrEmpty on the PLZ value.
                        if (lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert != null
                            && lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert.Length > 0)
                        {
                            SetTagValue(ref nodeAdresse2, doc.CreateElement("PLZ"), lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.Adresse.PLZ"].Wert, null);
                        }
                        else
                        {
                            // Same AuslandsPLZ rule as for the employee: the element is written
                            // when the value or laenderkennzeichen is set, with empty text if only
                            // the code exists.
                            if (!String.IsNullOrEmpty(lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert) || !String.IsNullOrEmpty(lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert))
                            {
                                XmlNode nodeAuslandsPLZ = doc.CreateElement("AuslandsPLZ");
                                SetAttributValue(ref nodeAdresse2, ref nodeAuslandsPLZ,
                                                  doc.CreateAttribute("laenderkennzeichen"),
                                                  lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften["laenderkennzeichen"].Wert, null);
                                SetTagValue(ref nodeAdresse2, nodeAuslandsPLZ, lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Wert, null);
                                nodeAdresse2.AppendChild(nodeAuslandsPLZ);
                            }
                        }
                        // Postfach and PostfachPLZ are used when Postfach is set, otherwise GKPLZ.
                        // For example, PostfachOrt set and Postfach empty gives PostfachOrt
                        // followed by GKPLZ.
                        if (!String.IsNullOrEmpty(lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert))
                        {
                            SetTagValue(ref nodeAdresse2, doc.CreateElement("PostfachOrt"), lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);
                            if (!String.IsNullOrEmpty(lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
                            {
                                SetTagValue(ref nodeAdresse2, doc.CreateElement("Postfach"), lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
                                SetTagValue(ref nodeAdresse2, doc.CreateElement("PostfachPLZ"), lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
                            }
                            else
                            {
                                SetTagValue(ref nodeAdresse2, doc.CreateElement("GKPLZ"), lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
                            }
                        }
                    }
                    else
                    {
                        // Without Ort, PostfachOrt is written if non-empty, and
                        // Postfach/PostfachPLZ or GKPLZ are chosen whether or not PostfachOrt is
                        // set. With every address field empty, the Adresse element stays empty.
                        SetTagValue(ref nodeAdresse2, doc.CreateElement("PostfachOrt"), lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.Adresse.PostfachOrt"].Wert, null);
                        if (!String.IsNullOrEmpty(lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert))
                        {
                            SetTagValue(ref nodeAdresse2, doc.CreateElement("Postfach"), lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.Adresse.Postfach"].Wert, null);
                            SetTagValue(ref nodeAdresse2, doc.CreateElement("PostfachPLZ"), lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.Adresse.PostfachPLZ"].Wert, null);
                        }
                        else
                        {
                            SetTagValue(ref nodeAdresse2, doc.CreateElement("GKPLZ"), lohnsteuerbescheinigung.Value.Felder["Arbeitgeber.Adresse.GKPLZ"].Wert, null);
                        }

                    }
                    // Adresse is appended last, after the ArbG elements, and Arbeitgeber in turn
                    // becomes the last child of Besteuerungsgrundlagen.
                    nodeArbeitgeber.AppendChild(nodeAdresse2);
                    nodeBesteuerungsgrundlagen.AppendChild(nodeArbeitgeber);
                    nodeLStBescheinigung.AppendChild(nodeBesteuerungsgrundlagen);
                }
            }

            //----------------------------------------------------------------------
            if (doc.InnerXml.Length > 0)
            {
                // The declaration and root were appended first, so InnerXml is non-empty whenever
                // execution reaches here. No whitespace nodes were created, so the string has no
                // indentation.
                _xmlString = doc.InnerXml;
                if (!String.IsNullOrEmpty(_xmlString))
                {
                    isCreated = true;
                }
            }
            return isCreated;
        }

        /// <summary>
        /// Gives childNode the text tagValue, or defaultValue when tagValue is null or empty, then
        /// appends it to parentNode only if its text is non-empty, and returns whether it appended.
        /// When both values are empty the text is left untouched, not cleared. Elements named
        /// AuslandsPLZ are appended even with empty text. Setting InnerText keeps attributes, so
        /// callers may add attributes before or after this call. The ref parameter is never
        /// reassigned, and nothing is done when either node is null.
        /// </summary>
        private bool SetTagValue(ref XmlNode parentNode, XmlNode childNode, String tagValue, String defaultValue)
        {
            bool isSetted = false;

            if ((parentNode != null) && (childNode != null))
            {
                if (!String.IsNullOrEmpty(tagValue))
                {
                    childNode.InnerText = tagValue;
                }
                else
                {
                    if (!String.IsNullOrEmpty(defaultValue))
                    {
                        childNode.InnerText = defaultValue;
                    }
                }
                // This name check is what lets a foreign postcode that has only laenderkennzeichen
                // still reach the output.
                if (childNode.Name.Equals("AuslandsPLZ"))
                {
                    parentNode.AppendChild(childNode);
                    isSetted = true;
                }
                else
                {
                    // For every other element, empty text means it is never attached, so optional
                    // model fields vanish from the output instead of producing empty tags.
                    if (!String.IsNullOrEmpty(childNode.InnerText))
                    {
                        parentNode.AppendChild(childNode);
                        isSetted = true;
                    }
                }
            }
            return isSetted;
        }

        /// <summary>
        /// Sets attribute to attributeValue, or defaultValue when that is null or empty, then
        /// attaches it to childNode and appends childNode to parentNode, but only when the chosen
        /// value is non-empty; otherwise neither happens and false is returned. Because the child
        /// is appended here, its position among parentNode's children is fixed by the first
        /// successful call, and later calls move it to the end again. Appending an attribute whose
        /// name is already present replaces the earlier one. The ref parameters are never
        /// reassigned.
        /// </summary>
        private bool SetAttributValue(ref XmlNode parentNode, ref XmlNode childNode, XmlAttribute attribute, String attributeValue, String defaultValue)
        {
            bool isSetted = false;

            if ((parentNode != null) && (childNode != null) && (attribute != null))
            {
                if (!String.IsNullOrEmpty(attributeValue))
                {
                    attribute.Value = attributeValue;
                }
                else
                {
                    if (!String.IsNullOrEmpty(defaultValue))
                    {
                        attribute.Value = defaultValue;
                    }
                }
                // An attribute with an empty value is never attached. For example, empty jahr and
                // null default leave Dauer unattached by this method.
                if (!String.IsNullOrEmpty(attribute.Value))
                {
                    childNode.Attributes.Append(attribute);
                    parentNode.AppendChild(childNode);
                    isSetted = true;
                }
            }
            return isSetted;
        }

        /// <summary>
        /// Must be set before CreateXML runs, because CreateXML reads every value from this model.
        /// </summary>
        public ElsterLib Elster
        {
            get { return _elster; }
            set { _elster = value; }
        }

        /// <summary>
        /// Filled by CreateXML when it returns true. The setter lets callers replace the string,
        /// and the next successful CreateXML overwrites it again.
        /// </summary>
        public String XMLString
        {
            get { return _xmlString; }
            set { _xmlString = value; }
        }

    }
}
