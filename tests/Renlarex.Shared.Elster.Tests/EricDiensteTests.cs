/*
 * Tests the ERiC services of ElsterLib by driving each one and then checking its return value, the
 * collected Errors and the ERiC log lines. Logzeilen joins the log messages for substring and
 * regex checks, Ordner provides a fresh temporary folder, and UStVA prepares a lib with generated
 * data XML that is ready to send. Zertifikat builds a self-signed certificate by hand from DER
 * pieces via Der, Ganzzahl and Hex.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace Renlarex.Shared.Elster.Tests
{
    /// <summary>
    /// Die ERiC-Dienste von ElsterLib (Steuernummer, Zertifikat, Transportschluessel, Einstellungen, Proxy, Freigeben).
    /// ERiC ist prozessweit: wer Einstellungen setzt, setzt sie im Test zurueck.
    /// </summary>
    public class EricDiensteTests
    {
        /// <summary>
        /// Each call creates a new uniquely named folder under the temp path, so tests never share
        /// key or certificate files.
        /// </summary>
        private static string Ordner()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "eric-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// Joins the Message field of every collected EricLog, one per line, in enumeration order.
        /// </summary>
        private static string Logzeilen(ElsterLib elster)
        {
            StringBuilder text = new StringBuilder();
            var e = elster.EricLogs.GetValuesEnumerator();
            while (e.MoveNext())
            {
                text.Append(((EricLog)e.Current).Felder["Message"].Wert).Append('\n');
            }
            return text.ToString();
        }

        /// <summary>
        /// Selbst signiertes X.509-Zertifikat (DER) zu einem neuen RSA-Schluessel; Mono 6.8 kennt CertificateRequest nicht.
        /// </summary>
        private static X509Certificate2 Zertifikat(string name, DateTime bis)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
            {
                // Only the public parameters are exported; modulus and exponent go into the
                // certificate, while the private key stays in rsa for signing.
                RSAParameters p = rsa.ExportParameters(false);
                byte[] sha256Rsa = Der(0x30, Hex("06092A864886F70D01010B"), Hex("0500"));
                byte[] cn = Der(0x30, Der(0x31, Der(0x30, Hex("0603550403"), Der(0x0C, Encoding.UTF8.GetBytes(name)))));
                // UTCTime with a two-digit year, converted to UTC and ending in Z.
                Func<DateTime, byte[]> zeit = t => Der(0x17, Encoding.ASCII.GetBytes(t.ToUniversalTime().ToString("yyMMddHHmmss", CultureInfo.InvariantCulture) + "Z"));
                // The bit string starts with a zero byte for no unused bits, followed by the key
                // as a sequence of modulus and exponent.
                byte[] schluessel = Der(0x30, Der(0x30, Hex("06092A864886F70D010101"), Hex("0500")), Der(0x03, Hex("00"), Der(0x30, Ganzzahl(p.Modulus), Ganzzahl(p.Exponent))));
                // The same cn serves as issuer and subject, which makes the certificate
                // self-signed; the serial number is 1 and validity runs from yesterday to bis.
                byte[] tbs = Der(0x30, Hex("A003020102"), Ganzzahl(Hex("01")), sha256Rsa, cn, Der(0x30, zeit(DateTime.Now.AddDays(-1)), zeit(bis)), cn, schluessel);
                // Signs the to-be-signed part with SHA-256 and PKCS#1 v1.5 using the same key,
                // matching the algorithm named in sha256Rsa.
                byte[] signatur = rsa.SignData(tbs, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return new X509Certificate2(Der(0x30, tbs, sha256Rsa, Der(0x03, Hex("00"), signatur)));
            }
        }

        /// <summary>
        /// Concatenates the parts and prefixes tag and length: short form below 128 bytes,
        /// otherwise 0x81 plus one byte or 0x82 plus two bytes. For example, 5 bytes give 05, 200
        /// give 81 C8 and 300 give 82 01 2C.
        /// </summary>
        private static byte[] Der(byte tag, params byte[][] teile)
        {
            byte[] inhalt = teile.SelectMany(t => t).ToArray();
            int n = inhalt.Length;
            byte[] laenge = n < 0x80 ? new[] { (byte)n } : n < 0x100 ? new byte[] { 0x81, (byte)n } : new byte[] { 0x82, (byte)(n >> 8), (byte)n };
            return new[] { tag }.Concat(laenge).Concat(inhalt).ToArray();
        }

        /// <summary>
        /// DER integers are signed, so a value whose first byte is 0x80 or higher gets a leading 00
        /// to stay positive; a modulus starting C3 is encoded as 00 C3 ….
        /// </summary>
        private static byte[] Ganzzahl(byte[] wert)
        {
            return Der(0x02, wert[0] >= 0x80 ? Hex("00").Concat(wert).ToArray() : wert);
        }

        /// <summary>
        /// Reads two hex digits per byte; "0500" becomes {0x05, 0x00}.
        /// </summary>
        private static byte[] Hex(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
        }

        /// <summary>
        /// Yields a lib with one UStVA file added and its data XML already generated, so Senden has
        /// content; the return values are not checked here.
        /// </summary>
        private static ElsterLib UStVA()
        {
            ElsterLib elster = new ElsterLib { Steuerart = ElsterLib.Steuerarten.UStVA };
            elster.Dateien.Hinzufuegen(Testdaten.Datei(Testdaten.Anmeldung("UStVA", "Musterfirma X3", "<Kz81>1000</Kz81>")));
            elster.ErzeugeDatenXML();
            return elster;
        }

        [Fact]
        public void Steuernummer_wird_aus_dem_Bescheid_gebildet_und_geprueft()
        {
            ElsterLib elster = new ElsterLib();
            string elsterSteuerNr = null;

            Assert.True(elster.ErzeugeElsterSteuernummer("2202", "02/815/08156", ref elsterSteuerNr), Testdaten.Meldungen(elster));
            // The 13-digit ELSTER number expected from Landesnummer 2202 and the notice number
            // 02/815/08156.
            Assert.Equal("2202081508156", elsterSteuerNr);
            Assert.True(elster.PruefeElsterSteuernummer(elsterSteuerNr));
            Assert.Equal(0, elster.Errors.Count);
        }

        [Fact]
        public void Steuernummer_mit_falscher_Landesnummer_oder_zu_kurz_wird_gemeldet()
        {
            ElsterLib elster = new ElsterLib();
            string elsterSteuerNr = "alt";

            Assert.False(elster.PruefeElsterSteuernummer("9902081508156"));
            Assert.False(elster.PruefeElsterSteuernummer("220208150815"));
            Assert.False(elster.ErzeugeElsterSteuernummer("9902", "02/815/08156", ref elsterSteuerNr));
            Assert.False(elster.ErzeugeElsterSteuernummer("2202", "815/0815", ref elsterSteuerNr));
            Assert.False(elster.PruefeElsterSteuernummer(" "));

            // Failing calls leave the ref argument unchanged.
            Assert.Equal("alt", elsterSteuerNr);
            // Each of the five failing calls adds exactly one error.
            Assert.Equal(5, elster.Errors.Count);
            string meldungen = Testdaten.Meldungen(elster);
            Assert.Contains("Die Steuernummer ist ungültig.", meldungen);
            Assert.Contains("Die Bundesfinanzamtsnummer ist unbekannt.", meldungen);
            Assert.Contains("Ein Parameter ist ungültig.", meldungen);
        }

        [Fact]
        public void Bundeslaender_unter_Azure_schreiben_das_ERiC_Log_in_den_Temp_Ordner()
        {
            // With the Azure flag, the ERiC log file is expected as eric.log in the temp folder,
            // while Logging at Info also collects lines in EricLogs.
            ElsterLib elster = new ElsterLib { IsEnvironmentAzure = true, Logging = true, EricLogLevel = ElsterLib.EricLogLevels.Info };
            string log = Path.Combine(Path.GetTempPath(), "eric.log");

            // Hamburg is expected to list three tax offices, matching the logged anzahl=3 for
            // landesnummer 22.
            Assert.Equal(3, elster.Bundeslaender["HH"].Finanzaemter.Count);

            Assert.Contains("EricHoleFinanzaemter: landesnummer=22 anzahl=3 rc=0", Logzeilen(elster));
            Assert.Contains("EricHoleFinanzamtsdaten: bufaNr=2241 rc=0", File.ReadAllText(log));
        }

        [Fact]
        public void Zertifikat_wird_geoeffnet_beim_Senden_uebergeben_und_gelesen()
        {
            string pfx = Path.Combine(Ordner(), "zertifikat.pfx");
            X509Certificate2 zertifikat = Zertifikat("Musterfirma X3", DateTime.Now.AddYears(2));
            // Saves the certificate with its key as a password-protected PKCS#12 file for the lib
            // to open.
            File.WriteAllBytes(pfx, zertifikat.Export(X509ContentType.Pkcs12, "geheim"));
            ElsterLib elster = UStVA();
            elster.ZertifikatsPfad = pfx;
            elster.ZertifikatsPasswort = "geheim";
            elster.Logging = true;
            elster.EricLogLevel = ElsterLib.EricLogLevels.Info;

            Assert.True(elster.VerbindungZumZertifikatHerstellen(), Testdaten.Meldungen(elster));
            Assert.True(elster.Senden(), Testdaten.Meldungen(elster));
            Assert.True(elster.ErmittleZertifikatFingerabdruck());
            Assert.True(elster.ErmittleZertifikatAblaufdatum());
            Assert.True(elster.VerbindungZumZerifikatTrennen());

            // The certificate handle passed to the send must be nonzero, and no proxy is used.
            Assert.Matches("EricBearbeiteVorgang: .* zertifikat=[1-9][0-9]* proxy=- rc=0", Logzeilen(elster));
            Assert.Equal(zertifikat.Thumbprint, elster.Fingerabdruck);
            // Both sides use the default ToString, so the expected expiry string depends on the
            // same culture as the lib's.
            Assert.Equal(zertifikat.NotAfter.ToString(), elster.ZertifikatAblaufdatum);

            // After disconnecting, a wrong password makes the fingerprint read fail, and a file
            // that is not PKCS#12 makes opening fail; these two errors are the only ones.
            elster.ZertifikatsPasswort = "falsch";
            Assert.False(elster.ErmittleZertifikatFingerabdruck());
            elster.ZertifikatsPfad = Testdaten.Datei("<kein-Zertifikat/>");
            Assert.False(elster.VerbindungZumZertifikatHerstellen());
            Assert.Equal(2, elster.Errors.Count);
            Assert.Contains("keine PKCS#12-Datei", Testdaten.Meldungen(elster));
        }

        [Fact]
        public void TransportSchluessel_wird_erzeugt_gelesen_und_in_den_TransferHeader_geschrieben()
        {
            string ordner = Ordner();
            ElsterLib elster = new ElsterLib
            {
                TransportSchluesselPfad = ordner, TransportSchluesselPin = "1234", TransportSchluesselName = "Musterfirma X3",
                TransportSchluesselOrt = "Offenburg", TransportSchluesselLand = "DE", TransportSchluesselEMail = "elster@musterfirma.example",
                Steuerart = ElsterLib.Steuerarten.LStB
            };
            // The header supplier and year and the year of the LStB Dauer field are set before the
            // data XML is generated.
            elster.TransferHeader.Felder["DatenLieferant"].Wert = "Musterfirma X3";
            elster.TransferHeader.Felder["Jahr"].Wert = "2025";
            elster.Datenteil.NutzdatenBloecke["1"].Nutzdaten.LStBen["1"].Felder["Dauer"].Eigenschaften["jahr"].Wert = "2025";

            Assert.True(elster.ErzeugeTransportSchluessel(), Testdaten.Meldungen(elster));
            Assert.True(elster.KonvertiereTransportSchluessel(), Testdaten.Meldungen(elster));
            Assert.True(elster.ErzeugeDatenXML(), Testdaten.Meldungen(elster));

            // The public key decodes from Base64 to 96 bytes.
            Assert.Equal(96, Convert.FromBase64String(elster.OeffentlicherSchlussel).Length);
            // TransportSchluessel must equal the trimmed content of eric_public.cer written to the
            // key folder.
            Assert.Equal(File.ReadAllText(Path.Combine(ordner, "eric_public.cer")).Trim(), elster.TransportSchluessel);
            Assert.Contains("<TransportSchluessel>" + elster.OeffentlicherSchlussel + "</TransportSchluessel>", elster.DatenXML);
            // Changing the PIN afterwards makes reading the transport key fail with a wrong-PIN
            // message.
            elster.TransportSchluesselPin = "4321";
            Assert.False(elster.ErmittleTransportschluessel());
            Assert.Contains("Die PIN ist falsch.", Testdaten.Meldungen(elster));
        }

        [Fact]
        public void TransportSchluessel_ohne_Pin_wird_nicht_erzeugt()
        {
            string ordner = Ordner();
            // Without a PIN, generation must be rejected before anything is written to the folder.
            ElsterLib elster = new ElsterLib { TransportSchluesselPfad = ordner, TransportSchluesselName = "Musterfirma X3" };

            Assert.False(elster.ErzeugeTransportSchluessel());

            Assert.Contains("Die Parameter zum Erzeugen des Transportschlüssels sind ungültig.", Testdaten.Meldungen(elster));
            Assert.Empty(Directory.GetFiles(ordner));
        }

        [Fact]
        public void EricEinstellungen_werden_gesetzt_gelesen_zurueckgesetzt_und_das_Log_je_Stufe_gesammelt()
        {
            ElsterLib elster = new ElsterLib { Logging = true, EricLogLevel = ElsterLib.EricLogLevels.Info };
            string wert = null, gesetzt = null;
            try
            {
                Assert.True(elster.EricEinstellungSetzen("http.proxy.host", "proxy.example"));
                Assert.True(elster.EricEinstellungErmitteln("http.proxy.host", ref gesetzt));
                // After a reset the value reads back as an empty string.
                Assert.True(elster.EricEinstellungZuruecksetzen("http.proxy.host"));
                Assert.True(elster.EricEinstellungErmitteln("http.proxy.host", ref wert));
                Assert.False(elster.EricEinstellungSetzen("gibt.es.nicht", "1"));

                Assert.Equal("proxy.example", gesetzt);
                Assert.Equal("", wert);
                Assert.Contains("Die Einstellung ist unbekannt.", Testdaten.Meldungen(elster));
                string log = Logzeilen(elster);
                Assert.Contains("INFO EricEinstellungSetzen: name=http.proxy.host rc=0", log);
                // The failed set is logged at ERROR level, so both levels appear while the level
                // is Info.
                Assert.Contains("ERROR EricEinstellungSetzen: name=gibt.es.nicht rc=", log);

                elster.EricLogs.Clear();
                // At Error level, a successful read leaves no log entry, which is why the count
                // stays zero after Clear.
                elster.EricLogLevel = ElsterLib.EricLogLevels.Error;
                Assert.True(elster.EricEinstellungErmitteln("log.level", ref wert));
                Assert.Equal("ERROR", wert);
                Assert.Equal(0, elster.EricLogs.Count);
            }
            finally
            {
                elster.EricEinstellungAlleZuruecksetzen();
            }
        }

        [Fact]
        public void ProxyPort_wird_ueber_ERiC_gesetzt_und_gelesen_und_der_Proxy_beim_Senden_uebergeben()
        {
            ElsterLib elster = UStVA();
            string port = null;
            try
            {
                Assert.True(elster.SetzeProxyPort("http", "3128"), Testdaten.Meldungen(elster));
                Assert.True(elster.ErmittleProxyPort("http", ref port));
                Assert.Equal("3128", port);
                // 70000 lies outside the valid port range, and an empty protocol is rejected; each
                // adds one error.
                Assert.False(elster.SetzeProxyPort("http", "70000"));
                Assert.False(elster.SetzeProxyPort("", "3128"));

                elster.ProxyVerwenden = true;
                // ProxyVerwenden without a ProxyServer makes Senden fail, which is the third error
                // counted below.
                Assert.False(elster.Senden());
                elster.ProxyServer = "proxy.example";
                elster.Logging = true;
                elster.EricLogLevel = ElsterLib.EricLogLevels.Info;
                Assert.True(elster.Senden(), Testdaten.Meldungen(elster));

                // The port set through ERiC is combined with ProxyServer in the proxy passed to
                // the send.
                Assert.Contains("proxy=proxy.example:3128 rc=0", Logzeilen(elster));
                Assert.Equal(3, elster.Errors.Count);
                Assert.Contains("Der Proxy-Port ist ungültig.", Testdaten.Meldungen(elster));
                Assert.Contains("Die Proxy-Einstellungen sind unvollständig oder ungültig.", Testdaten.Meldungen(elster));
            }
            finally
            {
                elster.EricEinstellungAlleZuruecksetzen();
            }
        }

        [Fact]
        public void ElsterBibliothekenFreigeben_beendet_ERiC_und_gibt_die_Kartenleser_frei()
        {
            string leser = Path.Combine(Ordner(), "kartenleser.txt");
            // ELSTER_KARTENLESER points the lib at this reader list file.
            File.WriteAllText(leser, "REINER SCT cyberJack 0;3B 8F 80 01 80 4F 0C A0 00 00 03 06 03 00 01 00 00 00 00 6A\n");
            Environment.SetEnvironmentVariable("ELSTER_KARTENLESER", leser);
            try
            {
                ElsterLib elster = new ElsterLib { Logging = true, EricLogLevel = ElsterLib.EricLogLevels.Info };
                string wert = null;
                // Reading the signature cards and setting a value give the release below a reader
                // and a setting to undo.
                Assert.True(elster.Signatur.Karten.GetSignatureCards());
                Assert.True(elster.EricEinstellungSetzen("https.proxy.port", "8443"));

                Assert.True(elster.ElsterBibliothekenFreigeben(), Testdaten.Meldungen(elster));
                // After the release the signature library is no longer locked, and the setting is
                // back to empty.
                Assert.False(elster.Signatur.IsLibLocked());
                Assert.True(elster.EricEinstellungErmitteln("https.proxy.port", ref wert));

                Assert.Equal("", wert);
                string log = Logzeilen(elster);
                Assert.Contains("EricBeende: rc=0", log);
                // An EricInitialisiere after EricBeende shows that the read following the release
                // started ERiC again.
                Assert.True(log.LastIndexOf("EricInitialisiere") > log.IndexOf("EricBeende: rc=0"), log);
            }
            finally
            {
                // Clears the variable so that later tests do not see the reader file.
                Environment.SetEnvironmentVariable("ELSTER_KARTENLESER", null);
            }
        }
    }
}
