/*
 * Shows a list of Download objects in a read-only grid and sends job commands for the selected
 * rows to a console presenter. Assigning Downloads refills a BindingList that reaches the grid
 * through a BindingSource, and the grid's columns are built by hand before that binding is
 * attached. The play, pause and delete buttons ask for confirmation, collect the GuidJob value of
 * each selected row and pass an action word with those Guids to PerformActionJob. The proxy button
 * opens a dialog preloaded with the presenter's service proxy settings, then tests or saves them
 * depending on the operation the dialog reports. PresenterConsole and Utils must be assigned
 * before any button is clicked, because the handlers use them directly.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using RENVITIX.Common.Model;
using RENVITIX.Common;
using System.ComponentModel;
using RENVITIX.Common.Utils;
using RENVITIX.Common.Presenter;
using System.IO;

namespace DUSConsole.View
{
    public partial class ucDownloads : UserControl
    {
        /// <summary>
        /// Inner list that UpdateTabModulesInfo clears and refills; the grid never binds to it
        /// directly.
        /// </summary>
        private BindingList<Download> RowsGridModulesInfo;
        /// <summary>
        /// Wraps the inner list rather than copying it, so rows added to RowsGridModulesInfo are
        /// visible here without a second copy.
        /// </summary>
        private BindingList<Download> ViewGridModulesInfo;

        /// <summary>
        /// Sits between the wrapping list and the grid; its Position follows the grid's current
        /// row.
        /// </summary>
        private BindingSource BindingSourceModulesInfo = new BindingSource();

        /// <summary>
        /// Last list assigned through Downloads; the grid is rebuilt from it on every refresh.
        /// </summary>
        private List<Download> downloads;
        /// <summary>
        /// Records the key passed to the most recent UpdateTabModulesInfo call.
        /// </summary>
        private KeySearch keyNodeLast;

        /// <summary>
        /// Used only for debug output in the proxy dialog flow.
        /// </summary>
        private RENVITIX.Common.Utils.Console utils;

        /// <summary>
        /// Receives every job and proxy command issued from this control.
        /// </summary>
        private RENVITIX.Common.Presenter.Console presenterConsole;

        /// <summary>
        /// Only stored and returned here.
        /// </summary>
        private string dusDAShareFullName;

        /// <summary>
        /// Assegnazione e recupero delle informazioni da visualizzare
        /// </summary>
        public List<Download> Downloads
        {
            get { return downloads; }
            // Each assignment immediately rebuilds the grid with a null key; assigning null leaves
            // the rows already shown in place.
            set
            {
                downloads = value;
                UpdateTabModulesInfo(null);
            }
        }

        public RENVITIX.Common.Utils.Console Utils
        {
            get { return utils; }
            set { utils = value; }
        }

        public RENVITIX.Common.Presenter.Console PresenterConsole
        {
            get { return presenterConsole; }
            set { presenterConsole = value; }
        }

        public string DusDAShareFullName
        {
            get { return dusDAShareFullName; }
            set { dusDAShareFullName = value; }
        }

        /// <summary>
        /// Order matters: the designer code must create the grid first, and the columns must exist
        /// before the DataSource is set so binding does not generate its own.
        /// </summary>
        public ucDownloads()
        {
            InitializeComponent();

            SetupDataGridModules();

            SetupDataGridModulesBinding();
        }

        private void SetupDataGridModules()
        {
            // Without this, binding would add one column for every public property of Download on
            // top of the columns defined below.
            this.dataGridViewModules.AutoGenerateColumns = false;

            // Descrizione prodotto
            DataGridViewTextBoxColumn productDescription = new DataGridViewTextBoxColumn();
            productDescription.Name = "ProductDescription";
            // Each DataPropertyName must match a Download property name exactly, or the column
            // stays empty.
            productDescription.DataPropertyName = "ProductDescription";
            productDescription.HeaderText = "Prodotto";
            productDescription.Visible = true;
            productDescription.Frozen = false;
            // Nome sezione
            DataGridViewTextBoxColumn sectionName = new DataGridViewTextBoxColumn();
            sectionName.Name = "SectionName";
            sectionName.DataPropertyName = "SectionName";
            sectionName.HeaderText = "SectionName";
            sectionName.Visible = true;
            sectionName.Frozen = false;
            // Description
            DataGridViewTextBoxColumn description = new DataGridViewTextBoxColumn();
            description.Name = "Description";
            description.DataPropertyName = "Description";
            description.HeaderText = "Description";
            description.Visible = true;
            // Release date
            DataGridViewTextBoxColumn releaseDate = new DataGridViewTextBoxColumn();
            releaseDate.Name = "ReleaseDate";
            releaseDate.DataPropertyName = "ReleaseDate";
            releaseDate.HeaderText = "Date";
            // Hidden columns still hold their values, so code can read them from the row cells.
            releaseDate.Visible = false;
            // Size
            DataGridViewTextBoxColumn size = new DataGridViewTextBoxColumn();
            size.Name = "FileSize";
            size.DataPropertyName = "FileSize";
            size.HeaderText = "FileSize";
            size.Visible = false;
            // Path e nome file
            DataGridViewTextBoxColumn localPath = new DataGridViewTextBoxColumn();
            localPath.Name = "FileLocalPath";
            localPath.DataPropertyName = "FileLocalPath";
            localPath.HeaderText = "Nome file";
            localPath.Visible = true;
            // Path e nome file in remoto
            DataGridViewTextBoxColumn remotePath = new DataGridViewTextBoxColumn();
            remotePath.Name = "FileRemotePath";
            remotePath.DataPropertyName = "FileRemotePath";
            remotePath.HeaderText = "FileRemotePath";
            remotePath.Visible = false;
            // Bytes totali
            DataGridViewTextBoxColumn completedBytes = new DataGridViewTextBoxColumn();
            completedBytes.Name = "CompletedBytes";
            completedBytes.DataPropertyName = "CompletedBytes";
            completedBytes.HeaderText = "Bytes totali";
            completedBytes.Visible = true;
            DataGridViewTextBoxColumn transferedBytes = new DataGridViewTextBoxColumn();
            transferedBytes.Name = "TransferedBytes";
            transferedBytes.DataPropertyName = "TransferedBytes";
            transferedBytes.HeaderText = "Bytes trasferiti";
            transferedBytes.Visible = true;
            // Stato
            DataGridViewTextBoxColumn state = new DataGridViewTextBoxColumn();
            state.Name = "State";
            state.DataPropertyName = "State";
            state.HeaderText = "Stato";
            state.Visible = true;
            // Stato
            DataGridViewTextBoxColumn statusMessage = new DataGridViewTextBoxColumn();
            statusMessage.Name = "StatusMessage";
            statusMessage.DataPropertyName = "StatusMessage";
            statusMessage.HeaderText = "Stato";
            statusMessage.Visible = false;
            // In esecuzione
            DataGridViewTextBoxColumn isWorking = new DataGridViewTextBoxColumn();
            isWorking.Name = "IsWorking";
            isWorking.DataPropertyName = "IsWorking";
            isWorking.HeaderText = "IsWorking";
            isWorking.Visible = false;
            // progress
            DataGridViewProgressColumn progress = new DataGridViewProgressColumn();
            progress.Name = "Progress";
            progress.DataPropertyName = "Progress";
            progress.HeaderText = " ";
            progress.Visible = true;
            // The only column given an explicit width.
            progress.Width = 300;
            // GUID
            DataGridViewTextBoxColumn guidJob = new DataGridViewTextBoxColumn();
            // GetSelected looks this column up by its Name, so renaming it breaks every job
            // command.
            guidJob.Name = "GuidJob";
            guidJob.DataPropertyName = "GuidJob";
            guidJob.HeaderText = "Guid";
            guidJob.Visible = true;

            // aggiunta delle colonne alla griglia
            this.dataGridViewModules.Columns.Add(productDescription);
            this.dataGridViewModules.Columns.Add(sectionName);
            this.dataGridViewModules.Columns.Add(description);
            this.dataGridViewModules.Columns.Add(releaseDate);
            this.dataGridViewModules.Columns.Add(size);
            this.dataGridViewModules.Columns.Add(localPath);
            this.dataGridViewModules.Columns.Add(transferedBytes);
            this.dataGridViewModules.Columns.Add(completedBytes);
            this.dataGridViewModules.Columns.Add(progress);
            this.dataGridViewModules.Columns.Add(remotePath);
            this.dataGridViewModules.Columns.Add(state);
            this.dataGridViewModules.Columns.Add(statusMessage);
            this.dataGridViewModules.Columns.Add(isWorking);
            this.dataGridViewModules.Columns.Add(guidJob);            
        }        

        private void SetupDataGridModulesBinding()
        {
            // setup della griglia per eseguire il binding
            RowsGridModulesInfo = new BindingList<Download>();
            // Because this list wraps the inner one, additions made straight to the inner list
            // raise no change events here; the reset in UpdateTabModulesInfo makes up for that.
            ViewGridModulesInfo = new BindingList<Download>(RowsGridModulesInfo);
            BindingSourceModulesInfo.DataSource = ViewGridModulesInfo;
            this.dataGridViewModules.DataSource = BindingSourceModulesInfo;

            // evento generato al cambio di selezione sulla griglia
            BindingSourceModulesInfo.PositionChanged += new EventHandler(BindingSourceModulesInfo_PositionChanged);
        }

        private void BindingSourceModulesInfo_PositionChanged(object sender, EventArgs e)
        {
            PlatformID _platformID = Environment.OSVersion.Platform;

            int rowIndex = BindingSourceModulesInfo.Position;
        }

        /// <summary>
        /// Rebuilds the grid rows from the stored downloads, adding the same Download instances
        /// rather than copies. When no list has been assigned it returns before clearing, so the
        /// previous rows stay on screen.
        /// </summary>
        public void UpdateTabModulesInfo(KeySearch keyNode)
        {
            if (downloads == null)
                return;

            // Clearing first keeps repeated refreshes from stacking duplicate rows.
            RowsGridModulesInfo.Clear();

            if (RowsGridModulesInfo != null)
            {
                foreach (Download download in downloads)
                {
                    try
                    {
                        RowsGridModulesInfo.Add(download);
                    }
                    catch
                    {
                        // An item whose Add throws is skipped, and the remaining items are still
                        // loaded.
                        continue;
                    }
                }
            }

            keyNodeLast = keyNode;

            // Forces the grid to reread the whole list, since the individual additions above
            // raised no notifications through the wrapping list.
            BindingSourceModulesInfo.ResetBindings(false);

            // Runs the selection handler directly, as if the current row had changed after the
            // reset.
            BindingSourceModulesInfo_PositionChanged(new object(), new EventArgs());
        }

        private void cmdPlay_Click(object sender, EventArgs e)
        {
            // No is the default button, so pressing Enter does not resume jobs by accident.
            if (MessageBox.Show(this, "Confermi l'operazione", "", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {                
                // With no rows selected, an empty Guid list is passed to the presenter.
                presenterConsole.PerformActionJob("RESUME", GetSelected());
            }
        }

        /// <summary>
        /// Builds a Guid from the text of each selected row's GuidJob cell, in SelectedRows order
        /// rather than display order. A null cell value throws at ToString, and text that is not in
        /// a Guid format makes the Guid constructor throw.
        /// </summary>
        private List<Guid> GetSelected()
        {
            List<Guid> jobs = new List<Guid>();

            foreach (DataGridViewRow dataGridViewRow in dataGridViewModules.SelectedRows)
            {
                jobs.Add(new Guid(dataGridViewRow.Cells["GuidJob"].Value.ToString()));
            }

            return jobs;
        }

        private void cmdPause_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, "Confermi l'operazione", "", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                // Same confirmation flow as resume, sending SUSPEND for the selected jobs.
                presenterConsole.PerformActionJob("SUSPEND", GetSelected());
            }
        }

        private void cmdDelete_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, "Confermi l'operazione", "", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                // Same confirmation flow, sending CANCEL for the selected jobs.
                presenterConsole.PerformActionJob("CANCEL", GetSelected());
            }
        }

        private void toolStripSplitButton1_ButtonClick(object sender, EventArgs e)
        {
           
        }

        private void cmdCheckDownload_Click(object sender, EventArgs e)
        {
          
        }

        /// <summary>
        /// Definizione delle impostazioni proxy
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cmdProxy_Click(object sender, EventArgs e)
        {
            // A null message and displayMessage true, so the results of a test or save are shown
            // to the user.
            LoadFormProxyTwin(null, true);
        }

        /// <summary>
        /// Returns the result the dialog closed with. Only OK leads to a test or a save; any other
        /// result just returns.
        /// </summary>
        private DialogResult LoadFormProxyTwin(string message, bool displayMessage)
        {
            DialogResult result = DialogResult.Cancel;

            using (FormProxyTwin f = new FormProxyTwin(message))
            {
                // Index 1 is read below, so the presenter must return at least two entries or this
                // throws.
                ProxySetup[] proxies = presenterConsole.getProxies();

                // recupero delle impostazioni sul service
                f.ProxySetupInfoService = proxies[1];

                // rilascio della variabile
                proxies = null;

                // Modal and owned by this control, so the user cannot interact with the grid until
                // the dialog closes.
                result = f.ShowDialog(this);

                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    ResponseMessage responseMessage = null;
                    // Operation type 1 runs a test and 0 saves; any other value does nothing, even
                    // though the dialog returned OK.
                    if (f.OperationType == 1)
                    {
                        utils.DebugWrite(string.Format("Test delle impostazioni proxy del servizio."));
                        responseMessage = null;
                        // TestProxy takes no argument, so the values edited in the dialog are not
                        // part of the test call.
                        responseMessage = presenterConsole.TestProxy();
                        if (displayMessage) MessageResponseMessage(responseMessage);
                    }

                    if (f.OperationType == 0)
                    {
                        utils.DebugWrite(string.Format("Salvataggio delle impostazioni proxy del servizio."));
                        responseMessage = null;
                        // Sends the dialog's edited service settings to the presenter to be
                        // stored.
                        responseMessage = presenterConsole.SetProxy(f.ProxySetupInfoService);

                        // Logged after SetProxy returns, so the log shows the values that were
                        // sent.
                        utils.DebugWrite(string.Format("ProxySet Service : {0}", f.ProxySetupInfoService.ProxySet));
                        utils.DebugWrite(string.Format("ProxyAddress Service  : {0}", f.ProxySetupInfoService.ProxyAddress));
                        utils.DebugWrite(string.Format("ProxyPort Service  : {0}", f.ProxySetupInfoService.ProxyPort));
                        utils.DebugWrite(string.Format("ProxyDomain Service  : {0}", f.ProxySetupInfoService.ProxyDomain));
                        utils.DebugWrite(string.Format("ProxyUser Service  : {0}", f.ProxySetupInfoService.ProxyUser));

                        if (displayMessage) MessageResponseMessage(responseMessage);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Visualizza le informazioni restituite dai servizi
        /// </summary>
        /// <param name="responseMessage"></param>
        private void MessageResponseMessage(ResponseMessage responseMessage)
        {
            // Joins every returned message line into one text, each followed by a line break.
            StringBuilder msg = new StringBuilder();
            foreach (string message in responseMessage.message)
            {
                msg.AppendLine(message);
            }

            // A Status of zero or more shows an information icon; a negative Status such as -1
            // shows an error icon with the same text.
            if (responseMessage.Status >= 0)
                MessageBox.Show(this, msg.ToString(), string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            else
                MessageBox.Show(this, msg.ToString(), string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
