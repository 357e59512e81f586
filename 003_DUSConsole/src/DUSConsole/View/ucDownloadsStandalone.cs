/*
 * Lists download jobs in a read-only grid and forwards job and proxy commands to a presenter.
 * Assigning Downloads rebuilds the rows through UpdateTabModulesInfo, which adds each Download to
 * RowsGridModulesInfo. That list is wrapped by ViewGridModulesInfo, which feeds
 * BindingSourceModulesInfo and then the grid. The resume, pause and cancel handlers collect the
 * Guid of every selected row and send it with an action name to PresenterConsole. The proxy
 * handler runs a proxy dialog whose settings are tested or saved through the same presenter.
 * PresenterConsole and Utils must be set by the owner before those handlers run, since the control
 * never creates them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using RENVITIX.Common;
using RENVITIX.Common.Model;
using RENVITIX.Common.Utils;
using System.Net.NetworkInformation;
using System.ServiceProcess;

namespace DUSConsole.View
{
    public partial class ucDownloadsStandalone : UserControl
    {


        /// <summary>
        /// Holds the actual rows; only UpdateTabModulesInfo clears and fills it.
        /// </summary>
        private BindingList< Download> RowsGridModulesInfo;
        /// <summary>
        /// Wraps RowsGridModulesInfo and is what the binding source hands to the grid.
        /// </summary>
        private BindingList< Download> ViewGridModulesInfo;
        private BindingSource BindingSourceModulesInfo = new BindingSource();
        /// <summary>
        /// Source list given by the owner; while it is null, no rows are built.
        /// </summary>
        private List<Download> downloads;
        /// <summary>
        /// Key from the last UpdateTabModulesInfo call; it is null after a rebuild started by the
        /// Downloads setter.
        /// </summary>
        private KeySearch keyNodeLast;
        private RENVITIX.Common.Utils.Console utils;
        private RENVITIX.Common.Presenter.Console presenterConsole;

        private string dusDAShareFullName;




        public List<RENVITIX.Common.Model.Download> Downloads
        {
            get
            {
                return downloads;
            }
            set
            {
                downloads = value;

                // Assigning the list repopulates the grid at once; assigning null returns early
                // and leaves the previous rows on screen.
                UpdateTabModulesInfo(null);


            }
        }

        public RENVITIX.Common.Utils.Console Utils
        {
            get
            {
                return utils;
            }
            set
            {
                utils = value;
            }
        }

        public RENVITIX.Common.Presenter.Console PresenterConsole
        {
            get
            {
                return presenterConsole;
            }
            set
            {
                presenterConsole = value;
            }
        }

        public string DusDAShareFullName
        {
            get
            {
                return dusDAShareFullName;
            }
            set
            {
                dusDAShareFullName = value;
            }
        }

        public ucDownloadsStandalone()
        {
            InitializeComponent();
            // Runs before binding because it turns AutoGenerateColumns off; with the data source
            // set first, the grid would generate a column for each public Download property.
            SetupDataGridModules();
            SetupDataGridModulesBinding();
        }

        private void SetupDataGridModules()
        {
            // With generation off, only the columns declared below appear, and each one fills only
            // if its DataPropertyName matches a Download property.
            this.dataGridViewModules.AutoGenerateColumns = false;

            DataGridViewTextBoxColumn columnProduct = new DataGridViewTextBoxColumn();
            columnProduct.Name = "Product";
            columnProduct.DataPropertyName = "Product";
            columnProduct.HeaderText = "Product";
            columnProduct.Visible = false;
            columnProduct.Frozen = false;

            DataGridViewTextBoxColumn columnRelease = new DataGridViewTextBoxColumn();
            columnRelease.Name = "Release";
            columnRelease.DataPropertyName = "Release";
            columnRelease.HeaderText = "Release";
            columnRelease.Visible = false;


            DataGridViewTextBoxColumn columnReleaseDate = new DataGridViewTextBoxColumn();
            columnReleaseDate.Name = "ReleaseDate";
            columnReleaseDate.DataPropertyName = "ReleaseDate";
            columnReleaseDate.HeaderText = "Date";
            columnReleaseDate.Visible = false;


            DataGridViewTextBoxColumn columnFileSize = new DataGridViewTextBoxColumn();
            columnFileSize.Name = "FileSize";
            columnFileSize.DataPropertyName = "FileSize";
            columnFileSize.HeaderText = "FileSize";
            columnFileSize.Visible = false;

            DataGridViewTextBoxColumn columnFileLocalPath = new DataGridViewTextBoxColumn();
            columnFileLocalPath.Name = "FileLocalPath";
            columnFileLocalPath.DataPropertyName = "FileLocalPath";
            columnFileLocalPath.HeaderText = "Nome file";
            columnFileLocalPath.Visible = true;



            DataGridViewTextBoxColumn columnFileRemotePath = new DataGridViewTextBoxColumn();
            columnFileRemotePath.Name = "FileRemotePath";
            columnFileRemotePath.DataPropertyName = "FileRemotePath";
            columnFileRemotePath.HeaderText = "FileRemotePath";
            columnFileRemotePath.Visible = false;


            DataGridViewTextBoxColumn columnCompletedBytes =
              new DataGridViewTextBoxColumn();

            columnCompletedBytes.Name = "CompletedBytes";
            columnCompletedBytes.DataPropertyName = "CompletedBytes";
            columnCompletedBytes.HeaderText = "Bytes totali";
            columnCompletedBytes.Visible = true;


            DataGridViewTextBoxColumn columnTransferedBytes =
              new DataGridViewTextBoxColumn();

            columnTransferedBytes.Name = "TransferedBytes";
            columnTransferedBytes.DataPropertyName = "TransferedBytes";
            columnTransferedBytes.HeaderText = "Bytes trasferiti";
            columnTransferedBytes.Visible = true;
                        



            // State is the visible status column; StatusMessage below shares the header Stato but
            // stays hidden.
            DataGridViewTextBoxColumn columnState = new DataGridViewTextBoxColumn();
            columnState.Name = "State";
            columnState.DataPropertyName = "State";
            columnState.HeaderText = "Stato";
            columnState.Visible = true;

            DataGridViewTextBoxColumn columnStatusMessage = new DataGridViewTextBoxColumn();
            columnStatusMessage.Name = "StatusMessage";
            columnStatusMessage.DataPropertyName = "StatusMessage";
            columnStatusMessage.HeaderText = "Stato";
            columnStatusMessage.Visible = false;

            DataGridViewTextBoxColumn columnIsWorking = new DataGridViewTextBoxColumn();
            columnIsWorking.Name = "IsWorking";
            columnIsWorking.DataPropertyName = "IsWorking";
            columnIsWorking.HeaderText = "IsWorking";
            columnIsWorking.Visible = false;


            DataGridViewProgressColumn columnProgress = new DataGridViewProgressColumn();
            columnProgress.Name = "Progress";
            columnProgress.DataPropertyName = "Progress";
            columnProgress.HeaderText = " ";
            columnProgress.Visible = true;
            columnProgress.Width = 300;

            DataGridViewTextBoxColumn columnGuidJob = new DataGridViewTextBoxColumn();
            columnGuidJob.Name = "GuidJob";
            columnGuidJob.DataPropertyName = "GuidJob";
            columnGuidJob.HeaderText = "Guid";
            // GetSelected reads this column by the name GuidJob, so the column must stay in the
            // grid.
            columnGuidJob.Visible = true;





            // The add order sets the display order: GuidJob first, then the hidden product fields,
            // file name, transferred and total bytes, progress, and the state columns last.
            this.dataGridViewModules.Columns.Add(columnGuidJob);
            this.dataGridViewModules.Columns.Add(columnProduct);
            this.dataGridViewModules.Columns.Add(columnRelease);
            this.dataGridViewModules.Columns.Add(columnReleaseDate);
            this.dataGridViewModules.Columns.Add(columnFileSize);
            this.dataGridViewModules.Columns.Add(columnFileLocalPath);
            this.dataGridViewModules.Columns.Add(columnTransferedBytes);
            this.dataGridViewModules.Columns.Add(columnCompletedBytes);
            this.dataGridViewModules.Columns.Add(columnProgress);
            this.dataGridViewModules.Columns.Add(columnFileRemotePath);
            this.dataGridViewModules.Columns.Add(columnState);
            this.dataGridViewModules.Columns.Add(columnStatusMessage);
            this.dataGridViewModules.Columns.Add(columnIsWorking);
            

            
        }

        private void SetupDataGridModulesBinding()
        {

            RowsGridModulesInfo = new BindingList< Download>();
            // The view list wraps the row list rather than copying it, so rebuilding
            // RowsGridModulesInfo changes what the grid shows once the bindings are reset.
            ViewGridModulesInfo = new BindingList< Download>(RowsGridModulesInfo);
            BindingSourceModulesInfo.DataSource = ViewGridModulesInfo;
            dataGridViewModules.DataSource = BindingSourceModulesInfo;

            // UpdateTabModulesInfo also calls this handler directly after each rebuild.
            BindingSourceModulesInfo.PositionChanged +=
                new EventHandler(BindingSourceModulesInfo_PositionChanged);

        }


        void  BindingSourceModulesInfo_PositionChanged(object sender, EventArgs e)
        {
        }
 

        /// <summary>
        /// Rebuilds the grid rows from downloads and remembers keyNode; a null downloads list
        /// leaves the grid untouched.
        /// </summary>
        public void UpdateTabModulesInfo( KeySearch keyNode)
        {
            if (this.downloads == null)
            {
                return;
            }



            // Existing rows are dropped first, so repeated calls replace rows instead of appending
            // them: two calls with three downloads still leave three rows.
            RowsGridModulesInfo.Clear();


            if (RowsGridModulesInfo != null)
            {
                foreach (Download module in this.downloads)
                {
                    // If an Add throws, that download is skipped and the loop goes on with the
                    // next one.
                    try
                    {
                        RowsGridModulesInfo.Add(module);
                    }
                    catch { }

                }


            }

            this.keyNodeLast = keyNode;

            // The rows were changed through the inner list, so the grid is told to reread them.
            // False means the schema did not change, so the declared columns are kept.
            this.BindingSourceModulesInfo.ResetBindings(false);
            BindingSourceModulesInfo_PositionChanged(new object(), new EventArgs());
        }

        /// <summary>
        /// Asks for confirmation with No as the default button, so pressing Enter cancels. On Yes
        /// it sends RESUME with the Guids of the selected jobs.
        /// </summary>
        private void cmdPlay_Click(object sender, EventArgs e)
        {
            DialogResult confirm = MessageBox.Show(this, "Confermi l'operazione", "", MessageBoxButtons.YesNo, MessageBoxIcon.Question
                       , MessageBoxDefaultButton.Button2);
            if (confirm == DialogResult.Yes)
            {
                presenterConsole.PerformActionJob( "RESUME", GetSelected());
            }
        }

        /// <summary>
        /// Builds one Guid for each selected row from the text of its GuidJob cell. An empty
        /// selection gives an empty list, and a cell whose text is not a Guid makes the Guid
        /// constructor throw.
        /// </summary>
        private List<Guid> GetSelected()
        {
            List<Guid> toReturn = new List<Guid>();

            foreach (DataGridViewRow row in dataGridViewModules.SelectedRows)
            {
                toReturn.Add(new Guid(row.Cells["GuidJob"].Value.ToString()));
            }

            return toReturn;
        }

        /// <summary>
        /// Same confirmation flow as cmdPlay_Click, but sends SUSPEND.
        /// </summary>
        private void cmdPause_Click(object sender, EventArgs e)
        {
            DialogResult confirm = MessageBox.Show(this, "Confermi l'operazione", "", MessageBoxButtons.YesNo, MessageBoxIcon.Question
                       , MessageBoxDefaultButton.Button2);
            if (confirm == DialogResult.Yes)
            {
                presenterConsole.PerformActionJob("SUSPEND", GetSelected());
            }
        }

        /// <summary>
        /// Same confirmation flow, but sends CANCEL for every selected job.
        /// </summary>
        private void cmdDelete_Click(object sender, EventArgs e)
        {
            DialogResult confirm = MessageBox.Show(this, "Confermi l'operazione", "", MessageBoxButtons.YesNo, MessageBoxIcon.Question
                       , MessageBoxDefaultButton.Button2);
            if (confirm == DialogResult.Yes)
            {
                presenterConsole.PerformActionJob("CANCEL", GetSelected());
            }
        }

        private void toolStripSplitButton1_ButtonClick(object sender, EventArgs e)
        {

        }

        private void cmdCheckDownload_Click(object sender, EventArgs e)
        {

        }
        private void cmdProxy_Click(object sender, EventArgs e)
        {
            LoadFormProxyTwin(null, true);
        }

        /// <summary>
        /// Shows the proxy dialog preloaded with the service proxy settings. On OK it tests or
        /// saves them through the presenter, depending on OperationType, and it returns the dialog
        /// result so a caller can tell a cancel from a confirmed action. With displayMessage false
        /// the test or save still runs, but its response is not shown.
        /// </summary>
        private DialogResult LoadFormProxyTwin(string message, bool displayMessage)
        {
            DialogResult result = System.Windows.Forms.DialogResult.Cancel;
            using (FormProxyTwin frmpp = new FormProxyTwin(message))
            {
                RENVITIX.Common.Model.ProxySetup[] proxySetupInfo = presenterConsole.getProxies();

                // Element 1 of the returned array is the entry edited and saved as the service
                // proxy, so getProxies must return at least two entries.
                frmpp.ProxySetupInfoService = proxySetupInfo[1];

                string aa = frmpp.ProxySetupInfoService.ProxySet.ToString();
                proxySetupInfo = null;

                result = frmpp.ShowDialog(this);


                if (result == DialogResult.OK)
                {

                    // OperationType 1 tests and 0 saves; any other value does neither, even when
                    // the dialog returns OK.
                    if (frmpp.OperationType == 1) //test
                    {
                        utils.DebugWrite(string.Format("Test delle impostazioni proxy del servizio."));

                        RENVITIX.Common.ResponseMessage frm_responeseMessage = null;

                        frm_responeseMessage = null;
                        frm_responeseMessage = presenterConsole.TestProxy();

                        if (displayMessage)
                        {
                            MessageResponseMessage(frm_responeseMessage);
                        }
                    }
                    if (frmpp.OperationType == 0) //save
                    {
                        utils.DebugWrite(string.Format("Salvataggio delle impostazioni proxy del servizio."));

                        RENVITIX.Common.ResponseMessage frm_responeseMessage = null;

                        frm_responeseMessage = null;

                        // Sends the settings edited in the dialog back to the presenter, then logs
                        // them field by field.
                        frm_responeseMessage = presenterConsole.SetProxy(frmpp.ProxySetupInfoService);

                        utils.DebugWrite(string.Format("ProxySet Service : {0}", frmpp.ProxySetupInfoService.ProxySet));
                        utils.DebugWrite(string.Format("ProxyAddress Service  : {0}", frmpp.ProxySetupInfoService.ProxyAddress));
                        utils.DebugWrite(string.Format("ProxyPort Service  : {0}", frmpp.ProxySetupInfoService.ProxyPort));
                        utils.DebugWrite(string.Format("ProxyDomain Service  : {0}", frmpp.ProxySetupInfoService.ProxyDomain));
                        utils.DebugWrite(string.Format("ProxyUser Service  : {0}", frmpp.ProxySetupInfoService.ProxyUser));


                        if (displayMessage)
                        {
                            MessageResponseMessage(frm_responeseMessage);
                        }
                    }

                }
            }

            return result;
        }


        /// <summary>
        /// Joins every response line into one text, one line each, and picks the icon from Status:
        /// 0 or above shows Information, and a negative value such as -1 shows Error.
        /// </summary>
        private void MessageResponseMessage(RENVITIX.Common.ResponseMessage responseMessage)
        {
            StringBuilder sb = new StringBuilder();

            foreach (String message in responseMessage.message)
            {
                sb.AppendLine(message);
            }

            if (responseMessage.Status >= 0)
            {
                System.Windows.Forms.MessageBox.Show(this, sb.ToString(),
                   "",
                   MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                System.Windows.Forms.MessageBox.Show(this, sb.ToString(),
                   "",
                   MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

    }
    

}
