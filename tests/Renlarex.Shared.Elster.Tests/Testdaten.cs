/*
 * Builds the test inputs. Anmeldung composes an Anmeldung document as a string, Datei writes a
 * string to a new temporary file and returns its path, and Verschluesselt turns a document into
 * the Base64 ciphertext that Dateien.Hinzufuegen is expected to decrypt. Meldungen flattens the
 * Errors of an ElsterLib into text, which serves as an assertion message and for Contains checks.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Renlarex.Shared.Elster.Tests
{
    /// <summary>
    /// Erzeugt die Eingabedateien der Tests (UStVA und LStA wie aus dem ERP exportiert).
    /// </summary>
    internal static class Testdaten
    {
        /// <summary>
        /// datenArt fills both the DatenArt element and the art attribute. "LStA" selects the
        /// Lohnsteueranmeldung element and any other value selects Umsatzsteuervoranmeldung.
        /// kennzahlen is inserted unescaped after the Steuernummer, and the version attribute is
        /// jahr followed by "01".
        /// </summary>
        public static string Anmeldung(string datenArt, string datenLieferant, string kennzahlen, string jahr = "2025", string steuernummer = "2801012345678")
        {
            string fall = datenArt == "LStA" ? "Lohnsteueranmeldung" : "Umsatzsteuervoranmeldung";
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Elster xmlns=\"http://www.elster.de/elsterxml/schema/v11\">"
                + "<TransferHeader version=\"11\"><Verfahren>ElsterAnmeldung</Verfahren><DatenArt>" + datenArt + "</DatenArt><Vorgang>send-Auth</Vorgang>"
                + "<HerstellerID>74931</HerstellerID><DatenLieferant>" + datenLieferant + "</DatenLieferant><VersionClient>1.0</VersionClient></TransferHeader>"
                + "<DatenTeil><Nutzdatenblock><NutzdatenHeader version=\"11\"><NutzdatenTicket>4711</NutzdatenTicket><Empfaenger id=\"F\">2801</Empfaenger>"
                + "<Hersteller><ProduktName>Musterfirma X3</ProduktName><ProduktVersion>1.0</ProduktVersion></Hersteller></NutzdatenHeader>"
                + "<Nutzdaten><Anmeldungssteuern art=\"" + datenArt + "\" version=\"" + jahr + "01\"><DatenLieferant><Name>Musterfirma</Name><Strasse>Hauptstr. 1</Strasse>"
                + "<PLZ>77652</PLZ><Ort>Offenburg</Ort></DatenLieferant><Erstellungsdatum>" + jahr + "0210</Erstellungsdatum><Steuerfall><Unternehmer><Name>Musterfirma GmbH</Name></Unternehmer>"
                + "<" + fall + "><Jahr>" + jahr + "</Jahr><Zeitraum>01</Zeitraum><Steuernummer>" + steuernummer + "</Steuernummer>" + kennzahlen + "</" + fall + ">"
                + "</Steuerfall></Anmeldungssteuern></Nutzdaten></Nutzdatenblock></DatenTeil></Elster>";
        }

        public static string Datei(string inhalt)
        {
            // The "N" GUID format gives 32 hex digits without dashes, so each call writes a new
            // file; the files stay in the temp folder.
            string datei = Path.Combine(Path.GetTempPath(), "elster-" + Guid.NewGuid().ToString("N") + ".xml");
            // Writing without a byte order mark makes the file begin directly with the XML
            // declaration, which names UTF-8.
            File.WriteAllText(datei, inhalt, new UTF8Encoding(false));
            return datei;
        }

        /// <summary>
        /// Verschluesselt wie der Export des ERP (AES, Base64), Gegenstueck zu CommonMethods.DecryptString.
        /// </summary>
        public static string Verschluesselt(string inhalt, string passphrase = "Renlarex.Shared.Elster")
        {
            using (Rfc2898DeriveBytes keyBytes = new Rfc2898DeriveBytes(passphrase, Encoding.ASCII.GetBytes("ElsterLib"), 1000))
            using (Aes aes = Aes.Create())
            {
                // Key and IV come from one PBKDF2 stream with salt "ElsterLib" and 1000
                // iterations: the first 32 bytes form the key and the next 16 the IV. The
                // decrypting side must therefore draw the same lengths in the same order.
                aes.Key = keyBytes.GetBytes(32);
                aes.IV = keyBytes.GetBytes(16);
                byte[] klar = Encoding.UTF8.GetBytes(inhalt);
                return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(klar, 0, klar.Length));
            }
        }

        public static string Meldungen(ElsterLib elster)
        {
            StringBuilder text = new StringBuilder();
            var e = elster.Errors.GetValuesEnumerator();
            while (e.MoveNext())
            {
                Error error = (Error)e.Current;
                // Takes Message and falls back to the first Text field when Message has no value.
                // Each error becomes one line, and the result is empty when there are no errors.
                text.Append(error.Felder["Message"].Wert ?? error.Felder["Text", 1].Wert).Append('\n');
            }
            return text.ToString();
        }
    }
}
