/*
 * Runs the GUI's ElsterClient end to end on generated filing files. Sending an LStA in test mode
 * must report success with return code 0, while checking a UStVA whose supplier name is empty must
 * fail and show ERiC's finding on TransferHeader/DatenLieferant.
 */
using X3.ElsterClient.GUI;
using Xunit;

namespace Renlarex.Shared.Elster.Tests
{
    public class ClientTests
    {
        [Fact]
        public void Client_sendet_eine_LStA_und_zeigt_die_Rueckgabe()
        {
            string datei = Testdaten.Datei(Testdaten.Anmeldung("LStA", "Musterfirma X3", "<Kz42>1200.50</Kz42><Kz86>2</Kz86>"));

            string ergebnis = new ElsterClient().Senden(datei, TransferType.LStA, true);

            Assert.Contains("Senden erfolgreich.", ergebnis);
            Assert.Contains("Rückgabe-Code: 0", ergebnis);
        }

        [Fact]
        public void Client_zeigt_den_Befund_von_ERiC_beim_Pruefen()
        {
            string datei = Testdaten.Datei(Testdaten.Anmeldung("UStVA", "", "<Kz81>1000</Kz81>"));

            string ergebnis = new ElsterClient().Pruefen(datei, TransferType.UStVA, false);

            Assert.Contains("Prüfen fehlgeschlagen.", ergebnis);
            Assert.Contains("TransferHeader/DatenLieferant", ergebnis);
        }
    }
}
