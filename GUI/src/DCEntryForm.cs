/*
 * A dialog that takes a DC host name and an optional password, checks and probes the DC, and
 * passes an accepted entry to the owning UserAgent window. On Add, the name is normalised and
 * validated, then checked against saved DCs; a non-empty password is encrypted, and a connection
 * probe supplies the DC's data format. Each failed step writes a message into the red error label
 * and returns, which leaves the dialog open for another try. The form must be shown with a
 * UserAgent as its Owner, because a successful Add casts Owner and calls InsertNewDC before
 * closing.
 */
namespace GUI {
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using QuariLor;
    
    public class DCEntryForm : Form {
        
        private IContainer components;
        
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent() {
            this.DCErrorText = new System.Windows.Forms.Label();
            this.PasswordLabel = new System.Windows.Forms.Label();
            this.ServerNameLabel = new System.Windows.Forms.Label();
            this.Password = new System.Windows.Forms.TextBox();
            this.ServerName = new System.Windows.Forms.TextBox();
            this.PasswordNotRequired = new System.Windows.Forms.Label();
            this.DCCancelButton = new System.Windows.Forms.Button();
            this.DCOKButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // DCErrorText
            // 
            this.DCErrorText.ForeColor = System.Drawing.Color.Red;
            this.DCErrorText.Location = new System.Drawing.Point(12, 72);
            this.DCErrorText.Name = "DCErrorText";
            this.DCErrorText.Size = new System.Drawing.Size(320, 28);
            // 
            // PasswordLabel
            // 
            this.PasswordLabel.AutoSize = true;
            this.PasswordLabel.Location = new System.Drawing.Point(12, 45);
            this.PasswordLabel.Name = "PasswordLabel";
            this.PasswordLabel.Text = "Password:";
            // 
            // ServerNameLabel
            // 
            this.ServerNameLabel.AutoSize = true;
            this.ServerNameLabel.Location = new System.Drawing.Point(12, 15);
            this.ServerNameLabel.Name = "ServerNameLabel";
            this.ServerNameLabel.Text = "DC host name:";
            // 
            // Password
            // 
            this.Password.Location = new System.Drawing.Point(110, 42);
            this.Password.Name = "Password";
            this.Password.Size = new System.Drawing.Size(120, 20);
            this.Password.TabIndex = 1;
            this.Password.UseSystemPasswordChar = true;
            // 
            // ServerName
            // 
            this.ServerName.Location = new System.Drawing.Point(110, 12);
            this.ServerName.Name = "ServerName";
            this.ServerName.Size = new System.Drawing.Size(222, 20);
            this.ServerName.TabIndex = 0;
            // 
            // PasswordNotRequired
            // 
            this.PasswordNotRequired.AutoSize = true;
            this.PasswordNotRequired.Location = new System.Drawing.Point(236, 45);
            this.PasswordNotRequired.Name = "PasswordNotRequired";
            this.PasswordNotRequired.Text = "(empty: built-in)";
            // 
            // DCCancelButton
            // 
            this.DCCancelButton.Location = new System.Drawing.Point(252, 106);
            this.DCCancelButton.Name = "DCCancelButton";
            this.DCCancelButton.Size = new System.Drawing.Size(80, 25);
            this.DCCancelButton.TabIndex = 3;
            this.DCCancelButton.Text = "Cancel";
            this.DCCancelButton.UseVisualStyleBackColor = true;
            this.DCCancelButton.Click += new System.EventHandler(this.DCCancelButton_Click);
            // 
            // DCOKButton
            // 
            this.DCOKButton.Location = new System.Drawing.Point(166, 106);
            this.DCOKButton.Name = "DCOKButton";
            this.DCOKButton.Size = new System.Drawing.Size(80, 25);
            this.DCOKButton.TabIndex = 2;
            this.DCOKButton.Text = "Add";
            this.DCOKButton.UseVisualStyleBackColor = true;
            this.DCOKButton.Click += new System.EventHandler(this.DCOKButton_Click);
            // 
            // DCEntryForm
            // 
            this.ClientSize = new System.Drawing.Size(344, 143);
            this.Controls.Add(this.DCErrorText);
            this.Controls.Add(this.PasswordLabel);
            this.Controls.Add(this.ServerNameLabel);
            this.Controls.Add(this.Password);
            this.Controls.Add(this.ServerName);
            this.Controls.Add(this.PasswordNotRequired);
            this.Controls.Add(this.DCCancelButton);
            this.Controls.Add(this.DCOKButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "DCEntryForm";
            this.Text = "Zenderia DC";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label DCErrorText;
        private System.Windows.Forms.Label PasswordLabel;
        private System.Windows.Forms.Label ServerNameLabel;
        private System.Windows.Forms.TextBox Password;
        private System.Windows.Forms.TextBox ServerName;
        private Label PasswordNotRequired;
        private System.Windows.Forms.Button DCCancelButton;
        private System.Windows.Forms.Button DCOKButton;

        public DCEntryForm()
        {
            InitializeComponent();
        }

        private void DCOKButton_Click(object sender, EventArgs e)
        {
            // The name is lowercased and trimmed before validation, the duplicate check and
            // storage, so " DC1.Corp " is handled as "dc1.corp".
            string NewName = ServerName.Text.ToLower().Trim();
            string NewPassword = Password.Text;
            string NewPasswordIVBytes = "";

            if (NewName == "" || !MimeDex.ValidServerName(NewName))
            {
                DCErrorText.Text = "Invalid DC host name.";
                return;
            }

            if (DB.CheckZenderiaDCSaved(NewName))
            {
                DCErrorText.Text = "That DC is already saved.";
                return;
            }

            // An empty password stays empty: the DC is then reached with the built-in account password.
            if (NewPassword != "")
            {
                // Encrypt3DES returns the ciphertext and gives out the IV, and the two travel
                // together to the probe and to InsertNewDC. With no password both stay empty
                // strings.
                NewPassword = DorriMex.Encrypt3DES(NewPassword, out NewPasswordIVBytes);
            }

            // 0 means no connection; otherwise the probe result is the DC's data format.
            short DataFormat = ConnectionTester.GetDCStatus(NewName, NewPassword, NewPasswordIVBytes);
            if (DataFormat == 0)
            {
                DCErrorText.Text = "Unable to connect to " + NewName + ".\nCheck the host name and password.";
                return;
            }

            UserAgent theUserAgent = (UserAgent)this.Owner;
            theUserAgent.InsertNewDC(NewName, DataFormat, NewPassword, NewPasswordIVBytes);
            Close();
        }

        private void DCCancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
