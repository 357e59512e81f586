/*
 * Local network and process probes. IsBusy reports a port as busy when any of four independent
 * checks says so: a loopback connect, a plain bind and listen, an exclusive bind and listen, and a
 * scan of active TCP listeners. It also writes each check's result into a diagnostic string. The
 * other helpers ask the OS for a free ephemeral port, list the host's IPv4 addresses and test
 * whether a named process is running. No state is kept between calls.
 */
namespace RENVITIX.Common.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;

    public class CheckIP
    {
        public bool IsBusy(int port, ProtocolType protocolType, ref string msgErrorPort)
        {
            // All four probes run every time, even after one finds the port busy, so the
            // diagnostic string always has four entries, for example 0:False-1:True-2:True-3:True.
            bool busy0 = IsBusy0(port, protocolType);
            bool busy1 = IsBusy1(port, protocolType);
            bool busy2 = IsBusy2(port, protocolType);
            bool busy3 = IsBusy3(port, protocolType);

            msgErrorPort = String.Format("0:{0}-1:{1}-2:{2}-3:{3}", busy0, busy1, busy2, busy3);

            if (busy0 || busy1 || busy2 || busy3)
            {
                return true;
            }
            return false;
        }

        private bool IsBusy0(int port, ProtocolType protocolType)
        {
            IPEndPoint ep = new IPEndPoint(IPAddress.Loopback, port);
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, protocolType);
            try
            {
                s.Connect(ep);
                s.Close();
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
            finally
            {
                if (s != null)
                {
                    s.Close();
                    s.Dispose();
                }
            }
        }
        private bool IsBusy1(int port, ProtocolType protocolType)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, protocolType);
            try
            {
                // Binding on every interface throws if the port is taken, and that exception marks
                // it busy. Success means free, and the finally block closes the socket to release
                // the port again.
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
                    s.Close();
            }
        }
        private bool IsBusy2(int port, ProtocolType protocolType)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, protocolType);
            try
            {
                // The same test as IsBusy1, except that exclusive address use is requested before
                // the bind.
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
                    s.Close();
            }
        }
        private bool IsBusy3(int port, ProtocolType protocolType)
        {
            try
            {
                // Only TCP listeners are scanned, whatever protocolType says. Any failure while
                // reading them reports the port as free.
                IPEndPoint[] connections = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();

                if (connections == null || connections.Length == 0)
                {
                    return false;
                }
                else
                {
                    foreach (IPEndPoint endPoint in connections)
                    {
                        if (endPoint.Port == port)
                        {
                            return true;
                        }
                    }
                }


                return false;
            }
            catch
            {
                return false;
            }
        }

        public int FindFreeEphemeralPort()
        {
            // Binding port 0 lets the OS choose the port. The socket is disposed when the using
            // block ends, so the returned port is not held for the caller.
            IPEndPoint endPoint = new IPEndPoint(IPAddress.Loopback, 0);
            using (Socket sock = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.IP))
            {
                //Bind the port 0 to the IP address 127.0.0.1, 
                //allowing Windows to infer the free ephemeral 
                //port to assign
                sock.Bind(endPoint);
                //The 'localEP.Port' should be a free ephemeral 
                //port right about now.
                endPoint = (IPEndPoint)sock.LocalEndPoint;
                return endPoint.Port;
            }
        }

        public List<IPAddress> GetIP()
        {
            IPAddress[] addresses = Dns.GetHostAddresses(Dns.GetHostName());
            List<IPAddress> listIP = new List<IPAddress>();

            // Keeps only IPv4 addresses, so the list is empty if the host name resolves to none.
            foreach (IPAddress address in addresses)
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    listIP.Add(address);
                }
            }
            return listIP;
        }

        /// <summary>
        /// true se almeno un processo specificato in names è attivo
        /// </summary>
        /// <param name="names">Esempio: firefox* oppure firefox. il * mi permette di interrogare tutti i processi che iniziano per firefox, senza il * invece va fatto il match stricto</param>
        /// <returns></returns>
        public bool IsProcessOpen(string[] names)
        {
            try
            {
                foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcesses())
                {
                    foreach (string name in names)
                    {
                        // A trailing * means a prefix match, so firefox* matches a process named
                        // firefoxhelper, while firefox without * needs an exact, case-sensitive
                        // match. The first hit returns true, and any exception, such as one from a
                        // null names array, ends in false.
                        if (name.EndsWith("*"))
                        {
                            if (p.ProcessName.StartsWith(name.Substring(0, name.Length - 1)))
                            {
                                return true;
                            }
                        }
                        else
                        {
                            if (p.ProcessName.Equals(name))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }


            return false;
        }

    }
}
