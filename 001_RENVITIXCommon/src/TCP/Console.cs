/*
 * Connects the console to the service over TCP. The service address is kept as one "host:port"
 * text in ServiceIP.config under the console's Config folder, which comes from the Utils object;
 * Utils must be set and initialised before any load or save. TCPStart reads that address and fills
 * in the default port when none is given. It then connects within 10 seconds and hands the socket
 * to ModelTCP, which carries all later requests. TCPStop and Dispose close the connection through
 * ModelTCP.Dispose.
 */
namespace RENVITIX.Common.TCP
{
    using System;
    using System.IO;
    using System.Net.Sockets;

    /// <summary>
    /// Collegamento della console al servizio: apre il socket che ModelTCP usa e conserva
    /// l'indirizzo scelto ("host:porta") nella cartella Config della console.
    /// </summary>
    public class Console : IDisposable
    {
        private RENVITIX.Common.Utils.Console utils;

        public Console()
        {
        }

        public RENVITIX.Common.Model.Main ModelConsole { get; set; }

        public RENVITIX.Common.Utils.Console Utils
        {
            set { this.utils = value; }
        }

        public ModelTCP ModelTCP { get; set; }

        public bool IsTCPConnected
        {
            // Returns false when no ModelTCP is attached, so the check works before setup.
            get { return ModelTCP != null && ModelTCP.IsConnected; }
        }

        private string ServiceIPFullName
        {
            // Built from DirConfigFullName, which stays null until Utils.Console.Initialize has
            // run.
            get { return Path.Combine(utils.DirConfigFullName.ToString(), "ServiceIP.config"); }
        }

        public void Initialize()
        {
        }

        /// <summary>
        /// Returns the trimmed file content, or an empty string when the file is missing or can't
        /// be read; a read error only goes to the log.
        /// </summary>
        public string LoadServiceIP()
        {
            try
            {
                if (File.Exists(ServiceIPFullName))
                {
                    return File.ReadAllText(ServiceIPFullName).Trim();
                }
            }
            catch (Exception ex)
            {
                utils.DebugWrite("LoadServiceIP: " + ex.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Lo stesso indirizzo nella forma IPDPS: "host;porta".
        /// </summary>
        public string LoadServiceIPDPS()
        {
            // Uses a default port of 0, so a stored "server" alone becomes "server;0", and no
            // stored address gives an empty string.
            IPDPS ip = Parse(LoadServiceIP(), 0);
            return ip.HostNameOrAddress == null ? string.Empty : ip.HostNameOrAddress + ";" + ip.HostPort;
        }

        public void SaveServiceIP(string hostAndPort)
        {
            // Overwrites the whole file with the text as given, without checking its format.
            File.WriteAllText(ServiceIPFullName, hostAndPort);
        }

        public void TCPStart(ref string msgErr, int servicePortTCPDefault)
        {
            msgErr = string.Empty;
            // Any previous socket is closed first, so a restart never leaves two connections open.
            TCPStop();
            try
            {
                IPDPS ip = Parse(LoadServiceIP(), servicePortTCPDefault);
                if (ip.HostNameOrAddress == null)
                {
                    msgErr = "Indirizzo del servizio non configurato.";
                    return;
                }

                if (ModelConsole != null)
                {
                    // The address is stored before connecting, so the model shows the target even
                    // when the connection then fails.
                    ModelConsole.DPServiceIP = ip;
                }

                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IAsyncResult result = socket.BeginConnect(ip.HostNameOrAddress, ip.HostPort, null, null);
                // Waits at most 10 seconds. On timeout or refusal the socket is closed and the
                // failure is reported only through msgErr, not by an exception.
                if (!result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(10)) || !socket.Connected)
                {
                    socket.Close();
                    msgErr = string.Format("Impossibile collegarsi al servizio {0}:{1}.", ip.HostNameOrAddress, ip.HostPort);
                    return;
                }

                // EndConnect completes the asynchronous connect. ModelTCP must be set by now;
                // otherwise the NullReferenceException lands in the catch and becomes msgErr.
                socket.EndConnect(result);
                ModelTCP.Socket = socket;
                if (ModelConsole != null)
                {
                    // The broken flag is cleared only after a successful connection; ModelTCP.Fail
                    // sets it again on any request error.
                    ModelConsole.IsConnectToServiceBroken = false;
                }
            }
            catch (Exception ex)
            {
                msgErr = ex.Message;
            }

            if (msgErr != string.Empty && utils != null)
            {
                utils.DebugWrite("TCPStart: " + msgErr);
            }
        }

        public void TCPStop()
        {
            if (ModelTCP != null)
            {
                ModelTCP.Dispose();
            }
        }

        private static IPDPS Parse(string hostAndPort, int defaultPort)
        {
            IPDPS ip = new IPDPS();
            if (string.IsNullOrEmpty(hostAndPort))
            {
                return ip;
            }

            string[] parts = hostAndPort.Split(':');
            int port;
            ip.HostNameOrAddress = parts[0];
            ip.HostPort = parts.Length > 1 && int.TryParse(parts[1], out port) ? port : defaultPort;
            return ip;
        }

        public void Dispose()
        {
            TCPStop();
        }
    }
}
