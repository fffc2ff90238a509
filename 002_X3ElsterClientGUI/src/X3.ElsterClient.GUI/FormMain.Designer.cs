namespace X3.ElsterClient.GUI
{
    partial class FormMain
    {
        /// <summary>
        /// Erforderliche Designervariable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Verwendete Ressourcen bereinigen.
        /// </summary>
        /// <param name="disposing">True, wenn verwaltete Ressourcen gelöscht werden sollen; andernfalls False.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Vom Windows Form-Designer generierter Code

        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung.
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            this.labelFile = new System.Windows.Forms.Label();
            this.textBoxFile = new System.Windows.Forms.TextBox();
            this.buttonFile = new System.Windows.Forms.Button();
            this.labelType = new System.Windows.Forms.Label();
            this.comboBoxType = new System.Windows.Forms.ComboBox();
            this.checkBoxTest = new System.Windows.Forms.CheckBox();
            this.buttonPruefen = new System.Windows.Forms.Button();
            this.buttonSenden = new System.Windows.Forms.Button();
            this.textBoxResult = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // labelFile
            // 
            this.labelFile.Location = new System.Drawing.Point(12, 15);
            this.labelFile.Name = "labelFile";
            this.labelFile.Size = new System.Drawing.Size(80, 20);
            this.labelFile.TabIndex = 0;
            this.labelFile.Text = "Datei:";
            // 
            // textBoxFile
            // 
            this.textBoxFile.Location = new System.Drawing.Point(98, 12);
            this.textBoxFile.Name = "textBoxFile";
            this.textBoxFile.ReadOnly = true;
            this.textBoxFile.Size = new System.Drawing.Size(380, 20);
            this.textBoxFile.TabIndex = 1;
            // 
            // buttonFile
            // 
            this.buttonFile.Location = new System.Drawing.Point(484, 10);
            this.buttonFile.Name = "buttonFile";
            this.buttonFile.Size = new System.Drawing.Size(88, 24);
            this.buttonFile.TabIndex = 2;
            this.buttonFile.Text = "Datei...";
            this.buttonFile.Click += new System.EventHandler(this.buttonFile_Click);
            // 
            // labelType
            // 
            this.labelType.Location = new System.Drawing.Point(12, 45);
            this.labelType.Name = "labelType";
            this.labelType.Size = new System.Drawing.Size(80, 20);
            this.labelType.TabIndex = 3;
            this.labelType.Text = "Anmeldung:";
            // 
            // comboBoxType
            // 
            this.comboBoxType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxType.Location = new System.Drawing.Point(98, 42);
            this.comboBoxType.Name = "comboBoxType";
            this.comboBoxType.Size = new System.Drawing.Size(250, 21);
            this.comboBoxType.TabIndex = 4;
            // 
            // checkBoxTest
            // 
            this.checkBoxTest.Location = new System.Drawing.Point(370, 42);
            this.checkBoxTest.Name = "checkBoxTest";
            this.checkBoxTest.Size = new System.Drawing.Size(100, 22);
            this.checkBoxTest.TabIndex = 5;
            this.checkBoxTest.Text = "Testfall";
            // 
            // buttonPruefen
            // 
            this.buttonPruefen.Location = new System.Drawing.Point(98, 74);
            this.buttonPruefen.Name = "buttonPruefen";
            this.buttonPruefen.Size = new System.Drawing.Size(100, 26);
            this.buttonPruefen.TabIndex = 6;
            this.buttonPruefen.Text = "Prüfen";
            this.buttonPruefen.Click += new System.EventHandler(this.buttonPruefen_Click);
            // 
            // buttonSenden
            // 
            this.buttonSenden.Location = new System.Drawing.Point(208, 74);
            this.buttonSenden.Name = "buttonSenden";
            this.buttonSenden.Size = new System.Drawing.Size(100, 26);
            this.buttonSenden.TabIndex = 7;
            this.buttonSenden.Text = "Senden";
            this.buttonSenden.Click += new System.EventHandler(this.buttonSenden_Click);
            // 
            // textBoxResult
            // 
            this.textBoxResult.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxResult.Location = new System.Drawing.Point(12, 110);
            this.textBoxResult.Multiline = true;
            this.textBoxResult.Name = "textBoxResult";
            this.textBoxResult.ReadOnly = true;
            this.textBoxResult.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxResult.Size = new System.Drawing.Size(560, 240);
            this.textBoxResult.TabIndex = 8;
            // 
            // FormMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(584, 362);
            this.Controls.Add(this.labelFile);
            this.Controls.Add(this.textBoxFile);
            this.Controls.Add(this.buttonFile);
            this.Controls.Add(this.labelType);
            this.Controls.Add(this.comboBoxType);
            this.Controls.Add(this.checkBoxTest);
            this.Controls.Add(this.buttonPruefen);
            this.Controls.Add(this.buttonSenden);
            this.Controls.Add(this.textBoxResult);
            this.Name = "FormMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Musterfirma X3 Elster Client";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label labelFile;
        private System.Windows.Forms.TextBox textBoxFile;
        private System.Windows.Forms.Button buttonFile;
        private System.Windows.Forms.Label labelType;
        private System.Windows.Forms.ComboBox comboBoxType;
        private System.Windows.Forms.CheckBox checkBoxTest;
        private System.Windows.Forms.Button buttonPruefen;
        private System.Windows.Forms.Button buttonSenden;
        private System.Windows.Forms.TextBox textBoxResult;
    }
}
