/*
 * Windows form that lets the user pick an XML file, choose a filing type and set the test flag,
 * then either check or send the file. Both buttons go through Ausfuehren and one shared
 * ElsterClient, which writes the client's returned text or the exception message into the result
 * box.
 */
namespace X3.ElsterClient.GUI
{
    using System;
    using System.Windows.Forms;

    public partial class FormMain : Form
    {
        /// <summary>
        /// One client instance serves every check and send for the lifetime of the form.
        /// </summary>
        private ElsterClient _client = new ElsterClient();

        public FormMain(string filename, bool testfall)
        {
            InitializeComponent();
            textBoxFile.Text = filename ?? string.Empty;
            checkBoxTest.Checked = testfall;
            comboBoxType.Items.Add(new TransferTypeItem(TransferType.UStVA, "Umsatzsteuer-Voranmeldung"));
            comboBoxType.Items.Add(new TransferTypeItem(TransferType.UStVA_DV, "UStVA Dauerfristverlängerung"));
            comboBoxType.Items.Add(new TransferTypeItem(TransferType.UStVA_SV, "UStVA Sondervorauszahlung"));
            comboBoxType.Items.Add(new TransferTypeItem(TransferType.LStA, "Lohnsteuer-Anmeldung"));
            // Preselecting the first entry means Ausfuehren finds a selected item even if the user
            // never opens the drop-down list.
            comboBoxType.SelectedIndex = 0;
        }

        private void buttonFile_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "ELSTER-Dateien (*.xml)|*.xml|Alle Dateien (*.*)|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    textBoxFile.Text = dialog.FileName;
                }
            }
        }

        private void buttonPruefen_Click(object sender, EventArgs e)
        {
            Ausfuehren(false);
        }

        private void buttonSenden_Click(object sender, EventArgs e)
        {
            Ausfuehren(true);
        }

        /// <summary>
        /// The flag chooses between sending and checking; both receive the same file, type and test
        /// flag.
        /// </summary>
        private void Ausfuehren(bool senden)
        {
            string file = textBoxFile.Text;
            // The file box is read-only and the constructor turns a null filename into an empty
            // string, so an empty box means no file was chosen.
            if (file.Length == 0)
            {
                textBoxResult.Text = "Bitte zuerst eine Datei auswählen.";
                return;
            }
            TransferType type = ((TransferTypeItem)comboBoxType.SelectedItem).Type;
            Cursor = Cursors.WaitCursor;
            try
            {
                textBoxResult.Text = senden ? _client.Senden(file, type, checkBoxTest.Checked) : _client.Pruefen(file, type, checkBoxTest.Checked);
            }
            catch (Exception ex)
            {
                textBoxResult.Text = "Fehler: " + ex.Message;
            }
            finally
            {
                // The finally block restores the cursor even when the client throws.
                Cursor = Cursors.Default;
            }
        }
    }
}
