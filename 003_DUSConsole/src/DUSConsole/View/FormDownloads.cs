/*
 * Shows the result of an update download run in a small tool window. On Shown it picks a success
 * or error icon and text from IsCorrect, and binds SyncDownloads into the grid. The caller must
 * set IsCorrect and SyncDownloads before the form is shown, since only the Shown handler reads
 * them. The details link toggles isDetailsVisible, and DisplayLinkLabel resizes the form to reveal
 * or hide the grid. Avanti closes the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.ServiceProcess;

namespace DUSConsole.View
{
    public partial class FormDownloads : Form
    {
        /// <summary>
        /// False at construction, so the form opens collapsed; only the details link flips it.
        /// </summary>
        private bool isDetailsVisible;
        internal List<SyncDownload> SyncDownloads { get; set; }
        public bool IsCorrect { get; internal set; }
        public FormDownloads()
        {
            InitializeComponent();
            linkLabelDetails.Visible = true;
            // Applies the collapsed height at once, so the grid is hidden before the form first
            // appears.
            DisplayLinkLabel();
        }

        private void Form1_Load(object sender, EventArgs e)
        {


        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {

        }

        private void FormDownloads_Shown(object sender, EventArgs e)
        {
            if (IsCorrect)
            {
                pictureBoxMessage.Image = Properties.Resources.check1;
                labelMessage.Text = "Aggiornamenti scaricati con successo.";
                label1.Text = "Premere \"Visualizza dettagli\" per visionare gli scarichi eseguiti." + Environment.NewLine;
                label1.Text += "Premere \"Avanti\" per proseguire l'installazione";
                buttonForward.Focus();
            }
            else
            {
                pictureBoxMessage.Image = Properties.Resources.error3;
                labelMessage.Text = "Aggiornamenti scaricati con ERRORI." + Environment.NewLine;
                label1.Text = "Premere \"Visualizza dettagli\" per visionare gli errori" + Environment.NewLine;
                label1.Text += "Premere \"Avanti\" per terminare l'installazione";
                linkLabelDetails.Focus();
            }


            BindingSource BindingSourceSyncDownloadsInfo = new BindingSource(new BindingList<SyncDownload>(SyncDownloads), null);

            this.dataGridView1.DataSource = BindingSourceSyncDownloadsInfo;


            this.Refresh();

        }



        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            isDetailsVisible = !isDetailsVisible;
            DisplayLinkLabel();
        }
        /// <summary>
        /// Resizes the form around the grid, which starts at y 109 with height 173 and so ends at
        /// 282. A height of 146 cuts it off just below the link and the Avanti button, while 330
        /// shows it whole.
        /// </summary>
        private void DisplayLinkLabel()
        {
            if (isDetailsVisible)
            {
                linkLabelDetails.Text = "Nascondi dettagli";
                this.Height = 330;
            }
            else
            {
                linkLabelDetails.Text = "Visualizza dettagli";
                this.Height = 146;
            }
        }
        private void buttonForward_Click(object sender, EventArgs e)
        {
            this.Close();
        }

    }
}
