namespace QuataDor {
    partial class MainForm {
        /// <summary>
        /// Variable nécessaire au concepteur.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Nettoyage des ressources utilisées.
        /// </summary>
        /// <param name="disposing">true si les ressources managées doivent être supprimées ; sinon, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Code généré par le Concepteur Windows Form

        /// <summary>
        /// Méthode requise pour la prise en charge du concepteur - ne modifiez pas
        /// le contenu de cette méthode avec l'éditeur de code.
        /// </summary>
        private void InitializeComponent() {
            this.lblVersion = new System.Windows.Forms.Label();
            this.lboxInfos = new System.Windows.Forms.ListBox();
            this.label1 = new System.Windows.Forms.Label();
            this.btTestMail = new System.Windows.Forms.Button();
            this.lbMail = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblVersion
            // 
            this.lblVersion.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblVersion.Location = new System.Drawing.Point(10, 11);
            this.lblVersion.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new System.Drawing.Size(793, 38);
            this.lblVersion.TabIndex = 0;
            this.lblVersion.Text = "CalreZo communicator";
            // 
            // lboxInfos
            // 
            this.lboxInfos.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lboxInfos.BackColor = System.Drawing.SystemColors.Control;
            this.lboxInfos.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.lboxInfos.FormattingEnabled = true;
            this.lboxInfos.ItemHeight = 24;
            this.lboxInfos.Location = new System.Drawing.Point(15, 72);
            this.lboxInfos.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.lboxInfos.Name = "lboxInfos";
            this.lboxInfos.Size = new System.Drawing.Size(788, 384);
            this.lboxInfos.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(226, 115);
            this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(0, 25);
            this.label1.TabIndex = 2;
            // 
            // btTestMail
            // 
            this.btTestMail.Location = new System.Drawing.Point(15, 463);
            this.btTestMail.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.btTestMail.Name = "btTestMail";
            this.btTestMail.Size = new System.Drawing.Size(312, 49);
            this.btTestMail.TabIndex = 3;
            this.btTestMail.Text = "Test configuration E-Mails";
            this.btTestMail.UseVisualStyleBackColor = true;
            this.btTestMail.Click += new System.EventHandler(this.btTestMail_Click);
            // 
            // lbMail
            // 
            this.lbMail.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lbMail.Location = new System.Drawing.Point(13, 516);
            this.lbMail.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lbMail.Name = "lbMail";
            this.lbMail.Size = new System.Drawing.Size(787, 28);
            this.lbMail.TabIndex = 4;
            this.lbMail.Text = "Mail";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(11F, 24F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(818, 564);
            this.Controls.Add(this.lbMail);
            this.Controls.Add(this.btTestMail);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lboxInfos);
            this.Controls.Add(this.lblVersion);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Margin = new System.Windows.Forms.Padding(2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "CalreZo Communicator";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label lblVersion;
        private System.Windows.Forms.ListBox lboxInfos;
		private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button btTestMail;
        private System.Windows.Forms.Label lbMail;
    }
}
