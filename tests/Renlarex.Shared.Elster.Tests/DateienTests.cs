/*
 * Checks how ElsterLib reads input files into its object model and how it merges two LStA files.
 * Each test creates a new ElsterLib, passes file paths to Dateien.Hinzufuegen, and reads the
 * results back through TransferHeader, Datenteil and Errors. The merge tests add both files first,
 * then set Hauptdatei to one of the added paths and set AnzahlLizenzen before merging.
 */
using System;
using System.IO;
using Xunit;

namespace Renlarex.Shared.Elster.Tests
{
    public class DateienTests
    {
        private const string UStVA = "<Kz09>74931</Kz09><Kz81>1000</Kz81><Kz83>190.00</Kz83>";

        [Fact]
        public void Hinzufuegen_liest_UStVA_Datei_in_das_Objektmodell()
        {
            ElsterLib elster = new ElsterLib();

            Assert.True(elster.Dateien.Hinzufuegen(Testdaten.Datei(Testdaten.Anmeldung("UStVA", "Musterfirma X3", UStVA))));

            Assert.Equal("UStVA", elster.TransferHeader.Felder["DatenArt"].Wert);
            Felder felder = elster.Datenteil.NutzdatenBloecke["1"].Nutzdaten.UStVAen["1"].Felder;
            Assert.Equal("1000", felder["Kz81"].Wert);
            // The dotted key reaches the Name inside the Nutzdaten DatenLieferant, which is
            // "Musterfirma", not the "Musterfirma X3" of the transfer header.
            Assert.Equal("Musterfirma", felder["DatenLieferant.Name"].Wert);
        }

        [Fact]
        public void Hinzufuegen_entschluesselt_verschluesselte_UStVA_Datei()
        {
            ElsterLib elster = new ElsterLib();
            string datei = Testdaten.Datei(Testdaten.Verschluesselt(Testdaten.Anmeldung("UStVA", "Musterfirma X3", UStVA)));

            Assert.True(elster.Dateien.Hinzufuegen(datei));

            Assert.Equal("190.00", elster.Datenteil.NutzdatenBloecke["1"].Nutzdaten.UStVAen["1"].Felder["Kz83"].Wert);

            // die Passphrase der Installation steht in Einstellungen.xml
            string einstellungen = Path.Combine(elster.AssemblyPath, "Einstellungen.xml");
            string vorher = File.ReadAllText(einstellungen);
            try
            {
                // Replacing the element text that holds the default passphrase means an ElsterLib
                // created afterwards is expected to decrypt a file encrypted with the new
                // passphrase. The finally block restores the file so that later tests see the
                // default again.
                File.WriteAllText(einstellungen, vorher.Replace(">Renlarex.Shared.Elster<", ">Passphrase des ERP<"));
                ElsterLib andere = new ElsterLib();
                Assert.True(andere.Dateien.Hinzufuegen(Testdaten.Datei(Testdaten.Verschluesselt(Testdaten.Anmeldung("UStVA", "Musterfirma X3", UStVA), "Passphrase des ERP"))));
                Assert.Equal("190.00", andere.Datenteil.NutzdatenBloecke["1"].Nutzdaten.UStVAen["1"].Felder["Kz83"].Wert);
            }
            finally
            {
                File.WriteAllText(einstellungen, vorher);
            }
        }

        [Fact]
        public void Hinzufuegen_meldet_fehlende_Datei()
        {
            ElsterLib elster = new ElsterLib();

            // A path that does not exist makes Hinzufuegen return false and record an error whose
            // text contains that path.
            Assert.False(elster.Dateien.Hinzufuegen("/gibt/es/nicht.xml"));

            Assert.Contains("/gibt/es/nicht.xml", Testdaten.Meldungen(elster));
        }

        /// <summary>
        /// Both files share the default Steuernummer unless steuernummerZweit overrides it. The
        /// first file becomes the Hauptdatei, the licence count is passed as a string, and the
        /// Hinzufuegen results are not checked here.
        /// </summary>
        private static ElsterLib LStAZusammenfuehren(string kz86Haupt, string kz86Zweit, string lizenzen, string steuernummerZweit = "2801012345678")
        {
            ElsterLib elster = new ElsterLib();
            string haupt = Testdaten.Datei(Testdaten.Anmeldung("LStA", "Musterfirma X3", "<Kz42>1200.50</Kz42><Kz47>10.50</Kz47><Kz61>66</Kz61><Kz86>" + kz86Haupt + "</Kz86>"));
            string zweit = Testdaten.Datei(Testdaten.Anmeldung("LStA", "Filiale", "<Kz42>800.25</Kz42><Kz47>5</Kz47><Kz61>44.02</Kz61><Kz86>" + kz86Zweit + "</Kz86>", steuernummer: steuernummerZweit));
            elster.Dateien.Hinzufuegen(haupt);
            elster.Dateien.Hinzufuegen(zweit);
            elster.Dateien.Hauptdatei = haupt;
            elster.Dateien.AnzahlLizenzen = lizenzen;
            return elster;
        }

        [Fact]
        public void Zusammenfuehren_summiert_die_Kennzahlen_zweier_LStA()
        {
            ElsterLib elster = LStAZusammenfuehren("2", "3", "5");

            // Values are summed per Kennzahl: Kz42 is 1200.50 + 800.25 = 2000.75, Kz47 is 10.50 +
            // 5 = 15.50 with two decimals kept, Kz61 is 66 + 44.02 = 110.02, and Kz86 is 2 + 3 =
            // 5, which stays within 5 licences. The header keeps the DatenLieferant of the
            // Hauptdatei, not "Filiale".
            Assert.True(elster.Zusammenfuehren(), Testdaten.Meldungen(elster));

            Felder felder = elster.Datenteil.NutzdatenBloecke["1"].Nutzdaten.LStAen["1"].Felder;
            Assert.Equal("2000.75", felder["Kz42"].Wert);
            Assert.Equal("15.50", felder["Kz47"].Wert);
            Assert.Equal("110.02", felder["Kz61"].Wert);
            Assert.Equal("5", felder["Kz86"].Wert);
            Assert.Equal("Musterfirma X3", elster.TransferHeader.Felder["DatenLieferant"].Wert);
        }

        [Fact]
        public void Zusammenfuehren_verweigert_mehr_Arbeitnehmer_als_Lizenzen()
        {
            ElsterLib elster = LStAZusammenfuehren("3", "4", "5");

            // Kz86 sums to 3 + 4 = 7, which is above the 5 licences, so the merge fails with a
            // message that mentions Lizenz.
            Assert.False(elster.Dateien.Zusammenfuehren());

            Assert.Contains("Lizenz", Testdaten.Meldungen(elster));
        }

        [Fact]
        public void Zusammenfuehren_lehnt_verschiedene_Steuernummern_ab()
        {
            ElsterLib elster = LStAZusammenfuehren("1", "1", "5", steuernummerZweit: "2801099999999");

            // Kz86 of 1 + 1 stays within the licences, so exactly one error comes from the
            // differing Steuernummern alone.
            Assert.False(elster.Dateien.Zusammenfuehren());
            Assert.Equal(1, elster.Errors.Count);
        }

        [Fact]
        public void Zusammenfuehren_ohne_Hauptdatei_meldet_Fehler()
        {
            ElsterLib elster = new ElsterLib();

            // With no files and no Hauptdatei, the merge fails with a single error.
            Assert.False(elster.Dateien.Zusammenfuehren());
            Assert.Equal(1, elster.Errors.Count);
        }
    }
}
