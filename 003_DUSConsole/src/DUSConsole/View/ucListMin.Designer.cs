namespace DUSConsole.View
{
    partial class ucListMin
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

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.fileSystemWatcher1 = new System.IO.FileSystemWatcher();
            this.panelMaster = new System.Windows.Forms.Panel();
            this.linkLabelDoc = new System.Windows.Forms.LinkLabel();
            this.linkLabelDetails = new System.Windows.Forms.LinkLabel();
            this.labelProduct = new System.Windows.Forms.Label();
            this.labelTitle = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.panelDetails = new System.Windows.Forms.Panel();
            this.linkLabelDocMaster = new System.Windows.Forms.LinkLabel();
            this.linkLabelNODetails = new System.Windows.Forms.LinkLabel();
            this.labelProductMaster = new System.Windows.Forms.Label();
            this.htmlLabel1 = new HtmlRenderer.HtmlPanel();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.labelTitleMaster = new System.Windows.Forms.Label();
            this.pictureBox1Master = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.fileSystemWatcher1)).BeginInit();
            this.panelMaster.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.panelDetails.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1Master)).BeginInit();
            this.SuspendLayout();
            // 
            // fileSystemWatcher1
            // 
            this.fileSystemWatcher1.EnableRaisingEvents = true;
            this.fileSystemWatcher1.SynchronizingObject = this;
            // 
            // panelMaster
            // 
            this.panelMaster.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.panelMaster.BackgroundImage = global::DUSConsole.Properties.Resources.btn1;
            this.panelMaster.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.panelMaster.Controls.Add(this.linkLabelDoc);
            this.panelMaster.Controls.Add(this.linkLabelDetails);
            this.panelMaster.Controls.Add(this.labelProduct);
            this.panelMaster.Controls.Add(this.labelTitle);
            this.panelMaster.Controls.Add(this.pictureBox1);
            this.panelMaster.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelMaster.Location = new System.Drawing.Point(1, 1);
            this.panelMaster.Name = "panelMaster";
            this.panelMaster.Padding = new System.Windows.Forms.Padding(1);
            this.panelMaster.Size = new System.Drawing.Size(612, 54);
            this.panelMaster.TabIndex = 4;
            // 
            // linkLabelDoc
            // 
            this.linkLabelDoc.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.linkLabelDoc.AutoSize = true;
            this.linkLabelDoc.BackColor = System.Drawing.Color.Transparent;
            this.linkLabelDoc.Location = new System.Drawing.Point(468, 33);
            this.linkLabelDoc.Name = "linkLabelDoc";
            this.linkLabelDoc.Size = new System.Drawing.Size(134, 13);
            this.linkLabelDoc.TabIndex = 12;
            this.linkLabelDoc.TabStop = true;
            this.linkLabelDoc.Text = "Visualizza documentazione";
            this.linkLabelDoc.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelDoc_LinkClicked);
            // 
            // linkLabelDetails
            // 
            this.linkLabelDetails.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.linkLabelDetails.AutoSize = true;
            this.linkLabelDetails.BackColor = System.Drawing.Color.Transparent;
            this.linkLabelDetails.Location = new System.Drawing.Point(468, 8);
            this.linkLabelDetails.Name = "linkLabelDetails";
            this.linkLabelDetails.Size = new System.Drawing.Size(90, 13);
            this.linkLabelDetails.TabIndex = 11;
            this.linkLabelDetails.TabStop = true;
            this.linkLabelDetails.Text = "Visualizza dettagli";
            this.linkLabelDetails.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelDetails_LinkClicked);
            // 
            // labelProduct
            // 
            this.labelProduct.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelProduct.BackColor = System.Drawing.Color.Transparent;
            this.labelProduct.Font = new System.Drawing.Font("Verdana", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelProduct.Location = new System.Drawing.Point(42, 7);
            this.labelProduct.Name = "labelProduct";
            this.labelProduct.Size = new System.Drawing.Size(419, 20);
            this.labelProduct.TabIndex = 10;
            this.labelProduct.Text = "labelProduct";
            // 
            // labelTitle
            // 
            this.labelTitle.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelTitle.BackColor = System.Drawing.Color.Transparent;
            this.labelTitle.Font = new System.Drawing.Font("Verdana", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelTitle.Location = new System.Drawing.Point(43, 31);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new System.Drawing.Size(419, 20);
            this.labelTitle.TabIndex = 5;
            this.labelTitle.Text = "label1";
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox1.Location = new System.Drawing.Point(4, 11);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(32, 32);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 4;
            this.pictureBox1.TabStop = false;
            // 
            // panelDetails
            // 
            this.panelDetails.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.panelDetails.BackgroundImage = global::DUSConsole.Properties.Resources.btn1;
            this.panelDetails.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.panelDetails.Controls.Add(this.linkLabelDocMaster);
            this.panelDetails.Controls.Add(this.linkLabelNODetails);
            this.panelDetails.Controls.Add(this.labelProductMaster);
            this.panelDetails.Controls.Add(this.htmlLabel1);
            this.panelDetails.Controls.Add(this.textBox1);
            this.panelDetails.Controls.Add(this.progressBar1);
            this.panelDetails.Controls.Add(this.labelTitleMaster);
            this.panelDetails.Controls.Add(this.pictureBox1Master);
            this.panelDetails.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelDetails.Location = new System.Drawing.Point(1, 1);
            this.panelDetails.Name = "panelDetails";
            this.panelDetails.Size = new System.Drawing.Size(612, 54);
            this.panelDetails.TabIndex = 5;
            this.panelDetails.Visible = false;
            // 
            // linkLabelDocMaster
            // 
            this.linkLabelDocMaster.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.linkLabelDocMaster.AutoSize = true;
            this.linkLabelDocMaster.Location = new System.Drawing.Point(469, 33);
            this.linkLabelDocMaster.Name = "linkLabelDocMaster";
            this.linkLabelDocMaster.Size = new System.Drawing.Size(134, 13);
            this.linkLabelDocMaster.TabIndex = 15;
            this.linkLabelDocMaster.TabStop = true;
            this.linkLabelDocMaster.Text = "Visualizza documentazione";
            this.linkLabelDocMaster.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelDocMaster_LinkClicked);
            // 
            // linkLabelNODetails
            // 
            this.linkLabelNODetails.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.linkLabelNODetails.AutoSize = true;
            this.linkLabelNODetails.Location = new System.Drawing.Point(469, 8);
            this.linkLabelNODetails.Name = "linkLabelNODetails";
            this.linkLabelNODetails.Size = new System.Drawing.Size(89, 13);
            this.linkLabelNODetails.TabIndex = 14;
            this.linkLabelNODetails.TabStop = true;
            this.linkLabelNODetails.Text = "Nascondi dettagli";
            this.linkLabelNODetails.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelNODetails_LinkClicked);
            // 
            // labelProductMaster
            // 
            this.labelProductMaster.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelProductMaster.BackColor = System.Drawing.Color.Transparent;
            this.labelProductMaster.Font = new System.Drawing.Font("Verdana", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelProductMaster.Location = new System.Drawing.Point(111, 5);
            this.labelProductMaster.Name = "labelProductMaster";
            this.labelProductMaster.Size = new System.Drawing.Size(345, 23);
            this.labelProductMaster.TabIndex = 13;
            this.labelProductMaster.Text = "GarnoTra";
            // 
            // htmlLabel1
            // 
            this.htmlLabel1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.htmlLabel1.AutoScroll = true;
            this.htmlLabel1.AutoScrollMinSize = new System.Drawing.Size(327, 133);
            this.htmlLabel1.AvoidGeometryAntialias = false;
            this.htmlLabel1.AvoidImagesLateLoading = false;
            this.htmlLabel1.BackColor = System.Drawing.Color.Transparent;
            this.htmlLabel1.BaseStylesheet = null;
            this.htmlLabel1.Cursor = System.Windows.Forms.Cursors.Default;
            this.htmlLabel1.Location = new System.Drawing.Point(114, 51);
            this.htmlLabel1.Name = "htmlLabel1";
            this.htmlLabel1.Size = new System.Drawing.Size(344, 46);
            this.htmlLabel1.TabIndex = 10;
            this.htmlLabel1.Text = "<b>brrr</b>a<br>a<br>a<br>a<br>a<br>a<br>a<br>a<br>";
            // 
            // textBox1
            // 
            this.textBox1.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.textBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox1.Location = new System.Drawing.Point(4, 3);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(95, 13);
            this.textBox1.TabIndex = 8;
            this.textBox1.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(3, 85);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(96, 14);
            this.progressBar1.TabIndex = 7;
            this.progressBar1.Visible = false;
            // 
            // labelTitleMaster
            // 
            this.labelTitleMaster.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelTitleMaster.BackColor = System.Drawing.Color.Transparent;
            this.labelTitleMaster.Font = new System.Drawing.Font("Verdana", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelTitleMaster.Location = new System.Drawing.Point(111, 28);
            this.labelTitleMaster.Name = "labelTitleMaster";
            this.labelTitleMaster.Size = new System.Drawing.Size(345, 20);
            this.labelTitleMaster.TabIndex = 5;
            this.labelTitleMaster.Text = "GarnoTra";
            // 
            // pictureBox1Master
            // 
            this.pictureBox1Master.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox1Master.Location = new System.Drawing.Point(3, 3);
            this.pictureBox1Master.Name = "pictureBox1Master";
            this.pictureBox1Master.Size = new System.Drawing.Size(96, 96);
            this.pictureBox1Master.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pictureBox1Master.TabIndex = 4;
            this.pictureBox1Master.TabStop = false;
            // 
            // ucListMin
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panelMaster);
            this.Controls.Add(this.panelDetails);
            this.Name = "ucListMin";
            this.Padding = new System.Windows.Forms.Padding(1);
            this.Size = new System.Drawing.Size(614, 56);
            ((System.ComponentModel.ISupportInitialize)(this.fileSystemWatcher1)).EndInit();
            this.panelMaster.ResumeLayout(false);
            this.panelMaster.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.panelDetails.ResumeLayout(false);
            this.panelDetails.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1Master)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel panelMaster;
        private System.Windows.Forms.Label labelTitle;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.IO.FileSystemWatcher fileSystemWatcher1;
        private System.Windows.Forms.LinkLabel linkLabelDoc;
        private System.Windows.Forms.LinkLabel linkLabelDetails;
        private System.Windows.Forms.Label labelProduct;
        private System.Windows.Forms.Panel panelDetails;
        private HtmlRenderer.HtmlPanel htmlLabel1;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Label labelTitleMaster;
        private System.Windows.Forms.PictureBox pictureBox1Master;
        private System.Windows.Forms.LinkLabel linkLabelDocMaster;
        private System.Windows.Forms.LinkLabel linkLabelNODetails;
        private System.Windows.Forms.Label labelProductMaster;
    }
}
