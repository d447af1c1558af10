/*
 * Modal question dialog: the caller sets Dateiname to fill the question, shows the form, then
 * reads Zustand and Zeigen. Both buttons return OK, so only Zustand tells keep from remove.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalreVo
{
    /// <summary>
    /// Asks whether a finished download whose local file is gone stays in the queue. Zustand is
    /// true when the entry is kept; Zeigen is false when the question is not to be asked again.
    /// </summary>
    public class LokaleDateiWegFrage : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Label labelFrage;
        private System.Windows.Forms.CheckBox checkBoxZeigen;
        private System.Windows.Forms.Button buttonBehalten;
        private System.Windows.Forms.Button buttonEntfernen;

        /// <summary>
        /// Starts true, so closing the window without a button leaves the entry kept.
        /// </summary>
        private bool zustand = true;

        #region Vom Windows Form-Designer generierter Code

        private void InitializeComponent()
        {
            this.labelFrage = new System.Windows.Forms.Label();
            this.checkBoxZeigen = new System.Windows.Forms.CheckBox();
            this.buttonBehalten = new System.Windows.Forms.Button();
            this.buttonEntfernen = new System.Windows.Forms.Button();
            this.SuspendLayout();
            //
            // labelFrage
            //
            this.labelFrage.Location = new System.Drawing.Point(12, 12);
            this.labelFrage.Name = "labelFrage";
            this.labelFrage.Size = new System.Drawing.Size(360, 48);
            //
            // checkBoxZeigen
            //
            this.checkBoxZeigen.Checked = true;
            this.checkBoxZeigen.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxZeigen.Location = new System.Drawing.Point(12, 66);
            this.checkBoxZeigen.Name = "checkBoxZeigen";
            this.checkBoxZeigen.Size = new System.Drawing.Size(360, 17);
            this.checkBoxZeigen.Text = "Ask again";
            //
            // buttonBehalten
            //
            this.buttonBehalten.Location = new System.Drawing.Point(176, 92);
            this.buttonBehalten.Name = "buttonBehalten";
            this.buttonBehalten.Size = new System.Drawing.Size(95, 23);
            this.buttonBehalten.Text = "Keep";
            this.buttonBehalten.Click += this.buttonBehalten_Click;
            //
            // buttonEntfernen
            //
            this.buttonEntfernen.Location = new System.Drawing.Point(277, 92);
            this.buttonEntfernen.Name = "buttonEntfernen";
            this.buttonEntfernen.Size = new System.Drawing.Size(95, 23);
            this.buttonEntfernen.Text = "Remove";
            this.buttonEntfernen.Click += this.buttonEntfernen_Click;
            //
            // LokaleDateiWegFrage
            //
            this.ClientSize = new System.Drawing.Size(384, 127);
            this.Controls.Add(this.buttonEntfernen);
            this.Controls.Add(this.buttonBehalten);
            this.Controls.Add(this.checkBoxZeigen);
            this.Controls.Add(this.labelFrage);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LokaleDateiWegFrage";
            this.Text = "Local file missing";
            this.ResumeLayout(false);
        }

        #endregion

        public LokaleDateiWegFrage()
        {
            InitializeComponent();
        }

        private void buttonBehalten_Click(System.Object sender, System.EventArgs e)
        {
            zustand = true;
            this.DialogResult = System.Windows.Forms.DialogResult.OK;
        }

        private void buttonEntfernen_Click(System.Object sender, System.EventArgs e)
        {
            zustand = false;
            this.DialogResult = System.Windows.Forms.DialogResult.OK;
        }

        public string Dateiname
        {
            // Write-only; the value is placed into the question text.
            set { this.labelFrage.Text = "The file " + value + " is no longer in its folder. Keep the finished download in the list?"; }
        }

        public bool Zustand
        {
            get { return zustand; }
        }

        public bool Zeigen
        {
            // Starts checked, so the question is asked again unless the user unticks it.
            get { return this.checkBoxZeigen.Checked; }
        }
    }
}
