/*
 * Covers the ElsterLib jobs that need no tax document model: building an eTIN, looking up
 * municipality keys and state codes, issuing payload tickets, writing ZM CSV files, checking
 * connectivity and send timeouts, and refreshing the AGS file from an update server. The
 * constructor reads both library-folder files into fields, and Dispose writes them back, so a test
 * may delete or overwrite them. Failures are read through Testdaten.Meldungen, which joins the
 * Errors collection into one newline-separated string.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Renlarex.Shared.Elster.Tests
{
    /// <summary>
    /// Die Schnittstellen-Jobs von ElsterLib; AGS.txt und Einstellungen.xml im Ordner der Bibliothek werden nach jedem Test zurueckgesetzt.
    /// </summary>
    public class SchnittstellenTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance per test, so each test gets its own ElsterLib, and
        /// the error counts asserted below come only from that test's calls.
        /// </summary>
        private readonly ElsterLib _elster = new ElsterLib();
        private readonly string _ags, _einstellungen;

        public SchnittstellenTests()
        {
            // ReadAllText throws if the file is missing, so the library folder must contain both
            // files before any test can run.
            _ags = File.ReadAllText(Datei("AGS.txt"));
            _einstellungen = File.ReadAllText(Datei("Einstellungen.xml"));
        }

        public void Dispose()
        {
            // WriteAllText creates the file again when a test has deleted it, so AGS.txt is
            // restored even after the missing-file case.
            File.WriteAllText(Datei("AGS.txt"), _ags);
            File.WriteAllText(Datei("Einstellungen.xml"), _einstellungen);
        }

        private string Datei(string name)
        {
            // Resolves names against the folder ElsterLib reports as its own, which is the folder
            // the AGS lookups read from.
            return Path.Combine(_elster.AssemblyPath, name);
        }

        [Fact]
        public void ErzeugeETIN_bildet_die_eTIN_nach_der_oeffentlichen_Regel()
        {
            Assert.True(_elster.ErzeugeETIN("Schmidt", "Thomas", "17.11.1959"));
            Assert.Equal("YMDTTHMS59K17F", _elster.ETIN);
            // A dotted date and an ISO date must give the same eTIN.
            Assert.True(_elster.ErzeugeETIN("Schmidt", "Thomas", "1959-11-17"));
            Assert.Equal("YMDTTHMS59K17F", _elster.ETIN);

            Assert.True(_elster.ErzeugeETIN("Au", "Jörg-ß", "01.02.2003"));
            // Only the first 13 characters are fixed here, for a short surname and a first name
            // with umlaut, hyphen and ß, so the last character of the 14-character eTIN is left
            // open.
            Assert.StartsWith("UAXXJRGS03B01", _elster.ETIN);
        }

        [Fact]
        public void ErzeugeETIN_meldet_leeren_Namen_und_falsches_Datum()
        {
            // A surname of only blanks and a hyphen counts as empty, and 31 February is an invalid
            // date; each failure adds one error, which gives the count of 2.
            Assert.False(_elster.ErzeugeETIN(" - ", "Thomas", "17.11.1959"));
            Assert.False(_elster.ErzeugeETIN("Schmidt", "Thomas", "31.02.1959"));

            Assert.Null(_elster.ETIN);
            Assert.Equal(2, _elster.Errors.Count);
            Assert.Contains("eTIN konnte nicht erzeugt werden", Testdaten.Meldungen(_elster));
        }

        [Fact]
        public void ErmittleAGS_und_Bundeslandskuerzel_lesen_die_AGS_Datei_neben_der_Bibliothek()
        {
            string ags = null, kuerzel = null;

            // The AssemplyPath property must report the same folder as AssemblyPath.
            Assert.Equal(_elster.AssemblyPath, _elster.AssemplyPath);
            Assert.True(_elster.ErmittleAGS("77652", "Offenburg", ref ags));
            Assert.Equal("08317096", ags);
            // A lowercase fragment of the place name still finds the entry.
            Assert.True(_elster.ErmittleAGS("80331", "münch", ref ags));
            Assert.Equal("09162000", ags);
            Assert.True(_elster.ErmittleBundeslandskuerzel("60311", "Frankfurt", ref kuerzel));
            Assert.Equal("HE", kuerzel);
            // With a null place name, the postal code alone decides.
            Assert.True(_elster.ErmittleBundeslandskuerzel("10115", null, ref kuerzel));
            Assert.Equal("BE", kuerzel);
        }

        [Fact]
        public void ErmittleAGS_meldet_unbekannte_PLZ_falschen_Ort_und_fehlende_Datei()
        {
            // The sentinel value shows that failed lookups leave the ref argument unchanged.
            string ags = "unveraendert";

            Assert.False(_elster.ErmittleAGS("99999", null, ref ags));
            // A known postal code combined with a place that does not belong to it also fails.
            Assert.False(_elster.ErmittleBundeslandskuerzel("77652", "Kehl", ref ags));
            Assert.Equal("unveraendert", ags);
            Assert.Contains("(AGS) wurde nicht gefunden", Testdaten.Meldungen(_elster));

            // Dispose rewrites AGS.txt from the snapshot, so deleting it affects only this test.
            File.Delete(Datei("AGS.txt"));
            Assert.False(_elster.ErmittleAGS("77652", null, ref ags));
            Assert.Contains("(AGS) existiert nicht", Testdaten.Meldungen(_elster));
        }

        [Fact]
        public void ErzeugeNutzdatenTicket_liefert_bei_jedem_Aufruf_ein_neues_Ticket()
        {
            var tickets = new System.Collections.Generic.HashSet<string>();
            string ticket = null;

            // The 2000 calls come in rapid succession, and every ticket must still be new and 15
            // characters long.
            for (int i = 0; i < 2000; i++)
            {
                Assert.True(_elster.ErzeugeNutzdatenTicket(ref ticket));
                // HashSet.Add returns false for a repeat; the ticket is passed as the message so a
                // failure shows the offending value.
                Assert.True(tickets.Add(ticket) && ticket.Length == 15, ticket);
            }
        }

        /// <summary>
        /// knri is the own VAT ID, a null widerruf gives an empty widerruf element, and zeilen is
        /// inserted verbatim after the reporting period (quarter 1 of 2025).
        /// </summary>
        private static string ZM(string knri, string widerruf, string zeilen)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Elster><TransferHeader><DatenArt>ZM</DatenArt></TransferHeader><DatenTeil><Nutzdatenblock>"
                + "<NutzdatenHeader><NutzdatenTicket>1</NutzdatenTicket></NutzdatenHeader><Nutzdaten><unternehmer><knri>" + knri + "</knri>"
                + "<zm-zeilen waehrung=\"EUR\" meldeart=\"1\">" + (widerruf == null ? "<widerruf/>" : "<widerruf>" + widerruf + "</widerruf>") + "<mzr><quart>1</quart><jahr>2025</jahr></mzr>"
                + zeilen + "</zm-zeilen></unternehmer></Nutzdaten></Nutzdatenblock></DatenTeil></Elster>";
        }

        /// <summary>
        /// Both decimal separators appear; the expected CSV drops the fraction, so 1000,75 becomes
        /// 1000 and 250.10 becomes 250, and art code 2 is expected as D.
        /// </summary>
        private const string ZMZeilen = "<zeile umsatzart=\"L\"><knre>ATU12345678</knre><betrag>1000,75</betrag></zeile>"
            + "<zeile umsatzart=\"2\"><knre>FR12345678901</knre><betrag>250.10</betrag></zeile>";

        /// <summary>
        /// A null pfad means the temp folder; the fresh file name per call keeps two runs in one
        /// test apart, and ZMDateiPfad/ZMDateiName point at the latest one.
        /// </summary>
        private bool ErzeugeZMDatei(string datenXml, string pfad = null)
        {
            _elster.DatenXML = datenXml;
            _elster.ZMDateiPfad = pfad ?? Path.GetTempPath();
            _elster.ZMDateiName = "zm-" + Guid.NewGuid().ToString("N") + ".csv";
            return _elster.ErzeugeZMDatei();
        }

        [Theory]
        [InlineData("0", ElsterLib.ZMDateitypen.ZMA)]
        [InlineData("1", ElsterLib.ZMDateitypen.ZMAW)]
        [InlineData(null, ElsterLib.ZMDateitypen.ZMA)]
        public void ErzeugeZMDatei_schreibt_die_ZM_Zeilen_aus_DatenXML_als_CSV(string widerruf, ElsterLib.ZMDateitypen typ)
        {
            Assert.True(ErzeugeZMDatei(ZM("DE123456789", widerruf, ZMZeilen)), Testdaten.Meldungen(_elster));

            // Widerruf 1 selects ZMAW, while 0 and an empty element both give ZMA.
            Assert.Equal(typ, _elster.ZMDateityp);
            // The expected CSV has two version lines and a header, then one row per zeile with the
            // country code split off the VAT ID.
            Assert.Equal(new[] { "#v1.0", "#ve0.1", "Länderkennzeichen,USt-IdNr.,Betrag (EUR),Art der Leistung", "AT,U12345678,1000,L", "FR,12345678901,250,D" },
                File.ReadAllLines(Path.Combine(_elster.ZMDateiPfad, _elster.ZMDateiName)));
            Assert.True(ErzeugeZMDatei(ZM("DE123456789", widerruf, "<zeile umsatzart=\"S\"><knre>NL123456789B01</knre><betrag>5</betrag></zeile>")));
            // Skip(3) drops the version and header lines, so exactly one data row must remain for
            // the single S line.
            Assert.Equal(new[] { "NL,123456789B01,5,S" }, File.ReadAllLines(Path.Combine(_elster.ZMDateiPfad, _elster.ZMDateiName)).Skip(3));
        }

        [Theory]
        [InlineData("DE123456789", "", "/gibt/es/nicht", "Der Pfad existiert nicht")]
        [InlineData("DE123456789", "", null, "im Format ZMA")]
        [InlineData("DE123456789", "<zeile umsatzart=\"X\"><knre>ATU12345678</knre><betrag>1</betrag></zeile>", null, "Produktlinie")]
        [InlineData("DE12345", ZMZeilen, null, "ELMA5")]
        public void ErzeugeZMDatei_meldet_Ordner_leere_Meldung_falsche_Zeile_und_eigene_USt_IdNr(string knri, string zeilen, string pfad, string meldung)
        {
            // The rows cover a missing folder, a report without lines, an unknown art code and an
            // own VAT ID the library rejects; each must fail.
            Assert.False(ErzeugeZMDatei(ZM(knri, "0", zeilen), pfad));

            // On failure the type is Keine, so no file type is reported for a file that was not
            // written.
            Assert.Equal(ElsterLib.ZMDateitypen.Keine, _elster.ZMDateityp);
            Assert.Contains(meldung, Testdaten.Meldungen(_elster));
        }

        [Fact]
        public void InternetVerbindungEingerichtet_folgt_dem_Netzstatus()
        {
            // The expectation follows NetworkStatus.IsAvailable, so the test holds online and
            // offline; offline, exactly one message with a trailing newline is expected.
            bool verfuegbar = _elster.InternetVerbindungEingerichtet();

            Assert.Equal(NetworkStatus.IsAvailable, verfuegbar);
            Assert.Equal(verfuegbar ? "" : "Es konnte keine Internetverbindung hergestellt werden.\n", Testdaten.Meldungen(_elster));
        }

        [Fact]
        public void Zeitueberschreitung_zaehlt_ab_dem_letzten_Senden()
        {
            _elster.Steuerart = ElsterLib.Steuerarten.UStVA;
            _elster.Dateien.Hinzufuegen(Testdaten.Datei(Testdaten.Anmeldung("UStVA", "Musterfirma X3", "<Kz81>1000</Kz81>")));
            _elster.ErzeugeDatenXML();
            // Before any Senden, even a limit of zero seconds does not count as exceeded.
            Assert.False(_elster.Zeitueberschreitung(0));

            Assert.True(_elster.Senden(), Testdaten.Meldungen(_elster));
            // The pause makes the time since Senden greater than zero, so a 0-second limit counts
            // as exceeded while 60 seconds does not.
            Thread.Sleep(50);

            Assert.False(_elster.Zeitueberschreitung(60));
            Assert.True(_elster.Zeitueberschreitung(0));
        }

        /// <summary>
        /// Startet einen Aktualisierungsserver auf 127.0.0.1, der den Ordner ausliefert, und richtet Einstellungen.xml darauf.
        /// </summary>
        private HttpListener Aktualisierungsserver(string ordner, string datei)
        {
            // Port 0 lets the operating system choose a free port, which is read and released so
            // that HttpListener can bind to it.
            TcpListener frei = new TcpListener(IPAddress.Loopback, 0);
            frei.Start();
            int port = ((IPEndPoint)frei.LocalEndpoint).Port;
            frei.Stop();
            HttpListener server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            // The background thread serves requests until closing the listener makes GetContext
            // throw; the catch then ends the loop, and IsBackground keeps the thread from holding
            // the process open.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext anfrage = server.GetContext();
                        // Only the last path segment is used, so every URL under the prefix maps
                        // to a file directly in ordner; a missing file gets 404 with an empty
                        // body.
                        string pfad = Path.Combine(ordner, Path.GetFileName(anfrage.Request.Url.AbsolutePath));
                        anfrage.Response.StatusCode = File.Exists(pfad) ? 200 : 404;
                        byte[] inhalt = File.Exists(pfad) ? File.ReadAllBytes(pfad) : new byte[0];
                        anfrage.Response.OutputStream.Write(inhalt, 0, inhalt.Length);
                        anfrage.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // Server beendet
                }
            }) { IsBackground = true }.Start();
            // The library is pointed at this server under /elster/ and told which file to fetch;
            // Dispose restores the original settings.
            File.WriteAllText(Datei("Einstellungen.xml"), "<Einstellungen><Aktualisierungsserver>http://127.0.0.1:" + port
                + "/elster/</Aktualisierungsserver><Datei>" + datei + "</Datei></Einstellungen>");
            return server;
        }

        [Fact]
        public void Dateiaktualisierung_holt_die_AGS_Datei_vom_Aktualisierungsserver()
        {
            string ordner = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "aktualisierung-" + Guid.NewGuid().ToString("N"))).FullName;
            // The served copy is the current AGS content plus one line for postal code 12345, so
            // the lookup below succeeds only if the download replaced the local file.
            File.WriteAllText(Path.Combine(ordner, "AGS.txt"), _ags + "12345;Teststadt;08317096\n");
            string ags = null;

            using (Aktualisierungsserver(ordner, "AGS.txt"))
            {
                Assert.True(_elster.Dateiaktualisierung(), Testdaten.Meldungen(_elster));
            }

            // The lookup runs after the server is disposed, so it reads the downloaded local copy.
            Assert.True(_elster.ErmittleAGS("12345", "teststadt", ref ags));
            Assert.Equal("08317096", ags);
        }

        [Fact]
        public void Dateiaktualisierung_meldet_fehlende_Datei_gestoppten_Server_und_fehlende_Einstellung()
        {
            // The random file name is absent from the served folder, so the download fails with
            // 404.
            using (Aktualisierungsserver(Path.GetTempPath(), "Fehlt-" + Guid.NewGuid().ToString("N") + ".txt"))
            {
                Assert.False(_elster.Dateiaktualisierung());
                Assert.Contains("nicht heruntergeladen", Testdaten.Meldungen(_elster));
            }

            // The server is stopped, but Einstellungen.xml still names its port, so nothing
            // answers there.
            Assert.False(_elster.Dateiaktualisierung());
            Assert.Contains("nicht erreichbar", Testdaten.Meldungen(_elster));

            // Settings without an update server entry give the third error.
            File.WriteAllText(Datei("Einstellungen.xml"), "<Einstellungen/>");
            Assert.False(_elster.Dateiaktualisierung());
            Assert.Contains("Aktualisierungsdienst", Testdaten.Meldungen(_elster));
            // None of the three failed updates may change the local AGS.txt.
            Assert.Equal(_ags, File.ReadAllText(Datei("AGS.txt")));
        }
    }
}
