/*
 * Holds the ELSTER object model and drives one submission through ERiC. ErzeugeDatenXML picks a
 * writer by Steuerart and fills DatenXML, and Pruefen and Druckvorschau hand that text to ERiC.
 * Senden transmits it and feeds the server reply through the parser for the same Steuerart back
 * into the model. Steuerart must therefore be set before ErzeugeDatenXML and kept until Senden
 * returns. Most methods report failure by returning false and adding an entry to Errors. Further
 * helpers manage the certificate handle, ERiC settings and proxy, eTINs, tickets, AGS lookup, ZM
 * CSV files and data file downloads.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Hauptklasse der ElsterLib: Objektmodell, Erzeugen, Pruefen und Senden der Elster-Daten ueber ERiC.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IElsterLib))]
    [Guid("5B0C8E0F-6C2A-4E55-9B1B-8F4C6C1E2D70")]
    public class ElsterLib : IElsterLib
    {
        /// <summary>
        /// Chooses both the writer in ErzeugeDatenXML and the reply parser in ParseServerXML. Keine
        /// is the unset default and makes ErzeugeDatenXML fail with ErrorTaxTypeNotSet.
        /// </summary>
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

        /// <summary>
        /// Only Softwarezertifikat makes VerbindungZumZertifikatHerstellen require ZertifikatsPfad
        /// to be an existing file. For the other kinds the path goes to ERiC without a file check.
        /// </summary>
        public enum Zertifikatsartensarten
        {
            Softwarezertifikat = 0,
            Signaturkarte,
            Sicherheitsstick
        }

        /// <summary>
        /// Set by ErzeugeZMDatei: Keine after a failure, ZMAW when any report carries a Widerruf
        /// other than empty or 0, otherwise ZMA.
        /// </summary>
        public enum ZMDateitypen
        {
            Keine = 0,
            ZMA,
            ZMAW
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
        /// <summary>
        /// One ERiC wrapper per instance. The ERiC calls in this class go through it, and the
        /// Bundeslaender getter hands it on.
        /// </summary>
        private EricLib _ericLib;
        /// <summary>
        /// Read by ErzeugeDatenXML, Druckvorschau and ParseServerXML, so all three act on the same
        /// tax type.
        /// </summary>
        private Steuerarten _steuerart;

        /// <summary>
        /// Every part of the model is created up front, so the getters return null only if a setter
        /// stored null. The back-reference lets the ERiC wrapper reach this instance.
        /// </summary>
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
                // The back-reference is set on every get, so an instance assigned through the
                // setter is wired before its first use.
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
                // The wiring is repeated on every get, so a replaced Bundeslaender also receives
                // the current ERiC wrapper and the Azure flag as it stands at that moment.
                _bundeslaender.Elster = this;
                _bundeslaender.EricLib = _ericLib;
                _bundeslaender.IsEnvironmentAzure = IsEnvironmentAzure;
                return _bundeslaender;
            }
            set { _bundeslaender = value; }
        }

        public Signatur Signatur
        {
            get
            {
                // Card and stick lists receive the back-reference on each access, as with Dateien.
                _signatur.Karten.Elster = this;
                _signatur.Sicherheitssticks.Elster = this;
                return _signatur;
            }
            set { _signatur = value; }
        }

        public string ETIN { get; set; }

        public string ZMDateiPfad { get; set; }

        public string ZMDateiName { get; set; }

        public ZMDateitypen ZMDateityp { get; private set; }

        /// <summary>
        /// Ordner der Bibliothek (dort liegen AGS.txt und Einstellungen.xml).
        /// </summary>
        public string AssemblyPath
        {
            // Folder of the loaded assembly file. SucheAGS and Dateiaktualisierung read AGS.txt
            // and Einstellungen.xml here, and downloads are copied here.
            get { return Path.GetDirectoryName(typeof(ElsterLib).Assembly.Location); }
        }

        /// <summary>
        /// Alias that returns AssemblyPath.
        /// </summary>
        public string AssemplyPath
        {
            get { return AssemblyPath; }
        }

        public int PasswortDialog { get; set; }

        public string FingerabtruckSignatur { get; set; }

        public string PrivaterSchluessel { get; set; }

        public bool DatenVerschluesseln { get; set; }

        public bool ProtokollAnzeigen { get; set; }

        public bool FortschrittsDialogAnzeigen { get; set; }

        public string Vertragsversion { get; set; }

        public string DatenXML { get; set; }

        public string ServerXML { get; set; }

        public string TransferHandle { get; set; }

        public string OeffentlicherSchlussel { get; set; }

        public bool ErzeugeProtokoll { get; set; }

        public string ProtokollPfad { get; set; }

        public string ProtokollDateiName { get; set; }

        public bool DruckvorschauAnzeigen { get; set; }

        public bool IsEnvironmentAzure
        {
            // Kept in the ERiC wrapper instead of a field of its own, so this property and the
            // wrapper always agree.
            get { return _ericLib.IsEnvironmentAzure; }
            set { _ericLib.IsEnvironmentAzure = value; }
        }

        public Zertifikatsartensarten Zertifikatsart { get; set; }

        public string ZertifikatsPfad { get; set; }

        public string ZertifikatsPasswort { get; set; }

        public string Fingerabdruck { get; set; }

        /// <summary>
        /// Filled only by ErmittleZertifikatAblaufdatum, and null after a failed lookup.
        /// </summary>
        public string ZertifikatAblaufdatum { get; private set; }

        public string TransportSchluessel { get; set; }

        public string TransportSchluesselPfad { get; set; }

        public string TransportSchluesselPin { get; set; }

        public string TransportSchluesselName { get; set; }

        public string TransportSchluesselOrganisation { get; set; }

        public string TransportSchluesselAbteilung { get; set; }

        public string TransportSchluesselAdresse { get; set; }

        public string TransportSchluesselOrt { get; set; }

        public string TransportSchluesselLand { get; set; }

        public string TransportSchluesselEMail { get; set; }

        public string TransportSchluesselBeschreibung { get; set; }

        public bool ProxyVerwenden { get; set; }

        public string ProxyServer { get; set; }

        public bool ProxyAuthentifizierungVerwenden { get; set; }

        public string ProxyAnwender { get; set; }

        public string ProxyAnwenderKennwort { get; set; }

        public EricLogLevels EricLogLevel { get; set; }

        public bool Logging { get; set; }

        public EricLogs EricLogs { get; } = new EricLogs();
        #endregion

        #region ERiC-Dienste
        // offenes ERiC-Zertifikat-Handle (0 = keins); Senden gibt es mit ZertifikatsPasswort an ERiC
        private uint _zertifikatHandle;

        /// <summary>
        /// Bildet ueber ERiC die 13-stellige ELSTER-Steuernummer aus Bundesfinanzamtsnummer und Steuernummer des Bescheids.
        /// </summary>
        public bool ErzeugeElsterSteuernummer(string finanzamtsNr, string steuerNr, ref string elsterSteuerNr)
        {
            TraceLog.Debug(string.Format("ErzeugeElsterSteuernummer() finanzamtsNr: {0}, steuerNr: {1}", finanzamtsNr, steuerNr));
            // Blank arguments are rejected with ErrorParam before ERiC is called.
            if (string.IsNullOrWhiteSpace(finanzamtsNr) || string.IsNullOrWhiteSpace(steuerNr))
            {
                _errors.Add(-1, null, "ErrorParam");
                return false;
            }
            // Both numbers are trimmed first. The result reaches the caller only through the ref
            // argument passed on to MakeElsterStnr.
            return _ericLib.MakeElsterStnr(finanzamtsNr.Trim(), steuerNr.Trim(), ref elsterSteuerNr);
        }

        /// <summary>
        /// Prueft ueber ERiC eine 13-stellige ELSTER-Steuernummer; ERiCs Befund steht in Errors.
        /// </summary>
        public bool PruefeElsterSteuernummer(string elsterSteuerNr)
        {
            TraceLog.Debug(string.Format("PruefeElsterSteuernummer() elsterSteuerNr: {0}", elsterSteuerNr));
            // Whitespace-only input counts as missing; otherwise the trimmed number goes to ERiC.
            if (string.IsNullOrWhiteSpace(elsterSteuerNr))
            {
                _errors.Add(-1, null, "ErrorParam");
                return false;
            }
            return _ericLib.PruefeSteuernummer(elsterSteuerNr.Trim());
        }

        /// <summary>
        /// Oeffnet das ERiC-Zertifikat-Handle fuer ZertifikatsPfad (Softwarezertifikat: .pfx/.p12-Datei, sonst Kartenleser oder Stick).
        /// </summary>
        public bool VerbindungZumZertifikatHerstellen()
        {
            TraceLog.Debug(string.Format("VerbindungZumZertifikatHerstellen() art: {0}, pfad: {1}", Zertifikatsart, ZertifikatsPfad));
            // A software certificate must be an existing file. For card or stick only a non-empty
            // path is required.
            if (string.IsNullOrEmpty(ZertifikatsPfad) || (Zertifikatsart == Zertifikatsartensarten.Softwarezertifikat && !File.Exists(ZertifikatsPfad)))
            {
                _errors.Add(-1, null, "ErrorParam");
                return false;
            }
            // Any handle opened earlier is closed first, so an instance holds at most one
            // certificate handle at a time.
            VerbindungZumZertifikatTrennen();
            // The new handle is written into the field through ref, and Senden uses that field.
            return _ericLib.ZertifikatOeffnen(ZertifikatsPfad, ref _zertifikatHandle);
        }

        public bool VerbindungZumZertifikatTrennen()
        {
            TraceLog.Debug(string.Format("VerbindungZumZertifikatTrennen() handle: {0}", _zertifikatHandle));
            // The field is cleared before closing, so the instance stops using the handle even if
            // ERiC fails to close it. With no open handle (0) the call returns true without
            // calling ERiC.
            uint handle = _zertifikatHandle;
            _zertifikatHandle = 0;
            return handle == 0 || _ericLib.ZertifikatSchliessen(handle);
        }

        public bool VerbindungZumZerifikatHerstellen()
        {
            return VerbindungZumZertifikatHerstellen();
        }

        public bool VerbindungZumZerifikatTrennen()
        {
            return VerbindungZumZertifikatTrennen();
        }

        public bool ErmittleZertifikatFingerabdruck()
        {
            TraceLog.Debug(string.Format("ErmittleZertifikatFingerabdruck() pfad: {0}", ZertifikatsPfad));
            // Reads the certificate from ZertifikatsPfad and ZertifikatsPasswort, not through the
            // ERiC handle. On failure Fingerabdruck is set to null.
            CertificateInfo info = Zertifikatsinfo();
            Fingerabdruck = info?.Thumbprint;
            return info != null;
        }

        public bool ErmittleZertifikatAblaufdatum()
        {
            TraceLog.Debug(string.Format("ErmittleZertifikatAblaufdatum() pfad: {0}", ZertifikatsPfad));
            CertificateInfo info = Zertifikatsinfo();
            // NotAfter is stored as delivered by CertificateInfo; a failed lookup sets null.
            ZertifikatAblaufdatum = info?.NotAfter;
            return info != null;
        }

        private CertificateInfo Zertifikatsinfo()
        {
            // A false detection adds ErrorParam and a CryptographicException adds the exception
            // itself. Both cases return null, while other exceptions reach the caller.
            CertificateInfo info = new CertificateInfo { Path = ZertifikatsPfad, Pin = ZertifikatsPasswort };
            try
            {
                if (info.DetectCertificateInfo())
                {
                    return info;
                }
                _errors.Add(-1, null, "ErrorParam");
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                _errors.Add(ex);
            }
            return null;
        }

        /// <summary>
        /// Laesst ERiC das Transportschluesselpaar im Ordner TransportSchluesselPfad (PIN, Namensangaben) erzeugen.
        /// </summary>
        public bool ErzeugeTransportSchluessel()
        {
            TraceLog.Debug(string.Format("ErzeugeTransportSchluessel() pfad: {0}, name: {1}", TransportSchluesselPfad, TransportSchluesselName));
            if (string.IsNullOrEmpty(TransportSchluesselPfad) || string.IsNullOrEmpty(TransportSchluesselPin) || string.IsNullOrEmpty(TransportSchluesselName))
            {
                _errors.Add(-1, null, "ErrorCreateKeyParam");
                return false;
            }
            // ERiC writes the key pair into TransportSchluesselPfad. Success counts only if both
            // expected files exist there afterwards.
            if (!_ericLib.CreateKey(TransportSchluesselPfad, TransportSchluesselPin))
            {
                // An ERiC failure returns here without adding an entry of its own.
                return false;
            }
            if (!File.Exists(Path.Combine(TransportSchluesselPfad, "eric_public.cer")) || !File.Exists(Path.Combine(TransportSchluesselPfad, "eric_private.p12")))
            {
                _errors.Add(-1, null, "ErrorCreateKeyFiles");
                return false;
            }
            return true;
        }

        public bool KonvertiereTransportSchluessel()
        {
            return ErmittleTransportschluessel();
        }

        /// <summary>
        /// Liest ueber ERiC den oeffentlichen Transportschluessel (Base64) nach OeffentlicherSchlussel und TransportSchluessel.
        /// </summary>
        public bool ErmittleTransportschluessel()
        {
            TraceLog.Debug(string.Format("ErmittleTransportschluessel() pfad: {0}", TransportSchluesselPfad));
            string schluessel = null;
            if (string.IsNullOrEmpty(TransportSchluesselPfad) || string.IsNullOrEmpty(TransportSchluesselPin))
            {
                _errors.Add(-1, null, "ErrorParam");
                return false;
            }
            // If ERiC fails, both key properties keep their previous values.
            if (!_ericLib.PublicKey(TransportSchluesselPfad, TransportSchluesselPin, ref schluessel))
            {
                return false;
            }
            // On success OeffentlicherSchlussel and TransportSchluessel receive the same Base64
            // text.
            OeffentlicherSchlussel = TransportSchluessel = schluessel;
            return true;
        }

        public bool EricEinstellungSetzen(string name, string wert)
        {
            TraceLog.Debug(string.Format("EricEinstellungSetzen() name: {0}", name));
            // An empty name adds ErrorParam and skips the ERiC call through short-circuiting. A
            // null value is written as an empty string.
            return EinstellungsName(name) && _ericLib.EinstellungSetzen(name, wert ?? string.Empty);
        }

        public bool EricEinstellungErmitteln(string name, ref string wert)
        {
            TraceLog.Debug(string.Format("EricEinstellungErmitteln() name: {0}", name));
            return EinstellungsName(name) && _ericLib.EinstellungLesen(name, ref wert);
        }

        public bool EricEinstellungZuruecksetzen(string name)
        {
            TraceLog.Debug(string.Format("EricEinstellungZuruecksetzen() name: {0}", name));
            return EinstellungsName(name) && _ericLib.EinstellungZuruecksetzen(name);
        }

        public bool EricEinstellungAlleZuruecksetzen()
        {
            TraceLog.Debug("EricEinstellungAlleZuruecksetzen()");
            return _ericLib.EinstellungAlleZuruecksetzen();
        }

        private bool EinstellungsName(string name)
        {
            // Only null or empty counts as missing here, so a name of blanks passes on to ERiC.
            if (string.IsNullOrEmpty(name))
            {
                _errors.Add(-1, null, "ErrorParam");
            }
            return !string.IsNullOrEmpty(name);
        }

        /// <summary>
        /// Setzt den Proxy-Port portName (z. B. http) als ERiC-Einstellung &lt;portName&gt;.proxy.port.
        /// </summary>
        public bool SetzeProxyPort(string portName, string portNummer)
        {
            TraceLog.Debug(string.Format("SetzeProxyPort() portName: {0}, portNummer: {1}", portName, portNummer));
            int port;
            if (string.IsNullOrWhiteSpace(portName))
            {
                _errors.Add(-1, null, "ErrorProxyParam");
                return false;
            }
            // NumberStyles.None accepts plain digits only, so signs, blanks and separators fail.
            // The range check rejects 0 and anything above 65535.
            if (!int.TryParse(portNummer, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535)
            {
                _errors.Add(-1, null, "ErrorProxyPort");
                return false;
            }
            // The name is trimmed and lower-cased, so portName " HTTPS " with "8443" sets
            // https.proxy.port to 8443.
            return _ericLib.EinstellungSetzen(portName.Trim().ToLowerInvariant() + ".proxy.port", port.ToString());
        }

        public bool ErmittleProxyPort(string portName, ref string portNummer)
        {
            TraceLog.Debug(string.Format("ErmittleProxyPort() portName: {0}", portName));
            if (string.IsNullOrWhiteSpace(portName))
            {
                _errors.Add(-1, null, "ErrorProxyParam");
                return false;
            }
            // The name is normalized exactly as in SetzeProxyPort, so both methods address the
            // same setting.
            return _ericLib.EinstellungLesen(portName.Trim().ToLowerInvariant() + ".proxy.port", ref portNummer);
        }

        /// <summary>
        /// Gibt vor dem Senden Proxy-Server und -Anmeldung als ERiC-Einstellungen weiter (ohne ProxyVerwenden leer).
        /// </summary>
        private bool ProxyEinstellen()
        {
            // Authentication counts only while the proxy itself is enabled.
            bool anmeldung = ProxyVerwenden && ProxyAuthentifizierungVerwenden;
            if (ProxyVerwenden && (string.IsNullOrEmpty(ProxyServer) || (anmeldung && string.IsNullOrEmpty(ProxyAnwender))))
            {
                _errors.Add(-1, null, "ErrorProxyParam");
                return false;
            }
            // All three settings are written on every call, empty when unused, so a host or login
            // from an earlier call is overwritten. The && chain stops at the first failed write.
            return _ericLib.EinstellungSetzen("http.proxy.host", ProxyVerwenden ? ProxyServer : string.Empty)
                && _ericLib.EinstellungSetzen("http.proxy.username", anmeldung ? ProxyAnwender : string.Empty)
                && _ericLib.EinstellungSetzen("http.proxy.password", anmeldung ? ProxyAnwenderKennwort ?? string.Empty : string.Empty);
        }

        /// <summary>
        /// Beendet ERiC (der naechste Aufruf initialisiert neu) und gibt die Signaturkarten-Bibliothek frei.
        /// </summary>
        public bool ElsterBibliothekenFreigeben()
        {
            TraceLog.Debug("ElsterBibliothekenFreigeben()");
            // The certificate handle is released before ERiC shuts down. ERiC and the card library
            // are freed in separate statements, so one failure does not skip the other.
            VerbindungZumZertifikatTrennen();
            bool eric = _ericLib.Beenden();
            // Only a card-library failure adds ErrorFreeELSTERLibrary. ERiC's result affects just
            // the return value.
            bool signatur = _signatur.FreeLib();
            if (!signatur)
            {
                _errors.Add(-1, null, "ErrorFreeELSTERLibrary");
            }
            return eric && signatur;
        }
        #endregion

        #region Methoden
        /// <summary>
        /// Erzeugt ueber ERiC den TransferHeader zu den Nutzdaten in xml.
        /// </summary>
        public bool EricCreateTH(string xml, string verfahren, string datenArt, string vorgang, string testmerker,
            string herstellerId, string datenLieferant, string versionClient, string publicKey, ref string xmlString)
        {
            TraceLog.Debug(string.Format("EricCreateTH() verfahren: {0}, datenArt: {1}, vorgang: {2}", verfahren, datenArt, vorgang));
            // Pure pass-through to ERiC; the header comes back in xmlString.
            return _ericLib.CreateTH(xml, verfahren, datenArt, vorgang, testmerker, herstellerId, datenLieferant, versionClient, publicKey, ref xmlString);
        }

        /// <summary>
        /// Schreibt das Elster-Dokument der gesetzten Steuerart nach DatenXML.
        /// </summary>
        public bool ErzeugeDatenXML()
        {
            bool returnValue = false;
            string xmlString = null;

            // Cleared first, so a failed run never leaves an earlier document in DatenXML.
            DatenXML = string.Empty;
            switch (_steuerart)
            {
                // Returns before the final trace.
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
                    // When the current writer yields nothing and its tax year is 2009, 2010 or
                    // 2011, the older writer is tried. Other years stay empty and end in
                    // ErrorDataXMLEmpty.
                    if (lstb.CreateXML())
                    {
                        xmlString = lstb.XMLString;
                    }
                    else if (new[] { "2009", "2010", "2011" }.Contains(lstb.GetTaxYear()))
                    {
                        // kein Schreiber fuer das Jahr: Lohnsteuerbescheinigung 2009 bis 2011
                        LStB_2009_2011 lstbAlt = new LStB_2009_2011();
                        lstbAlt.Elster = this;
                        // The year comes from the current writer, so the older writer builds the
                        // same year.
                        lstbAlt.TaxYear = lstb.GetTaxYear();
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
                    // Uses the ProtokollAnforderung of the first Nutzdatenblock in enumeration
                    // order. Without any block, the fresh empty instance above is used.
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

            // A failing writer and an empty result both end here with ErrorDataXMLEmpty.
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
            // DatenXML is checked as it stands, so ErzeugeDatenXML or the caller must fill it
            // first.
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
            // A protocol path is built only when ErzeugeProtokoll is set. A missing folder or file
            // name aborts before anything is sent.
            if (ErzeugeProtokoll)
            {
                protokoll = GetProtokollDatei();
                if (protokoll == null)
                {
                    return false;
                }
            }

            // The proxy settings go to ERiC first. The current certificate handle (0 when none is
            // open) and ZertifikatsPasswort go with the data.
            if (ProxyEinstellen() && _ericLib.Senden(DatenXML, protokoll, ref serverXml, _zertifikatHandle, ZertifikatsPasswort))
            {
                ServerXML = serverXml;
                // Recorded only after ERiC reports success and before parsing, so
                // Zeitueberschreitung counts from this send even if parsing the reply fails.
                _letztesSenden = DateTime.Now;
                // Senden returns the parse result, while ServerXML keeps the raw reply either way.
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

            // A preview is offered only for these types. All others, Keine included, end with
            // ErrorPrintTaxType.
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

            // The PDF uses the same ProtokollPfad and ProtokollDateiName as the send protocol.
            string pdfDatei = GetProtokollDatei();
            if (pdfDatei != null && _ericLib.Drucken(DatenXML, pdfDatei))
            {
                returnValue = true;
                if (DruckvorschauAnzeigen)
                {
                    // When the viewer is requested, the result depends on whether a viewer was
                    // found and started.
                    returnValue = ZeigePdf(pdfDatei);
                }
            }
            return returnValue;
        }

        private string GetProtokollDatei()
        {
            // The folder must already exist; the file name is only checked for being non-empty.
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
                // A missing DLL or entry point is caught and treated as "no viewer found", with
                // its message kept for the trace.
                found = Shell32.FindExecutable(pdfDatei, ref executable, ref error);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                error = ex.Message;
            }

            if (found)
            {
                // The path is quoted so that a folder with spaces reaches the viewer as one
                // argument.
                Process.Start(executable, "\"" + pdfDatei + "\"");
            }
            else
            {
                // A failed lookup is traced with its message and reported as
                // ErrorPDFViewerNotExist.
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
            // The parser must match the writer chosen in ErzeugeDatenXML. The three
            // data-collection types split into Lohn2_Parser_v3 for Anfrage and
            // Empfangsbestaetigung and Otto_Parser for Abholen.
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
            // Keine ends here with false and no entry in Errors.
            return false;
        }

        #region Schnittstellen-Jobs
        /// <summary>
        /// Indexed by the first two AGS digits minus one: 01 gives SH, 08 gives BW, 09 gives BY and
        /// 16 gives TH.
        /// </summary>
        private static readonly string[] Laenderkuerzel = { "SH", "HH", "NI", "HB", "NW", "HE", "RP", "BW", "BY", "SL", "BE", "BB", "MV", "SN", "ST", "TH" };
        /// <summary>
        /// Lock and counter are static, so tickets stay unique and ascending across all ElsterLib
        /// instances in the process.
        /// </summary>
        private static readonly object TicketSperre = new object();
        private static long _letztesTicket;
        /// <summary>
        /// Null until the first successful Senden.
        /// </summary>
        private DateTime? _letztesSenden;

        /// <summary>
        /// Fuehrt die hinzugefuegten Dateien zusammen (mit der Lizenzpruefung in Dateien).
        /// </summary>
        public bool Zusammenfuehren()
        {
            // Goes through the Dateien getter, so the back-reference is set before merging.
            return Dateien.Zusammenfuehren();
        }

        /// <summary>
        /// Bildet die eTIN aus Nachname, Vorname und Geburtstag (dd.MM.yyyy oder yyyy-MM-dd) nach ETIN.
        /// </summary>
        public bool ErzeugeETIN(string nachname, string vorname, string geburtstag)
        {
            DateTime datum;
            // Each part is either four letters or empty. The length check therefore fails unless
            // both names contain at least one letter A-Z after normalization.
            string name = ETINNamensteil(nachname) + ETINNamensteil(vorname);
            // Only these two exact formats with invariant culture are accepted, so a day or month
            // without a leading zero, or a time part, fails.
            if (name.Length != 8 || !DateTime.TryParseExact((geburtstag ?? string.Empty).Trim(), new[] { "dd.MM.yyyy", "yyyy-MM-dd" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out datum))
            {
                _errors.Add(-1, null, "ErrorETINCreate");
                return false;
            }

            // Eight name letters, a two-digit year, the month as a letter (1 is A, 3 is C, 12 is
            // L) and a two-digit day make 13 characters.
            string etin = name + datum.ToString("yy", CultureInfo.InvariantCulture) + (char)('A' + datum.Month - 1) + datum.ToString("dd", CultureInfo.InvariantCulture);
            int[] ungerade = { 1, 0, 5, 7, 9, 13, 15, 17, 19, 21, 2, 4, 18, 20, 11, 3, 6, 8, 12, 14, 16, 10, 22, 25, 24, 23 };
            int summe = 0;
            for (int i = 0; i < etin.Length; i++)
            {
                // Digits count 0-9 and letters 0-25. Characters at even positions (0-based) go
                // through the ungerade table, the others add their plain value, and the sum modulo
                // 26 picks the check letter.
                int wert = char.IsDigit(etin[i]) ? etin[i] - '0' : etin[i] - 'A';
                summe += i % 2 == 0 ? ungerade[wert] : wert;
            }
            // The check letter becomes the 14th character. ETIN changes only on success, so after
            // a failure it keeps its old value.
            ETIN = etin + (char)('A' + summe % 26);
            TraceLog.Debug(string.Format("ErzeugeETIN() etin: {0}", ETIN));
            return true;
        }

        /// <summary>
        /// Vier Buchstaben eines Namens fuer die eTIN: Konsonanten, dann Vokale von hinten, dann X; leer ohne Buchstaben.
        /// </summary>
        private static string ETINNamensteil(string name)
        {
            // ß and the umlauts are spelled out and SCH becomes Y before filtering. FormD splits
            // other accented letters so their base letter survives and the mark is dropped by the
            // A-Z filter.
            string text = (name ?? string.Empty).Replace("ß", "ss").ToUpperInvariant().Replace("Ä", "AE").Replace("Ö", "OE").Replace("Ü", "UE").Replace("SCH", "Y");
            char[] buchstaben = text.Normalize(NormalizationForm.FormD).Where(c => c >= 'A' && c <= 'Z').ToArray();
            if (buchstaben.Length == 0)
            {
                return string.Empty;
            }
            // MUELLER gives consonants MLLR, so no vowel is needed. EVA gives V plus its vowels in
            // reverse order, AE, and becomes VAEX after padding.
            string konsonanten = new string(buchstaben.Where(c => "AEIOU".IndexOf(c) < 0).ToArray());
            string vokale = new string(buchstaben.Where(c => "AEIOU".IndexOf(c) >= 0).Reverse().ToArray());
            // Padding with X covers short names: O gives OXXX.
            return (konsonanten + vokale + "XXXX").Substring(0, 4);
        }

        /// <summary>
        /// Ermittelt den Amtlichen Gemeindeschluessel zu PLZ (und Ort) aus AGS.txt.
        /// </summary>
        public bool ErmittleAGS(string plz, string stadt, ref string ags)
        {
            string gefunden = SucheAGS(plz, stadt);
            // On a miss the ref value stays as the caller passed it.
            ags = gefunden ?? ags;
            return gefunden != null;
        }

        /// <summary>
        /// Ermittelt das Bundeslandskuerzel (z. B. BW) aus den ersten beiden Stellen des AGS.
        /// </summary>
        public bool ErmittleBundeslandskuerzel(string plz, string ort, ref string bundeslandskuerzel)
        {
            string ags = SucheAGS(plz, ort);
            // SucheAGS returns only codes starting 01 to 16, so the index stays inside
            // Laenderkuerzel. An AGS starting 09 yields BY.
            bundeslandskuerzel = ags != null ? Laenderkuerzel[int.Parse(ags.Substring(0, 2)) - 1] : bundeslandskuerzel;
            return ags != null;
        }

        private string SucheAGS(string plz, string ort)
        {
            // The file is read in full on every call, and the first matching line wins.
            string datei = Path.Combine(AssemblyPath, "AGS.txt");
            if (!File.Exists(datei))
            {
                _errors.Add(-1, null, "ErrorAGSFileNoExist");
                return null;
            }

            foreach (string zeile in File.ReadAllLines(datei, Encoding.UTF8))
            {
                string[] teile = zeile.Split(';');
                // Expected line format is PLZ;Ort;AGS. Lines starting with # or without exactly
                // three fields are skipped. An empty ort matches the first line with that PLZ;
                // otherwise ort must be a case-insensitive prefix of the place. The AGS must be
                // eight digits beginning 01 to 16.
                if (!zeile.StartsWith("#") && teile.Length == 3 && teile[0].Trim() == (plz ?? string.Empty).Trim()
                    && (string.IsNullOrWhiteSpace(ort) || teile[1].Trim().StartsWith(ort.Trim(), StringComparison.OrdinalIgnoreCase))
                    && Regex.IsMatch(teile[2].Trim(), "^(0[1-9]|1[0-6])[0-9]{6}$"))
                {
                    TraceLog.Debug(string.Format("SucheAGS() plz: {0}, ort: {1}, ags: {2}", plz, ort, teile[2].Trim()));
                    return teile[2].Trim();
                }
            }
            // A missing file and a missing match both add an error and return null.
            _errors.Add(-1, null, "ErrorAGSNotFound");
            return null;
        }

        /// <summary>
        /// Neues NutzdatenTicket (yyMMddHHmmss + laufende Nummer, 15 Stellen), je Prozess eindeutig und aufsteigend.
        /// </summary>
        public bool ErzeugeNutzdatenTicket(ref string nuzdatenTicket)
        {
            try
            {
                lock (TicketSperre)
                {
                    // The 12-digit timestamp times 1000 gives 15 digits, ending in three zeros
                    // that act as a counter. If a ticket at or beyond that value was already
                    // issued, the last ticket plus one is used. Two calls within one second thus
                    // get S000 and S001, and a clock set back never repeats a number.
                    _letztesTicket = Math.Max(long.Parse(DateTime.Now.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture)) * 1000, _letztesTicket + 1);
                    // D15 pads with leading zeros to exactly 15 digits.
                    nuzdatenTicket = _letztesTicket.ToString("D15", CultureInfo.InvariantCulture);
                }
                return true;
            }
            catch (Exception ex)
            {
                TraceLog.Debug(string.Format("ErzeugeNutzdatenTicket() {0}", ex.Message));
                _errors.Add(-1, null, "ErrorNDTicketCreate");
                return false;
            }
        }

        /// <summary>
        /// Schreibt die ZM-Zeilen als CSV-Datei des BZSt nach ZMDateiPfad/ZMDateiName (DatenXML mit ZM-Daten wird zuvor gelesen).
        /// </summary>
        public bool ErzeugeZMDatei()
        {
            // Reset first, so a failed run never reports a file type.
            ZMDateityp = ZMDateitypen.Keine;
            if (string.IsNullOrEmpty(ZMDateiPfad) || string.IsNullOrEmpty(ZMDateiName) || !Directory.Exists(ZMDateiPfad))
            {
                _errors.Add(-1, null, "ErrorPathNotExist");
                return false;
            }

            try
            {
                // When DatenXML holds ZM rows, it replaces the current NutzdatenBloecke. Otherwise
                // the rows already in the model are written.
                if (DatenXML != null && DatenXML.Contains("zm-zeilen"))
                {
                    _datenteil.NutzdatenBloecke.Clear();
                    new ZusammenfassendeMeldungParser { Elster = this }.Parse(DatenXML);
                }

                // CSV header lines; each data row follows with CRLF.
                StringBuilder csv = new StringBuilder("#v1.0\r\n#ve0.1\r\nLänderkennzeichen,USt-IdNr.,Betrag (EUR),Art der Leistung\r\n");
                bool widerruf = false;
                int zeilen = 0;
                foreach (var nutzdatenBlock in _datenteil.NutzdatenBloecke)
                {
                    string ustId = FeldWert(nutzdatenBlock.Value.NutzdatenHeader.Felder, "UStId_DE", 1);
                    // The German VAT ID in the block header is optional, but when present it must
                    // be exactly nine digits.
                    if (!string.IsNullOrEmpty(ustId) && !Regex.IsMatch(ustId, "^[0-9]{9}$"))
                    {
                        _errors.Add(-1, null, "ErrorELMA5DataNumberWrong");
                        return false;
                    }

                    var meldungen = nutzdatenBlock.Value.Nutzdaten.ZusammenfassendeMeldungen.GetValuesEnumerator();
                    while (meldungen.MoveNext())
                    {
                        Felder felder = ((ZusammenfassendeMeldung)meldungen.Current).Felder;
                        string widerrufWert = FeldWert(felder, "Widerruf", 1);
                        // One report with a Widerruf other than empty or 0 marks the whole file as
                        // ZMAW.
                        widerruf |= !string.IsNullOrEmpty(widerrufWert) && widerrufWert != "0";
                        // Row index i starts at 1 and runs while any of the four fields exists at
                        // i. A row missing a field, or with an invalid one, aborts the whole file.
                        for (int i = 1; new[] { "Laenderkz_EG", "UStId_EG", "Betrag", "Umsatzart" }.Any(k => felder.ExistItem(k, i)); i++)
                        {
                            string land = FeldWert(felder, "Laenderkz_EG", i), id = FeldWert(felder, "UStId_EG", i), art = ZMArt(FeldWert(felder, "Umsatzart", i));
                            decimal betrag;
                            // Betrag accepts a comma or point as the decimal mark and a leading
                            // sign, but no thousands separator.
                            if (string.IsNullOrEmpty(land) || string.IsNullOrEmpty(id) || art == null || !decimal.TryParse((FeldWert(felder, "Betrag", i) ?? string.Empty).Replace(',', '.'),
                                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out betrag))
                            {
                                _errors.Add(-1, null, "ErrorZMProductLine");
                                return false;
                            }
                            // The amount is truncated to whole euros, so 1234,56 becomes 1234.
                            csv.AppendFormat(CultureInfo.InvariantCulture, "{0},{1},{2},{3}\r\n", land.Trim(), id.Trim(), decimal.Truncate(betrag), art);
                            zeilen++;
                        }
                    }
                }

                // With no row at all, no file is written.
                if (zeilen == 0)
                {
                    _errors.Add(-1, null, "ErrorZMA");
                    return false;
                }
                // Written as UTF-8 without a BOM, replacing any existing file of that name.
                File.WriteAllText(Path.Combine(ZMDateiPfad, ZMDateiName), csv.ToString(), new UTF8Encoding(false));
                ZMDateityp = widerruf ? ZMDateitypen.ZMAW : ZMDateitypen.ZMA;
                TraceLog.Debug(string.Format("ErzeugeZMDatei() zeilen: {0}, typ: {1}", zeilen, ZMDateityp));
                return true;
            }
            catch (Exception ex) when (ex is XmlException || ex is FormatException || ex is ArgumentException || ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only XML, format, argument and I/O exceptions are caught here; any other
                // exception reaches the caller.
                _errors.Add(ex);
                return false;
            }
        }

        private static string FeldWert(Felder felder, string name, int index)
        {
            // Returns null when the field does not exist at that index.
            return felder.ExistItem(name, index) ? felder[name, index].Wert : null;
        }

        /// <summary>
        /// Art der Leistung L, D oder S (1, 2, 3 oder der erste Buchstabe der Umsatzart); null bei anderer Art.
        /// </summary>
        private static string ZMArt(string umsatzart)
        {
            string art = (umsatzart ?? string.Empty).Trim().ToUpperInvariant();
            if (art.Length == 1 && "123".Contains(art))
            {
                // Digits map by position: 1 to L, 2 to D, 3 to S.
                art = "LDS"["123".IndexOf(art, StringComparison.Ordinal)].ToString();
            }
            // Otherwise the first letter decides, so LIEFERUNG gives L and X gives null.
            return art.Length > 0 && "LDS".IndexOf(art[0]) >= 0 ? art.Substring(0, 1) : null;
        }

        public bool ErmittleSignaturkarten()
        {
            return Signatur.Karten.GetSignatureCards();
        }

        public bool ErmittleSignurkarten()
        {
            return ErmittleSignaturkarten();
        }

        public bool ErmittleSignatursticks()
        {
            return Signatur.Sicherheitssticks.GetSignatureSticks();
        }

        public bool ErmittleSignursticks()
        {
            return ErmittleSignatursticks();
        }

        public bool InternetVerbindungEingerichtet()
        {
            bool verfuegbar = NetworkStatus.IsAvailable;
            if (!verfuegbar)
            {
                _errors.Add(-1, null, "ErrorInternetConnectionFails");
            }
            return verfuegbar;
        }

        /// <summary>
        /// true, sobald seit dem letzten erfolgreichen Senden mehr als zeitdifferenz Sekunden vergangen sind.
        /// </summary>
        public bool Zeitueberschreitung(int zeitdifferenz)
        {
            // False before the first successful Senden. With zeitdifferenz 300 it turns true only
            // once more than 300 seconds have passed.
            return _letztesSenden.HasValue && (DateTime.Now - _letztesSenden.Value).TotalSeconds > zeitdifferenz;
        }

        /// <summary>
        /// Holt die Datendateien (Datei in Einstellungen.xml, sonst AGS.txt) vom Aktualisierungsserver in den Ordner der Bibliothek.
        /// </summary>
        public bool Dateiaktualisierung()
        {
            string server = null;
            string[] dateien = { "AGS.txt" };
            try
            {
                XmlDocument einstellungen = new XmlDocument();
                einstellungen.Load(Path.Combine(AssemblyPath, "Einstellungen.xml"));
                // A missing or unreadable Einstellungen.xml is only traced. Without a server
                // address the method then fails with ErrorFileUpdateService.
                server = einstellungen.SelectSingleNode("/Einstellungen/Aktualisierungsserver")?.InnerText.Trim();
                string[] benannt = einstellungen.SelectNodes("/Einstellungen/Datei").Cast<XmlNode>().Select(n => n.InnerText.Trim()).Where(n => n.Length > 0).ToArray();
                // Datei entries replace the AGS.txt default only when at least one of them is
                // non-empty.
                dateien = benannt.Length > 0 ? benannt : dateien;
            }
            catch (Exception ex) when (ex is IOException || ex is XmlException || ex is UnauthorizedAccessException)
            {
                TraceLog.Debug(string.Format("Dateiaktualisierung() {0}", ex.Message));
            }
            if (string.IsNullOrEmpty(server))
            {
                _errors.Add(-1, null, "ErrorFileUpdateService");
                return false;
            }

            foreach (string datei in dateien)
            {
                // Each file downloads into its own temp file, which the finally block deletes.
                string temp = Path.GetTempFileName();
                try
                {
                    // Exactly one trailing slash is ensured, so a file name resolves under the
                    // server path instead of replacing its last segment.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(server.TrimEnd('/') + "/"), datei));
                    // Ten seconds each for the request and for stream reads.
                    request.Timeout = request.ReadWriteTimeout = 10000;
                    using (WebResponse response = request.GetResponse())
                    using (Stream quelle = response.GetResponseStream())
                    using (FileStream ziel = File.Create(temp))
                    {
                        quelle.CopyTo(ziel);
                    }
                    // An empty download aborts before copying, so that data file keeps its old
                    // content. Files already replaced earlier in the loop stay replaced.
                    if (new FileInfo(temp).Length == 0)
                    {
                        _errors.Add(-1, null, "ErrorFileUpdateDownload");
                        return false;
                    }
                    // Only the file-name part is used for the target, so every file lands directly
                    // in AssemblyPath.
                    File.Copy(temp, Path.Combine(AssemblyPath, Path.GetFileName(datei)), true);
                    TraceLog.Debug(string.Format("Dateiaktualisierung() {0} aktualisiert", datei));
                }
                catch (WebException ex)
                {
                    TraceLog.Debug(string.Format("Dateiaktualisierung() {0}: {1}", datei, ex.Message));
                    // HTTP status errors map to ErrorFileUpdateDownload, and connect, DNS and
                    // timeout failures to ErrorFileUpdateServerAnreachable. Anything else maps to
                    // ErrorFileUpdateUnknown.
                    _errors.Add(-1, null, ex.Status == WebExceptionStatus.ProtocolError ? "ErrorFileUpdateDownload"
                        : ex.Status == WebExceptionStatus.ConnectFailure || ex.Status == WebExceptionStatus.NameResolutionFailure || ex.Status == WebExceptionStatus.Timeout
                        ? "ErrorFileUpdateServerAnreachable" : "ErrorFileUpdateUnknown");
                    return false;
                }
                catch (Exception ex)
                {
                    TraceLog.Debug(string.Format("Dateiaktualisierung() {0}: {1}", datei, ex.Message));
                    _errors.Add(-1, null, "ErrorFileUpdateUnknown");
                    return false;
                }
                finally
                {
                    // Runs on every path, including the early returns inside the loop.
                    File.Delete(temp);
                }
            }
            return true;
        }
        #endregion
        #endregion
    }
}
