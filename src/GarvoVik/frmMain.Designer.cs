namespace GarvoVik
{
    partial class frmMain
    {
        /// <summary>
        /// Variável de designer necessária.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Limpar os recursos que estão sendo usados.
        /// </summary>
        /// <param name="disposing">true se for necessário descartar os recursos gerenciados; caso contrário, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Código gerado pelo Windows Form Designer

        /// <summary>
        /// Método necessário para suporte do Designer - não modifique 
        /// o conteúdo deste método com o editor de códigos.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.button1 = new System.Windows.Forms.Button();
            this.txtPassExec = new System.Windows.Forms.TextBox();
            this.butConnect = new System.Windows.Forms.Button();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.txtLogin = new System.Windows.Forms.TextBox();
            this.txtServer = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.panFinal = new System.Windows.Forms.Panel();
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.butContinuar = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.panRM = new System.Windows.Forms.Panel();
            this.butRMast = new System.Windows.Forms.Button();
            this.txtHelp = new System.Windows.Forms.TextBox();
            this.lblCollation = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.lvwDatabases = new GarvoVik.eListView();
            this.butSair = new System.Windows.Forms.Button();
            this.pgBar = new System.Windows.Forms.ProgressBar();
            this.lblInfo = new System.Windows.Forms.Label();
            this.butConverter = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.panFinal.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.panRM.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.button1);
            this.groupBox1.Controls.Add(this.txtPassExec);
            this.groupBox1.Controls.Add(this.butConnect);
            this.groupBox1.Controls.Add(this.txtPassword);
            this.groupBox1.Controls.Add(this.txtLogin);
            this.groupBox1.Controls.Add(this.txtServer);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new System.Drawing.Point(12, 5);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(1175, 45);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "SQL Server - Autenticação";
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(909, 9);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(86, 32);
            this.button1.TabIndex = 10;
            this.button1.Text = "Rebuid Master";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // txtPassExec
            // 
            this.txtPassExec.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.txtPassExec.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtPassExec.Location = new System.Drawing.Point(794, 15);
            this.txtPassExec.Name = "txtPassExec";
            this.txtPassExec.Size = new System.Drawing.Size(98, 21);
            this.txtPassExec.TabIndex = 9;
            this.txtPassExec.UseSystemPasswordChar = true;
            // 
            // butConnect
            // 
            this.butConnect.Location = new System.Drawing.Point(690, 9);
            this.butConnect.Name = "butConnect";
            this.butConnect.Size = new System.Drawing.Size(86, 32);
            this.butConnect.TabIndex = 6;
            this.butConnect.Text = "Conectar";
            this.butConnect.UseVisualStyleBackColor = true;
            this.butConnect.Click += new System.EventHandler(this.butConnect_Click);
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(507, 17);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.Size = new System.Drawing.Size(163, 20);
            this.txtPassword.TabIndex = 5;
            // 
            // txtLogin
            // 
            this.txtLogin.Location = new System.Drawing.Point(272, 17);
            this.txtLogin.Name = "txtLogin";
            this.txtLogin.Size = new System.Drawing.Size(163, 20);
            this.txtLogin.TabIndex = 4;
            // 
            // txtServer
            // 
            this.txtServer.Location = new System.Drawing.Point(57, 17);
            this.txtServer.Name = "txtServer";
            this.txtServer.Size = new System.Drawing.Size(163, 20);
            this.txtServer.TabIndex = 3;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(442, 20);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(59, 13);
            this.label3.TabIndex = 2;
            this.label3.Text = "Password :";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(227, 20);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(39, 13);
            this.label2.TabIndex = 1;
            this.label2.Text = "Login :";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(7, 20);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(44, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Server :";
            // 
            // panFinal
            // 
            this.panFinal.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panFinal.Controls.Add(this.richTextBox1);
            this.panFinal.Controls.Add(this.butContinuar);
            this.panFinal.Location = new System.Drawing.Point(1, 5);
            this.panFinal.Name = "panFinal";
            this.panFinal.Size = new System.Drawing.Size(1201, 676);
            this.panFinal.TabIndex = 7;
            this.panFinal.Visible = false;
            // 
            // richTextBox1
            // 
            this.richTextBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.richTextBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic))), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.richTextBox1.Location = new System.Drawing.Point(3, 9);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.Size = new System.Drawing.Size(1190, 614);
            this.richTextBox1.TabIndex = 0;
            this.richTextBox1.Text = "relatorio e notas finais\n";
            // 
            // butContinuar
            // 
            this.butContinuar.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.butContinuar.Location = new System.Drawing.Point(1062, 634);
            this.butContinuar.Name = "butContinuar";
            this.butContinuar.Size = new System.Drawing.Size(131, 34);
            this.butContinuar.TabIndex = 1;
            this.butContinuar.Text = "Continuar";
            this.butContinuar.UseVisualStyleBackColor = true;
            this.butContinuar.Click += new System.EventHandler(this.butContinuar_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox2.Controls.Add(this.panRM);
            this.groupBox2.Controls.Add(this.lblCollation);
            this.groupBox2.Controls.Add(this.label4);
            this.groupBox2.Controls.Add(this.lvwDatabases);
            this.groupBox2.Location = new System.Drawing.Point(13, 55);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(1174, 546);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Base de Dados";
            // 
            // panRM
            // 
            this.panRM.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panRM.Controls.Add(this.butRMast);
            this.panRM.Controls.Add(this.txtHelp);
            this.panRM.Location = new System.Drawing.Point(11, 13);
            this.panRM.Name = "panRM";
            this.panRM.Size = new System.Drawing.Size(1158, 530);
            this.panRM.TabIndex = 3;
            this.panRM.Visible = false;
            // 
            // butRMast
            // 
            this.butRMast.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.butRMast.Location = new System.Drawing.Point(1113, 15);
            this.butRMast.Name = "butRMast";
            this.butRMast.Size = new System.Drawing.Size(38, 38);
            this.butRMast.TabIndex = 4;
            this.butRMast.Text = "X";
            this.butRMast.UseVisualStyleBackColor = true;
            this.butRMast.Click += new System.EventHandler(this.butRMast_Click);
            // 
            // txtHelp
            // 
            this.txtHelp.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtHelp.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtHelp.Location = new System.Drawing.Point(6, 9);
            this.txtHelp.Multiline = true;
            this.txtHelp.Name = "txtHelp";
            this.txtHelp.ReadOnly = true;
            this.txtHelp.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtHelp.Size = new System.Drawing.Size(1149, 518);
            this.txtHelp.TabIndex = 5;
            this.txtHelp.Text = resources.GetString("txtHelp.Text");
            // 
            // lblCollation
            // 
            this.lblCollation.AutoSize = true;
            this.lblCollation.Location = new System.Drawing.Point(102, 24);
            this.lblCollation.Name = "lblCollation";
            this.lblCollation.Size = new System.Drawing.Size(10, 13);
            this.lblCollation.TabIndex = 2;
            this.lblCollation.Text = " ";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(8, 24);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(92, 13);
            this.label4.TabIndex = 1;
            this.label4.Text = "Collation Servidor:";
            // 
            // lvwDatabases
            // 
            this.lvwDatabases.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lvwDatabases.CheckBoxes = true;
            this.lvwDatabases.FullRowSelect = true;
            this.lvwDatabases.HideSelection = false;
            this.lvwDatabases.Location = new System.Drawing.Point(11, 40);
            this.lvwDatabases.Name = "lvwDatabases";
            this.lvwDatabases.Size = new System.Drawing.Size(1157, 500);
            this.lvwDatabases.TabIndex = 0;
            this.lvwDatabases.UseCompatibleStateImageBehavior = false;
            this.lvwDatabases.View = System.Windows.Forms.View.Details;
            this.lvwDatabases.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.lvwDatabases_ItemCheck);
            // 
            // butSair
            // 
            this.butSair.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.butSair.Location = new System.Drawing.Point(1058, 633);
            this.butSair.Name = "butSair";
            this.butSair.Size = new System.Drawing.Size(131, 38);
            this.butSair.TabIndex = 3;
            this.butSair.Text = "Sair";
            this.butSair.UseVisualStyleBackColor = true;
            this.butSair.Click += new System.EventHandler(this.butSair_Click);
            // 
            // pgBar
            // 
            this.pgBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pgBar.Location = new System.Drawing.Point(12, 635);
            this.pgBar.Name = "pgBar";
            this.pgBar.Size = new System.Drawing.Size(892, 35);
            this.pgBar.TabIndex = 5;
            this.pgBar.Visible = false;
            // 
            // lblInfo
            // 
            this.lblInfo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblInfo.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblInfo.Location = new System.Drawing.Point(13, 605);
            this.lblInfo.Name = "lblInfo";
            this.lblInfo.Size = new System.Drawing.Size(1174, 24);
            this.lblInfo.TabIndex = 6;
            // 
            // butConverter
            // 
            this.butConverter.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.butConverter.Location = new System.Drawing.Point(923, 633);
            this.butConverter.Name = "butConverter";
            this.butConverter.Size = new System.Drawing.Size(133, 38);
            this.butConverter.TabIndex = 8;
            this.butConverter.Text = "Converter";
            this.butConverter.UseVisualStyleBackColor = true;
            this.butConverter.Click += new System.EventHandler(this.butConverter_Click);
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1199, 677);
            this.ControlBox = false;
            this.Controls.Add(this.butConverter);
            this.Controls.Add(this.pgBar);
            this.Controls.Add(this.butSair);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.lblInfo);
            this.Controls.Add(this.panFinal);
            this.Cursor = System.Windows.Forms.Cursors.Default;
            this.KeyPreview = true;
            this.Name = "frmMain";
            this.Text = "JALRIDOR Collations Convert";
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.frmMain_KeyPress);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.panFinal.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.panRM.ResumeLayout(false);
            this.panRM.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button butConnect;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.TextBox txtLogin;
        private System.Windows.Forms.TextBox txtServer;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.GroupBox groupBox2;
        private eListView lvwDatabases;
        private System.Windows.Forms.Button butSair;
        private System.Windows.Forms.ProgressBar pgBar;
        private System.Windows.Forms.Label lblInfo;
        private System.Windows.Forms.Label lblCollation;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Panel panFinal;
        private System.Windows.Forms.Button butContinuar;
        private System.Windows.Forms.RichTextBox richTextBox1;
        private System.Windows.Forms.TextBox txtPassExec;
        private System.Windows.Forms.Button butConverter;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Panel panRM;
        private System.Windows.Forms.Button butRMast;
        private System.Windows.Forms.TextBox txtHelp;
    }
}
