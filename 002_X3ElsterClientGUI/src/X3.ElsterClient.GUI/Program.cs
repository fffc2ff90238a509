/*
 * Starts the Windows Forms client. With at most two command-line arguments it picks out a test
 * flag and a path to an existing file, warns when ElsterClient reports a debug build, and then
 * runs FormMain with both values. With more arguments it shows an error and exits without opening
 * a window. isSupportedOS separately checks the operating system.
 */
using System;
using System.Windows.Forms;

namespace X3.ElsterClient.GUI
{
    static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            GUI.FormMain mainWindow;
            if (args.Length <= 2)
            {
                bool testfall = false;
                string filename = null;
                // Arguments are read in order, and a later existing file replaces an earlier one.
                // Arguments that are neither the test switch nor an existing file are silently
                // ignored.
                foreach (string arg in args)
                {
                    if ((arg.Length == 5) && ((arg == "-test") || (arg == "/test")))
                    {
                        testfall = true;
                    }
                    else if (System.IO.File.Exists(arg))
                    {
                        filename = arg;
                    }
                }
                if (ElsterClient.isDebug())
                {
                    MessageBox.Show("Bei dieser Version sind DLLs als Debugversion mit eingeschränkter Funktionalität eingebunden.", "Musterfirma X3 Elster Client", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                mainWindow = new GUI.FormMain(filename, testfall);
            }
            else
            {
                // Reached with three or more arguments. Returning here means Application.Run is
                // never called.
                MessageBox.Show(Resources.MessageTooManyArguments, "Musterfirma X3 Elster Client", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Application.Run(mainWindow);
        }
        public static bool isSupportedOS()
        {
            OperatingSystem os = Environment.OSVersion;
            // Accepts only NT-family systems with a major version above 5. For example, 6.1 passes
            // and 5.1 fails.
            return (os.Platform == PlatformID.Win32NT) && (os.Version.Major > 5);
        }
    }
}
