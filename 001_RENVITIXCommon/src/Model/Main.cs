/*
 * Holds a serializable snapshot of a service's runtime state. It covers request counters, the
 * connection limit, host, log and customer settings, lists of socket requests, socket infos and
 * downloads, and the service endpoint. Each field has a matching property, and there is no
 * constructor, so list fields start null and must be assigned before use. DPServiceIP is the only
 * setter that does more than store its value: it resolves the host and sets IsServiceLocal. A
 * manual IsServiceLocal value must therefore be set after DPServiceIP, or it will be overwritten.
 */
using System;
using System.Collections.Generic;

namespace RENVITIX.Common.Model
{
    [Serializable]
    public class Main
    {
        #region [ VARIABLES ]

        private string serviceStatusFP;

        private System.DateTime serviceStartTime;

        /// <summary>
        /// These are four independent counters for requests received, queued, accepted and refused.
        /// Nothing here keeps them consistent, for example accepted plus refused equalling
        /// received, so that is up to whatever code updates them.
        /// </summary>
        private System.Int32 requestReceived;
        private System.Int32 requestQueued;
        private System.Int32 requestAccepted;
        private System.Int32 requestRefused;

        private System.Int32 maxConnection;

        private System.String host;
        private System.String hostBrowser;

        private System.String logFullName;

        private System.String localDB;

        private System.String customerCode;

        private System.String requestType;

        /// <summary>
        /// These are three separate SocketRequest lists. The properties hand out these same list
        /// objects, so a caller's Add or Remove changes this state directly.
        /// </summary>
        private List<SocketRequest> requests;
        private List<SocketRequest> requestsQueueConn;
        private List<SocketRequest> requestsQueueModule;

        private List<SocketInfo> infos;

        private System.TimeSpan maxTime;

        private System.String nameDBCustomer;

        /// <summary>
        /// Keep this in step with isServiceLocal by assigning it through DPServiceIP. Field-based
        /// serializers that honor [Serializable] restore both fields without running that setter.
        /// </summary>
        private IPDPS dpServiceIP;
        private System.Boolean isServiceLocal;
        private System.Boolean isConnectionTrusted;
        private System.Boolean isConnectToServiceBroken;

        private List<Download> downloads;

        #endregion

        #region [ PROPERTIES ]

        public string ServiceStatusFP
        {
            get { return serviceStatusFP; }
            set { serviceStatusFP = value; }
        }

        public System.DateTime ServiceStartTime
        {
            get { return serviceStartTime; }
            // DateTime.Equals compares ticks only, so a value that differs only in Kind leaves the
            // stored Kind unchanged.
            set
            {
                if (!serviceStartTime.Equals(value))
                    serviceStartTime = value;
            }
        }

        public System.Int32 RequestReceived
        {
            get { return requestReceived; }
            set
            {
                if (requestReceived != value)
                    requestReceived = value;
            }
        }

        public System.Int32 RequestQueued
        {
            get { return requestQueued; }
            set
            {
                if (requestQueued != value)
                    requestQueued = value;
            }
        }

        public System.Int32 RequestAccepted
        {
            get { return requestAccepted; }
            set
            {
                if (requestAccepted != value)
                    requestAccepted = value;
            }
        }

        public System.Int32 RequestRefused
        {
            get { return requestRefused; }
            set
            {
                if (requestRefused != value)
                    requestRefused = value;
            }
        }

        public System.Int32 MaxConnection
        {
            get { return maxConnection; }
            set
            {
                if (maxConnection != value)
                    maxConnection = value;
            }
        }

        public System.String Host
        {
            get { return host; }
            set
            {
                if (host != value)
                    host = value;
            }
        }

        public System.String HostBrowser
        {
            get { return hostBrowser; }
            set
            {
                if (hostBrowser != value)
                    hostBrowser = value;
            }
        }

        public System.String LogFullName
        {
            get { return logFullName; }
            set
            {
                if (logFullName != value)
                    logFullName = value;
            }
        }

        public System.String LocalDB
        {
            get { return localDB; }
            set
            {
                if (localDB != value)
                    localDB = value;
            }
        }

        public System.String CustomerCode
        {
            get { return customerCode; }
            set
            {
                if (customerCode != value)
                    customerCode = value;
            }
        }

        /// <summary>
        /// This holds a String, not the RequestType enum declared in RENVITIX.Common.
        /// </summary>
        public System.String RequestType
        {
            get { return requestType; }
            set
            {
                if (requestType != value)
                    requestType = value;
            }
        }

        public List<SocketRequest> Requests
        {
            get { return requests; }
            // The comparison is by reference: assigning the same list again does nothing, and a
            // different list with equal content replaces it.
            set
            {
                if (requests != value)
                    requests = value;
            }
        }

        public List<SocketRequest> RequestsQueueConn
        {
            get { return requestsQueueConn; }
            set
            {
                if (requestsQueueConn != value)
                    requestsQueueConn = value;
            }
        }

        public List<SocketRequest> RequestsQueueModule
        {
            get { return requestsQueueModule; }
            set
            {
                if (requestsQueueModule != value)
                    requestsQueueModule = value;
            }
        }

        public List<SocketInfo> Infos
        {
            get { return infos; }
            set
            {
                if (infos != value)
                    infos = value;
            }
        }

        public System.TimeSpan MaxTime
        {
            get { return maxTime; }
            set
            {
                if (maxTime != value)
                    maxTime = value;
            }
        }

        public System.String NameDBCustomer
        {
            get { return nameDBCustomer; }
            set
            {
                if (nameDBCustomer != value)
                    nameDBCustomer = value;
            }
        }

        public IPDPS DPServiceIP
        {
            get 
            { 
                return dpServiceIP; 
            }
            set
            {
                // The new value is stored before the lookup. If resolution throws, DPServiceIP
                // already holds the new host while IsServiceLocal keeps its old value.
                dpServiceIP = value;
                // With a null host name the lookup is skipped and IsServiceLocal is left as it
                // was.
                if (dpServiceIP.HostNameOrAddress != null)
                {
                    System.Net.IPAddress[] addr = System.Net.Dns.GetHostAddresses(dpServiceIP.HostNameOrAddress);
                    System.Collections.Generic.List<System.Net.IPAddress> localIP = new Utils.CheckIP().GetIP();

                    System.Boolean flag = false;

                    foreach (System.Net.IPAddress ip in addr)
                    {
                        if(System.Net.IPAddress.IsLoopback(ip))
                        {
                            flag = true;
                            break;
                        }
                        else if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && localIP.Contains(ip))
                        {
                            // Only IPv4 addresses are checked against the list from
                            // CheckIP().GetIP(), so a non-loopback IPv6 address never marks the
                            // service local.
                            flag = true;
                            break;
                        }
                    }
                    // This is false when no resolved address matched, such as a host whose only
                    // address is absent from that list.
                    this.IsServiceLocal = flag;

                    localIP.Clear();
                    localIP = null;
                }
            }
        }

        public System.Boolean IsServiceLocal
        {
            get { return isServiceLocal; }
            set { isServiceLocal = value; }
        }

        public System.Boolean IsConnectionTrusted
        {
            get { return isConnectionTrusted; }
            set { isConnectionTrusted = value; }
        }

        public System.Boolean IsConnectToServiceBroken
        {
            get { return isConnectToServiceBroken; }
            set { isConnectToServiceBroken = value; }
        }

        public List<Download> Downloads
        {
            get { return downloads; }
            set { downloads = value; }
        }

        #endregion

    }
}
