namespace DUSConsole.View
{
    partial class ucDownloads
    {
        /// <summary> 
        /// Variabile di progettazione necessaria.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Pulire le risorse in uso.
        /// </summary>
        /// <param name="disposing">true se le risorse gestite devono essere eliminate, false in caso contrario.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Codice generato da Progettazione componenti

        /// <summary> 
        /// Metodo necessario per il supporto della finestra di progettazione. Non modificare
        /// il contenuto del metodo con l'editor di codice.
        /// </summary>
        private void InitializeComponent()
        {
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.cmdProxy = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.cmdPlay = new System.Windows.Forms.ToolStripButton();
            this.cmdPause = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.cmdDelete = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.cmdProvider = new System.Windows.Forms.ToolStripSplitButton();
            this.cmdProviderStandard = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.cmdProviderBits = new System.Windows.Forms.ToolStripMenuItem();
            this.dataGridViewModules = new System.Windows.Forms.DataGridView();
            this.toolStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewModules)).BeginInit();
            this.SuspendLayout();
            // 
            // toolStrip1
            // 
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.cmdProxy,
            this.toolStripSeparator1,
            this.cmdPlay,
            this.cmdPause,
            this.toolStripSeparator2,
            this.cmdDelete,
            this.toolStripSeparator3,
            this.cmdProvider});
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(759, 31);
            this.toolStrip1.TabIndex = 0;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // cmdProxy
            // 
            this.cmdProxy.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.cmdProxy.Image = global::DUSConsole.Properties.Resources.shield1;
            this.cmdProxy.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.cmdProxy.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.cmdProxy.Name = "cmdProxy";
            this.cmdProxy.Size = new System.Drawing.Size(28, 28);
            this.cmdProxy.Text = "Impostazioni proxy";
            this.cmdProxy.Click += new System.EventHandler(this.cmdProxy_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 31);
            this.toolStripSeparator1.Visible = false;
            // 
            // cmdPlay
            // 
            this.cmdPlay.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.cmdPlay.Image = global::DUSConsole.Properties.Resources.media_play1;
            this.cmdPlay.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.cmdPlay.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.cmdPlay.Name = "cmdPlay";
            this.cmdPlay.Size = new System.Drawing.Size(28, 28);
            this.cmdPlay.Text = "Avvio";
            this.cmdPlay.Visible = false;
            this.cmdPlay.Click += new System.EventHandler(this.cmdPlay_Click);
            // 
            // cmdPause
            // 
            this.cmdPause.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.cmdPause.Image = global::DUSConsole.Properties.Resources.media_pause;
            this.cmdPause.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.cmdPause.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.cmdPause.Name = "cmdPause";
            this.cmdPause.Size = new System.Drawing.Size(28, 28);
            this.cmdPause.Text = "Pausa";
            this.cmdPause.Visible = false;
            this.cmdPause.Click += new System.EventHandler(this.cmdPause_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(6, 31);
            this.toolStripSeparator2.Visible = false;
            // 
            // cmdDelete
            // 
            this.cmdDelete.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.cmdDelete.Image = global::DUSConsole.Properties.Resources.delete2;
            this.cmdDelete.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.cmdDelete.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.cmdDelete.Name = "cmdDelete";
            this.cmdDelete.Size = new System.Drawing.Size(28, 28);
            this.cmdDelete.Text = "Interruzione";
            this.cmdDelete.Visible = false;
            this.cmdDelete.Click += new System.EventHandler(this.cmdDelete_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(6, 31);
            this.toolStripSeparator3.Visible = false;
            // 
            // cmdProvider
            // 
            this.cmdProvider.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.cmdProvider.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.cmdProviderStandard,
            this.toolStripSeparator4,
            this.cmdProviderBits});
            this.cmdProvider.Image = global::DUSConsole.Properties.Resources.gear;
            this.cmdProvider.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.cmdProvider.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.cmdProvider.Name = "cmdProvider";
            this.cmdProvider.Size = new System.Drawing.Size(40, 28);
            this.cmdProvider.Text = "Impostazione del provider";
            this.cmdProvider.Visible = false;
            // 
            // cmdProviderStandard
            // 
            this.cmdProviderStandard.Name = "cmdProviderStandard";
            this.cmdProviderStandard.Size = new System.Drawing.Size(121, 22);
            this.cmdProviderStandard.Text = "Standard";
            this.cmdProviderStandard.ToolTipText = "Standard";
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new System.Drawing.Size(118, 6);
            // 
            // cmdProviderBits
            // 
            this.cmdProviderBits.Name = "cmdProviderBits";
            this.cmdProviderBits.Size = new System.Drawing.Size(121, 22);
            this.cmdProviderBits.Text = "Bits";
            this.cmdProviderBits.ToolTipText = "Bits";
            // 
            // dataGridViewModules
            // 
            this.dataGridViewModules.AllowUserToAddRows = false;

            this.dataGridViewModules.AllowUserToDeleteRows = false;

            this.dataGridViewModules.AllowUserToResizeRows = false;
            this.dataGridViewModules.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.dataGridViewModules.BackgroundColor = System.Drawing.Color.White;
            this.dataGridViewModules.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.dataGridViewModules.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this.dataGridViewModules.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridViewModules.Location = new System.Drawing.Point(0, 31);
            
            this.dataGridViewModules.Name = "dataGridViewModules";
            this.dataGridViewModules.ReadOnly = true;
            this.dataGridViewModules.RowHeadersVisible = false;
            this.dataGridViewModules.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dataGridViewModules.ShowCellErrors = false;
            this.dataGridViewModules.ShowCellToolTips = false;
            this.dataGridViewModules.Size = new System.Drawing.Size(759, 505);
            this.dataGridViewModules.TabIndex = 12;
            
            // 
            // ucDownloads
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.dataGridViewModules);
            this.Controls.Add(this.toolStrip1);
            this.Name = "ucDownloads";
            this.Size = new System.Drawing.Size(759, 536);
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewModules)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ToolStrip toolStrip1;
        private System.Windows.Forms.DataGridView dataGridViewModules;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripButton cmdPlay;
        private System.Windows.Forms.ToolStripButton cmdPause;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripButton cmdDelete;
        private System.Windows.Forms.ToolStripButton cmdProxy;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripSplitButton cmdProvider;
        private System.Windows.Forms.ToolStripMenuItem cmdProviderStandard;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
        private System.Windows.Forms.ToolStripMenuItem cmdProviderBits;
    }
}
