/*
 * Shows the products read from a download database in a grid and passes the user's commands on
 * them to the console presenter. RefreshListView loads the rows from the database under the share
 * path and service name it is given, and keeps both so the checkbox handler can reload later. Each
 * command builds a string list of parameters, mostly the product codes of the selected rows, and
 * calls PerformActionTabProduct with a command word. The presenter is used without a null check,
 * so it needs to be set before any command runs. The check interval in minutes is read, checked
 * against 30 to 180, and saved in the same way.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ServiceProcess;
using System.IO;

using RENVITIX.Common;
using RENVITIX.Common.Model;
using RENVITIX.Common.Utils;

namespace DUSConsole.View
{
    public partial class ucProducts : UserControl
    {
        private RENVITIX.Common.Presenter.Console presenterConsole;
        public RENVITIX.Common.Presenter.Console PresenterConsole
        {
            get { return presenterConsole; }
            set { presenterConsole = value; }
        }
        /// <summary>
        /// Passed to the Database helper each time RefreshListView reads the product list.
        /// </summary>
        public RENVITIX.Common.Utils.Console Utils { get; set; }
        /// <summary>
        /// Last accepted interval text. It is restored into the box when an entry fails validation
        /// and is updated after ReadAutoCheck; it starts at the designer's default text.
        /// </summary>
        private string txtCheckMinutesOri = "180";

        /// <summary>
        /// Arguments of the last RefreshListView call, reused when a checkbox click reloads the
        /// grid.
        /// </summary>
        private string versionPSConsoleSharePathFull;
        private string serviceNameShort;

        public ucProducts()
        {
            InitializeComponent();
            // Only the four designer columns are shown, each bound to a DUSDownload property
            // through its DataPropertyName.
            dataGridView1.AutoGenerateColumns = false;

        }

        /// <summary>
        /// Rows lacking a product code or a download path are dropped before binding, so every grid
        /// row has both. The grid's previous data source is replaced.
        /// </summary>
        public void RefreshListView(string versionPSConsoleSharePathFull, string serviceNameShort)
        {
            this.versionPSConsoleSharePathFull = versionPSConsoleSharePathFull;
            this.serviceNameShort = serviceNameShort;

            Database dbUtils = new Database(Utils);
            List<DUSDownload> productDownloadsOri = dbUtils.ReadDBDwn(Path.Combine(versionPSConsoleSharePathFull, serviceNameShort));
            List<DUSDownload> productDownloads = new List<DUSDownload>();
            
            foreach (DUSDownload p in productDownloadsOri)
            {
                if ( string.IsNullOrEmpty(p.ProductCode)==false && string.IsNullOrEmpty(p.ProductDownloadPath) == false)
                {
                    productDownloads.Add(p);
                }
            }

            dataGridView1.DataSource = new System.ComponentModel.BindingList<DUSDownload>(productDownloads);

        }

        /// <summary>
        /// Sends the current box text with READCHECK. A negative status with messages shows them as
        /// an error and leaves the text unchanged. Otherwise the first returned message, if there
        /// is one, becomes the interval. In both cases the resulting text becomes the value
        /// restored on bad input; no range check is done here.
        /// </summary>
        public void ReadAutoCheck()
        {
            List<string> parametri = new List<string>();
            parametri.Add(txtCheckMinutes.Text);
            ResponseMessage responseMessage = new ResponseMessage();
            responseMessage = presenterConsole.PerformActionTabProduct("READCHECK", parametri);
            if (responseMessage != null && responseMessage.Status < 0 && responseMessage.message != null && responseMessage.message.Count > 0)
            {
                string text = string.Empty;
                foreach ( string t in responseMessage.message)
                {
                    text += t + Environment.NewLine;
                }
                MessageBox.Show(this,  text, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else if (responseMessage != null && responseMessage.message != null && responseMessage.message.Count > 0)
            {
                txtCheckMinutes.Text = responseMessage.message[0];
            }

            txtCheckMinutesOri = txtCheckMinutes.Text;

        }

        private string[] ToListViewItem(DUSDownload download)
        {
            string[] row = { download.ProductDescription, download.ProductCode, download.ProductDownloadPath};

            return row;
        }

        /// <summary>
        /// Needs at least one selected row and a confirmation whose default is No. It then sends
        /// CLEAN with the product codes of the selected rows.
        /// </summary>
        private void cmdCleanDashare_Click(object sender, EventArgs e)
        {
            if ( dataGridView1.SelectedRows.Count > 0 )
            {
                if (MessageBox.Show(this, "Confermi l'operazione", "", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    ResponseMessage responseMessage = new ResponseMessage();
                    List<string> parametri = new List<string>();
                    foreach (DataGridViewRow row in dataGridView1.SelectedRows)
                    {
                        parametri.Add(Convert.ToString(row.Cells["Codice"].Value));
                    }
                    responseMessage = presenterConsole.PerformActionTabProduct("CLEAN", parametri);
                    // A negative status with at least one message shows all messages, one per
                    // line, as an error. Any other response, including null, reports success.
                    if (responseMessage != null && responseMessage.Status < 0 && responseMessage.message != null && responseMessage.message.Count > 0)
                    {
                        string text = string.Empty;
                        foreach (string t in responseMessage.message)
                        {
                            text += t + Environment.NewLine;
                        }
                        MessageBox.Show(this, text, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        MessageBox.Show(this, "Operazione eseguita correttamente", "");
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same flow as the clean command, but sends DOWNLOAD for the selected
        /// products.
        /// </summary>
        private void cmdDownload_Click(object sender, EventArgs e)
        {
            if (dataGridView1.SelectedRows.Count > 0)
            {
                if (MessageBox.Show(this, "Confermi l'operazione", "", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    ResponseMessage responseMessage = new ResponseMessage();
                    List<string> parametri = new List<string>();
                    foreach (DataGridViewRow row in dataGridView1.SelectedRows)
                    {
                        parametri.Add(Convert.ToString(row.Cells["Codice"].Value));
                    }
                    responseMessage = presenterConsole.PerformActionTabProduct("DOWNLOAD", parametri);
                    if (responseMessage != null && responseMessage.Status < 0 && responseMessage.message != null && responseMessage.message.Count > 0)
                    {
                        string text = string.Empty;
                        foreach (string t in responseMessage.message)
                        {
                            text += t + Environment.NewLine;
                        }
                        MessageBox.Show(this, text, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        MessageBox.Show(this, "Operazione eseguita correttamente", "");
                    }
                }
            }
        }

        private void dataGridView1_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            // Column 3 is the automatic-requests checkbox; header clicks, with row index -1, are
            // ignored.
            if (e.ColumnIndex == 3 && e.RowIndex >= 0)
            {
                MessageBoxIcon messageBoxIcon = MessageBoxIcon.Question;
                ResponseMessage responseMessage = new ResponseMessage();
                string messageText = "Disabilitando le richieste automatiche, gli aggiornamenti dovranno essere richiesti solo dal prodotto mediante la funzione “Verifica aggiornamenti…”";
                // The edited value is read as the state before this click. False leads to the
                // plain confirmation and the AUTOREQUESTTRUE command; true leads to the warning
                // text and AUTOREQUESTFALSE.
                if (Convert.ToBoolean(dataGridView1.Rows[e.RowIndex].Cells["Abilitato"].EditedFormattedValue) == false)
                {
                    
                    messageText = "Confermi l'operazione?";
                }
                else
                {
                    messageText = "Disabilitando le richieste automatiche, gli aggiornamenti dovranno essere richiesti solo dal prodotto mediante la funzione “Verifica aggiornamenti…”" + Environment.NewLine;
                    messageText += Environment.NewLine ;
                    messageText += "Confermi l'operazione?";
                    messageBoxIcon = MessageBoxIcon.Warning;
                }
                if ( MessageBox.Show(this, messageText, "", MessageBoxButtons.YesNo, messageBoxIcon, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    string productCode = Convert.ToString(dataGridView1.Rows[e.RowIndex].Cells["Codice"].Value);
                    bool oldAbilitato = Convert.ToBoolean(dataGridView1.Rows[e.RowIndex].Cells["Abilitato"].Value);
                    bool newAbilitato = Convert.ToBoolean(dataGridView1.Rows[e.RowIndex].Cells["Abilitato"].EditedFormattedValue);

                    List<string> parametri = new List<string>();
                    parametri.Add(productCode);
                    if (newAbilitato == false)
                    {
                        responseMessage = presenterConsole.PerformActionTabProduct("AUTOREQUESTTRUE", parametri);
                    }
                    else
                    {
                        responseMessage = presenterConsole.PerformActionTabProduct("AUTOREQUESTFALSE", parametri);
                    }
                    if (responseMessage != null && responseMessage.Status < 0 && responseMessage.message != null && responseMessage.message.Count > 0)
                    {
                        string text = string.Empty;
                        foreach (string t in responseMessage.message)
                        {
                            text += t + Environment.NewLine;
                        }
                        MessageBox.Show(this, text, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                // Reloads from the database whether or not the user confirmed, so the grid shows
                // the stored setting rather than the clicked checkbox.
                RefreshListView(this.versionPSConsoleSharePathFull, this.serviceNameShort);
            }
        }

        /// <summary>
        /// Checks the entry when focus leaves the box. A non-number, or a value outside 30 to 180,
        /// shows a message and restores the last accepted text; for example, 25 or "abc" revert to
        /// txtCheckMinutesOri, while 90 stays.
        /// </summary>
        private void txtCheckMinutes_Leave(object sender, EventArgs e)
        {
            int number;
            if (int.TryParse(txtCheckMinutes.Text, out number))
            {
                if (number < 30 || number > 180)
                {
                    MessageBox.Show(this, "Inserire un valore numerico compreso tra 30 e 180", "Aggiornameto ogni '");
                    txtCheckMinutes.Text = txtCheckMinutesOri;
                }
            }
            else
            {
                MessageBox.Show(this, "Inserire un valore numerico", "Aggiornameto ogni '");
                txtCheckMinutes.Text = txtCheckMinutesOri;
            }
        }

        /// <summary>
        /// Validates the same way as on leaving the box, and sends SAVECHECK only for a whole
        /// number from 30 to 180.
        /// </summary>
        private void cmdSaveCheck_Click(object sender, EventArgs e)
        {
            bool ok = true;
            int number;
            if (int.TryParse(txtCheckMinutes.Text, out number))
            {
                if (number < 30 || number > 180)
                {
                    MessageBox.Show(this, "Inserire un valore numerico compreso tra 30 e 180", "Aggiornameto ogni '");
                    txtCheckMinutes.Text = txtCheckMinutesOri;
                    ok = false;
                }
            }
            else
            {
                MessageBox.Show(this, "Inserire un valore numerico", "Aggiornameto ogni '");
                txtCheckMinutes.Text = txtCheckMinutesOri;
                ok = false;
            }

            if (ok)
            {
                List<string> parametri = new List<string>();
                parametri.Add(txtCheckMinutes.Text);
                ResponseMessage responseMessage = new ResponseMessage();
                responseMessage = presenterConsole.PerformActionTabProduct("SAVECHECK", parametri);
                if (responseMessage != null && responseMessage.Status < 0 && responseMessage.message != null && responseMessage.message.Count > 0)
                {
                    string text = string.Empty;
                    foreach (string t in responseMessage.message)
                    {
                        text += t + Environment.NewLine;
                    }
                    MessageBox.Show(this, text, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(this, "Operazione eseguita correttamente", "");
                }
            }
        }
    }
}
