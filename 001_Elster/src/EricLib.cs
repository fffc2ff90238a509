/*
 * Wraps the native ericapi library behind bool-returning methods that record failures in
 * Elster.Errors. Every public operation except Beenden goes through Aufrufen. Aufrufen initialises
 * ERiC on demand and sends Elster.EricLogLevel as log.level when it differs from the last value
 * sent. It then hands the call a fresh return buffer, decodes and frees it, and copies new
 * eric.log lines into Elster.EricLogs. Pruefen, Senden and Drucken share Bearbeiten, which builds
 * native print and crypto parameter blocks, derives the data type version from the document and
 * turns rule-check results into errors through Pruefergebnis. Initialisation state is static, so
 * all instances share one ERiC session.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Wrapper der ERiC-Schnittstelle (ericapi): Finanzaemter, TransferHeader, Pruefen, Senden und Drucken,
    /// Steuernummern, Zertifikat-Handles, Transportschluessel und Einstellungen. Mit Elster.Logging kommen die
    /// eric.log-Zeilen jedes Aufrufs nach Elster.EricLogs; Elster.EricLogLevel geht als log.level an ERiC.
    /// </summary>
    [ComVisible(false)]
    public class EricLib
    {
        /// <summary>
        /// Processing flags for EricBearbeiteVorgang; they are combined with | and tested with
        /// &amp;, as in Senden and Bearbeiten.
        /// </summary>
        private const uint ERIC_VALIDIERE = 2;
        private const uint ERIC_SENDE = 4;
        private const uint ERIC_DRUCKE = 32;
        /// <summary>
        /// Returned by Aufrufen instead of an ERiC code when the library or an entry point cannot
        /// be loaded; callers compare against it to return early or to skip adding a second error.
        /// </summary>
        private const int ERIC_NICHT_GELADEN = -1;

        /// <summary>
        /// Sequential layout mirrors the native print parameter block; PdfName and FussText are raw
        /// pointers, so Bearbeiten allocates the PDF name with Utf8Kopie and frees it itself, while
        /// FussText stays zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct EricDruckParameter
        {
            public uint Version;
            public uint Vorschau;
            public uint ErsteSeite;
            public uint DuplexDruck;
            public IntPtr PdfName;
            public IntPtr FussText;
        }

        /// <summary>
        /// Pin is marshalled as a UTF-8 pointer; once the struct is copied to unmanaged memory with
        /// StructureToPtr, that string needs DestroyStructure before the block is freed, as
        /// Bearbeiten does.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct EricVerschluesselungsParameter
        {
            public uint Version;
            public uint ZertifikatHandle;
            [MarshalAs(UnmanagedType.LPUTF8Str)] public string Pin;
        }

        /// <summary>
        /// Passed by ref to EricCreateKey; all name strings are marshalled as UTF-8 and are null
        /// when Elster is unset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct EricZertifikatParameter
        {
            public uint Version;
            [MarshalAs(UnmanagedType.LPUTF8Str)] public string Name, Land, Ort, Adresse, EMail, Organisation, Abteilung, Beschreibung;
        }

        /// <summary>
        /// P/Invoke resolves ericapi on first use, so a missing library or export surfaces as
        /// DllNotFoundException or EntryPointNotFoundException at the call site, which Aufrufen
        /// catches.
        /// </summary>
        [DllImport("ericapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EricInitialisiere([MarshalAs(UnmanagedType.LPUTF8Str)] string pluginPfad, [MarshalAs(UnmanagedType.LPUTF8Str)] string logPfad);

        [DllImport("ericapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EricBeende();

        [DllImport("ericapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr EricRueckgabepufferErzeugen();

        [DllImport("ericapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr EricRueckgabepufferInhalt(IntPtr puffer);

        [DllImport("ericapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint EricRueckgabepufferLaenge(IntPtr puffer);

        [DllImport("ericapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EricRueckgabepufferFreigeben(IntPtr puffer);

        [DllImport("ericapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EricHoleFehlerText(int code, IntPtr puffer);

        [DllImport("ericapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EricHoleFinanzaemter([MarshalAs(UnmanagedType.LPUTF8Str)] string landesnummer, IntPtr puffer);

        [DllImport("ericapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EricHoleFinanzamtsdaten([MarshalAs(UnmanagedType.LPUTF8Str)] string bufaNr, IntPtr puffer);

        [DllImport("ericapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EricCreateTH([MarshalAs(UnmanagedType.LPUTF8Str)] string xml, [MarshalAs(UnmanagedType.LPUTF8Str)] string verfahren,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string datenart, [MarshalAs(UnmanagedType.LPUTF8Str)] string vorgang,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string testmerker, [MarshalAs(UnmanagedType.LPUTF8Str)] string herstellerId,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string datenLieferant, [MarshalAs(UnmanagedType.LPUTF8Str)] string versionClient,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string publicKey, IntPtr puffer);

        [DllImport("ericapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EricBearbeiteVorgang([MarshalAs(UnmanagedType.LPUTF8Str)] string datenpuffer,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string datenartVersion, uint bearbeitungsFlags, IntPtr druckParameter,
            IntPtr cryptoParameter, ref uint transferHandle, IntPtr rueckgabePuffer, IntPtr serverantwortPuffer);

        [DllImport("ericapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EricMakeElsterStnr([MarshalAs(UnmanagedType.LPUTF8Str)] string steuernrBescheid,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string bundesfinanzamtsnr, IntPtr puffer);

        [DllImport("ericapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EricPruefeSteuernummer([MarshalAs(UnmanagedType.LPUTF8Str)] string steuernummer);

        [DllImport("ericapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EricGetHandleToCertificate(out uint handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string pfad);

        [DllImport("ericapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EricCloseHandleToCertificate(uint handle);

        [DllImport("ericapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EricCreateKey([MarshalAs(UnmanagedType.LPUTF8Str)] string pin, [MarshalAs(UnmanagedType.LPUTF8Str)] string pfad,
            ref EricZertifikatParameter zertifikatInfo);

        [DllImport("ericapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EricGetPublicKey(ref EricVerschluesselungsParameter cryptoParameter, IntPtr puffer);

        [DllImport("ericapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EricEinstellungSetzen([MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string wert);

        [DllImport("ericapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EricEinstellungLesen([MarshalAs(UnmanagedType.LPUTF8Str)] string name, IntPtr puffer);

        [DllImport("ericapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EricEinstellungZuruecksetzen([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

        [DllImport("ericapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern int EricEinstellungAlleZuruecksetzen();

        // ERiC ist prozessweit: Log-Pfad der laufenden Initialisierung (null = nicht initialisiert)
        private static string _logPfad;

        // zuletzt an ERiC gegebenes log.level (null = neu uebergeben)
        private static string _logStufe;

        static EricLib()
        {
            // Ends ERiC at process exit only when an initialisation succeeded and was not undone
            // by Beenden, since _logPfad is null otherwise.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { if (_logPfad != null) EricBeende(); };
        }

        /// <summary>
        /// Optional: when null, errors, log lines and the log level are not handled, and CreateKey
        /// sends no name data.
        /// </summary>
        public ElsterLib Elster { get; set; }

        /// <summary>
        /// Chooses the log folder in LogPfad; changing it makes the next call end ERiC and
        /// initialise it again with the new folder.
        /// </summary>
        public bool IsEnvironmentAzure { get; set; }

        /// <summary>
        /// Holt je Finanzamt-Landesnummer (ausser "0") die Liste der Finanzaemter nach xmlString[0], [1], ...
        /// </summary>
        public bool GetTaxOffice(string[] infoType, ref string[] xmlString)
        {
            bool lReturn = false;
            if (infoType == null || xmlString == null)
            {
                Fehler("ErrorParam");
                return false;
            }
            // Slots are filled in order without gaps, skipping empty or "0" numbers and failed
            // lookups. Example: with xmlString of length 3 and three valid numbers, only slots 0
            // and 1 are filled; with length 0 or 1 nothing is fetched and ErrorMissingTaxOffice is
            // added.
            int platz = 0;
            foreach (string landesnummer in infoType)
            {
                // mindestens ein Platz bleibt leer: der Aufrufer liest bis zum ersten leeren Eintrag
                if (string.IsNullOrEmpty(landesnummer) || landesnummer == "0" || platz >= xmlString.Length - 1)
                {
                    continue;
                }
                string liste;
                int code = Aufrufen("EricHoleFinanzaemter", p => EricHoleFinanzaemter(landesnummer, p), out liste);
                // A missing library aborts the whole loop, and Aufrufen has already added
                // ErrorLoadELSTERLibrary; other failing codes only skip this number.
                if (code == ERIC_NICHT_GELADEN)
                {
                    return false;
                }
                if (code == 0 && !string.IsNullOrEmpty(liste))
                {
                    xmlString[platz++] = liste;
                    lReturn = true;
                }
            }
            if (!lReturn)
            {
                Fehler("ErrorMissingTaxOffice");
            }
            return lReturn;
        }

        /// <summary>
        /// Holt die Daten des Finanzamts mit der Bundesfinanzamtsnummer taxOffice.
        /// </summary>
        public bool GetTaxOfficeData(ref string taxOffice, ref string taxOfficeData)
        {
            if (string.IsNullOrEmpty(taxOffice))
            {
                Fehler("ErrorParam");
                return false;
            }
            // Surrounding whitespace is removed before the number goes to ERiC; taxOffice itself
            // is not changed, and taxOfficeData keeps its value on failure.
            string bufaNr = taxOffice.Trim();
            string daten;
            int code = Aufrufen("EricHoleFinanzamtsdaten", p => EricHoleFinanzamtsdaten(bufaNr, p), out daten);
            if (code == 0 && !string.IsNullOrEmpty(daten))
            {
                taxOfficeData = daten;
                return true;
            }
            // When the library is missing, Aufrufen has already recorded ErrorLoadELSTERLibrary,
            // so the missing-data error is added only for other failures.
            if (code != ERIC_NICHT_GELADEN)
            {
                Fehler("ErrorMissingTaxOfficeData");
            }
            return false;
        }

        /// <summary>
        /// Laesst ERiC den TransferHeader des Dokuments xml erzeugen; xmlString erhaelt das ganze Dokument.
        /// </summary>
        public bool CreateTH(string xml, string verfahren, string datenArt, string vorgang, string testmerker, string herstellerId,
            string datenLieferant, string versionClient, string publicKey, ref string xmlString)
        {
            if (string.IsNullOrEmpty(xml))
            {
                Fehler("ErrorXMLString");
                return false;
            }
            string dokument;
            int code = Aufrufen("EricCreateTH", p => EricCreateTH(xml, verfahren, datenArt, vorgang, testmerker, herstellerId,
                datenLieferant, versionClient, publicKey, p), out dokument);
            // A nonzero code is already in Elster.Errors via Aufrufen; a zero code with an empty
            // buffer returns false without adding an error.
            if (code == 0 && !string.IsNullOrEmpty(dokument))
            {
                xmlString = dokument;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Prueft das Dokument; die Fehler der Pruefung stehen danach in Elster.Errors.
        /// </summary>
        public bool Pruefen(string xml)
        {
            // Validation only: no print block, no server buffer, and serverXml stays unused.
            string serverXml = null;
            return Bearbeiten(xml, ERIC_VALIDIERE, null, ref serverXml);
        }

        /// <summary>
        /// Sendet das Dokument; die Serverantwort steht in serverXml, das Protokoll optional als PDF in protokollPdf.
        /// </summary>
        public bool Senden(string xml, string protokollPdf, ref string serverXml, uint zertifikatHandle = 0, string pin = null)
        {
            // Example: a non-empty protokollPdf gives VALIDIERE | SENDE | DRUCKE, and because
            // SENDE is set, Bearbeiten puts 0 into Vorschau. Without a certificate handle no
            // crypto block is passed.
            uint flags = ERIC_VALIDIERE | ERIC_SENDE | (string.IsNullOrEmpty(protokollPdf) ? 0 : ERIC_DRUCKE);
            return Bearbeiten(xml, flags, protokollPdf, ref serverXml, zertifikatHandle, pin);
        }

        /// <summary>
        /// Druckt das Dokument als Vorschau in die PDF-Datei pdfPfad.
        /// </summary>
        public bool Drucken(string xml, string pdfPfad)
        {
            // Without a target file the call is refused before ERiC is touched; SENDE is not set,
            // so Bearbeiten puts 1 into Vorschau.
            if (string.IsNullOrEmpty(pdfPfad))
            {
                Fehler("ErrorParam");
                return false;
            }
            string serverXml = null;
            return Bearbeiten(xml, ERIC_VALIDIERE | ERIC_DRUCKE, pdfPfad, ref serverXml);
        }

        /// <summary>
        /// ELSTER-Steuernummer aus Bundesfinanzamtsnummer und Steuernummer des Bescheids.
        /// </summary>
        public bool MakeElsterStnr(string bufaNr, string steuerNr, ref string elsterSteuerNr)
        {
            string ergebnis;
            // The native function takes the Bescheid number first and the Bundesfinanzamtsnummer
            // second, hence the swapped order; elsterSteuerNr is overwritten only on success.
            bool ok = Aufrufen("EricMakeElsterStnr", p => EricMakeElsterStnr(steuerNr, bufaNr, p), out ergebnis) == 0;
            elsterSteuerNr = ok ? ergebnis : elsterSteuerNr;
            return ok;
        }

        public bool PruefeSteuernummer(string steuernummer)
        {
            // The check produces no output, so the return buffer Aufrufen creates is ignored; only
            // code 0 counts as valid, and a nonzero ERiC code is also recorded by Aufrufen.
            return Aufrufen("EricPruefeSteuernummer", p => EricPruefeSteuernummer(steuernummer), out _) == 0;
        }

        /// <summary>
        /// Oeffnet ein Zertifikat-Handle fuer pfad (PKCS#12-Datei, Kartenleser/Stick oder Schluesselordner).
        /// </summary>
        public bool ZertifikatOeffnen(string pfad, ref uint handle)
        {
            uint neu = 0;
            bool ok = Aufrufen("EricGetHandleToCertificate", p => EricGetHandleToCertificate(out neu, pfad), out _) == 0;
            // On failure the caller's handle is set to 0, the value Bearbeiten treats as no
            // certificate.
            handle = ok ? neu : 0;
            return ok;
        }

        public bool ZertifikatSchliessen(uint handle)
        {
            return Aufrufen("EricCloseHandleToCertificate", p => EricCloseHandleToCertificate(handle), out _) == 0;
        }

        /// <summary>
        /// Laesst ERiC das Schluesselpaar im Ordner pfad erzeugen (Namensangaben aus Elster.TransportSchluessel...).
        /// </summary>
        public bool CreateKey(string pfad, string pin)
        {
            // With Elster null every name field is null and only Version is set.
            EricZertifikatParameter info = new EricZertifikatParameter
            {
                Version = 1, Name = Elster?.TransportSchluesselName, Land = Elster?.TransportSchluesselLand, Ort = Elster?.TransportSchluesselOrt,
                Adresse = Elster?.TransportSchluesselAdresse, EMail = Elster?.TransportSchluesselEMail, Organisation = Elster?.TransportSchluesselOrganisation,
                Abteilung = Elster?.TransportSchluesselAbteilung, Beschreibung = Elster?.TransportSchluesselBeschreibung
            };
            return Aufrufen("EricCreateKey", p => EricCreateKey(pin, pfad, ref info), out _) == 0;
        }

        /// <summary>
        /// Oeffentlicher Schluessel (Base64) des mit CreateKey im Ordner pfad erzeugten Schluessels.
        /// </summary>
        public bool PublicKey(string pfad, string pin, ref string schluessel)
        {
            uint handle = 0;
            string ergebnis = null;
            // The key is read through a temporary certificate handle, which is closed after
            // EricGetPublicKey whether that succeeded or not; schluessel keeps its value on
            // failure.
            if (!ZertifikatOeffnen(pfad, ref handle))
            {
                return false;
            }
            EricVerschluesselungsParameter parameter = new EricVerschluesselungsParameter { Version = 2, ZertifikatHandle = handle, Pin = pin };
            bool ok = Aufrufen("EricGetPublicKey", p => EricGetPublicKey(ref parameter, p), out ergebnis) == 0;
            ZertifikatSchliessen(handle);
            schluessel = ok ? ergebnis : schluessel;
            return ok;
        }

        public bool EinstellungSetzen(string name, string wert)
        {
            return Einstellung("EricEinstellungSetzen", name, () => EricEinstellungSetzen(name, wert));
        }

        public bool EinstellungLesen(string name, ref string wert)
        {
            string ergebnis;
            bool ok = Aufrufen("EricEinstellungLesen", p => EricEinstellungLesen(name, p), out ergebnis) == 0;
            // wert keeps its previous value when the read fails.
            wert = ok ? ergebnis : wert;
            return ok;
        }

        public bool EinstellungZuruecksetzen(string name)
        {
            return Einstellung("EricEinstellungZuruecksetzen", name, () => EricEinstellungZuruecksetzen(name));
        }

        public bool EinstellungAlleZuruecksetzen()
        {
            return Einstellung("EricEinstellungAlleZuruecksetzen", null, EricEinstellungAlleZuruecksetzen);
        }

        /// <summary>
        /// Beendet ERiC und vergisst Initialisierung und Einstellungen (wie nach dem Entladen); der naechste Aufruf initialisiert neu.
        /// </summary>
        public bool Beenden()
        {
            // Never initialised, or already ended: there is nothing to do and no error is added.
            if (_logPfad == null)
            {
                return true;
            }
            // The length is taken first so that the lines ERiC writes while resetting and ending
            // reach Elster.EricLogs.
            long anfang = LogLaenge();
            EricEinstellungAlleZuruecksetzen();
            int code = EricBeende();
            TraceLog.Debug($"EricBeende() rc: {code}");
            // Cleared even when EricBeende fails, so the next Aufrufen initialises again instead
            // of reusing the session.
            _logPfad = _logStufe = null;
            LogUebernehmen(anfang);
            if (code != 0)
            {
                Fehler("ErrorFreeELSTERLibrary");
            }
            return code == 0;
        }

        #region private Methoden

        private bool Einstellung(string funktion, string name, Func<int> aufruf)
        {
            bool ok = Aufrufen(funktion, p => aufruf(), out _) == 0;
            // Resetting all settings or touching log.level makes _logStufe unknown, so the next
            // Aufrufen sends Elster.EricLogLevel again; a log.level written here therefore lasts
            // only until the next call when Elster is set.
            if (name == null || name == "log.level")
            {
                _logStufe = null;
            }
            return ok;
        }

        private string LogPfad()
        {
            // The temp path's trailing separator is trimmed; Initialisieren compares the result
            // with _logPfad to decide whether ERiC must be initialised again.
            return IsEnvironmentAzure ? Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar) : Path.GetDirectoryName(typeof(EricLib).Assembly.Location);
        }

        /// <summary>
        /// Laenge von eric.log vor einem Aufruf; -1 ohne Elster.Logging.
        /// </summary>
        private long LogLaenge()
        {
            FileInfo log = new FileInfo(Path.Combine(LogPfad(), "eric.log"));
            // Example: with logging on and eric.log at 1200 bytes this gives 1200, so
            // LogUebernehmen later reads only what was appended; logging on without a file gives
            // 0; logging off or Elster null gives -1, which LogUebernehmen ignores.
            return Elster?.Logging != true ? -1 : log.Exists ? log.Length : 0;
        }

        /// <summary>
        /// Uebernimmt die seit anfang nach eric.log geschriebenen Zeilen nach Elster.EricLogs.
        /// </summary>
        private void LogUebernehmen(long anfang)
        {
            string datei = Path.Combine(LogPfad(), "eric.log");
            if (anfang < 0 || !File.Exists(datei))
            {
                return;
            }
            // ReadWrite sharing lets the file be opened while another handle still has it open for
            // writing.
            using (FileStream stream = new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                // If the file is now shorter than anfang, reading starts at the beginning instead;
                // the reader has buffered nothing yet, so seeking the stream first is enough.
                stream.Seek(anfang <= stream.Length ? anfang : 0, SeekOrigin.Begin);
                for (string zeile = reader.ReadLine(); zeile != null; zeile = reader.ReadLine())
                {
                    // anfang is non-negative only when LogLaenge saw Elster with Logging true,
                    // which is why Elster is used here without a null check.
                    Elster.EricLogs.Add(zeile);
                }
            }
        }

        private void Fehler(string resourceId)
        {
            // Records code -1 with a resource id and no text; nothing is recorded when Elster is
            // null.
            Elster?.Errors.Add(-1, null, resourceId);
        }

        /// <summary>
        /// Initialisiert ERiC beim ersten Aufruf (neu, wenn sich der Log-Pfad geaendert hat).
        /// </summary>
        private int Initialisieren()
        {
            // The plug-in folder is always the assembly folder; only the log folder varies.
            string ordner = Path.GetDirectoryName(typeof(EricLib).Assembly.Location);
            string logPfad = LogPfad();
            // Example: a first call with IsEnvironmentAzure false initialises with the assembly
            // folder; after switching to true the temp path differs, so ERiC is ended and
            // initialised again.
            if (_logPfad == logPfad)
            {
                return 0;
            }
            if (_logPfad != null)
            {
                EricBeende();
            }
            int code = EricInitialisiere(ordner, logPfad);
            // A failed initialisation leaves _logPfad null so that the next call tries again;
            // _logStufe is reset either way so the level is sent anew.
            _logPfad = code == 0 ? logPfad : null;
            _logStufe = null;
            TraceLog.Debug($"EricInitialisiere() pluginPfad: {ordner}, logPfad: {logPfad}, rc: {code}");
            return code;
        }

        /// <summary>
        /// Ruft eine ERiC-Funktion mit Rueckgabepuffer auf. Liefert den ERiC-Code, ERIC_NICHT_GELADEN wenn ERiC fehlt.
        /// auswerten liefert die Anzahl der Pruefergebnisse; ein Fehlercode ohne Pruefergebnis kommt mit dem
        /// Fehlertext von ERiC nach Elster.Errors.
        /// </summary>
        private int Aufrufen(string funktion, Func<IntPtr, int> aufruf, out string ergebnis, Func<string, int> auswerten = null)
        {
            ergebnis = null;
            IntPtr puffer = IntPtr.Zero;
            long anfang = LogLaenge();
            try
            {
                int code = Initialisieren();
                // Null when Elster is null, which skips the log level.
                string stufe = Elster?.EricLogLevel.ToString().ToUpperInvariant();
                // log.level is sent only when it differs from the last value ERiC accepted; a
                // rejected setting leaves _logStufe unchanged, so it is retried on the next call.
                if (code == 0 && stufe != null && stufe != _logStufe && EricEinstellungSetzen("log.level", stufe) == 0)
                {
                    _logStufe = stufe;
                }
                if (code == 0)
                {
                    // The buffer is created only after a successful initialisation and is freed in
                    // finally even when the call throws.
                    puffer = EricRueckgabepufferErzeugen();
                    code = aufruf(puffer);
                    // Read even on a nonzero code, since auswerten parses the rule-check results
                    // from it.
                    ergebnis = PufferInhalt(puffer);
                }
                TraceLog.Debug($"{funktion}() rc: {code}");
                // A generic error is added only when no evaluator is given or the evaluator found
                // no rule-check results, and a failed initialisation is reported the same way.
                // Example: a validation failure with two FehlerRegelpruefung entries adds those
                // two entries and no generic text.
                if (code != 0 && (auswerten == null || auswerten(ergebnis) == 0))
                {
                    Elster?.Errors.Add(code, FehlerText(code), null);
                }
                return code;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                TraceLog.Debug($"{funktion}() ERiC nicht geladen: {ex.Message}");
                Fehler("ErrorLoadELSTERLibrary");
                return ERIC_NICHT_GELADEN;
            }
            finally
            {
                if (puffer != IntPtr.Zero)
                {
                    EricRueckgabepufferFreigeben(puffer);
                }
                // Runs for success, failure and load errors alike, so each call's eric.log lines
                // are collected.
                LogUebernehmen(anfang);
            }
        }

        /// <summary>
        /// EricBearbeiteVorgang: Pruefen, Senden und/oder Drucken; Pruefergebnisse nach Elster.Errors.
        /// </summary>
        private bool Bearbeiten(string xml, uint flags, string pdfPfad, ref string serverXml, uint zertifikatHandle = 0, string pin = null)
        {
            if (string.IsNullOrEmpty(xml))
            {
                Fehler("ErrorXMLString");
                return false;
            }
            // Empty when the document has no DatenArt or is not well-formed; it is still passed to
            // ERiC.
            string datenartVersion = DatenartVersion(xml);
            IntPtr server = IntPtr.Zero, druck = IntPtr.Zero, crypto = IntPtr.Zero;
            // Vorschau is 1 for printing without sending, as in Drucken, and 0 when sending.
            EricDruckParameter parameter = new EricDruckParameter { Version = 2, Vorschau = (flags & ERIC_SENDE) == 0 ? 1u : 0u };
            string rueckgabe, antwort = null;
            try
            {
                // The print block is built only when a PDF path is given; otherwise druck stays
                // zero and no PDF name is allocated.
                if (!string.IsNullOrEmpty(pdfPfad))
                {
                    parameter.PdfName = Utf8Kopie(pdfPfad);
                    druck = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(EricDruckParameter)));
                    Marshal.StructureToPtr(parameter, druck, false);
                }
                if (zertifikatHandle != 0)
                {
                    crypto = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(EricVerschluesselungsParameter)));
                    Marshal.StructureToPtr(new EricVerschluesselungsParameter { Version = 2, ZertifikatHandle = zertifikatHandle, Pin = pin }, crypto, false);
                }
                uint handle;
                // A missing or non-numeric Elster.TransferHandle leaves handle at 0.
                uint.TryParse(Elster?.TransferHandle, out handle);
                int code = Aufrufen("EricBearbeiteVorgang", p =>
                {
                    if ((flags & ERIC_SENDE) != 0)
                    {
                        // Created inside the callback so that it exists only after Aufrufen has
                        // initialised ERiC; the finally below frees it.
                        server = EricRueckgabepufferErzeugen();
                    }
                    int rc = EricBearbeiteVorgang(xml, datenartVersion, flags, druck, crypto, ref handle, p, server);
                    // The server answer is decoded right after the call, also on a nonzero code.
                    antwort = server != IntPtr.Zero ? PufferInhalt(server) : null;
                    return rc;
                }, out rueckgabe, Pruefergebnis);
                // Unless the library was missing, the transfer handle and the server answer are
                // written back after a send, even on failure; antwort is null when the native call
                // never ran.
                if ((flags & ERIC_SENDE) != 0 && code != ERIC_NICHT_GELADEN)
                {
                    if (Elster != null)
                    {
                        Elster.TransferHandle = handle.ToString();
                    }
                    serverXml = antwort;
                }
                return code == 0;
            }
            finally
            {
                if (server != IntPtr.Zero)
                {
                    EricRueckgabepufferFreigeben(server);
                }
                // Both pointers are zero when no PDF path was given.
                Marshal.FreeHGlobal(parameter.PdfName);
                Marshal.FreeHGlobal(druck);
                if (crypto != IntPtr.Zero)
                {
                    // DestroyStructure releases the UTF-8 Pin copy made by StructureToPtr before
                    // the block itself is freed.
                    Marshal.DestroyStructure(crypto, typeof(EricVerschluesselungsParameter));
                    Marshal.FreeHGlobal(crypto);
                }
            }
        }

        /// <summary>
        /// Uebernimmt jede FehlerRegelpruefung der ERiC-Rueckgabe nach Elster.Errors; liefert die Anzahl.
        /// </summary>
        private int Pruefergebnis(string rueckgabe)
        {
            int anzahl = 0;
            // No return text means no rule-check results, so Aufrufen adds the generic error.
            if (string.IsNullOrEmpty(rueckgabe))
            {
                return 0;
            }
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(rueckgabe);
            // Matched by local name at any depth, so namespaces in the ERiC answer do not matter.
            foreach (XmlNode fehler in doc.SelectNodes("//*[local-name()='FehlerRegelpruefung']"))
            {
                // A missing child element yields null for that field.
                Func<string, string> text = name => fehler.SelectSingleNode("*[local-name()='" + name + "']")?.InnerText;
                Elster?.Errors.Add(text("Nutzdatenticket"), text("Feldidentifikator"), text("Untersachbereich"), text("Mehrfachzeilenindex"),
                    text("VordruckZeilennummer"), text("RegelName"), text("FachlicheFehlerId"), text("Text"), 1);
                anzahl++;
            }
            return anzahl;
        }

        /// <summary>
        /// Datenartversion "DatenArt_Jahr" aus TransferHeader/DatenArt und dem ersten Jahr der Nutzdaten
        /// (Element Jahr, Attribut jahr oder vierstelliges Attribut version); ohne Jahr nur die DatenArt.
        /// </summary>
        private static string DatenartVersion(string xml)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                string datenArt = doc.SelectSingleNode("//*[local-name()='TransferHeader']/*[local-name()='DatenArt']")?.InnerText.Trim();
                if (string.IsNullOrEmpty(datenArt))
                {
                    return string.Empty;
                }
                const string nutzdaten = "//*[local-name()='Nutzdaten']";
                // Candidates in order of preference, each the first match in document order under
                // Nutzdaten. Example: DatenArt A with no Jahr element but jahr="J" gives A_J; a
                // version attribute counts only when it is exactly four digits, so 1.0 is skipped.
                XmlNode jahr = doc.SelectSingleNode(nutzdaten + "//*[local-name()='Jahr']")
                    ?? doc.SelectSingleNode(nutzdaten + "//@jahr")
                    ?? doc.SelectSingleNode(nutzdaten + "//@version[string-length(normalize-space(.))=4 and translate(.,'0123456789','')='']");
                // InnerText works for both element and attribute nodes; a blank value falls back
                // to the bare DatenArt.
                string wert = jahr?.InnerText.Trim();
                return string.IsNullOrEmpty(wert) ? datenArt : datenArt + "_" + wert;
            }
            catch (XmlException ex)
            {
                TraceLog.Debug("DatenartVersion() " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Uses its own buffer and bypasses Aufrufen, so it neither initialises ERiC nor records
        /// errors; if ERiC returns no text, a fallback with the number is returned.
        /// </summary>
        private static string FehlerText(int code)
        {
            IntPtr puffer = EricRueckgabepufferErzeugen();
            try
            {
                return EricHoleFehlerText(code, puffer) == 0 ? PufferInhalt(puffer) : "ERiC-Fehler " + code;
            }
            finally
            {
                EricRueckgabepufferFreigeben(puffer);
            }
        }

        private static string PufferInhalt(IntPtr puffer)
        {
            // Length and content come from the native buffer; an empty buffer or a null content
            // pointer gives an empty string, not null.
            int laenge = (int)EricRueckgabepufferLaenge(puffer);
            IntPtr inhalt = EricRueckgabepufferInhalt(puffer);
            if (laenge <= 0 || inhalt == IntPtr.Zero)
            {
                return string.Empty;
            }
            byte[] bytes = new byte[laenge];
            Marshal.Copy(inhalt, bytes, 0, laenge);
            return Encoding.UTF8.GetString(bytes);
        }

        private static IntPtr Utf8Kopie(string wert)
        {
            // A null terminator is appended so native code can read the string as a C string; the
            // caller owns the memory and must free it with FreeHGlobal.
            byte[] bytes = Encoding.UTF8.GetBytes(wert + "\0");
            IntPtr kopie = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, kopie, bytes.Length);
            return kopie;
        }

        #endregion
    }
}
