namespace GUI {
    using GUI.Properties;
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.Drawing;
    using System.Net;
    using System.Text;
    using System.Windows.Forms;
    using System.Collections.Generic;
    using QuariLor;
    
    public class ADEntryForm : Form {
        
        private IContainer components;
        
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ADEntryForm));
            this.ADServerErrorText = new System.Windows.Forms.Label();
            this.PasswordLabel = new System.Windows.Forms.Label();
            this.AuthUserLabel = new System.Windows.Forms.Label();
            this.ServerNameLabel = new System.Windows.Forms.Label();
            this.Password = new System.Windows.Forms.TextBox();
            this.AuthUser = new System.Windows.Forms.TextBox();
            this.ServerName = new System.Windows.Forms.TextBox();
            this.ADServerCancelButton = new System.Windows.Forms.Button();
            this.ADServerOKButton = new System.Windows.Forms.Button();
            this.ServerNameToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.Domain = new System.Windows.Forms.TextBox();
            this.AuthorizedUserToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.PasswordToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.label1 = new System.Windows.Forms.Label();
            this.RealTime = new System.Windows.Forms.CheckBox();
            this.PasswordNotRequired = new System.Windows.Forms.Label();
            this.AuthUserNotRequired = new System.Windows.Forms.Label();
            this.LocalLoginIP = new System.Windows.Forms.ComboBox();
            this.label9 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // ADServerErrorText
            // 
            resources.ApplyResources(this.ADServerErrorText, "ADServerErrorText");
            this.ADServerErrorText.ForeColor = System.Drawing.Color.Red;
            this.ADServerErrorText.Name = "ADServerErrorText";
            // 
            // PasswordLabel
            // 
            resources.ApplyResources(this.PasswordLabel, "PasswordLabel");
            this.PasswordLabel.Name = "PasswordLabel";
            // 
            // AuthUserLabel
            // 
            resources.ApplyResources(this.AuthUserLabel, "AuthUserLabel");
            this.AuthUserLabel.Name = "AuthUserLabel";
            // 
            // ServerNameLabel
            // 
            resources.ApplyResources(this.ServerNameLabel, "ServerNameLabel");
            this.ServerNameLabel.Name = "ServerNameLabel";
            // 
            // Password
            // 
            resources.ApplyResources(this.Password, "Password");
            this.Password.Name = "Password";
            this.PasswordToolTip.SetToolTip(this.Password, resources.GetString("Password.ToolTip"));
            this.Password.UseSystemPasswordChar = true;
            this.Password.Leave += new System.EventHandler(this.CheckPasswordEdited);
            // 
            // AuthUser
            // 
            resources.ApplyResources(this.AuthUser, "AuthUser");
            this.AuthUser.Name = "AuthUser";
            this.AuthorizedUserToolTip.SetToolTip(this.AuthUser, resources.GetString("AuthUser.ToolTip"));
            // 
            // ServerName
            // 
            resources.ApplyResources(this.ServerName, "ServerName");
            this.ServerName.Name = "ServerName";
            this.ServerNameToolTip.SetToolTip(this.ServerName, resources.GetString("ServerName.ToolTip"));
            this.ServerName.Leave += new System.EventHandler(this.CheckForLocalhost);
            // 
            // ADServerCancelButton
            // 
            resources.ApplyResources(this.ADServerCancelButton, "ADServerCancelButton");
            this.ADServerCancelButton.Name = "ADServerCancelButton";
            this.ADServerCancelButton.UseVisualStyleBackColor = true;
            this.ADServerCancelButton.Click += new System.EventHandler(this.ADServerCancelButton_Click);
            // 
            // ADServerOKButton
            // 
            resources.ApplyResources(this.ADServerOKButton, "ADServerOKButton");
            this.ADServerOKButton.Name = "ADServerOKButton";
            this.ADServerOKButton.UseVisualStyleBackColor = true;
            this.ADServerOKButton.Click += new System.EventHandler(this.ADServerOKButton_Click);
            // 
            // Domain
            // 
            resources.ApplyResources(this.Domain, "Domain");
            this.Domain.Name = "Domain";
            this.ServerNameToolTip.SetToolTip(this.Domain, resources.GetString("Domain.ToolTip"));
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // RealTime
            // 
            resources.ApplyResources(this.RealTime, "RealTime");
            this.RealTime.Name = "RealTime";
            this.RealTime.UseVisualStyleBackColor = true;
            // 
            // PasswordNotRequired
            // 
            resources.ApplyResources(this.PasswordNotRequired, "PasswordNotRequired");
            this.PasswordNotRequired.Name = "PasswordNotRequired";
            // 
            // AuthUserNotRequired
            // 
            resources.ApplyResources(this.AuthUserNotRequired, "AuthUserNotRequired");
            this.AuthUserNotRequired.Name = "AuthUserNotRequired";
            // 
            // LocalLoginIP
            // 
            this.LocalLoginIP.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.LocalLoginIP.FormattingEnabled = true;
            resources.ApplyResources(this.LocalLoginIP, "LocalLoginIP");
            this.LocalLoginIP.Name = "LocalLoginIP";
            // 
            // label9
            // 
            resources.ApplyResources(this.label9, "label9");
            this.label9.Name = "label9";
            // 
            // ADEntryForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.LocalLoginIP);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.RealTime);
            this.Controls.Add(this.PasswordNotRequired);
            this.Controls.Add(this.AuthUserNotRequired);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.Domain);
            this.Controls.Add(this.ADServerErrorText);
            this.Controls.Add(this.PasswordLabel);
            this.Controls.Add(this.AuthUserLabel);
            this.Controls.Add(this.ServerNameLabel);
            this.Controls.Add(this.Password);
            this.Controls.Add(this.AuthUser);
            this.Controls.Add(this.ServerName);
            this.Controls.Add(this.ADServerCancelButton);
            this.Controls.Add(this.ADServerOKButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "ADEntryForm";
            this.Load += new System.EventHandler(this.ADEntryForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label ADServerErrorText;
        private System.Windows.Forms.Label PasswordLabel;
        private System.Windows.Forms.Label AuthUserLabel;
        private System.Windows.Forms.Label ServerNameLabel;
        private System.Windows.Forms.TextBox Password;
        private System.Windows.Forms.TextBox AuthUser;
        private System.Windows.Forms.TextBox ServerName;
        private System.Windows.Forms.Button ADServerCancelButton;
        private System.Windows.Forms.Button ADServerOKButton;
        private System.Windows.Forms.ToolTip PasswordToolTip;
        private System.Windows.Forms.ToolTip AuthorizedUserToolTip;
        private System.Windows.Forms.ToolTip ServerNameToolTip;
        private Label label1;
        private TextBox Domain;
        private string originalPassword = "";
        private string originalPasswordIVBytes = "";
        private string originalUserName = "";
        private string originalName = "";
        private string originalDomain = Environment.UserDomainName;
        private string originalOS = "";
        private string originalLocalLoginIP = "";
        private CheckBox RealTime;
        private Label PasswordNotRequired;
        private Label AuthUserNotRequired;
        private bool PWIsEncrypted;
        private bool originalRealTime;
        private ComboBox LocalLoginIP;
        private Label label9;

        public ADEntryForm()
        {
            InitializeComponent();
            Domain.Text = originalDomain;
            RealTime.Checked = true;
            originalRealTime = true;
            ADServerOKButton.Text = "Add";
        }

        public ADEntryForm(string origName, string origUser, string origPassword, string origPasswordIVBytes, string origDomain, bool origRealTime, string OrigOS, string origLocalLoginIP)
        {
            InitializeComponent();
            originalPassword = origPassword;
            originalPasswordIVBytes = origPasswordIVBytes;
            originalName = origName;
            originalUserName = origUser;
            originalDomain = origDomain;
            originalRealTime = origRealTime;
            originalOS = OrigOS;
            originalLocalLoginIP = origLocalLoginIP;
            ServerName.Text = origName;
            AuthUser.Text = origUser;
            Password.Text = "********";
            Domain.Text = origDomain;
            RealTime.Checked = origRealTime;
            ADServerOKButton.Text = "Save";
            
            //The password is not encrypted unless it is edited
            PWIsEncrypted = true;

            SetLocalLoginIP(origName, origLocalLoginIP);
        }

        private void SetLocalLoginIP(string currentHostName, string currentAddress)
        {
            LocalLoginIP.Items.Clear();
            string selectText = "";
            List<string> ServerAddresses = new List<string>();

            if (currentHostName == "localhost")
            {
                currentHostName = Dns.GetHostName();
            }

            try
            {
                ServerAddresses = MimeDex.GetIPAddresses(currentHostName);
            }
            catch
            {
                MessageBox.Show("Unable to determine address of server " + currentHostName);
                ServerName.Focus();
                return;
            }

            foreach (string addr in ServerAddresses)
            {
                string tmpAddress;
                // Exclude link local IPv6 addresses like FE80::Xeon
                if (addr.Length >= 4 && addr.Substring(0, 4).ToUpper() != "FE80")
                {
                    tmpAddress = addr;


                    if (tmpAddress.IndexOf('%') != -1)
                    {
                        tmpAddress = tmpAddress.Substring(0, tmpAddress.IndexOf('%'));
                    }

                    if (tmpAddress == currentAddress)
                    {
                        selectText = tmpAddress;
                    }

                    if (!LocalLoginIP.Items.Contains(tmpAddress))
                    {
                        LocalLoginIP.Items.Add(tmpAddress);
                    }

                }
            }

            if (selectText == "")
            {
                if (ServerAddresses.Count > 1)
                {
                    LocalLoginIP.Items.Add("<select>");
                    LocalLoginIP.Text = "<select>";
                }
                else if (LocalLoginIP.Items.Count > 0)
                {
                    LocalLoginIP.SelectedIndex = 0;
                }
            }
            else
            {
                LocalLoginIP.Text = selectText;
            }

        }

        private void CheckPasswordEdited(object sender, EventArgs e)
        {
            if (Password.Text != originalPassword && Password.Text != "********")
            {
                PWIsEncrypted = false;
            }
        }

        private void ADServerOKButton_Click(object sender, EventArgs e)
        {

            string NewPassword = Password.Text;
            string NewPasswordIVBytes = "";
            
            if (NewPassword == "********") {
                NewPassword = originalPassword;
                NewPasswordIVBytes = originalPasswordIVBytes;
            }

            string NewUser = AuthUser.Text;
            string NewName = ServerName.Text.ToLower();
            string NewDomain = Domain.Text;
            bool NewRealTime = RealTime.Checked;
            bool hasInvalidInput = false;
            bool anyFieldChanged = false;

            if (NewUser != originalUserName)
            {
                anyFieldChanged = true;
            }
            if (NewDomain != originalDomain)
            {
                anyFieldChanged = true;
            }
            if (NewPassword != originalPassword)
            {
                anyFieldChanged = true;
            }
            if (NewName != originalName)
            {
                anyFieldChanged = true;
            }
            if (NewRealTime != originalRealTime)
            {
                anyFieldChanged = true;
            }
            if (LocalLoginIP.Text != originalLocalLoginIP)
            {
                anyFieldChanged = true;
            }
            if (!anyFieldChanged)
            {
                Close();
                return;
            }

            if (originalName == "" && DB.CheckADServerSaved(NewName))
            {
                ADServerErrorText.Text = "That AD server is already saved.";
                ADServerErrorText.Visible = true;
                return;
            }

            if (NewName == "" || !MimeDex.ValidServerName(NewName))
            {
                ServerName.BackColor = Color.Pink;
                hasInvalidInput = true;
            }
            else
            {
                ServerName.BackColor = Color.White;
            }
            if (LocalLoginIP.Text == "<select>")
            {
                hasInvalidInput = true;
            }
            if (NewName != "localhost" && NewName != "127.0.0.1")
            {
                if (NewUser == "")
                {
                    AuthUser.BackColor = Color.Pink;
                    hasInvalidInput = true;
                }
                else
                {
                    AuthUser.BackColor = Color.White;
                }
                if (NewPassword == "")
                {
                    Password.BackColor = Color.Pink;
                    hasInvalidInput = true;
                }
                else
                {
                    Password.BackColor = Color.White;
                }
            }
            if (hasInvalidInput)
            {
                ADServerErrorText.Text = "Some of the information entered is invalid.";
                ADServerErrorText.Visible = true;
                ADServerErrorText.ForeColor = Color.Red;
                return;
            }
            else
            {
                ADServerErrorText.Text = "Verifying connection ...";
                ADServerErrorText.ForeColor = Color.Black;
                ADServerErrorText.Visible = true;
            }

            if (!PWIsEncrypted)
            {
                //Encrypt the password

                //Create the initial vector
                NewPassword = DorriMex.Encrypt3DES(NewPassword, out NewPasswordIVBytes);
            }

            //Test to verify the server is valid
            int connectionResult = ConnectionTester.Verify(NewName, NewUser, NewPassword, NewPasswordIVBytes, NewDomain);

            if (connectionResult == 0)
            {
                //Add it to the list if the connection is verified
                      UserAgent theUserAgent = (UserAgent)this.Owner;

                      string[] opsys = ConnectionTester.GetRemoteOperatingSystem(NewName, NewUser, NewPassword, NewPasswordIVBytes, NewDomain);
                      if (opsys[0] == "0")
                      {
                          if (opsys[1] == "WinServer2003")
                          {
                              if (NewRealTime == true)
                              {
                                  RealTime.Checked = false;
                                  MessageBox.Show("Real-time reporting not supported for Windows Server 2003");
                              }
                          }
                      }
                      else
                      {
                          ADServerErrorText.Text = opsys[1];
                          ADServerErrorText.Visible = true;
                          ADServerErrorText.ForeColor = Color.Red;
                          return;
                      }

                      theUserAgent.InsertNewADServer(originalName, NewName, NewUser, NewPassword, NewPasswordIVBytes, NewDomain, RealTime.Checked, opsys[1], LocalLoginIP.Text);
                      Close();
              }
              else
              {
                  if (connectionResult == 1)
                  {
                      ADServerErrorText.Text = "Unable to read security logs on " + NewName + ".";
                  }
                  if (connectionResult == 2)
                  {
                      ADServerErrorText.Text = "There was an error connecting to the server.\nCheck username, password and permissions [1]";
                  }
                  if (connectionResult == 3)
                  {
                      ADServerErrorText.Text = "There was an error connecting to the server.\nCheck username, password and permissions [2]";
                  }
              }
            ADServerErrorText.ForeColor = Color.Red;
        }
      

        private void ADServerCancelButton_Click(object sender, EventArgs e)
        {
              bool matched = true;
              if(Password.Text != originalPassword && Password.Text != "********")
              {
                  matched = false;
              }
              if(AuthUser.Text != originalUserName)
              {
                  matched = false;
              }
              if(ServerName.Text != originalName)
              {
                  matched = false;
              }
              if (Domain.Text != originalDomain)
              {
                  matched = false;
              }
              if(RealTime.Checked != originalRealTime)
              {
                  matched = false;
              }

              if (matched)
              {
                  Close();
              }
              else
              {
                  if (MessageBox.Show("Are you sure you want to abandon any unsaved changes?", "Confirm Delete", MessageBoxButtons.OKCancel) == DialogResult.OK)
                  {
                      Close();
                  }
              }
        }

        private void ADEntryForm_Load(object sender, EventArgs e)
        {
            MinimumSize = new Size(350, 262);
            MaximumSize = new Size(350, 262);
        }

        private void CheckForLocalhost(object sender, EventArgs e)
        {
            SetLocalLoginIP(ServerName.Text, LocalLoginIP.Text);
        }
    }
}
