/*
 * Dialog for entering one login with its password typed twice and an active flag; the caller fills
 * and reads Login, Passwort and Aktiv. OK sets DialogResult.OK only when the trimmed login is
 * non-empty and both trimmed password boxes are non-empty and equal; otherwise it shows a resource
 * message and focuses the field to correct. Setting DialogResult closes a form shown with
 * ShowDialog.
 */
using Microsoft.VisualBasic;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;

namespace CalreVo
{
    public class LoginDatenEingabe : System.Windows.Forms.Form
    {

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox textBoxLogin;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox textBoxPasswort1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox textBoxPasswort2;
        /// <summary>
        /// Starts checked in InitializeComponent, so a new login defaults to active.
        /// </summary>
        private System.Windows.Forms.CheckBox checkBoxAktiv;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonCancel;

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
        /// Erforderliche Methode für die Designerunterstützung. Der Inhalt
        /// der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(CalreVo.LoginDatenEingabe));
            this.label1 = new System.Windows.Forms.Label();
            this.textBoxLogin = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.textBoxPasswort1 = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.textBoxPasswort2 = new System.Windows.Forms.TextBox();
            this.checkBoxAktiv = new System.Windows.Forms.CheckBox();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            //
            // label1
            //
            this.label1.AccessibleDescription = null;
            this.label1.AccessibleName = null;
            resources.ApplyResources(this.label1, "label1");
            this.label1.Font = null;
            this.label1.Name = "label1";
            //
            // textBoxLogin
            //
            this.textBoxLogin.AccessibleDescription = null;
            this.textBoxLogin.AccessibleName = null;
            resources.ApplyResources(this.textBoxLogin, "textBoxLogin");
            this.textBoxLogin.BackgroundImage = null;
            this.textBoxLogin.Font = null;
            this.textBoxLogin.Name = "textBoxLogin";
            //
            // label2
            //
            this.label2.AccessibleDescription = null;
            this.label2.AccessibleName = null;
            resources.ApplyResources(this.label2, "label2");
            this.label2.Font = null;
            this.label2.Name = "label2";
            //
            // textBoxPasswort1
            //
            this.textBoxPasswort1.AccessibleDescription = null;
            this.textBoxPasswort1.AccessibleName = null;
            resources.ApplyResources(this.textBoxPasswort1, "textBoxPasswort1");
            this.textBoxPasswort1.BackgroundImage = null;
            this.textBoxPasswort1.Font = null;
            this.textBoxPasswort1.Name = "textBoxPasswort1";
            //
            // label3
            //
            this.label3.AccessibleDescription = null;
            this.label3.AccessibleName = null;
            resources.ApplyResources(this.label3, "label3");
            this.label3.Font = null;
            this.label3.Name = "label3";
            //
            // textBoxPasswort2
            //
            this.textBoxPasswort2.AccessibleDescription = null;
            this.textBoxPasswort2.AccessibleName = null;
            resources.ApplyResources(this.textBoxPasswort2, "textBoxPasswort2");
            this.textBoxPasswort2.BackgroundImage = null;
            this.textBoxPasswort2.Font = null;
            this.textBoxPasswort2.Name = "textBoxPasswort2";
            //
            // checkBoxAktiv
            //
            this.checkBoxAktiv.AccessibleDescription = null;
            this.checkBoxAktiv.AccessibleName = null;
            resources.ApplyResources(this.checkBoxAktiv, "checkBoxAktiv");
            this.checkBoxAktiv.BackgroundImage = null;
            this.checkBoxAktiv.Checked = true;
            this.checkBoxAktiv.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxAktiv.Font = null;
            this.checkBoxAktiv.Name = "checkBoxAktiv";
            this.checkBoxAktiv.UseVisualStyleBackColor = true;
            //
            // buttonOK
            //
            this.buttonOK.AccessibleDescription = null;
            this.buttonOK.AccessibleName = null;
            resources.ApplyResources(this.buttonOK, "buttonOK");
            this.buttonOK.BackgroundImage = null;
            this.buttonOK.Font = null;
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += this.buttonOK_Click;
            //
            // buttonCancel
            //
            this.buttonCancel.AccessibleDescription = null;
            this.buttonCancel.AccessibleName = null;
            resources.ApplyResources(this.buttonCancel, "buttonCancel");
            this.buttonCancel.BackgroundImage = null;
            this.buttonCancel.Font = null;
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += this.buttonCancel_Click;
            //
            // $this
            //
            this.AccessibleDescription = null;
            this.AccessibleName = null;
            resources.ApplyResources(this, "$this");
            this.BackgroundImage = null;
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.checkBoxAktiv);
            this.Controls.Add(this.textBoxPasswort2);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.textBoxPasswort1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.textBoxLogin);
            this.Controls.Add(this.label1);
            this.Font = null;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LoginDatenEingabe";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        /// <summary>
        /// Never assigned here, so Dispose only passes on to the base form.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        public LoginDatenEingabe()
        {
            //
            // Erforderlich für die Windows Form-Designerunterstützung
            //
            InitializeComponent();
        }

        /// <summary>
        /// Login and first password are written back trimmed, so the properties return trimmed
        /// values; the second box is compared trimmed but left as typed, e.g. "abc " and "abc"
        /// match.
        /// </summary>
        private void buttonOK_Click(System.Object sender, System.EventArgs e)
        {
            this.textBoxLogin.Text = this.textBoxLogin.Text.Trim();
            if ("" == this.textBoxLogin.Text)
            {
                System.Windows.Forms.MessageBox.Show(Properties.Resources.NeedLoginData);
                this.textBoxLogin.Focus();
            }
            else
            {
                this.textBoxPasswort1.Text = this.textBoxPasswort1.Text.Trim();
                if ("" == this.textBoxPasswort1.Text)
                {
                    System.Windows.Forms.MessageBox.Show(Properties.Resources.PasswortFehlt);
                    this.textBoxPasswort1.Focus();
                }
                else if (this.textBoxPasswort1.Text != this.textBoxPasswort2.Text.Trim())
                {
                    System.Windows.Forms.MessageBox.Show(Properties.Resources.PasswordDifferent);
                    // Both boxes are cleared on a mismatch so the user retypes the pair.
                    this.textBoxPasswort1.Text = "";
                    this.textBoxPasswort2.Text = "";
                    this.textBoxPasswort1.Focus();
                }
                else
                {
                    this.DialogResult = System.Windows.Forms.DialogResult.OK;
                }
            }
        }

        private void buttonCancel_Click(System.Object sender, System.EventArgs e)
        {
            this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        }

        public string Login
        {
            get { return this.textBoxLogin.Text; }
            set { this.textBoxLogin.Text = value; }
        }

        /// <summary>
        /// Setting fills both boxes so a stored password passes the equality check unchanged;
        /// reading returns only the first box.
        /// </summary>
        public string Passwort
        {
            get { return this.textBoxPasswort1.Text; }
            set
            {
                this.textBoxPasswort1.Text = value;
                this.textBoxPasswort2.Text = value;
            }
        }

        public bool Aktiv
        {
            get { return this.checkBoxAktiv.Checked; }
            set { this.checkBoxAktiv.Checked = value; }
        }
    }
}
