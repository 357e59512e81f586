using System;
using System.Net.Sockets;

namespace DUService.Model
{
    public class SocketPacketUP
    {
        private Socket currentSocket;
        private int clientNumber;
        /// <summary>
        /// Fixed 2048-byte buffer for a single receive; DataBuffer's setter can replace it with an
        /// array of another size.
        /// </summary>
        private byte[] dataBuffer = new byte[2048];
        /// <summary>
        /// Starts empty so appended data has a non-null base before any bytes arrive.
        /// </summary>
        private byte[] dataBufferTotal = new byte[0];

        public SocketPacketUP(System.Net.Sockets.Socket socket, int clientNumber, byte[] bufferTotal, bool isReceptionStarted)
        {
            CurrentSocket   = socket;
            ClientNumber    = clientNumber;
            // Copies bufferTotal rather than keeping the caller's array, so later changes to
            // either array don't affect the other. A null bufferTotal throws here.
            dataBufferTotal = new byte[bufferTotal.Length];
            Array.Copy(bufferTotal, 0, dataBufferTotal, 0, bufferTotal.Length);
            IsReceptionStarted = isReceptionStarted;
        }

        public Socket CurrentSocket
        {
            get { return currentSocket; }
            set { currentSocket = value; }
        }
        public int ClientNumber
        {
            get { return clientNumber; }
            set { clientNumber = value; }
        }
        public byte[] DataBuffer
        {
            get { return dataBuffer; }
            set { dataBuffer = value; }
        }
        public byte[] DataBufferTotal
        {
            get { return dataBufferTotal; }
            set { dataBufferTotal = value; }
        }

        private bool isReceptionStarted;

        public bool IsReceptionStarted
        {
            get { return isReceptionStarted; }
            set { isReceptionStarted = value; }
        }
    }
}
