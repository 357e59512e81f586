/*
 * Data holders for socket work. SocketPacketUP keeps per-client receive state: the socket, a
 * client number, a 2048-byte chunk buffer, an accumulated buffer and a started flag. SocketRequest
 * and SocketInfo are serializable records of request and connection fields. No type here reads or
 * writes the network; callers fill and consume the properties, so any rule about buffer sizes or
 * field meaning is kept by that code.
 */
using System;
using System.Net.Sockets;

namespace RENVITIX.Common
{
    public class SocketPacketUP
    {
        /// <summary>
        /// bufferTotal is copied into a new array, so later changes the caller makes to its own
        /// array do not reach DataBufferTotal. A null bufferTotal throws NullReferenceException
        /// when its Length is read.
        /// </summary>
        public SocketPacketUP(System.Net.Sockets.Socket socket, int clientNumber, Byte[] bufferTotal, bool isReceptionStarted)
        {
            CurrentSocket = socket;
            ClientNumber = clientNumber;
            dataBufferTotal = new Byte[bufferTotal.Length];
            Array.Copy(bufferTotal, 0, dataBufferTotal, 0, bufferTotal.Length);
            IsReceptionStarted = isReceptionStarted;
        }

        private Socket currentSocket;
        public Socket CurrentSocket
        {
            get
            {
                return currentSocket;
            }
            set
            {
                currentSocket = value;
            }
        }

        private int clientNumber;

        public int ClientNumber
        {
            get
            {
                return clientNumber;
            }
            set
            {
                clientNumber = value;
            }
        }

        /// <summary>
        /// The buffer is 2048 bytes until a caller replaces it. The constructor leaves it alone, so
        /// every new instance gets its own fresh 2048-byte array.
        /// </summary>
        private Byte[] dataBuffer = new Byte[2048];

        public Byte[] DataBuffer
        {
            get
            {
                return dataBuffer;
            }
            set
            {
                dataBuffer = value;
            }
        }

        /// <summary>
        /// The constructor replaces this with a copy of bufferTotal, so its length equals
        /// bufferTotal.Length; for example, passing an empty array gives length 0.
        /// </summary>
        private Byte[] dataBufferTotal = new Byte[0];

        public Byte[] DataBufferTotal
        {
            get
            {
                return dataBufferTotal;
            }
            set
            {
                dataBufferTotal = value;
            }
        }

        /// <summary>
        /// Stored as the constructor receives it; nothing in this class changes it afterwards.
        /// </summary>
        private bool isReceptionStarted;

        public bool IsReceptionStarted
        {
            get
            {
                return isReceptionStarted;
            }
            set
            {
                isReceptionStarted = value;
            }
        }
    }

    /// <summary>
    /// Marked [Serializable], so runtime serialization carries all the private fields, not just the
    /// properties. Every member is a plain field-backed property with no validation.
    /// </summary>
    [Serializable]
    public class SocketRequest
    {
        private string command;

        public string Command
        {
            get { return command; }
            set { command = value; }
        }

        private int socketID;

        public int SocketID
        {
            get { return socketID; }
            set { socketID = value; }
        }

        private string remoteHost;

        public string RemoteHost
        {
            get { return remoteHost; }
            set { remoteHost = value; }
        }

        /// <summary>
        /// Unset DateTime fields, such as this one and liveFromDate, hold DateTime.MinValue rather
        /// than null, so an unset date cannot be told apart from the minimum date.
        /// </summary>
        private DateTime dataRichiesta;

        public DateTime DataRichiesta
        {
            get { return dataRichiesta; }
            set { dataRichiesta = value; }
        }

        private bool warning;

        public bool Warning
        {
            get { return warning; }
            set { warning = value; }
        }

        /// <summary>
        /// The integer identifiers in this class are 0 when never assigned, so a 0 cannot be told
        /// apart from a missing value.
        /// </summary>
        private int hardwareID;

        public int HardwareID
        {
            get
            {
                return hardwareID;
            }
            set
            {
                hardwareID = value;
            }
        }

        private int randomID;

        public int RandomID
        {
            get { return randomID; }
            set { randomID = value; }
        }

        private int progClient;

        public int ProgClient
        {
            get
            {
                return progClient;
            }
            set
            {
                progClient = value;
            }
        }

        private int sessionID;

        public int SessionID
        {
            get { return sessionID; }
            set { sessionID = value; }
        }

        private int serverID; // Integer, default 0	
        public int ServerID
        {
            get { return serverID; }
            set { serverID = value; }
        }

        private int progressivoModulo; // Integer, default 0
        public int ProgressivoModulo
        {
            get { return progressivoModulo; }
            set { progressivoModulo = value; }
        }

        private int livelloModulo; // Integer, default 0

        public int LivelloModulo
        {
            get { return livelloModulo; }
            set { livelloModulo = value; }
        }

        private int customerCode; // Cod cliente
        public int CustomerCode
        {
            get { return customerCode; }
            set { customerCode = value; }
        }

        /// <summary>
        /// This is Guid.Empty when never assigned. String members such as packageCode and
        /// windowUser are null until set.
        /// </summary>
        private Guid customerProductLicenseGUID;
        public Guid CustomerProductLicenseGUID
        {
            get { return customerProductLicenseGUID; }
            set { customerProductLicenseGUID = value; }
        }

        private int wsID;
        public int WsID
        {
            get
            {
                return wsID;
            }
            set
            {
                wsID = value;
            }
        }

        private string packageCode;
        public string PackageCode
        {
            get
            {
                return packageCode;
            }
            set
            {
                packageCode = value;
            }
        }

        private DateTime liveFromDate;

        public DateTime LiveFromDate
        {
            get
            {
                return liveFromDate;
            }
            set
            {
                liveFromDate = value;
            }
        }

        private string windowUser;

        public string WindowUser
        {
            get
            {
                return windowUser;
            }
            set
            {
                windowUser = value;
            }
        }
    }

    /// <summary>
    /// Also [Serializable], with an explicit parameterless constructor. All fields start at their
    /// defaults (null strings, 0, DateTime.MinValue, false) until set.
    /// </summary>
    [Serializable]
    public class SocketInfo
    {
        public SocketInfo()
        {
        }

        private string userID;

        public string UserID
        {
            get { return userID; }
            set { userID = value; }
        }

        private string workstation;

        public string Workstation
        {
            get { return workstation; }
            set { workstation = value; }
        }

        private int socketID;

        public int SocketID
        {
            get { return socketID; }
            set { socketID = value; }
        }

        private string remoteHost;

        public string RemoteHost
        {
            get { return remoteHost; }
            set { remoteHost = value; }
        }

        private DateTime dataRichiesta;

        public DateTime DataRichiesta
        {
            get { return dataRichiesta; }
            set { dataRichiesta = value; }
        }

        /// <summary>
        /// A plain flag holding whatever the caller last stored, not the live state of any socket.
        /// </summary>
        private bool open;

        public bool Open
        {
            get { return open; }
            set { open = value; }
        }
    }
}
