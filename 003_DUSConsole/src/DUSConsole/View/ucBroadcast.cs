/*
 * A WinForms user control that finds servers over UDP and lets the user pick one from a grid or
 * type one by hand. StartUnicast and StartMulticast create a datagram socket aimed at an address
 * or at the discovery group, send "<service>|CLIENT|EXTFIND" and post an asynchronous receive.
 * OnReceiveUDP then keeps re-posting receives and adds each new server found in matching replies
 * to the public SOLROTIAServers list, until Stop sets stopBroadcast and closes the socket. Display
 * copies that list, sorted by name, into the grid, hides dotted-address rows unless "Visualizza
 * IP" is checked, and preselects CurrentServer. Picking a row fills the manual fields, and saving
 * copies them into Address and Port before raising SOLROTIAToolStripItemClicked with "Save".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel;
using System.Data;
using RENVITIX.Common;

//broadcast/multicast
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace DUSConsole.View
{
    public class ucBroadcast : UserControl
    {

        #region Eventi

        /// <summary>
        /// Raised by the save button after Address and Port have been copied from the manual
        /// address and port fields.
        /// </summary>
        public event SOLROTIA_ToolStripItemClicked_Handler SOLROTIAToolStripItemClicked;
        protected virtual void OnSOLROTIAToolStripItemClicked(SOLROTIA_ToolStripItemClicked_EventArgs e)
        {
            // The delegate is invoked without a null check, so a handler must be attached before
            // the save button is used.
            SOLROTIAToolStripItemClicked(this, e);
        }

        // aggiunge messaggio elenco messaggi
        public event SOLROTIAMessageChangedHandler SOLROTIAMessageChanged;
        protected virtual void OnSOLROTIAMessageChanged(SOLROTIAMessageChangedEventArgs e)
        {
            SOLROTIAMessageChanged(this, e);
        }
        #endregion

        #region Variabili locali
        // funzionamento tabella
        private BindingList<SOLROTIAServer> RowsSocket;
        /// <summary>
        /// Wraps RowsSocket and is what the BindingSource exposes to the grid. Rows added through
        /// RowsSocket do not raise this wrapper's change events, which is why Display calls
        /// ResetBindings afterwards.
        /// </summary>
        private BindingList<SOLROTIAServer> ViewSocket;
        private BindingSource BindingSourceSocket = new BindingSource();
        /// <summary>
        /// Written by StartUnicast, StartMulticast and Stop, and read at the end of OnReceiveUDP to
        /// decide whether another receive is posted.
        /// </summary>
        private bool stopBroadcast = false;

        //socket connection req
        private Socket clientSocket;

        //dati tabella
        public List<SOLROTIAServer> SOLROTIAServers = new List<SOLROTIAServer>();
        // izializzazione udp client
        EndPoint epServer;
        /// <summary>
        /// Shared receive buffer. It is reallocated at 1024 bytes before every BeginReceiveFrom,
        /// and OnReceiveUDP decodes it after each completion.
        /// </summary>
        byte[] byteData;

        private delegate void AddAddRowToGridDelegate(SOLROTIAServer item);
        #endregion

        #region Variabili pubbliche
        public List<IPAddress> IPs;
        /// <summary>
        /// Compared case-insensitively with both the Name and Address cells in Display. A value
        /// containing a dot also switches checkBoxViewIP on.
        /// </summary>
        public string CurrentServer;
        private string address = null;
        private int port = 0;
        private string serviceNameShort = null;
        private int defaultBroadcastPort = 0;
        /// <summary>
        /// Parsed once, when the control is constructed. If DiscoveryAddress is not a valid IP
        /// address, IPAddress.Parse throws and construction fails.
        /// </summary>
        private IPAddress mcastAddress = IPAddress.Parse(new DUS.Plugin.Constants().DiscoveryAddress);
        #endregion

        #region Controlli
        private System.ComponentModel.IContainer components = null;
        private GroupBox groupBox1;
        private GroupBox groupBox2;
        private ToolStrip toolStrip1;
        private ToolStripButton cmdSaveServer;
        private DataGridView dgSocket;
        private Label label2;
        private TextBox textBoxAddress;
        private Label label1;
        private NumericUpDown textBoxPort;
        private ToolStripLabel toolStripLabel1;
        private ToolStripSeparator toolStripSeparator1;
        private CheckBox checkBoxViewIP;
        #endregion

        #region Costruttore/Distruttore
        public ucBroadcast()
        {
            InitializeComponent();

            // InitializeGrid runs before ServiceNameShort can be set, so the Name column header is
            // just "Server " with nothing after it. A null string concatenates as empty.
            InitializeGrid();
            // Columns must exist before binding, because AutoGenerateColumns is off and columns
            // are matched through DataPropertyName.
            BindingGrid();

            toolStripLabel1.Text = "";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion


        #region Proprietà
        public string Address
        {
            get { return this.address; }
            set { this.address = value; }
        }

        public int Port
        {
            get { return this.port; }
            set { this.port = value; }
        }

        [Browsable(false)]
        public string ServiceNameShort
        {
            get { return this.serviceNameShort; }
            // Only the label follows the new value. Assigning null stores null but leaves the
            // previous label text in place, and the grid header built in InitializeGrid is not
            // updated.
            set
            {
                this.serviceNameShort = value;
                if (serviceNameShort != null)
                {
                    this.label1.Text = String.Format("Server {0} (nome/indirizzo)", serviceNameShort);
                }
            }
        }

        /// <summary>
        /// Destination port for both unicast and multicast discovery requests. It is read when the
        /// endpoint is built, so it must be set before StartUnicast or StartMulticast.
        /// </summary>
        public int SOLROTIADefaultBroadcastPort
        {
            get { return this.defaultBroadcastPort; }
            set { this.defaultBroadcastPort = value; }
        }

        #endregion

        #region Funzioni pubbliche

        /// <summary>
        /// ServiceNameShort and SOLROTIADefaultBroadcastPort must be set first: the first goes into the
        /// request, the second picks the destination port.
        /// </summary>
        public void StartUnicast(IPAddress ip)
        {
            // The flag is cleared first so a receive loop started after an earlier Stop keeps
            // re-posting.
            stopBroadcast = false;
            InitializeUDPUnicast(ip);
            // For example, with ServiceNameShort "ABC" the datagram is "ABC|CLIENT|EXTFIND", and
            // only replies whose first field is "ABC" are accepted.
            SendUDP(serviceNameShort + "|CLIENT|EXTFIND");
        }

        /// <summary>
        /// Same request as StartUnicast, sent to the discovery group (setting DiscoveryAddress) on
        /// SOLROTIADefaultBroadcastPort.
        /// </summary>
        public void StartMulticast()
        {
            stopBroadcast = false;
            InitializeUDPMulticast();
            SendUDP(serviceNameShort + "|CLIENT|EXTFIND");
        }

        /// <summary>
        /// Sets the flag so a completing receive does not post another, then waits 500 ms on the
        /// caller's thread before closing. A receive still pending when the socket closes ends in
        /// an exception that OnReceiveUDP's catch swallows.
        /// </summary>
        public void Stop()
        {
            stopBroadcast = true;

            // per permetterefinire operazioni asincrone
            System.Threading.Thread.Sleep(500);

            if (clientSocket != null)
            {
                // SendTo and ReceiveFrom never call Connect, so for this datagram socket Connected
                // is normally false and only Close runs.
                if (clientSocket.Connected)
                    clientSocket.Shutdown(SocketShutdown.Both);
                clientSocket.Close();
                clientSocket = null;
            }

        }

        #endregion

        #region Funzioni locali

        #region Designer

        private void InitializeComponent()
        {
            DataGridViewCellStyle columnHeadersStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle defaultStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle rowHeadersStyle = new DataGridViewCellStyle();
            this.groupBox1 = new GroupBox();
            this.dgSocket = new DataGridView();
            this.groupBox2 = new GroupBox();
            this.textBoxPort = new NumericUpDown();
            this.label2 = new Label();
            this.textBoxAddress = new TextBox();
            this.label1 = new Label();
            this.toolStrip1 = new ToolStrip();
            this.cmdSaveServer = new ToolStripButton();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.toolStripLabel1 = new ToolStripLabel();
            this.checkBoxViewIP = new CheckBox();
            this.groupBox1.SuspendLayout();
            ((ISupportInitialize)(this.dgSocket)).BeginInit();
            this.groupBox2.SuspendLayout();
            ((ISupportInitialize)(this.textBoxPort)).BeginInit();
            this.toolStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.groupBox1.Controls.Add(this.dgSocket);
            this.groupBox1.Location = new System.Drawing.Point(3, 34);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Padding = new Padding(5);
            this.groupBox1.Size = new System.Drawing.Size(429, 143);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Automatico";
            // 
            // dgSocket
            // 
            this.dgSocket.AllowUserToAddRows = false;
            this.dgSocket.AllowUserToDeleteRows = false;
            columnHeadersStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            columnHeadersStyle.BackColor = System.Drawing.SystemColors.Control;
            columnHeadersStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            columnHeadersStyle.ForeColor = System.Drawing.SystemColors.WindowText;
            columnHeadersStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            columnHeadersStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            columnHeadersStyle.WrapMode = DataGridViewTriState.True;
            this.dgSocket.ColumnHeadersDefaultCellStyle = columnHeadersStyle;
            this.dgSocket.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            defaultStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            defaultStyle.BackColor = System.Drawing.SystemColors.Window;
            defaultStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            defaultStyle.ForeColor = System.Drawing.SystemColors.ControlText;
            defaultStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            defaultStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            defaultStyle.WrapMode = DataGridViewTriState.False;
            this.dgSocket.DefaultCellStyle = defaultStyle;
            this.dgSocket.Dock = DockStyle.Fill;
            this.dgSocket.Location = new System.Drawing.Point(5, 18);
            this.dgSocket.Name = "dgSocket";
            this.dgSocket.ReadOnly = true;
            rowHeadersStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            rowHeadersStyle.BackColor = System.Drawing.SystemColors.Control;
            rowHeadersStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            rowHeadersStyle.ForeColor = System.Drawing.SystemColors.WindowText;
            rowHeadersStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            rowHeadersStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            rowHeadersStyle.WrapMode = DataGridViewTriState.True;
            this.dgSocket.RowHeadersDefaultCellStyle = rowHeadersStyle;
            this.dgSocket.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.dgSocket.Size = new System.Drawing.Size(419, 120);
            this.dgSocket.TabIndex = 0;
            this.dgSocket.CellDoubleClick += new DataGridViewCellEventHandler(this.dgSocket_CellDoubleClick);
            this.dgSocket.SelectionChanged += new EventHandler(this.dgSocket_SelectionChanged);
            this.dgSocket.KeyDown += new KeyEventHandler(this.dgSocket_KeyDown);
            this.dgSocket.KeyUp += new KeyEventHandler(this.dgSocket_KeyUp);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.textBoxPort);
            this.groupBox2.Controls.Add(this.label2);
            this.groupBox2.Controls.Add(this.textBoxAddress);
            this.groupBox2.Controls.Add(this.label1);
            this.groupBox2.Dock = DockStyle.Bottom;
            this.groupBox2.Location = new System.Drawing.Point(0, 183);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(435, 51);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Manuale";
            // 
            // textBoxPort
            // 
            this.textBoxPort.Location = new System.Drawing.Point(372, 19);
            this.textBoxPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.textBoxPort.Name = "textBoxPort";
            this.textBoxPort.Size = new System.Drawing.Size(55, 20);
            this.textBoxPort.TabIndex = 7;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(335, 22);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(31, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "porta";
            // 
            // textBoxAddress
            // 
            this.textBoxAddress.Location = new System.Drawing.Point(152, 19);
            this.textBoxAddress.Name = "textBoxAddress";
            this.textBoxAddress.Size = new System.Drawing.Size(159, 20);
            this.textBoxAddress.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 22);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(140, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Server SOLROTIA (nome/indirizzo)";
            // 
            // toolStrip1
            // 
            this.toolStrip1.Items.AddRange(new ToolStripItem[] {
                this.cmdSaveServer,
                this.toolStripSeparator1,
                this.toolStripLabel1});
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(435, 31);
            this.toolStrip1.TabIndex = 2;
            this.toolStrip1.Text = "toolStrip1";
            this.toolStrip1.ItemClicked += new ToolStripItemClickedEventHandler(this.toolStrip1_ItemClicked);
            // 
            // cmdSaveServer
            // 
            this.cmdSaveServer.AutoSize = false;
            this.cmdSaveServer.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.cmdSaveServer.Image = DUSConsole.Properties.Resources.disk_blue;
            this.cmdSaveServer.ImageScaling = ToolStripItemImageScaling.None;
            this.cmdSaveServer.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.cmdSaveServer.Name = "cmdSaveServer";
            this.cmdSaveServer.Size = new System.Drawing.Size(28, 28);
            this.cmdSaveServer.Text = "Salva";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 31);
            // 
            // toolStripLabel1
            // 
            this.toolStripLabel1.Name = "toolStripLabel1";
            this.toolStripLabel1.Size = new System.Drawing.Size(86, 28);
            this.toolStripLabel1.Text = "toolStripLabel1";
            // 
            // checkBoxViewIP
            // 
            this.checkBoxViewIP.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.checkBoxViewIP.AutoSize = true;
            this.checkBoxViewIP.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.checkBoxViewIP.Location = new System.Drawing.Point(342, 3);
            this.checkBoxViewIP.Name = "checkBoxViewIP";
            this.checkBoxViewIP.Size = new System.Drawing.Size(85, 17);
            this.checkBoxViewIP.TabIndex = 3;
            this.checkBoxViewIP.Text = "Visualizza IP";
            this.checkBoxViewIP.UseVisualStyleBackColor = true;
            this.checkBoxViewIP.CheckedChanged += new EventHandler(this.checkBox1_CheckedChanged);
            // 
            // ucBroadcast
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.checkBoxViewIP);
            this.Controls.Add(this.toolStrip1);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Name = "ucBroadcast";
            this.Size = new System.Drawing.Size(435, 234);
            this.groupBox1.ResumeLayout(false);
            ((ISupportInitialize)(this.dgSocket)).EndInit();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            ((ISupportInitialize)(this.textBoxPort)).EndInit();
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        #region Grids

        /// <summary>
        /// Adds five text columns bound by property name to SOLROTIAServer. The column Names
        /// "Name", "Port" and "Address" are the keys that Display and the grid event handlers use
        /// to read cells.
        /// </summary>
        private void InitializeGrid()
        {

            dgSocket.AutoGenerateColumns = false;

            DataGridViewTextBoxColumn dgChooseComponentColName = new DataGridViewTextBoxColumn();
            dgChooseComponentColName.Name = "Name";
            dgChooseComponentColName.DataPropertyName = "Name";
            dgChooseComponentColName.HeaderText = "Server " + serviceNameShort;

            DataGridViewTextBoxColumn dgChooseComponentColPort = new DataGridViewTextBoxColumn();
            dgChooseComponentColPort.Name = "Port";
            dgChooseComponentColPort.DataPropertyName = "Port";
            dgChooseComponentColPort.HeaderText = "Porta";

            DataGridViewTextBoxColumn dgChooseComponentColAddress = new DataGridViewTextBoxColumn();
            dgChooseComponentColAddress.Name = "Address";
            dgChooseComponentColAddress.DataPropertyName = "Address";
            dgChooseComponentColAddress.HeaderText = "Indirizzo";

            DataGridViewTextBoxColumn dgChooseComponentColProducts = new DataGridViewTextBoxColumn();
            dgChooseComponentColProducts.Name = "Products";
            dgChooseComponentColProducts.DataPropertyName = "Products";
            dgChooseComponentColProducts.HeaderText = "Prodotti";

            DataGridViewTextBoxColumn dgChooseComponentColCustomers = new DataGridViewTextBoxColumn();
            dgChooseComponentColCustomers.Name = "Customers";
            dgChooseComponentColCustomers.DataPropertyName = "Customers";
            dgChooseComponentColCustomers.HeaderText = "Codice Cliente";


            dgSocket.Columns.Add(dgChooseComponentColName);
            dgSocket.Columns.Add(dgChooseComponentColPort);
            dgSocket.Columns.Add(dgChooseComponentColAddress);
            dgSocket.Columns.Add(dgChooseComponentColProducts);
            dgSocket.Columns.Add(dgChooseComponentColCustomers);



        }

        /// <summary>
        /// Creates fresh lists on every call. When Display runs again, the grid starts empty
        /// instead of accumulating duplicate rows.
        /// </summary>
        private void BindingGrid()
        {
            this.RowsSocket = new BindingList<SOLROTIAServer>();
            this.ViewSocket = new BindingList<SOLROTIAServer>(RowsSocket);
            BindingSourceSocket.DataSource = ViewSocket;
            dgSocket.DataSource = BindingSourceSocket;
        }

        #endregion

        #region UDP

        /// <summary>
        /// The target may be a directed broadcast address such as one returned by GetSubnetMasks,
        /// which needs EnableBroadcast set before sending. DontRoute keeps traffic to directly
        /// attached networks.
        /// </summary>
        private void InitializeUDPUnicast(IPAddress ipsBroadcast)
        {

            // create the socket to communicate
            clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            clientSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 50);
            clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1);
            // set special option for broadcasting
            clientSocket.EnableBroadcast = true;
            // create the endpoint and sets its port

            IPEndPoint serverEndPoint = new IPEndPoint(ipsBroadcast, defaultBroadcastPort);
            epServer = (EndPoint)serverEndPoint;
        }

        /// <summary>
        /// Same socket options as the unicast path except EnableBroadcast. The request goes to the
        /// discovery group address on SOLROTIADefaultBroadcastPort.
        /// </summary>
        private void InitializeUDPMulticast()
        {

            // create the socket to communicate
            clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // create the endpoint and sets its port
            IPEndPoint serverEndPoint = new IPEndPoint(mcastAddress, defaultBroadcastPort);
            epServer = (EndPoint)serverEndPoint;

            clientSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 50);
            clientSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1);
        }

        /// <summary>
        /// The message is encoded as ASCII, and the send and the first receive are posted back to
        /// back. Replies are then handled and re-armed in OnReceiveUDP, which runs on a thread-pool
        /// thread and touches only SOLROTIAServers, not the grid.
        /// </summary>
        private void SendUDP(String msgSend)
        {
            byte[] byteSend = Encoding.ASCII.GetBytes(msgSend);

            // send data
            clientSocket.BeginSendTo(byteSend, 0,
                byteSend.Length, SocketFlags.None,
                epServer, (new AsyncCallback(OnSendUDP)), null);

            // receive data
            byteData = new byte[1024];
            clientSocket.BeginReceiveFrom(byteData, 0, byteData.Length, SocketFlags.None, ref epServer, (new AsyncCallback(OnReceiveUDP)), null);
        }

        /// <summary>
        /// Any error completing the send is ignored; in that case no replies arrive and the list is
        /// simply not extended.
        /// </summary>
        private void OnSendUDP(IAsyncResult ar)
        {
            try
            {
                clientSocket.EndSend(ar);
            }
            catch
            {
            }
        }

        private void OnReceiveUDP(IAsyncResult ar)
        {
            try
            {
                // disabled assync
                clientSocket.EndReceive(ar);

                //elaboro messaggio proveniente da client
                string messageSend = Encoding.ASCII.GetString(byteData, 0, byteData.Length);

                // dissecto messaggio
                string[] arrayMessageReceived = messageSend.Split('|');
                // Reply layout: [0] service name, [1] "EXTSERVER", [2] "address:port" entries
                // separated by ';', [4] name, then optional [5] customers and [6] products.
                if (arrayMessageReceived.Length >= 5)
                {
                    if (arrayMessageReceived[0] == this.serviceNameShort)
                    {
                        if (arrayMessageReceived[1] == "EXTSERVER")
                        {
                            string[] listServers = arrayMessageReceived[2].Split(';');
                            foreach (string listServer in listServers)
                            {
                                SOLROTIAServer currSOLROTIAServer = new SOLROTIAServer();

                                StringBuilder stringbuilderClientName = new StringBuilder(arrayMessageReceived[4]);
                                currSOLROTIAServer.Name = stringbuilderClientName.Replace("\0", String.Empty).ToString();

                                // The checks rely on split length. A reply with five fields leaves
                                // both Products and Customers null, and six fields sets Customers
                                // only.
                                if (arrayMessageReceived.Length >= 7)
                                {
                                    StringBuilder stringbuilderProducts = new StringBuilder(arrayMessageReceived[6]);
                                    currSOLROTIAServer.Products = stringbuilderProducts.Replace("\0", String.Empty).ToString(); ;
                                    stringbuilderProducts = null;
                                }
                                if (arrayMessageReceived.Length >= 6)
                                {
                                    StringBuilder stringbuilderCustomer = new StringBuilder(arrayMessageReceived[5]);
                                    currSOLROTIAServer.Customers = stringbuilderCustomer.Replace("\0", String.Empty).ToString(); ;
                                    stringbuilderCustomer = null;
                                }

                                string[] addressPort = listServer.Split(':');
                                // An entry without a colon keeps Address null and Port 0. A
                                // non-numeric port makes Convert.ToInt32 throw, which jumps to the
                                // catch and skips the re-post below, ending the receive loop.
                                if (addressPort.Length >= 2)
                                {
                                    currSOLROTIAServer.Address = addressPort[0].ToString();
                                    currSOLROTIAServer.Port = Convert.ToInt32(addressPort[1].ToString());
                                }

                                // carico in elenco solo se non presente
                                if (this.SOLROTIAServers.Find(sk => sk.Address == currSOLROTIAServer.Address && sk.Name == currSOLROTIAServer.Name && sk.Port == currSOLROTIAServer.Port && sk.Products == currSOLROTIAServer.Products && sk.Customers == currSOLROTIAServer.Customers) == null)
                                    this.SOLROTIAServers.Add(currSOLROTIAServer);



                                currSOLROTIAServer = null;

                            }
                        }
                    }
                }

                // Any exception earlier in the method also bypasses this, so no further replies
                // are read after a failed completion or a bad reply.
                if (stopBroadcast == false)
                {
                    byteData = new byte[1024];
                    clientSocket.BeginReceiveFrom(byteData, 0, byteData.Length, SocketFlags.None, ref epServer, (new AsyncCallback(OnReceiveUDP)), null);
                }


            }
            catch (Exception)
            {
            }
        }





        #endregion udp

        /// <summary>
        /// Called by the host and from checkBox1_CheckedChanged. Each call rebuilds the grid from
        /// SOLROTIAServers.
        /// </summary>
        public void Display()
        {
            this.BindingGrid();

            bool defaultLocalhost = false;
            // controllo se list è vuota li inserisco
            if (SOLROTIAServers == null || SOLROTIAServers.Count <= 0)
            {
                SOLROTIAServers = new List<SOLROTIAServer>();
                SOLROTIAServer solrotiaServerTemp = new SOLROTIAServer();
                solrotiaServerTemp.Address = "127.0.0.1";
                solrotiaServerTemp.Port =  new DUS.Plugin.Constants().ServicePortTCPDefault;
                SOLROTIAServers.Add(solrotiaServerTemp);
                defaultLocalhost = true;
            }


            // ordinamento per nome
            if (SOLROTIAServers != null)
            {
                if (SOLROTIAServers.Count > 0)
                {
                    // string.Compare orders null before any string, so unnamed entries such as the
                    // localhost default come first.
                    SOLROTIAServers.Sort(delegate(SOLROTIAServer p1, SOLROTIAServer p2) { return string.Compare(p1.Name, p2.Name); });
                }
            }

            foreach (SOLROTIAServer row in SOLROTIAServers)
            {
                RowsSocket.Add(row);
            }

            //visualizzo griglia se almeno un elemento
            if (SOLROTIAServers != null)
            {
                if (SOLROTIAServers.Count > 0)
                {
                    // Required because the rows were added through RowsSocket, which does not
                    // notify the BindingSource.
                    this.BindingSourceSocket.ResetBindings(false);
                }

            }
            dgSocket.Focus();


            // solo localhost
            if (defaultLocalhost == true && SOLROTIAServers.Count == 1 && dgSocket.Rows != null && dgSocket.Rows.Count == 1)
            {
                dgSocket.Rows[0].Selected = true;
                dgSocket.CurrentCell = dgSocket.Rows[0].Cells[0];

                return;
            }

            // selezione server di default
            if (this.CurrentServer != null)
            {
                // Setting Checked from false raises CheckedChanged, which runs Display again
                // inside this call. The nested run sees the box checked, so it does not recurse
                // further.
                if (this.CurrentServer.Contains(".")) // IP V4
                    checkBoxViewIP.Checked = true;
            }

            //
            // nasconde/visualizza ip
            //
            if (checkBoxViewIP.Checked == false)
            {
                foreach (DataGridViewRow row in dgSocket.Rows)
                {
                    try
                    {
                        if (row.Cells["Address"].Value != DBNull.Value)
                        {
                            int countDot = 0;
                            foreach (char c in row.Cells["Address"].Value.ToString().ToCharArray())
                            {
                                if (c == '.')
                                    countDot++;
                            }
                            //  4 segmenti?
                            if (countDot >= 3)
                            {
                                // The grid will not hide the row holding the current cell, so the
                                // current cell is cleared first. If hiding still fails, the catch
                                // leaves the row visible.
                                dgSocket.CurrentCell = null;
                                row.Visible = false;
                            }

                        }
                    }
                    catch (Exception)
                    {
                    }


                }
            }

            // The first row whose name or address equals CurrentServer, ignoring case, becomes
            // selected and current. If that row is hidden, setting CurrentCell throws, the catch
            // swallows it and the search moves on.
            foreach (DataGridViewRow row in dgSocket.Rows)
            {
                if (this.CurrentServer != null)
                {
                    if (Convert.ToString(row.Cells["Name"].Value).ToUpper() == this.CurrentServer.ToUpper() || Convert.ToString(row.Cells["Address"].Value).ToUpper() == this.CurrentServer.ToUpper())
                    {
                        try
                        {
                            dgSocket.CurrentCell = null;
                            row.Selected = true;
                            dgSocket.CurrentCell = row.Cells[0];
                            return;
                        }
                        catch (Exception)
                        {
                        }

                    }
                }
            }

        }

        //calcola gli indirizzi di broadcast delle interfacce locali
        public List<IPAddress> GetSubnetMasks()
        {
            // Builds directed broadcast addresses, not masks, for each local address that an
            // adapter reports with an IPv4 mask.
            List<IPAddress> listIpAddress = new List<IPAddress>();
            List<IPAddress> myIps = new RENVITIX.Common.Utils.CheckIP().GetIP();

            //controllo localhost
            if (myIps != null && myIps.Count == 1 && myIps[0].ToString() == "127.0.0.1")
            {
                listIpAddress.Add(myIps[0]);
                myIps = null;
                return listIpAddress;
            }

            foreach (IPAddress currMyIps in myIps)
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    foreach (UnicastIPAddressInformation ip in adapter.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.ToString() == currMyIps.ToString())
                        {
                            if (ip.IPv4Mask != null)
                            {
                                byte[] ipAdressBytes = ip.Address.GetAddressBytes();
                                byte[] subnetMaskBytes = ip.IPv4Mask.GetAddressBytes();

                                // IPv4 addresses and masks are both 4 bytes. The check stops a
                                // mismatched pair from indexing past the shorter array.
                                if (ipAdressBytes.Length != subnetMaskBytes.Length)
                                    throw new ArgumentException("Lengths of IP address and subnet mask do not match.");

                                byte[] broadcastAddress = new byte[ipAdressBytes.Length];
                                for (int i = 0; i < broadcastAddress.Length; i++)
                                {
                                    broadcastAddress[i] = (byte)(ipAdressBytes[i] | subnetMaskBytes[i] ^ 255);
                                }
                                listIpAddress.Add(new IPAddress(broadcastAddress));
                            }
                        }
                    }

                }
            }

            myIps = null;

            return listIpAddress;
        }

        #endregion

        #region Eventi locali


        /// <summary>
        /// Copies the first selected row's address and port into the manual fields, which are what
        /// the save button reads.
        /// </summary>
        private void dgSocket_SelectionChanged(object sender, EventArgs e)
        {
            if (this.dgSocket.SelectedRows != null)
            {
                if (this.dgSocket.SelectedRows.Count > 0)
                {
                    textBoxAddress.Text = this.dgSocket.SelectedRows[0].Cells["Address"].Value.ToString();
                    textBoxPort.Text = this.dgSocket.SelectedRows[0].Cells["Port"].Value.ToString();
                }

            }


        }

        private void txtNumeric_KeyPress(object sender, KeyPressEventArgs e)
        {

            // Lets only digits and backspace (0x08) through; any other key press is marked handled
            // and dropped.
            if (e.KeyChar < '0' || e.KeyChar > '9')
            {
                //backspace
                if (e.KeyChar != 0x08)
                    e.Handled = true;
            }

        }
        private void toolStrip1_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {

            if (e.ClickedItem.Name == "cmdSaveServer")
            {
                this.Address = textBoxAddress.Text;
                // textBoxPort is a NumericUpDown limited to 0–65535, so its text is expected to
                // parse as an integer in that range.
                this.Port = Convert.ToInt32(this.textBoxPort.Text);
                OnSOLROTIAToolStripItemClicked(new SOLROTIA_ToolStripItemClicked_EventArgs(e, this, "Save"));
            }

        }

        private void dgSocket_KeyUp(object sender, KeyEventArgs e)
        {
            // Enter on the grid saves through the same path as the toolbar button, so the current
            // manual fields are published.
            if (e.KeyData == Keys.Return)
            {
                this.cmdSaveServer.PerformClick();
                e.Handled = true;
            }
        }
        private void dgSocket_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyData == Keys.Return)
            {
                // Marking Enter handled on key down stops the grid's own Enter handling, so the
                // selection does not move before the key-up save reads it.
                e.Handled = true;
            }
        }

        private void dgSocket_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // Index -1 is the column header row, which has no address or port cells.
            if (e.RowIndex == -1) // header
                return;

            this.textBoxAddress.Text = this.dgSocket.Rows[e.RowIndex].Cells["Address"].Value.ToString();
            this.textBoxPort.Text = this.dgSocket.Rows[e.RowIndex].Cells["Port"].Value.ToString();
            // Fills the fields from the clicked row directly instead of relying on the selection,
            // so the saved values belong to that row.
            this.cmdSaveServer.PerformClick();
        }

        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            // Rebuilds the grid so the new checkbox state hides or shows the dotted-address rows.
            this.Display();
            this.Refresh();
        }

        #endregion
    }

    /// <summary>
    /// Plain data holder for one discovered or default server. The grid columns bind to its
    /// property names, and every field starts as null or 0.
    /// </summary>
    public class SOLROTIAServer
    {
        #region Variabili locali
        private string name;
        private int port;
        private string address;
        private string products;
        private string customers;
        #endregion
        #region Costruttori/Distruttori
        public SOLROTIAServer()
        {
            this.name = null;
            this.port = 0;
            this.address = null;
            this.products = null;
            this.customers = null;
        }
        #endregion

        #region Proprietà
        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        public int Port
        {
            get { return this.port; }
            set { this.port = value; }
        }

        public string Address
        {
            get { return this.address; }
            set { this.address = value; }
        }

        public string Products
        {
            get { return this.products; }
            set { this.products = value; }
        }
        public string Customers
        {
            get { return this.customers; }
            set { this.customers = value; }
        }
        #endregion
    }
}
