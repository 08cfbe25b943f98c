namespace Tools
{
    partial class Troubleshooter
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof (Troubleshooter));
      this.Options = new System.Windows.Forms.TabControl();
      this.CheckWorkstation = new System.Windows.Forms.TabPage();
      this.noDB2 = new System.Windows.Forms.Label();
      this.ActualUserInfo = new System.Windows.Forms.TextBox();
      this.MappedUserInfo = new System.Windows.Forms.TextBox();
      this.label8 = new System.Windows.Forms.Label();
      this.label5 = new System.Windows.Forms.Label();
      this.WorkstationDomain = new System.Windows.Forms.TextBox();
      this.WorkstationPassword = new System.Windows.Forms.TextBox();
      this.WorkstationUsername = new System.Windows.Forms.TextBox();
      this.label4 = new System.Windows.Forms.Label();
      this.label3 = new System.Windows.Forms.Label();
      this.label2 = new System.Windows.Forms.Label();
      this.TestWSConnection = new System.Windows.Forms.Button();
      this.WorkstationName = new System.Windows.Forms.TextBox();
      this.label1 = new System.Windows.Forms.Label();
      this.CheckADServer = new System.Windows.Forms.TabPage();
      this.ADServerList = new System.Windows.Forms.ListBox();
      this.ADServerConnectInfo = new System.Windows.Forms.TextBox();
      this.ADServerDomain = new System.Windows.Forms.TextBox();
      this.ADServerPassword = new System.Windows.Forms.TextBox();
      this.ADServerUsername = new System.Windows.Forms.TextBox();
      this.ADServerDomainLabel = new System.Windows.Forms.Label();
      this.ADServerPasswordLabel = new System.Windows.Forms.Label();
      this.label9 = new System.Windows.Forms.Label();
      this.testADServerConnect = new System.Windows.Forms.Button();
      this.ADServerName = new System.Windows.Forms.TextBox();
      this.label10 = new System.Windows.Forms.Label();
      this.CheckDC = new System.Windows.Forms.TabPage();
      this.DCList = new System.Windows.Forms.ListBox();
      this.DCConnectInfo = new System.Windows.Forms.TextBox();
      this.testDCConnect = new System.Windows.Forms.Button();
      this.ZenderiaDCName = new System.Windows.Forms.TextBox();
      this.label6 = new System.Windows.Forms.Label();
      this.ExportUserMap = new System.Windows.Forms.TabPage();
      this.label7 = new System.Windows.Forms.Label();
      this.button4 = new System.Windows.Forms.Button();
      this.ExportV6 = new System.Windows.Forms.CheckBox();
      this.ExportV4 = new System.Windows.Forms.CheckBox();
      this.SystemSettings = new System.Windows.Forms.TabPage();
      this.label11 = new System.Windows.Forms.Label();
      this.NoDB = new System.Windows.Forms.Label();
      this.dataGridView1 = new System.Windows.Forms.DataGridView();
      this.settingDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
      this.valueDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
      this.settingsBindingSource = new System.Windows.Forms.BindingSource(this.components);
      this.zenderiaUserAgentDataSet = new Tools.ZenderiaUserAgentDataSet();
      this.Query = new System.Windows.Forms.TabPage();
      this.QueryError = new System.Windows.Forms.Label();
      this.Exec = new System.Windows.Forms.Button();
      this.SQLText = new System.Windows.Forms.TextBox();
      this.QueryResult = new System.Windows.Forms.DataGridView();
      this.tabPage1 = new System.Windows.Forms.TabPage();
      this.MirrorToFile = new System.Windows.Forms.CheckBox();
      this.StartService = new System.Windows.Forms.Button();
      this.StopService = new System.Windows.Forms.Button();
      this.MonitorOutput = new System.Windows.Forms.TextBox();
      this.pictureBox1 = new System.Windows.Forms.PictureBox();
      this.settingsTableAdapter = new Tools.ZenderiaUserAgentDataSetTableAdapters.settingsTableAdapter();
      this.zenderiaUserAgentDataSet1 = new Tools.ZenderiaUserAgentDataSet1();
      this.zenderiaUserAgentDataSet1BindingSource = new System.Windows.Forms.BindingSource(this.components);
      this.norlaroPasswordLabel = new System.Windows.Forms.Label();
      this.norlaroPasswordNoteLabel = new System.Windows.Forms.Label();
      this.ZendeRiaDCPassword = new System.Windows.Forms.TextBox();
      this.Options.SuspendLayout();
      this.CheckWorkstation.SuspendLayout();
      this.CheckADServer.SuspendLayout();
      this.CheckDC.SuspendLayout();
      this.ExportUserMap.SuspendLayout();
      this.SystemSettings.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize) (this.dataGridView1)).BeginInit();
      ((System.ComponentModel.ISupportInitialize) (this.settingsBindingSource)).BeginInit();
      ((System.ComponentModel.ISupportInitialize) (this.zenderiaUserAgentDataSet)).BeginInit();
      this.Query.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize) (this.QueryResult)).BeginInit();
      this.tabPage1.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize) (this.pictureBox1)).BeginInit();
      ((System.ComponentModel.ISupportInitialize) (this.zenderiaUserAgentDataSet1)).BeginInit();
      ((System.ComponentModel.ISupportInitialize) (this.zenderiaUserAgentDataSet1BindingSource)).BeginInit();
      this.SuspendLayout();
      // 
      // Options
      // 
      this.Options.Controls.Add(this.CheckWorkstation);
      this.Options.Controls.Add(this.CheckADServer);
      this.Options.Controls.Add(this.CheckDC);
      this.Options.Controls.Add(this.ExportUserMap);
      this.Options.Controls.Add(this.SystemSettings);
      this.Options.Controls.Add(this.Query);
      this.Options.Controls.Add(this.tabPage1);
      resources.ApplyResources(this.Options, "Options");
      this.Options.Name = "Options";
      this.Options.SelectedIndex = 0;
      this.Options.SelectedIndexChanged += new System.EventHandler(this.TabChangeHandler);
      // 
      // CheckWorkstation
      // 
      this.CheckWorkstation.Controls.Add(this.noDB2);
      this.CheckWorkstation.Controls.Add(this.ActualUserInfo);
      this.CheckWorkstation.Controls.Add(this.MappedUserInfo);
      this.CheckWorkstation.Controls.Add(this.label8);
      this.CheckWorkstation.Controls.Add(this.label5);
      this.CheckWorkstation.Controls.Add(this.WorkstationDomain);
      this.CheckWorkstation.Controls.Add(this.WorkstationPassword);
      this.CheckWorkstation.Controls.Add(this.WorkstationUsername);
      this.CheckWorkstation.Controls.Add(this.label4);
      this.CheckWorkstation.Controls.Add(this.label3);
      this.CheckWorkstation.Controls.Add(this.label2);
      this.CheckWorkstation.Controls.Add(this.TestWSConnection);
      this.CheckWorkstation.Controls.Add(this.WorkstationName);
      this.CheckWorkstation.Controls.Add(this.label1);
      resources.ApplyResources(this.CheckWorkstation, "CheckWorkstation");
      this.CheckWorkstation.Name = "CheckWorkstation";
      this.CheckWorkstation.UseVisualStyleBackColor = true;
      // 
      // noDB2
      // 
      resources.ApplyResources(this.noDB2, "noDB2");
      this.noDB2.ForeColor = System.Drawing.Color.Red;
      this.noDB2.Name = "noDB2";
      // 
      // ActualUserInfo
      // 
      this.ActualUserInfo.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      resources.ApplyResources(this.ActualUserInfo, "ActualUserInfo");
      this.ActualUserInfo.Name = "ActualUserInfo";
      this.ActualUserInfo.ReadOnly = true;
      // 
      // MappedUserInfo
      // 
      this.MappedUserInfo.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      resources.ApplyResources(this.MappedUserInfo, "MappedUserInfo");
      this.MappedUserInfo.Name = "MappedUserInfo";
      this.MappedUserInfo.ReadOnly = true;
      // 
      // label8
      // 
      resources.ApplyResources(this.label8, "label8");
      this.label8.Name = "label8";
      // 
      // label5
      // 
      resources.ApplyResources(this.label5, "label5");
      this.label5.Name = "label5";
      // 
      // WorkstationDomain
      // 
      resources.ApplyResources(this.WorkstationDomain, "WorkstationDomain");
      this.WorkstationDomain.Name = "WorkstationDomain";
      // 
      // WorkstationPassword
      // 
      resources.ApplyResources(this.WorkstationPassword, "WorkstationPassword");
      this.WorkstationPassword.Name = "WorkstationPassword";
      this.WorkstationPassword.UseSystemPasswordChar = true;
      // 
      // WorkstationUsername
      // 
      resources.ApplyResources(this.WorkstationUsername, "WorkstationUsername");
      this.WorkstationUsername.Name = "WorkstationUsername";
      // 
      // label4
      // 
      resources.ApplyResources(this.label4, "label4");
      this.label4.Name = "label4";
      // 
      // label3
      // 
      resources.ApplyResources(this.label3, "label3");
      this.label3.Name = "label3";
      // 
      // label2
      // 
      resources.ApplyResources(this.label2, "label2");
      this.label2.Name = "label2";
      // 
      // TestWSConnection
      // 
      resources.ApplyResources(this.TestWSConnection, "TestWSConnection");
      this.TestWSConnection.Name = "TestWSConnection";
      this.TestWSConnection.UseVisualStyleBackColor = true;
      this.TestWSConnection.Click += new System.EventHandler(this.TestWSConnection_Click);
      // 
      // WorkstationName
      // 
      resources.ApplyResources(this.WorkstationName, "WorkstationName");
      this.WorkstationName.Name = "WorkstationName";
      // 
      // label1
      // 
      resources.ApplyResources(this.label1, "label1");
      this.label1.Name = "label1";
      // 
      // CheckADServer
      // 
      this.CheckADServer.Controls.Add(this.ADServerList);
      this.CheckADServer.Controls.Add(this.ADServerConnectInfo);
      this.CheckADServer.Controls.Add(this.ADServerDomain);
      this.CheckADServer.Controls.Add(this.ADServerPassword);
      this.CheckADServer.Controls.Add(this.ADServerUsername);
      this.CheckADServer.Controls.Add(this.ADServerDomainLabel);
      this.CheckADServer.Controls.Add(this.ADServerPasswordLabel);
      this.CheckADServer.Controls.Add(this.label9);
      this.CheckADServer.Controls.Add(this.testADServerConnect);
      this.CheckADServer.Controls.Add(this.ADServerName);
      this.CheckADServer.Controls.Add(this.label10);
      resources.ApplyResources(this.CheckADServer, "CheckADServer");
      this.CheckADServer.Name = "CheckADServer";
      this.CheckADServer.UseVisualStyleBackColor = true;
      // 
      // ADServerList
      // 
      this.ADServerList.FormattingEnabled = true;
      resources.ApplyResources(this.ADServerList, "ADServerList");
      this.ADServerList.Name = "ADServerList";
      this.ADServerList.DoubleClick += new System.EventHandler(this.populateADServerDetails);
      // 
      // ADServerConnectInfo
      // 
      this.ADServerConnectInfo.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      resources.ApplyResources(this.ADServerConnectInfo, "ADServerConnectInfo");
      this.ADServerConnectInfo.Name = "ADServerConnectInfo";
      this.ADServerConnectInfo.ReadOnly = true;
      // 
      // ADServerDomain
      // 
      resources.ApplyResources(this.ADServerDomain, "ADServerDomain");
      this.ADServerDomain.Name = "ADServerDomain";
      // 
      // ADServerPassword
      // 
      resources.ApplyResources(this.ADServerPassword, "ADServerPassword");
      this.ADServerPassword.Name = "ADServerPassword";
      this.ADServerPassword.UseSystemPasswordChar = true;
      // 
      // ADServerUsername
      // 
      resources.ApplyResources(this.ADServerUsername, "ADServerUsername");
      this.ADServerUsername.Name = "ADServerUsername";
      // 
      // ADServerDomainLabel
      // 
      resources.ApplyResources(this.ADServerDomainLabel, "ADServerDomainLabel");
      this.ADServerDomainLabel.Name = "ADServerDomainLabel";
      // 
      // ADServerPasswordLabel
      // 
      resources.ApplyResources(this.ADServerPasswordLabel, "ADServerPasswordLabel");
      this.ADServerPasswordLabel.Name = "ADServerPasswordLabel";
      // 
      // label9
      // 
      resources.ApplyResources(this.label9, "label9");
      this.label9.Name = "label9";
      // 
      // testADServerConnect
      // 
      resources.ApplyResources(this.testADServerConnect, "testADServerConnect");
      this.testADServerConnect.Name = "testADServerConnect";
      this.testADServerConnect.UseVisualStyleBackColor = true;
      this.testADServerConnect.Click += new System.EventHandler(this.testADServerConnect_Click);
      // 
      // ADServerName
      // 
      resources.ApplyResources(this.ADServerName, "ADServerName");
      this.ADServerName.Name = "ADServerName";
      // 
      // label10
      // 
      resources.ApplyResources(this.label10, "label10");
      this.label10.Name = "label10";
      // 
      // CheckDC
      // 
      this.CheckDC.Controls.Add(this.ZendeRiaDCPassword);
      this.CheckDC.Controls.Add(this.norlaroPasswordNoteLabel);
      this.CheckDC.Controls.Add(this.norlaroPasswordLabel);
      this.CheckDC.Controls.Add(this.DCList);
      this.CheckDC.Controls.Add(this.DCConnectInfo);
      this.CheckDC.Controls.Add(this.testDCConnect);
      this.CheckDC.Controls.Add(this.ZenderiaDCName);
      this.CheckDC.Controls.Add(this.label6);
      resources.ApplyResources(this.CheckDC, "CheckDC");
      this.CheckDC.Name = "CheckDC";
      this.CheckDC.UseVisualStyleBackColor = true;
      // 
      // DCList
      // 
      this.DCList.FormattingEnabled = true;
      resources.ApplyResources(this.DCList, "DCList");
      this.DCList.Name = "DCList";
      this.DCList.SelectedIndexChanged += new System.EventHandler(this.DCList_SelectedIndexChanged);
      this.DCList.DoubleClick += new System.EventHandler(this.populateZenderiaDCDetails);
      // 
      // DCConnectInfo
      // 
      this.DCConnectInfo.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      resources.ApplyResources(this.DCConnectInfo, "DCConnectInfo");
      this.DCConnectInfo.Name = "DCConnectInfo";
      this.DCConnectInfo.ReadOnly = true;
      // 
      // testDCConnect
      // 
      resources.ApplyResources(this.testDCConnect, "testDCConnect");
      this.testDCConnect.Name = "testDCConnect";
      this.testDCConnect.UseVisualStyleBackColor = true;
      this.testDCConnect.Click += new System.EventHandler(this.testDCConnect_Click);
      // 
      // ZenderiaDCName
      // 
      resources.ApplyResources(this.ZenderiaDCName, "ZenderiaDCName");
      this.ZenderiaDCName.Name = "ZenderiaDCName";
      // 
      // label6
      // 
      resources.ApplyResources(this.label6, "label6");
      this.label6.Name = "label6";
      // 
      // ExportUserMap
      // 
      this.ExportUserMap.Controls.Add(this.label7);
      this.ExportUserMap.Controls.Add(this.button4);
      this.ExportUserMap.Controls.Add(this.ExportV6);
      this.ExportUserMap.Controls.Add(this.ExportV4);
      resources.ApplyResources(this.ExportUserMap, "ExportUserMap");
      this.ExportUserMap.Name = "ExportUserMap";
      this.ExportUserMap.UseVisualStyleBackColor = true;
      // 
      // label7
      // 
      resources.ApplyResources(this.label7, "label7");
      this.label7.Name = "label7";
      // 
      // button4
      // 
      resources.ApplyResources(this.button4, "button4");
      this.button4.Name = "button4";
      this.button4.UseVisualStyleBackColor = true;
      this.button4.Click += new System.EventHandler(this.button4_Click);
      // 
      // ExportV6
      // 
      resources.ApplyResources(this.ExportV6, "ExportV6");
      this.ExportV6.Name = "ExportV6";
      this.ExportV6.UseVisualStyleBackColor = true;
      // 
      // ExportV4
      // 
      resources.ApplyResources(this.ExportV4, "ExportV4");
      this.ExportV4.Name = "ExportV4";
      this.ExportV4.UseVisualStyleBackColor = true;
      // 
      // SystemSettings
      // 
      this.SystemSettings.Controls.Add(this.label11);
      this.SystemSettings.Controls.Add(this.NoDB);
      this.SystemSettings.Controls.Add(this.dataGridView1);
      resources.ApplyResources(this.SystemSettings, "SystemSettings");
      this.SystemSettings.Name = "SystemSettings";
      this.SystemSettings.UseVisualStyleBackColor = true;
      // 
      // label11
      // 
      resources.ApplyResources(this.label11, "label11");
      this.label11.Name = "label11";
      // 
      // NoDB
      // 
      resources.ApplyResources(this.NoDB, "NoDB");
      this.NoDB.ForeColor = System.Drawing.Color.Red;
      this.NoDB.Name = "NoDB";
      // 
      // dataGridView1
      // 
      this.dataGridView1.AllowUserToAddRows = false;
      this.dataGridView1.AllowUserToDeleteRows = false;
      this.dataGridView1.AllowUserToResizeColumns = false;
      this.dataGridView1.AllowUserToResizeRows = false;
      this.dataGridView1.AutoGenerateColumns = false;
      this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
      this.dataGridView1.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] { this.settingDataGridViewTextBoxColumn, this.valueDataGridViewTextBoxColumn });
      this.dataGridView1.DataSource = this.settingsBindingSource;
      resources.ApplyResources(this.dataGridView1, "dataGridView1");
      this.dataGridView1.Name = "dataGridView1";
      this.dataGridView1.ReadOnly = true;
      this.dataGridView1.RowHeadersVisible = false;
      // 
      // settingDataGridViewTextBoxColumn
      // 
      this.settingDataGridViewTextBoxColumn.DataPropertyName = "setting";
      this.settingDataGridViewTextBoxColumn.FillWeight = 200F;
      resources.ApplyResources(this.settingDataGridViewTextBoxColumn, "settingDataGridViewTextBoxColumn");
      this.settingDataGridViewTextBoxColumn.Name = "settingDataGridViewTextBoxColumn";
      this.settingDataGridViewTextBoxColumn.ReadOnly = true;
      // 
      // valueDataGridViewTextBoxColumn
      // 
      this.valueDataGridViewTextBoxColumn.DataPropertyName = "value";
      this.valueDataGridViewTextBoxColumn.FillWeight = 540F;
      resources.ApplyResources(this.valueDataGridViewTextBoxColumn, "valueDataGridViewTextBoxColumn");
      this.valueDataGridViewTextBoxColumn.Name = "valueDataGridViewTextBoxColumn";
      this.valueDataGridViewTextBoxColumn.ReadOnly = true;
      // 
      // settingsBindingSource
      // 
      this.settingsBindingSource.DataMember = "settings";
      this.settingsBindingSource.DataSource = this.zenderiaUserAgentDataSet;
      // 
      // zenderiaUserAgentDataSet
      // 
      this.zenderiaUserAgentDataSet.DataSetName = "ZenderiaUserAgentDataSet";
      this.zenderiaUserAgentDataSet.SchemaSerializationMode = System.Data.SchemaSerializationMode.IncludeSchema;
      // 
      // Query
      // 
      this.Query.Controls.Add(this.QueryError);
      this.Query.Controls.Add(this.Exec);
      this.Query.Controls.Add(this.SQLText);
      this.Query.Controls.Add(this.QueryResult);
      resources.ApplyResources(this.Query, "Query");
      this.Query.Name = "Query";
      this.Query.UseVisualStyleBackColor = true;
      // 
      // QueryError
      // 
      resources.ApplyResources(this.QueryError, "QueryError");
      this.QueryError.ForeColor = System.Drawing.Color.Red;
      this.QueryError.Name = "QueryError";
      // 
      // Exec
      // 
      resources.ApplyResources(this.Exec, "Exec");
      this.Exec.Name = "Exec";
      this.Exec.UseVisualStyleBackColor = true;
      this.Exec.Click += new System.EventHandler(this.Exec_Click);
      // 
      // SQLText
      // 
      resources.ApplyResources(this.SQLText, "SQLText");
      this.SQLText.Name = "SQLText";
      // 
      // QueryResult
      // 
      this.QueryResult.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
      resources.ApplyResources(this.QueryResult, "QueryResult");
      this.QueryResult.Name = "QueryResult";
      // 
      // tabPage1
      // 
      this.tabPage1.Controls.Add(this.MirrorToFile);
      this.tabPage1.Controls.Add(this.StartService);
      this.tabPage1.Controls.Add(this.StopService);
      this.tabPage1.Controls.Add(this.MonitorOutput);
      resources.ApplyResources(this.tabPage1, "tabPage1");
      this.tabPage1.Name = "tabPage1";
      this.tabPage1.UseVisualStyleBackColor = true;
      // 
      // MirrorToFile
      // 
      resources.ApplyResources(this.MirrorToFile, "MirrorToFile");
      this.MirrorToFile.Name = "MirrorToFile";
      this.MirrorToFile.UseVisualStyleBackColor = true;
      // 
      // StartService
      // 
      resources.ApplyResources(this.StartService, "StartService");
      this.StartService.ForeColor = System.Drawing.Color.Green;
      this.StartService.Name = "StartService";
      this.StartService.UseVisualStyleBackColor = true;
      this.StartService.Click += new System.EventHandler(this.StartMonitor_Click);
      // 
      // StopService
      // 
      resources.ApplyResources(this.StopService, "StopService");
      this.StopService.ForeColor = System.Drawing.Color.Red;
      this.StopService.Name = "StopService";
      this.StopService.UseVisualStyleBackColor = true;
      this.StopService.Click += new System.EventHandler(this.StopMonitor_Click);
      // 
      // MonitorOutput
      // 
      resources.ApplyResources(this.MonitorOutput, "MonitorOutput");
      this.MonitorOutput.Name = "MonitorOutput";
      // 
      // pictureBox1
      // 
      resources.ApplyResources(this.pictureBox1, "pictureBox1");
      this.pictureBox1.Name = "pictureBox1";
      this.pictureBox1.TabStop = false;
      // 
      // settingsTableAdapter
      // 
      this.settingsTableAdapter.ClearBeforeFill = true;
      // 
      // zenderiaUserAgentDataSet1
      // 
      this.zenderiaUserAgentDataSet1.DataSetName = "ZenderiaUserAgentDataSet1";
      this.zenderiaUserAgentDataSet1.SchemaSerializationMode = System.Data.SchemaSerializationMode.IncludeSchema;
      // 
      // zenderiaUserAgentDataSet1BindingSource
      // 
      this.zenderiaUserAgentDataSet1BindingSource.DataSource = this.zenderiaUserAgentDataSet1;
      this.zenderiaUserAgentDataSet1BindingSource.Position = 0;
      // 
      // norlaroPasswordLabel
      // 
      resources.ApplyResources(this.norlaroPasswordLabel, "norlaroPasswordLabel");
      this.norlaroPasswordLabel.Name = "norlaroPasswordLabel";
      // 
      // norlaroPasswordNoteLabel
      // 
      resources.ApplyResources(this.norlaroPasswordNoteLabel, "norlaroPasswordNoteLabel");
      this.norlaroPasswordNoteLabel.ForeColor = System.Drawing.Color.Red;
      this.norlaroPasswordNoteLabel.Name = "norlaroPasswordNoteLabel";
      // 
      // ZendeRiaDCPassword
      // 
      resources.ApplyResources(this.ZendeRiaDCPassword, "ZendeRiaDCPassword");
      this.ZendeRiaDCPassword.Name = "ZendeRiaDCPassword";
      this.ZendeRiaDCPassword.UseSystemPasswordChar = true;
      // 
      // Troubleshooter
      // 
      resources.ApplyResources(this, "$this");
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.Options);
      this.Controls.Add(this.pictureBox1);
      this.Name = "Troubleshooter";
      this.Load += new System.EventHandler(this.Troubleshooter_Load);
      this.Options.ResumeLayout(false);
      this.CheckWorkstation.ResumeLayout(false);
      this.CheckWorkstation.PerformLayout();
      this.CheckADServer.ResumeLayout(false);
      this.CheckADServer.PerformLayout();
      this.CheckDC.ResumeLayout(false);
      this.CheckDC.PerformLayout();
      this.ExportUserMap.ResumeLayout(false);
      this.ExportUserMap.PerformLayout();
      this.SystemSettings.ResumeLayout(false);
      this.SystemSettings.PerformLayout();
      ((System.ComponentModel.ISupportInitialize) (this.dataGridView1)).EndInit();
      ((System.ComponentModel.ISupportInitialize) (this.settingsBindingSource)).EndInit();
      ((System.ComponentModel.ISupportInitialize) (this.zenderiaUserAgentDataSet)).EndInit();
      this.Query.ResumeLayout(false);
      this.Query.PerformLayout();
      ((System.ComponentModel.ISupportInitialize) (this.QueryResult)).EndInit();
      this.tabPage1.ResumeLayout(false);
      this.tabPage1.PerformLayout();
      ((System.ComponentModel.ISupportInitialize) (this.pictureBox1)).EndInit();
      ((System.ComponentModel.ISupportInitialize) (this.zenderiaUserAgentDataSet1)).EndInit();
      ((System.ComponentModel.ISupportInitialize) (this.zenderiaUserAgentDataSet1BindingSource)).EndInit();
      this.ResumeLayout(false);
    }

        #endregion

        private System.Windows.Forms.TabControl Options;
        private System.Windows.Forms.TabPage CheckWorkstation;
        private System.Windows.Forms.TabPage CheckADServer;
        private System.Windows.Forms.TabPage CheckDC;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.TabPage ExportUserMap;
        private System.Windows.Forms.TextBox ActualUserInfo;
        private System.Windows.Forms.TextBox MappedUserInfo;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox WorkstationDomain;
        private System.Windows.Forms.TextBox WorkstationPassword;
        private System.Windows.Forms.TextBox WorkstationUsername;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button TestWSConnection;
        private System.Windows.Forms.TextBox WorkstationName;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox ADServerConnectInfo;
        private System.Windows.Forms.TextBox ADServerDomain;
        private System.Windows.Forms.TextBox ADServerPassword;
        private System.Windows.Forms.TextBox ADServerUsername;
        private System.Windows.Forms.Label ADServerDomainLabel;
        private System.Windows.Forms.Label ADServerPasswordLabel;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Button testADServerConnect;
        private System.Windows.Forms.TextBox ADServerName;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.TextBox DCConnectInfo;
        private System.Windows.Forms.Button testDCConnect;
        private System.Windows.Forms.TextBox ZenderiaDCName;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Button button4;
        private System.Windows.Forms.CheckBox ExportV6;
        private System.Windows.Forms.CheckBox ExportV4;
        private System.Windows.Forms.Label noDB2;
        public System.Windows.Forms.ListBox ADServerList;
        public System.Windows.Forms.ListBox DCList;
        private System.Windows.Forms.TabPage SystemSettings;
        private System.Windows.Forms.DataGridView dataGridView1;
        private ZenderiaUserAgentDataSet zenderiaUserAgentDataSet;
        private System.Windows.Forms.BindingSource settingsBindingSource;
        private ZenderiaUserAgentDataSetTableAdapters.settingsTableAdapter settingsTableAdapter;
        private System.Windows.Forms.DataGridViewTextBoxColumn settingDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn valueDataGridViewTextBoxColumn;
        private System.Windows.Forms.TabPage Query;
        private System.Windows.Forms.Button Exec;
        private System.Windows.Forms.TextBox SQLText;
        private System.Windows.Forms.DataGridView QueryResult;
        private System.Windows.Forms.BindingSource zenderiaUserAgentDataSet1BindingSource;
        private ZenderiaUserAgentDataSet1 zenderiaUserAgentDataSet1;
        private System.Windows.Forms.Label QueryError;
        private System.Windows.Forms.Label NoDB;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TextBox MonitorOutput;
        private System.Windows.Forms.CheckBox MirrorToFile;
        private System.Windows.Forms.Button StartService;
        private System.Windows.Forms.Button StopService;
        private System.Windows.Forms.TextBox ZendeRiaDCPassword;
        private System.Windows.Forms.Label norlaroPasswordNoteLabel;
        private System.Windows.Forms.Label norlaroPasswordLabel;
    }
}
