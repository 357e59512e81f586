/*
 * Offers local network helpers: a port-busy test built from four independent probes, a way to get
 * a free port from the system, the host's IPv4 addresses, and a process-name lookup. IsBusy runs
 * all four probes on every call, and one of them saying busy is enough. The class holds no state,
 * and Dispose does nothing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Diagnostics;

namespace DUService.Utils
{
    public class CheckIP : IDisposable
    {
        /// <summary>
        /// Returns true when any of the four probes says busy, and only then sets msgErrorPort.
        /// When all four say free, the check ends with false.
        /// </summary>
        public bool IsBusy(int port, ProtocolType protocolType, ref string msgErrorPort)
        {
            // All four probes run even after one reports busy, so msgErrorPort can show every
            // result, for example 0:True-1:False-2:False-3:True.
            bool result0 = this.IsBusy0(port, protocolType);
            bool result1 = this.IsBusy1(port, protocolType);
            bool result2 = this.IsBusy2(port, protocolType);
            bool result3 = this.IsBusy3(port, protocolType);
            if (!result0 && !result1 && !result2 && !result3) return false;

            msgErrorPort = string.Format("0:{0}-1:{1}-2:{2}-3:{3}", result0, result1, result2, result3);
            return true;
        }

        private bool IsBusy0(int port, ProtocolType protocolType)
        {
            bool isBusy;

            var endPoint = new IPEndPoint(IPAddress.Loopback, port);
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, protocolType);
            try
            {
                // A successful connect to the loopback port means something is listening there;
                // any failure, including a refused connection, counts as free.
                s.Connect(endPoint);
                s.Close();
                isBusy = true;
            }
            catch (Exception)
            {
                isBusy = false;
            }
            finally
            {
                if (s != null)
                {
                    s.Close();
                    s = null;
                }
            }

            return isBusy;
        }
        private bool IsBusy1(int port, ProtocolType protocolType)
        {
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, protocolType);

            try
            {
                // Binding to all addresses and listening fails when the port is taken; any
                // exception, whatever its cause, counts as busy.
                s.Bind(new IPEndPoint(IPAddress.Any, port));
                s.Listen(5);
                return false;
            }
            catch
            {
                return true;
            }
            finally
            {
                if (s != null)
                {
                    s.Close();
                }

            }
        }
        private bool IsBusy2(int port, ProtocolType protocolType)
        {
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, protocolType);

            try
            {
                // Repeats IsBusy1 with exclusive address use requested before the bind; a failure
                // at any step, including setting the option, counts as busy.
                s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ExclusiveAddressUse, true);
                s.Bind(new IPEndPoint(IPAddress.Any, port));
                s.Listen(5);
                return false;
            }
            catch
            {
                return true;
            }
            finally
            {
                if (s != null)
                {
                    s.Close();
                }
            }
        }
        private bool IsBusy3(int port, ProtocolType protocolType)
        {
            try
            {
                // Checks the system table of active TCP listeners on any address, whatever
                // protocolType is; failing to read the table counts as free.
                IPEndPoint[] openPorts = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
                if (openPorts == null || openPorts.Length == 0)
                    return false;

                for (int i = 0; i < openPorts.Length; i++)
                    if (openPorts[i].Port == port)
                        return true;

                return false;
            }
            catch
            {
                return false;
            }
        }

        public int FindFreeEphemeralPort()
        {
            var localEP = new IPEndPoint(IPAddress.Loopback, 0);
            using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP))
            {
                // Binding to port 0 lets the system choose a free port, read back from
                // LocalEndPoint; the socket is closed on return, so the port is known free only at
                // that moment.
                s.Bind(localEP);
                localEP = (IPEndPoint)s.LocalEndPoint;
                return localEP.Port;
            }
        }

        public List<IPAddress> GetIP()
        {
            List<IPAddress> ips = new List<IPAddress>();

            // Resolves the local host name; only IPv4 addresses are kept, so the list may be
            // empty.
            IPAddress[] addresses = Dns.GetHostAddresses(Dns.GetHostName());

            foreach (IPAddress address in addresses)
            {
                // Richiama il metodo per determinare se l'indirizzo è IPv4.
                if (address.AddressFamily == AddressFamily.InterNetwork)
                    ips.Add(address);
            }

            return ips;
        }

        public bool IsProcessOpen(string[] names)
        {
            // The first match ends the search with true; any exception, such as a null entry in
            // names, ends it with false.
            try
            {
                //here we're going to get a list of all running processes on
                //the computer
                foreach (Process clsProcess in Process.GetProcesses())
                {
                    foreach (string name in names)
                    {
                        // A trailing * makes the name a prefix, so Name* matches Name and NameX;
                        // without it, the process name must match exactly, case included.
                        if (name.EndsWith("*"))
                        {
                            //if process name equals (prossibile casi trial e product)
                            if (clsProcess.ProcessName.StartsWith(name.Substring(0, name.Length - 1)))
                                return true;
                        }
                        else
                        {
                            //if process name equals (prossibile casi trial e product)
                            if (clsProcess.ProcessName.Equals(name))
                                return true;
                        }
                    }
                }
            }
            catch
            { }

            return false;
        }

        #region IDisposable
        /// <summary>
        /// Nothing to release; this only fulfils IDisposable so the class can be used in a using
        /// block.
        /// </summary>
        public void Dispose()
        {
        }
        #endregion
    }
}
