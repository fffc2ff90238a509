using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Wrapper der ERiC-Schnittstelle (ericapi): Finanzaemter, TransferHeader, Pruefen, Senden und Drucken.
    /// </summary>
    [ComVisible(false)]
    public class EricLib
    {
        private const uint ERIC_VALIDIERE = 2;
        private const uint ERIC_SENDE = 4;
        private const uint ERIC_DRUCKE = 32;
        private const int ERIC_NICHT_GELADEN = -1;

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

        // ERiC ist prozessweit: Log-Pfad der laufenden Initialisierung (null = nicht initialisiert)
        private static string _logPfad;

        static EricLib()
        {
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { if (_logPfad != null) EricBeende(); };
        }

        public ElsterLib Elster { get; set; }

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
            string bufaNr = taxOffice.Trim();
            string daten;
            int code = Aufrufen("EricHoleFinanzamtsdaten", p => EricHoleFinanzamtsdaten(bufaNr, p), out daten);
            if (code == 0 && !string.IsNullOrEmpty(daten))
            {
                taxOfficeData = daten;
                return true;
            }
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
            string serverXml = null;
            return Bearbeiten(xml, ERIC_VALIDIERE, null, ref serverXml);
        }

        /// <summary>
        /// Sendet das Dokument; die Serverantwort steht in serverXml, das Protokoll optional als PDF in protokollPdf.
        /// </summary>
        public bool Senden(string xml, string protokollPdf, ref string serverXml)
        {
            uint flags = ERIC_VALIDIERE | ERIC_SENDE | (string.IsNullOrEmpty(protokollPdf) ? 0 : ERIC_DRUCKE);
            return Bearbeiten(xml, flags, protokollPdf, ref serverXml);
        }

        /// <summary>
        /// Druckt das Dokument als Vorschau in die PDF-Datei pdfPfad.
        /// </summary>
        public bool Drucken(string xml, string pdfPfad)
        {
            if (string.IsNullOrEmpty(pdfPfad))
            {
                Fehler("ErrorParam");
                return false;
            }
            string serverXml = null;
            return Bearbeiten(xml, ERIC_VALIDIERE | ERIC_DRUCKE, pdfPfad, ref serverXml);
        }

        #region private Methoden

        private void Fehler(string resourceId)
        {
            Elster?.Errors.Add(-1, null, resourceId);
        }

        /// <summary>
        /// Initialisiert ERiC beim ersten Aufruf (neu, wenn sich der Log-Pfad geaendert hat).
        /// </summary>
        private int Initialisieren()
        {
            string ordner = Path.GetDirectoryName(typeof(EricLib).Assembly.Location);
            string logPfad = IsEnvironmentAzure ? Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar) : ordner;
            if (_logPfad == logPfad)
            {
                return 0;
            }
            if (_logPfad != null)
            {
                EricBeende();
            }
            int code = EricInitialisiere(ordner, logPfad);
            _logPfad = code == 0 ? logPfad : null;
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
            try
            {
                int code = Initialisieren();
                if (code == 0)
                {
                    puffer = EricRueckgabepufferErzeugen();
                    code = aufruf(puffer);
                    ergebnis = PufferInhalt(puffer);
                }
                TraceLog.Debug($"{funktion}() rc: {code}");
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
            }
        }

        /// <summary>
        /// EricBearbeiteVorgang: Pruefen, Senden und/oder Drucken; Pruefergebnisse nach Elster.Errors.
        /// </summary>
        private bool Bearbeiten(string xml, uint flags, string pdfPfad, ref string serverXml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                Fehler("ErrorXMLString");
                return false;
            }
            string datenartVersion = DatenartVersion(xml);
            IntPtr server = IntPtr.Zero, druck = IntPtr.Zero;
            EricDruckParameter parameter = new EricDruckParameter { Version = 2, Vorschau = (flags & ERIC_SENDE) == 0 ? 1u : 0u };
            string rueckgabe, antwort = null;
            try
            {
                if (!string.IsNullOrEmpty(pdfPfad))
                {
                    parameter.PdfName = Utf8Kopie(pdfPfad);
                    druck = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(EricDruckParameter)));
                    Marshal.StructureToPtr(parameter, druck, false);
                }
                uint handle;
                uint.TryParse(Elster?.TransferHandle, out handle);
                int code = Aufrufen("EricBearbeiteVorgang", p =>
                {
                    if ((flags & ERIC_SENDE) != 0)
                    {
                        server = EricRueckgabepufferErzeugen();
                    }
                    int rc = EricBearbeiteVorgang(xml, datenartVersion, flags, druck, IntPtr.Zero, ref handle, p, server);
                    antwort = server != IntPtr.Zero ? PufferInhalt(server) : null;
                    return rc;
                }, out rueckgabe, Pruefergebnis);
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
                Marshal.FreeHGlobal(parameter.PdfName);
                Marshal.FreeHGlobal(druck);
            }
        }

        /// <summary>
        /// Uebernimmt jede FehlerRegelpruefung der ERiC-Rueckgabe nach Elster.Errors; liefert die Anzahl.
        /// </summary>
        private int Pruefergebnis(string rueckgabe)
        {
            int anzahl = 0;
            if (string.IsNullOrEmpty(rueckgabe))
            {
                return 0;
            }
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(rueckgabe);
            foreach (XmlNode fehler in doc.SelectNodes("//*[local-name()='FehlerRegelpruefung']"))
            {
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
                XmlNode jahr = doc.SelectSingleNode(nutzdaten + "//*[local-name()='Jahr']")
                    ?? doc.SelectSingleNode(nutzdaten + "//@jahr")
                    ?? doc.SelectSingleNode(nutzdaten + "//@version[string-length(normalize-space(.))=4 and translate(.,'0123456789','')='']");
                string wert = jahr?.InnerText.Trim();
                return string.IsNullOrEmpty(wert) ? datenArt : datenArt + "_" + wert;
            }
            catch (XmlException ex)
            {
                TraceLog.Debug("DatenartVersion() " + ex.Message);
                return string.Empty;
            }
        }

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
            byte[] bytes = Encoding.UTF8.GetBytes(wert + "\0");
            IntPtr kopie = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, kopie, bytes.Length);
            return kopie;
        }

        #endregion
    }
}
