namespace DUSConsole.View
{
    partial class ucProducts
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ucProducts));
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.cmdCleanDashare = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.cmdDownload = new System.Windows.Forms.ToolStripButton();
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.Prodotto = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Codice = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Percorso = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Abilitato = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripLabel1 = new System.Windows.Forms.ToolStripLabel();
            this.txtCheckMinutes = new System.Windows.Forms.ToolStripTextBox();
            this.cmdSaveCheck = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.SuspendLayout();
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "earth_time.png");
            this.imageList1.Images.SetKeyName(1, "download.png");
            this.imageList1.Images.SetKeyName(2, "earth_delete.png");
            this.imageList1.Images.SetKeyName(3, "garbage.png");
            // 
            // toolStrip1
            // 
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.cmdCleanDashare,
            this.toolStripSeparator1,
            this.cmdDownload,
            this.toolStripSeparator2,
            this.toolStripLabel1,
            this.txtCheckMinutes,
            this.cmdSaveCheck,
            this.toolStripSeparator3});
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(636, 39);
            this.toolStrip1.TabIndex = 2;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // cmdCleanDashare
            // 
            this.cmdCleanDashare.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.cmdCleanDashare.Image = global::DUSConsole.Properties.Resources.garbage_empty;
            this.cmdCleanDashare.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.cmdCleanDashare.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.cmdCleanDashare.Name = "cmdCleanDashare";
            this.cmdCleanDashare.Size = new System.Drawing.Size(36, 36);
            this.cmdCleanDashare.Text = "Cancellazione dell'ultimo aggiornamento scaricato per i prodotti selezionati";
            this.cmdCleanDashare.Click += new System.EventHandler(this.cmdCleanDashare_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 39);
            // 
            // cmdDownload
            // 
            this.cmdDownload.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.cmdDownload.Image = global::DUSConsole.Properties.Resources.download1;
            this.cmdDownload.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.cmdDownload.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.cmdDownload.Name = "cmdDownload";
            this.cmdDownload.Size = new System.Drawing.Size(36, 36);
            this.cmdDownload.Text = "Richiesta di aggiornamento per i prodotti selezionati";
            this.cmdDownload.Click += new System.EventHandler(this.cmdDownload_Click);
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Prodotto,
            this.Codice,
            this.Percorso,
            this.Abilitato});
            this.dataGridView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridView1.Location = new System.Drawing.Point(0, 39);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dataGridView1.ShowEditingIcon = false;
            this.dataGridView1.Size = new System.Drawing.Size(636, 408);
            this.dataGridView1.TabIndex = 3;
            this.dataGridView1.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dataGridView1_CellClick);
            // 
            // Prodotto
            // 
            this.Prodotto.DataPropertyName = "ProductDescription";
            this.Prodotto.HeaderText = "Prodotto";
            this.Prodotto.Name = "Prodotto";
            this.Prodotto.ReadOnly = true;
            // 
            // Codice
            // 
            this.Codice.DataPropertyName = "ProductCode";
            this.Codice.HeaderText = "Codice";
            this.Codice.Name = "Codice";
            this.Codice.ReadOnly = true;
            // 
            // Percorso
            // 
            this.Percorso.DataPropertyName = "ProductDownloadPath";
            this.Percorso.HeaderText = "Percorso";
            this.Percorso.Name = "Percorso";
            this.Percorso.ReadOnly = true;
            // 
            // Abilitato
            // 
            this.Abilitato.DataPropertyName = "ProductScheduledDownload";
            this.Abilitato.HeaderText = "Richieste automatiche";
            this.Abilitato.Name = "Abilitato";
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(6, 39);
            // 
            // toolStripLabel1
            // 
            this.toolStripLabel1.Name = "toolStripLabel1";
            this.toolStripLabel1.Size = new System.Drawing.Size(124, 36);
            this.toolStripLabel1.Text = "Aggiornamento ogni '";
            // 
            // txtCheckMinutes
            // 
            this.txtCheckMinutes.AutoSize = false;
            this.txtCheckMinutes.AutoToolTip = true;
            this.txtCheckMinutes.BackColor = System.Drawing.SystemColors.Window;
            this.txtCheckMinutes.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtCheckMinutes.MaxLength = 3;
            this.txtCheckMinutes.Name = "txtCheckMinutes";
            this.txtCheckMinutes.Size = new System.Drawing.Size(30, 23);
            this.txtCheckMinutes.Text = "180";
            this.txtCheckMinutes.TextBoxTextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.txtCheckMinutes.ToolTipText = "minuti (30 - 180)";
            this.txtCheckMinutes.Leave += new System.EventHandler(this.txtCheckMinutes_Leave);
            // 
            // cmdSaveCheck
            // 
            this.cmdSaveCheck.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.cmdSaveCheck.Image = global::DUSConsole.Properties.Resources.disk_blue1;
            this.cmdSaveCheck.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.cmdSaveCheck.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.cmdSaveCheck.Name = "cmdSaveCheck";
            this.cmdSaveCheck.Size = new System.Drawing.Size(28, 36);
            this.cmdSaveCheck.Text = "Salva";
            this.cmdSaveCheck.ToolTipText = "Salva";
            this.cmdSaveCheck.Click += new System.EventHandler(this.cmdSaveCheck_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(6, 39);
            // 
            // ucProducts
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.dataGridView1);
            this.Controls.Add(this.toolStrip1);
            this.Name = "ucProducts";
            this.Size = new System.Drawing.Size(636, 447);
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.ToolStrip toolStrip1;
        private System.Windows.Forms.ToolStripButton cmdCleanDashare;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripButton cmdDownload;
        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.DataGridView dataGridView1;
        private System.Windows.Forms.DataGridViewTextBoxColumn Prodotto;
        private System.Windows.Forms.DataGridViewTextBoxColumn Codice;
        private System.Windows.Forms.DataGridViewTextBoxColumn Percorso;
        private System.Windows.Forms.DataGridViewCheckBoxColumn Abilitato;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripLabel toolStripLabel1;
        private System.Windows.Forms.ToolStripTextBox txtCheckMinutes;
        private System.Windows.Forms.ToolStripButton cmdSaveCheck;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
    }
}
