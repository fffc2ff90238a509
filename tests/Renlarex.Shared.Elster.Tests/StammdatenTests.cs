/*
 * Checks master data that ElsterLib reads without sending: the tax offices of a federal state, and
 * the signature cards and security sticks found in a card reader list. The reader list is a
 * temporary file whose path is passed through the ELSTER_KARTENLESER environment variable, and the
 * finally block clears the variable so that later tests do not see it.
 */
using System;
using System.IO;
using Xunit;

namespace Renlarex.Shared.Elster.Tests
{
    public class StammdatenTests
    {
        [Fact]
        public void Bundeslaender_liefert_die_Finanzaemter_eines_Landes_ueber_ERiC()
        {
            ElsterLib elster = new ElsterLib();

            // Offices are keyed from "1"; the first entry must carry both the office number and
            // the name.
            Finanzaemter finanzaemter = elster.Bundeslaender["BW"].Finanzaemter;

            Assert.Equal(3, finanzaemter.Count);
            Assert.Equal("2801", finanzaemter["1"].Felder["BuFaNummer"].Wert);
            Assert.Equal("Finanzamt Offenburg", finanzaemter["1"].Felder["Name"].Wert);
            Assert.Equal(0, elster.Errors.Count);
        }

        [Fact]
        public void Bundeslaender_liest_alle_Landesnummern_eines_Landes()
        {
            ElsterLib elster = new ElsterLib();

            // The test expects nine offices to be collected across all state numbers of the state.
            Assert.Equal(9, elster.Bundeslaender["NW"].Finanzaemter.Count);
        }

        [Fact]
        public void Signatur_findet_Karten_und_Sticks_der_Kartenleser()
        {
            string leser = Path.Combine(Path.GetTempPath(), "kartenleser-" + Guid.NewGuid().ToString("N") + ".txt");
            // Of three reader lines, only the first (with an ATR) is expected as a card and only
            // the third as a stick; the second line has no ATR and yields neither.
            File.WriteAllText(leser, "# Testleser\nREINER SCT cyberJack 0;3B 8F 80 01 80 4F 0C A0 00 00 03 06 03 00 01 00 00 00 00 6A\n"
                + "Identiv uTrust 3700 F 0;\nSafeNet eToken 5110;3B D5 18 FF 81 91 FE 1F C3 80 73 C8 21 10 0A\n");
            Environment.SetEnvironmentVariable("ELSTER_KARTENLESER", leser);
            try
            {
                ElsterLib elster = new ElsterLib();

                Assert.True(elster.ErmittleSignaturkarten());
                Assert.True(elster.ErmittleSignatursticks());

                Assert.Equal(1, elster.Signatur.Karten.Count);
                Assert.Equal("REINER SCT cyberJack 0", elster.Signatur.Karten["1"].Felder["Kartenleser"].Wert);
                Assert.Equal(1, elster.Signatur.Sicherheitssticks.Count);
                // The ATR is expected without the spaces it has in the reader file.
                Assert.Equal("3BD518FF8191FE1FC38073C821100A", elster.Signatur.Sicherheitssticks["1"].Felder["ATR"].Wert);
                // The lookups leave the library locked until FreeLib releases it.
                Assert.True(elster.Signatur.IsLibLocked());
                Assert.True(elster.Signatur.FreeLib());
                Assert.False(elster.Signatur.IsLibLocked());
            }
            finally
            {
                Environment.SetEnvironmentVariable("ELSTER_KARTENLESER", null);
            }
        }
    }
}
