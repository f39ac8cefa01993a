namespace LogForwarder
{
    partial class DataSrcDialog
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
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.textServName = new System.Windows.Forms.TextBox();
            this.textDBName = new System.Windows.Forms.TextBox();
            this.textLoginId = new System.Windows.Forms.TextBox();
            this.mkTextPassword = new System.Windows.Forms.MaskedTextBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnNo = new System.Windows.Forms.Button();
            this.btnTest = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.cboSrcType = new System.Windows.Forms.ComboBox();
            this.label5 = new System.Windows.Forms.Label();
            this.checkPassword = new System.Windows.Forms.CheckBox();
            this.btnRealOK = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(20, 55);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(69, 12);
            this.label1.TabIndex = 0;
            this.label1.Text = "Server name: ";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(20, 79);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(77, 12);
            this.label2.TabIndex = 1;
            this.label2.Text = "Database name:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(40, 103);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(36, 12);
            this.label3.TabIndex = 2;
            this.label3.Text = "Login:";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(40, 127);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(51, 12);
            this.label4.TabIndex = 3;
            this.label4.Text = "Password:";
            // 
            // textServName
            // 
            this.textServName.Location = new System.Drawing.Point(142, 53);
            this.textServName.Name = "textServName";
            this.textServName.Size = new System.Drawing.Size(246, 22);
            this.textServName.TabIndex = 4;
            // 
            // textDBName
            // 
            this.textDBName.Location = new System.Drawing.Point(142, 77);
            this.textDBName.Name = "textDBName";
            this.textDBName.Size = new System.Drawing.Size(246, 22);
            this.textDBName.TabIndex = 5;
            // 
            // textLoginId
            // 
            this.textLoginId.Location = new System.Drawing.Point(173, 101);
            this.textLoginId.Name = "textLoginId";
            this.textLoginId.Size = new System.Drawing.Size(215, 22);
            this.textLoginId.TabIndex = 6;
            // 
            // mkTextPassword
            // 
            this.mkTextPassword.Location = new System.Drawing.Point(173, 125);
            this.mkTextPassword.Name = "mkTextPassword";
            this.mkTextPassword.PasswordChar = '*';
            this.mkTextPassword.Size = new System.Drawing.Size(215, 22);
            this.mkTextPassword.TabIndex = 7;
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(228, 176);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 21);
            this.btnOK.TabIndex = 8;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnNo
            // 
            this.btnNo.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnNo.Location = new System.Drawing.Point(309, 176);
            this.btnNo.Name = "btnNo";
            this.btnNo.Size = new System.Drawing.Size(75, 21);
            this.btnNo.TabIndex = 9;
            this.btnNo.Text = "Cancel";
            this.btnNo.UseVisualStyleBackColor = true;
            // 
            // btnTest
            // 
            this.btnTest.Location = new System.Drawing.Point(147, 176);
            this.btnTest.Name = "btnTest";
            this.btnTest.Size = new System.Drawing.Size(75, 21);
            this.btnTest.TabIndex = 10;
            this.btnTest.Text = "Test";
            this.btnTest.UseVisualStyleBackColor = true;
            this.btnTest.Click += new System.EventHandler(this.btnTest_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.cboSrcType);
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Controls.Add(this.checkPassword);
            this.groupBox1.Controls.Add(this.textServName);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.mkTextPassword);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.textLoginId);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.textDBName);
            this.groupBox1.Location = new System.Drawing.Point(-4, -6);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(426, 177);
            this.groupBox1.TabIndex = 11;
            this.groupBox1.TabStop = false;
            // 
            // cboSrcType
            // 
            this.cboSrcType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboSrcType.FormattingEnabled = true;
            this.cboSrcType.Items.AddRange(new object[] {
            "Local CALLEDOR server setting",
            "ControlManager_DataBase"});
            this.cboSrcType.Location = new System.Drawing.Point(142, 28);
            this.cboSrcType.Name = "cboSrcType";
            this.cboSrcType.Size = new System.Drawing.Size(246, 20);
            this.cboSrcType.TabIndex = 11;
            this.cboSrcType.SelectedIndexChanged += new System.EventHandler(this.cboSrcType_SelectedIndexChanged);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(20, 30);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(63, 12);
            this.label5.TabIndex = 9;
            this.label5.Text = "Source type:";
            // 
            // checkPassword
            // 
            this.checkPassword.AutoSize = true;
            this.checkPassword.Checked = true;
            this.checkPassword.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkPassword.Enabled = false;
            this.checkPassword.Location = new System.Drawing.Point(173, 149);
            this.checkPassword.Name = "checkPassword";
            this.checkPassword.Size = new System.Drawing.Size(121, 16);
            this.checkPassword.TabIndex = 8;
            this.checkPassword.Text = "Remember password";
            this.checkPassword.UseVisualStyleBackColor = true;
            // 
            // btnRealOK
            // 
            this.btnRealOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnRealOK.Enabled = false;
            this.btnRealOK.Location = new System.Drawing.Point(-4, 216);
            this.btnRealOK.Name = "btnRealOK";
            this.btnRealOK.Size = new System.Drawing.Size(10, 9);
            this.btnRealOK.TabIndex = 12;
            this.btnRealOK.TabStop = false;
            this.btnRealOK.Text = "O";
            this.btnRealOK.UseVisualStyleBackColor = true;
            // 
            // DataSrcDialog
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Gainsboro;
            this.CancelButton = this.btnNo;
            this.ClientSize = new System.Drawing.Size(419, 222);
            this.ControlBox = false;
            this.Controls.Add(this.btnRealOK);
            this.Controls.Add(this.btnTest);
            this.Controls.Add(this.btnNo);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DataSrcDialog";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Connect to Server";
            this.Load += new System.EventHandler(this.DataSrcDialog_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox textServName;
        private System.Windows.Forms.TextBox textDBName;
        private System.Windows.Forms.TextBox textLoginId;
        private System.Windows.Forms.MaskedTextBox mkTextPassword;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnNo;
        private System.Windows.Forms.Button btnTest;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.CheckBox checkPassword;
        private System.Windows.Forms.Button btnRealOK;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.ComboBox cboSrcType;
    }
}
