/*
 * Drives ElsterLib through the whole sequence of a submission. A model is filled, ErzeugeDatenXML
 * builds DatenXML, and then Pruefen, Senden or Druckvorschau work on that XML. Senden writes
 * return codes, tickets and answer data back into the model, into ServerXML and into OttoDaten.
 * The Postfach test chains several independent instances that only share the postfach.txt file
 * beside the assembly, so its steps must run in the order shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Renlarex.Shared.Elster.Tests
{
    public class VorgangTests
    {
        /// <summary>
        /// Fills the fields of UStVA, LStA and LStB whatever steuerart is chosen, so one helper
        /// serves every row. The year goes into the header and into each block; for LStB it is the
        /// jahr attribute of Dauer.
        /// </summary>
        private static ElsterLib Modell(ElsterLib.Steuerarten steuerart, string jahr = "2025")
        {
            ElsterLib elster = new ElsterLib();
            elster.Steuerart = steuerart;
            elster.TransferHeader.Felder["DatenLieferant"].Wert = "Musterfirma X3";
            elster.TransferHeader.Felder["Jahr"].Wert = jahr;
            Nutzdaten nutzdaten = elster.Datenteil.NutzdatenBloecke["1"].Nutzdaten;
            nutzdaten.UStVAen["1"].Felder["Jahr"].Wert = jahr;
            nutzdaten.UStVAen["1"].Felder["Kz81"].Wert = "1000";
            nutzdaten.LStAen["1"].Felder["Jahr"].Wert = jahr;
            nutzdaten.LStAen["1"].Felder["Kz86"].Wert = "3";
            nutzdaten.LStBen["1"].Felder["Dauer"].Eigenschaften["jahr"].Wert = jahr;
            nutzdaten.LStBen["1"].Felder["IdNr"].Wert = "12345678901";
            return elster;
        }

        /// <summary>
        /// The year selects the LStB schema: 2025 writes "lstb/v2025" and 2010 writes the 2010
        /// elsterlohn namespace. The row with an empty transferJahr leaves the header year empty
        /// while Dauer keeps 2010, and still expects the 2010 output. LStBStorno is expected to
        /// write DatenArt LStB.
        /// </summary>
        [Theory]
        [InlineData(ElsterLib.Steuerarten.UStVA, "2025", "<Kz81>1000</Kz81>")]
        [InlineData(ElsterLib.Steuerarten.LStA, "2025", "<Kz86>3</Kz86>")]
        [InlineData(ElsterLib.Steuerarten.LStB, "2025", "lstb/v2025")]
        [InlineData(ElsterLib.Steuerarten.LStB, "2010", "elsterlohn.de/2010-01")]
        [InlineData(ElsterLib.Steuerarten.LStB, "2010", "elsterlohn.de/2010-01", "")]
        [InlineData(ElsterLib.Steuerarten.LStBStorno, "2025", "<DatenArt>LStB</DatenArt>")]
        [InlineData(ElsterLib.Steuerarten.EUER, "2024", "<DatenArt>EUER</DatenArt>")]
        [InlineData(ElsterLib.Steuerarten.DUeAnmelden, "2025", "<DatenArt>DUeAnmelden</DatenArt>")]
        [InlineData(ElsterLib.Steuerarten.DUeDatenAnfrage, "2025", "<Datenabholung")]
        [InlineData(ElsterLib.Steuerarten.ProtokollAnforderung, "2025", "<ProtokollAnforderung")]
        public void ErzeugeDatenXML_schreibt_das_Dokument_der_Steuerart(ElsterLib.Steuerarten steuerart, string jahr, string erwartet, string transferJahr = null)
        {
            ElsterLib elster = Modell(steuerart, jahr);
            // A null transferJahr means the header uses the row's year; only an explicit "" leaves
            // it empty.
            elster.TransferHeader.Felder["Jahr"].Wert = transferJahr ?? jahr;

            Assert.True(elster.ErzeugeDatenXML(), Testdaten.Meldungen(elster));

            Assert.Contains(erwartet, elster.DatenXML);
            Assert.Contains("<DatenLieferant>Musterfirma X3</DatenLieferant>", elster.DatenXML);
        }

        [Fact]
        public void ErzeugeDatenXML_schreibt_die_Person_der_LStB_auch_ohne_Geschlecht()
        {
            // Covers every year from 2010 to 2025 inclusive, 16 runs, each on a fresh model.
            for (int jahr = 2010; jahr <= 2025; jahr++)
            {
                ElsterLib elster = Modell(ElsterLib.Steuerarten.LStB, jahr.ToString());

                Assert.True(elster.ErzeugeDatenXML(), Testdaten.Meldungen(elster));
                Assert.True(elster.DatenXML.Contains("<Person>"), "Jahr " + jahr);
                // ohne Geburtsname und Adresse des Arbeitnehmers keine leeren Elemente
                Assert.False(elster.DatenXML.Contains("<Geburtsname />") || elster.DatenXML.Contains("<Adresse /></Person>"), "Jahr " + jahr);
            }
        }

        [Fact]
        public void ErzeugeDatenXML_ohne_Steuerart_meldet_Fehler()
        {
            // A new instance has no Steuerart, so generation fails with a message naming it.
            ElsterLib elster = new ElsterLib();

            Assert.False(elster.ErzeugeDatenXML());

            Assert.Contains("Steuerart", Testdaten.Meldungen(elster));
        }

        [Fact]
        public void Pruefen_besteht_und_meldet_den_Befund_von_ERiC()
        {
            // Both models are identical except for the empty DatenLieferant. The faulty one fails
            // the check with exactly one error, whose first FK field names that element.
            ElsterLib gut = Modell(ElsterLib.Steuerarten.LStA);
            gut.ErzeugeDatenXML();
            ElsterLib fehlerhaft = Modell(ElsterLib.Steuerarten.LStA);
            fehlerhaft.TransferHeader.Felder["DatenLieferant"].Wert = "";
            fehlerhaft.ErzeugeDatenXML();

            Assert.True(gut.Pruefen());
            Assert.Equal(0, gut.Errors.Count);
            Assert.False(fehlerhaft.Pruefen());
            Assert.Equal(1, fehlerhaft.Errors.Count);
            Assert.Contains("DatenLieferant", fehlerhaft.Errors["1"].Felder["FK", 1].Wert);
            // COM-Aufrufer gehen die Befunde mit MoveNext/Current durch, auch ein zweites Mal
            Assert.True(fehlerhaft.Errors.MoveNext());
            Assert.Same(fehlerhaft.Errors["1"], ((KeyValuePair<string, Error>)fehlerhaft.Errors.Current).Value);
            // After the single error, MoveNext returns false to mark the end; the next call starts
            // again at the first error.
            Assert.False(fehlerhaft.Errors.MoveNext());
            Assert.True(fehlerhaft.Errors.MoveNext());
        }

        [Fact]
        public void Senden_liest_die_Antwort_einer_UStVA_zurueck_und_schreibt_das_Protokoll()
        {
            ElsterLib elster = new ElsterLib();
            elster.Steuerart = ElsterLib.Steuerarten.UStVA;
            elster.Dateien.Hinzufuegen(Testdaten.Datei(Testdaten.Anmeldung("UStVA", "Musterfirma X3", "<Kz81>1000</Kz81>")));
            elster.ErzeugeProtokoll = true;
            elster.ProtokollPfad = Path.GetTempPath();
            elster.ProtokollDateiName = "protokoll-" + Guid.NewGuid().ToString("N") + ".pdf";
            // The file supplies block 1, and index 2 addresses a second Nutzdatenblock. That block
            // is given Jahr and Unternehmer.Name, and both blocks are expected to come back with
            // return code "0".
            UStVA zweiterBlock = elster.Datenteil.NutzdatenBloecke["1", 2].Nutzdaten.UStVAen["1"];
            zweiterBlock.Felder["Jahr"].Wert = "2025";
            zweiterBlock.Felder["Unternehmer.Name"].Wert = "Musterfirma GmbH";
            elster.ErzeugeDatenXML();

            Assert.True(elster.Senden(), Testdaten.Meldungen(elster));

            Assert.Equal("0", elster.TransferHeader.Felder["Rueckgabe.Code"].Wert);
            Assert.False(string.IsNullOrEmpty(elster.TransferHeader.Felder["TransferTicket"].Wert));
            Assert.Equal("0", elster.Datenteil.NutzdatenBloecke["1"].NutzdatenHeader.Felder["Rueckgabe.Code"].Wert);
            Assert.Equal("0", elster.Datenteil.NutzdatenBloecke["1", 2].NutzdatenHeader.Felder["Rueckgabe.Code"].Wert);
            // The protocol file only has to start with the PDF signature "%PDF"; its unique name
            // keeps runs apart.
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(elster.ProtokollPfad, elster.ProtokollDateiName)));
        }

        [Theory]
        [InlineData(ElsterLib.Steuerarten.LStB)]
        [InlineData(ElsterLib.Steuerarten.DUeAnmelden)]
        public void Senden_liest_die_Antwort_ueber_den_Parser_der_Steuerart_zurueck(ElsterLib.Steuerarten steuerart)
        {
            ElsterLib elster = Modell(steuerart);
            elster.Datenteil.NutzdatenBloecke["1"].NutzdatenHeader.Felder["DatenLieferant"].Wert = "Musterfirma X3";
            elster.ErzeugeDatenXML();

            Assert.True(elster.Senden(), Testdaten.Meldungen(elster));

            Assert.Equal("0", elster.TransferHeader.Felder["Rueckgabe.Code"].Wert);
            Assert.Contains("<TransferTicket>", elster.ServerXML);
            // After the answer has been read back, the NutzdatenHeader must not hold a
            // Hersteller.DatenLieferant item.
            Assert.False(elster.Datenteil.NutzdatenBloecke["1"].NutzdatenHeader.Felder.ExistItem("Hersteller.DatenLieferant", 0));
        }

        [Fact]
        public void Postfach_listet_Bereitstellung_der_Anmeldung_liefert_Aenderungsliste_und_entfernt_sie_nach_Bestaetigung()
        {
            // Removing the mailbox file makes the first Bereitstellung of this run get id "1".
            // File.Delete does not throw when the file is absent.
            File.Delete(Path.Combine(Path.GetDirectoryName(typeof(ElsterLib).Assembly.Location), "postfach.txt"));
            ElsterLib anmelden = Modell(ElsterLib.Steuerarten.DUeAnmelden);
            LStK lstk = anmelden.Datenteil.NutzdatenBloecke["1"].Nutzdaten.LStKen["1"];
            lstk.Felder["Arbeitgeber"].Eigenschaften["stnrAG"].Wert = "9198012345678";
            lstk.Felder["Arbeitnehmer", 1].Eigenschaften["idnr"].Wert = "12345678901";
            lstk.Felder["Arbeitnehmer", 2].Eigenschaften["idnr"].Wert = "98765432109";
            anmelden.ErzeugeDatenXML();
            Assert.True(anmelden.Senden(), Testdaten.Meldungen(anmelden));

            ElsterLib anfrage = Postfach(ElsterLib.Steuerarten.DUeDatenAnfrage, null);
            // The query lists the first Bereitstellung with id "1", and its first Meta value is
            // the Arbeitgeber tax number set above.
            Felder bereitstellung = anfrage.Datenteil.NutzdatenBloecke["1"].Nutzdaten.Datenabholung.DatenartBereitstellung["1", 1]["1", 1].Felder;
            string id = bereitstellung["Bereitstellung"].Eigenschaften["id"].Wert;
            Assert.Equal("1", id);
            Assert.Equal("9198012345678", bereitstellung["Meta", 1].Wert);

            // Fetching by that id returns the Arbeitgeber in OttoDaten, and ServerXML carries the
            // second Arbeitnehmer's idnr.
            ElsterLib abholen = Postfach(ElsterLib.Steuerarten.DUeDatenAbholen, d => d.Felder["Abholung"].Eigenschaften["id"].Wert = id);
            Assert.Equal("9198012345678", abholen.OttoDaten.Datenteil.NutzdatenBloecke["1", 1].Felder["ael:Arbeitgeber"].Eigenschaften["stnrAG"].Wert);
            Assert.Contains("idnr=\"98765432109\"", abholen.ServerXML);

            Postfach(ElsterLib.Steuerarten.DUeDatenEmpfangsbestaetigung, d => d.DatenartBereitstellung["1", 1]["1", 1].Felder["Bereitstellung", 1].Eigenschaften["id"].Wert = id);
            // After the receipt for the id, a new query reports anzahl "0". Fetching the same id
            // again yields an NdSFehler whose text contains "unbekannt".
            ElsterLib danach = Postfach(ElsterLib.Steuerarten.DUeDatenAnfrage, null);
            Assert.Equal("0", danach.Datenteil.NutzdatenBloecke["1"].Nutzdaten.Datenabholung.Felder["PostfachAnfrageAntwort"].Eigenschaften["anzahl"].Wert);
            ElsterLib unbekannt = Postfach(ElsterLib.Steuerarten.DUeDatenAbholen, d => d.Felder["Abholung"].Eigenschaften["id"].Wert = id);
            Assert.Contains("unbekannt", unbekannt.OttoDaten.Datenteil.NutzdatenBloecke["1", 1].Felder["NdSFehler", 1].Eigenschaften["text"].Wert);
        }

        /// <summary>
        /// Each call is one full round trip on a fresh model. DatenArt is overwritten with
        /// "ElsterLohn2Daten", the optional callback fills Datenabholung before the XML is built,
        /// and Senden must succeed.
        /// </summary>
        private static ElsterLib Postfach(ElsterLib.Steuerarten steuerart, Action<Datenabholung> anfrage)
        {
            ElsterLib elster = Modell(steuerart);
            elster.TransferHeader.Felder["DatenArt"].Wert = "ElsterLohn2Daten";
            anfrage?.Invoke(elster.Datenteil.NutzdatenBloecke["1"].Nutzdaten.Datenabholung);
            elster.ErzeugeDatenXML();
            Assert.True(elster.Senden(), Testdaten.Meldungen(elster));
            return elster;
        }

        [Fact]
        public void Druckvorschau_schreibt_ein_PDF_und_prueft_Pfad_und_Steuerart()
        {
            ElsterLib elster = Modell(ElsterLib.Steuerarten.UStVA);
            elster.ErzeugeDatenXML();
            elster.ProtokollPfad = Path.GetTempPath();
            elster.ProtokollDateiName = "vorschau-" + Guid.NewGuid().ToString("N") + ".pdf";

            Assert.True(elster.Druckvorschau(), Testdaten.Meldungen(elster));
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(elster.ProtokollPfad, elster.ProtokollDateiName)));

            // Errors is not cleared between calls: the missing folder and the LStB Steuerart each
            // add one entry, giving 2.
            elster.ProtokollPfad = "/gibt/es/nicht";
            Assert.False(elster.Druckvorschau());
            elster.Steuerart = ElsterLib.Steuerarten.LStB;
            Assert.False(elster.Druckvorschau());
            Assert.Equal(2, elster.Errors.Count);
        }
    }
}
