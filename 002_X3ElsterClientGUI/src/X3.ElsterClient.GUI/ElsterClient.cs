/*
 * Runs one ELSTER check or send for a single file through ElsterLib and turns the outcome into a
 * multi-line German text report. Pruefen and Senden share one path. It sets the tax kind, adds the
 * file, optionally marks the transfer as a test, builds the data XML, and then checks or sends.
 * The first step that fails stops the chain.
 */
namespace X3.ElsterClient.GUI
{
    using System;
    using System.Diagnostics;
    using System.Text;
    using Renlarex.Shared.Elster;

    class ElsterClient
    {
        /// <summary>
        /// Returns true if any DebuggableAttribute on ElsterLib's assembly has JIT tracking
        /// enabled, and false when none does or none is present.
        /// </summary>
        public static bool isDebug()
        {
            object[] attributes = typeof(ElsterLib).Assembly.GetCustomAttributes(typeof(DebuggableAttribute), false);
            foreach (DebuggableAttribute attribute in attributes)
            {
                if (attribute.IsJITTrackingEnabled)
                {
                    return true;
                }
            }
            return false;
        }

        public string Pruefen(string file, TransferType type, bool test)
        {
            return Ausfuehren(file, type, test, false);
        }

        public string Senden(string file, TransferType type, bool test)
        {
            return Ausfuehren(file, type, test, true);
        }

        private string Ausfuehren(string file, TransferType type, bool test, bool senden)
        {
            ElsterLib elster = new ElsterLib();
            // Maps by name, so Enum.Parse throws if Steuerarten has no member spelled exactly like
            // the TransferType value.
            elster.Steuerart = (ElsterLib.Steuerarten)Enum.Parse(typeof(ElsterLib.Steuerarten), type.ToString());
            // Stays null until a step fails and holds only the first failure, since later steps
            // are skipped.
            string failure = null;
            if (!elster.Dateien.Hinzufuegen(file))
            {
                failure = "Fehler beim Lesen der Datei.";
            }
            else
            {
                if (test)
                {
                    // Set before ErzeugeDatenXML runs, so the test mark is in place when the data
                    // is generated.
                    elster.TransferHeader.Felder["Testmerker"].Wert = "700000004";
                }
                if (!elster.ErzeugeDatenXML())
                {
                    failure = "Fehler beim Erzeugen der Daten.";
                }
                else if (senden ? !elster.Senden() : !elster.Pruefen())
                {
                    failure = senden ? "Fehler beim Senden." : "Fehler beim Prüfen.";
                }
            }
            StringBuilder result = new StringBuilder();
            result.AppendLine((senden ? "Senden" : "Prüfen") + (failure == null ? " erfolgreich." : " fehlgeschlagen."));
            string errors = FormatErrors(elster.Errors);
            // Library errors take precedence. The step's failure text appears only when no error
            // was formatted, and "Keine Fehler." appears only when nothing failed.
            result.AppendLine(errors.Length > 0 ? errors : (failure ?? "Keine Fehler."));
            // Return code, text and ticket are read after sending whether or not it succeeded.
            if (senden)
            {
                Felder felder = elster.TransferHeader.Felder;
                result.AppendLine("Rückgabe-Code: " + felder["Rueckgabe.Code"].Wert);
                result.AppendLine("Rückgabe-Text: " + felder["Rueckgabe.Text"].Wert);
                result.AppendLine("Transferticket: " + felder["TransferTicket"].Wert);
            }
            return result.ToString();
        }

        /// <summary>
        /// Entries with a Message at index 0 print with their Code. Otherwise the Text at index 1
        /// is printed, prefixed by a non-empty FK. Entries with neither are skipped.
        /// </summary>
        private static string FormatErrors(Errors errors)
        {
            StringBuilder text = new StringBuilder();
            System.Collections.IEnumerator values = errors.GetValuesEnumerator();
            while (values.MoveNext())
            {
                Felder felder = ((Error)values.Current).Felder;
                if (felder.ExistItem("Message", 0))
                {
                    text.AppendLine(felder["Message"].Wert + " (" + felder["Code"].Wert + ")");
                }
                else if (felder.ExistItem("Text", 1))
                {
                    string fk = felder.ExistItem("FK", 1) ? felder["FK", 1].Wert : null;
                    text.AppendLine(string.IsNullOrEmpty(fk) ? felder["Text", 1].Wert : fk + ": " + felder["Text", 1].Wert);
                }
            }
            // TrimEnd drops the final line break, so an empty error list yields an empty string
            // and triggers the fallback text in Ausfuehren.
            return text.ToString().TrimEnd();
        }
    }
}
