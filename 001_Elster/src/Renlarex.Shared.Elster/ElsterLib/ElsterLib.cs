using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Hauptklasse der ElsterLib: Objektmodell, Erzeugen, Pruefen und Senden der Elster-Daten ueber ERiC.
    /// </summary>
    [ComVisible(true)]
    [Guid("5B0C8E0F-6C2A-4E55-9B1B-8F4C6C1E2D70")]
    public class ElsterLib
    {
        public enum Steuerarten
        {
            Keine = 0,
            UStVA,
            UStVA_DV,
            UStVA_SV,
            LStA,
            LStB,
            LStBStorno,
            EUER,
            DUeAnmelden,
            DUeAbmelden,
            DUeUmmelden,
            DUeDatenAnfrage,
            DUeDatenAbholen,
            DUeDatenEmpfangsbestaetigung,
            ProtokollAnforderung
        }

        public enum Zertifikatsartensarten
        {
            Softwarezertifikat = 0,
            Signaturkarte,
            Sicherheitsstick
        }

        public enum ZMDateitypen
        {
            Keine = 0
        }

        public enum EricLogLevels
        {
            Error = 0,
            Warn,
            Info,
            Fine
        }

        private TransferHeader _transferHeader;
        private Datenteil _datenteil;
        private Errors _errors;
        private Dateien _dateien;
        private OttoDaten _ottoDaten;
        private Bundeslaender _bundeslaender;
        private Signatur _signatur;
        private EricLib _ericLib;
        private Steuerarten _steuerart;

        public ElsterLib()
        {
            _transferHeader = new TransferHeader();
            _datenteil = new Datenteil();
            _errors = new Errors();
            _dateien = new Dateien();
            _ottoDaten = new OttoDaten();
            _bundeslaender = new Bundeslaender();
            _signatur = new Signatur();
            _ericLib = new EricLib();
            _ericLib.Elster = this;
            _steuerart = Steuerarten.Keine;
        }

        #region Eigenschaften
        public TransferHeader TransferHeader
        {
            get { return _transferHeader; }
            set { _transferHeader = value; }
        }

        public Datenteil Datenteil
        {
            get { return _datenteil; }
            set { _datenteil = value; }
        }

        public Steuerarten Steuerart
        {
            get { return _steuerart; }
            set { _steuerart = value; }
        }

        public Errors Errors
        {
            get { return _errors; }
        }

        public Dateien Dateien
        {
            get
            {
                _dateien.Elster = this;
                return _dateien;
            }
            set { _dateien = value; }
        }

        public OttoDaten OttoDaten
        {
            get { return _ottoDaten; }
            set { _ottoDaten = value; }
        }

        public Bundeslaender Bundeslaender
        {
            get
            {
                _bundeslaender.Elster = this;
                _bundeslaender.EricLib = _ericLib;
                return _bundeslaender;
            }
            set { _bundeslaender = value; }
        }

        public Signatur Signatur
        {
            get
            {
                _signatur.Karten.Elster = this;
                _signatur.Sicherheitssticks.Elster = this;
                return _signatur;
            }
            set { _signatur = value; }
        }

        public string DatenXML { get; set; }

        public string ServerXML { get; set; }

        public string TransferHandle { get; set; }

        public string OeffentlicherSchlussel { get; set; }

        public bool ErzeugeProtokoll { get; set; }

        public string ProtokollPfad { get; set; }

        public string ProtokollDateiName { get; set; }

        public bool DruckvorschauAnzeigen { get; set; }
        #endregion

        #region Methoden
        /// <summary>
        /// Erzeugt ueber ERiC den TransferHeader zu den Nutzdaten in xml.
        /// </summary>
        public bool EricCreateTH(string xml, string verfahren, string datenArt, string vorgang, string testmerker,
            string herstellerId, string datenLieferant, string versionClient, string publicKey, ref string xmlString)
        {
            TraceLog.Debug(string.Format("EricCreateTH() verfahren: {0}, datenArt: {1}, vorgang: {2}", verfahren, datenArt, vorgang));
            return _ericLib.CreateTH(xml, verfahren, datenArt, vorgang, testmerker, herstellerId, datenLieferant, versionClient, publicKey, ref xmlString);
        }

        /// <summary>
        /// Schreibt das Elster-Dokument der gesetzten Steuerart nach DatenXML.
        /// </summary>
        public bool ErzeugeDatenXML()
        {
            bool returnValue = false;
            string xmlString = null;

            DatenXML = string.Empty;
            switch (_steuerart)
            {
                case Steuerarten.Keine:
                    _errors.Add(-1, null, "ErrorTaxTypeNotSet");
                    return false;
                case Steuerarten.UStVA:
                case Steuerarten.UStVA_DV:
                case Steuerarten.UStVA_SV:
                    Umsatzsteuervoranmeldung ustva = new Umsatzsteuervoranmeldung();
                    ustva.Elster = this;
                    if (ustva.CreateXML())
                    {
                        xmlString = ustva.XMLString;
                    }
                    break;
                case Steuerarten.LStA:
                    Lohnsteueranmeldung lsta = new Lohnsteueranmeldung();
                    lsta.Elster = this;
                    if (lsta.CreateXML())
                    {
                        xmlString = lsta.XMLString;
                    }
                    break;
                case Steuerarten.LStB:
                    Lohnsteuerbescheinigung lstb = new Lohnsteuerbescheinigung();
                    lstb.Elster = this;
                    if (lstb.CreateXML())
                    {
                        xmlString = lstb.XMLString;
                    }
                    else
                    {
                        // kein Schreiber fuer das Jahr: Lohnsteuerbescheinigung 2009 bis 2011
                        LStB_2009_2011 lstbAlt = new LStB_2009_2011();
                        lstbAlt.Elster = this;
                        lstbAlt.TaxYear = _transferHeader.Felder["Jahr"].Wert;
                        if (lstbAlt.CreateXML())
                        {
                            xmlString = lstbAlt.XMLString;
                        }
                    }
                    break;
                case Steuerarten.LStBStorno:
                    LStBStornierung storno = new LStBStornierung();
                    storno.Elster = this;
                    if (storno.CreateXML())
                    {
                        xmlString = storno.XMLString;
                    }
                    break;
                case Steuerarten.EUER:
                    Einnahmeueberschussrechnung euer = new Einnahmeueberschussrechnung();
                    euer.Elster = this;
                    if (euer.CreateXML())
                    {
                        xmlString = euer.XMLString;
                    }
                    break;
                case Steuerarten.DUeAnmelden:
                case Steuerarten.DUeAbmelden:
                case Steuerarten.DUeUmmelden:
                    Lohn2 lohn2 = new Lohn2();
                    lohn2.Elster = this;
                    if (lohn2.CreateXML())
                    {
                        xmlString = lohn2.XMLString;
                    }
                    break;
                case Steuerarten.DUeDatenAnfrage:
                case Steuerarten.DUeDatenAbholen:
                case Steuerarten.DUeDatenEmpfangsbestaetigung:
                    Lohn_Datenabholung datenabholung = new Lohn_Datenabholung();
                    datenabholung.Elster = this;
                    if (datenabholung.CreateXml())
                    {
                        xmlString = datenabholung.XmlString;
                    }
                    break;
                case Steuerarten.ProtokollAnforderung:
                    ProtokollAnforderung protokollAnforderung = new ProtokollAnforderung();
                    foreach (var nutzdatenBlock in _datenteil.NutzdatenBloecke)
                    {
                        protokollAnforderung = nutzdatenBlock.Value.Nutzdaten.ProtokollAnforderung;
                        break;
                    }
                    protokollAnforderung.Elster = this;
                    if (protokollAnforderung.CreateXML())
                    {
                        xmlString = protokollAnforderung.XMLString;
                    }
                    break;
            }

            if (string.IsNullOrEmpty(xmlString))
            {
                _errors.Add(-1, null, "ErrorDataXMLEmpty");
            }
            else
            {
                DatenXML = xmlString;
                returnValue = true;
            }
            TraceLog.Debug(string.Format("ErzeugeDatenXML() steuerart: {0}, xml: {1}", _steuerart, DatenXML));
            return returnValue;
        }

        /// <summary>
        /// Prueft DatenXML ueber ERiC; jeder Befund steht danach in Errors.
        /// </summary>
        public bool Pruefen()
        {
            if (string.IsNullOrEmpty(DatenXML))
            {
                _errors.Add(-1, null, "ErrorDataXMLEmpty");
                return false;
            }
            return _ericLib.Pruefen(DatenXML);
        }

        /// <summary>
        /// Sendet DatenXML ueber ERiC und liest die Antwort des Servers in das Objektmodell zurueck.
        /// </summary>
        public bool Senden()
        {
            bool returnValue = false;
            string serverXml = string.Empty;

            if (string.IsNullOrEmpty(DatenXML))
            {
                _errors.Add(-1, null, "ErrorDataXMLEmpty");
                return false;
            }

            string protokoll = null;
            if (ErzeugeProtokoll)
            {
                protokoll = GetProtokollDatei();
                if (protokoll == null)
                {
                    return false;
                }
            }

            if (_ericLib.Senden(DatenXML, protokoll, ref serverXml))
            {
                ServerXML = serverXml;
                returnValue = ParseServerXML(serverXml);
            }
            return returnValue;
        }

        /// <summary>
        /// Druckt DatenXML ueber ERiC als PDF-Vorschau nach ProtokollPfad/ProtokollDateiName.
        /// </summary>
        public bool Druckvorschau()
        {
            bool returnValue = false;

            if (string.IsNullOrEmpty(DatenXML))
            {
                _errors.Add(-1, null, "ErrorDataXMLEmpty");
                return false;
            }

            switch (_steuerart)
            {
                case Steuerarten.UStVA:
                case Steuerarten.UStVA_DV:
                case Steuerarten.UStVA_SV:
                case Steuerarten.LStA:
                case Steuerarten.EUER:
                    break;
                default:
                    _errors.Add(-1, null, "ErrorPrintTaxType");
                    return false;
            }

            string pdfDatei = GetProtokollDatei();
            if (pdfDatei != null && _ericLib.Drucken(DatenXML, pdfDatei))
            {
                returnValue = true;
                if (DruckvorschauAnzeigen)
                {
                    returnValue = ZeigePdf(pdfDatei);
                }
            }
            return returnValue;
        }

        private string GetProtokollDatei()
        {
            if (string.IsNullOrEmpty(ProtokollPfad) || string.IsNullOrEmpty(ProtokollDateiName) || !Directory.Exists(ProtokollPfad))
            {
                _errors.Add(-1, null, "ErrorPDFFilePath");
                return null;
            }
            return Path.Combine(ProtokollPfad, ProtokollDateiName);
        }

        private bool ZeigePdf(string pdfDatei)
        {
            string executable = string.Empty;
            string error = string.Empty;
            bool found = false;

            try
            {
                found = Shell32.FindExecutable(pdfDatei, ref executable, ref error);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                error = ex.Message;
            }

            if (found)
            {
                Process.Start(executable, "\"" + pdfDatei + "\"");
            }
            else
            {
                TraceLog.Debug(string.Format("ZeigePdf() {0}", error));
                _errors.Add(-1, null, "ErrorPDFViewerNotExist");
            }
            return found;
        }

        /// <summary>
        /// Liest die Antwort des Servers mit dem Parser der Steuerart in das Objektmodell.
        /// </summary>
        private bool ParseServerXML(string serverXml)
        {
            switch (_steuerart)
            {
                case Steuerarten.UStVA:
                case Steuerarten.UStVA_DV:
                case Steuerarten.UStVA_SV:
                case Steuerarten.LStA:
                    AnmeldungssteuernParser anmeldungssteuernParser = new AnmeldungssteuernParser();
                    anmeldungssteuernParser.Elster = this;
                    anmeldungssteuernParser.MasterFile = true;
                    return anmeldungssteuernParser.Parse(serverXml);
                case Steuerarten.LStB:
                case Steuerarten.LStBStorno:
                    LStB_Parser lstbParser = new LStB_Parser();
                    lstbParser.Elster = this;
                    return lstbParser.Parse(serverXml);
                case Steuerarten.EUER:
                    EUER_Parser euerParser = new EUER_Parser();
                    euerParser.Elster = this;
                    return euerParser.Parse(serverXml);
                case Steuerarten.ProtokollAnforderung:
                    ProtokollAnforderungParser protokollParser = new ProtokollAnforderungParser();
                    protokollParser.Elster = this;
                    return protokollParser.Parse(serverXml);
                case Steuerarten.DUeAnmelden:
                case Steuerarten.DUeAbmelden:
                case Steuerarten.DUeUmmelden:
                    Lohn2_Parser lohn2Parser = new Lohn2_Parser();
                    lohn2Parser.Elster = this;
                    return lohn2Parser.Parse(serverXml);
                case Steuerarten.DUeDatenAnfrage:
                case Steuerarten.DUeDatenEmpfangsbestaetigung:
                    Lohn2_Parser_v3 lohn2ParserV3 = new Lohn2_Parser_v3();
                    lohn2ParserV3.Elster = this;
                    return lohn2ParserV3.Parse(serverXml);
                case Steuerarten.DUeDatenAbholen:
                    Otto_Parser ottoParser = new Otto_Parser();
                    ottoParser.Elster = this;
                    return ottoParser.Parse(serverXml);
            }
            return false;
        }
        #endregion
    }
}
