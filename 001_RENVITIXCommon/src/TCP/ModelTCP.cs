/*
 * Exchanges framed requests and replies with the service over the socket that TCP.Console
 * connects. A request is a SendPlus followed by a ReceivePlus on the same thread. SendPlus takes
 * requestLock and keeps it; the lock is given back by ReceivePlus's finally or by Fail, so a
 * second caller waits until the first reply has been read. Every failure goes through Fail, which
 * returns Status -1 with the reason, marks the console model as broken and writes the log.
 */
namespace RENVITIX.Common.TCP
{
    using System;
    using System.Collections.Generic;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Lato client del protocollo TCP del servizio. Una richiesta è FF FE + testo + dati + FF FE,
    /// inviata con un solo Send; la risposta è [FF FE dati FF FE][FF FE testo ASCII FF FE].
    /// Una sola richiesta alla volta per socket: SendPlus prende il lock, ReceivePlus lo rilascia.
    /// </summary>
    public class ModelTCP : IDisposable
    {
        private static readonly byte[] marker = new byte[] { 0xFF, 0xFE };

        /// <summary>
        /// Held from SendPlus until ReceivePlus ends. Monitor ownership is per thread, so only the
        /// thread that sent can release it.
        /// </summary>
        private readonly object requestLock = new object();

        private RENVITIX.Common.Utils.Console utils;

        public ModelTCP(RENVITIX.Common.Utils.Console utils)
        {
            this.utils = utils;
        }

        public RENVITIX.Common.Model.Main ModelConsole { get; set; }

        /// <summary>
        /// Socket connesso da TCP.Console.TCPStart.
        /// </summary>
        internal Socket Socket { get; set; }

        internal bool IsConnected
        {
            get
            {
                Socket socket = Socket;
                return socket != null && socket.Connected;
            }
        }

        public ResponseMessage SendPlus(string message, byte[] payload)
        {
            ResponseMessage ret = new ResponseMessage();
            // Deliberately not a lock block: a successful send returns still holding the lock, and
            // ReceivePlus releases it later.
            Monitor.Enter(requestLock);
            try
            {
                Socket socket = Socket;
                if (socket == null || !socket.Connected)
                {
                    // Fail releases the lock before returning, so a failed send does not block
                    // later callers.
                    return Fail(ret, "Servizio non collegato.");
                }

                // scarta le risposte arrivate dopo il timeout di una richiesta precedente
                byte[] stale = new byte[4096];
                while (socket.Available > 0)
                {
                    // Reads at most the bytes already waiting, so draining never blocks on the
                    // socket.
                    socket.Receive(stale, Math.Min(stale.Length, socket.Available), SocketFlags.None);
                }

                byte[] text = Encoding.UTF8.GetBytes(message);
                // The frame is 2 marker bytes, then text, then payload, then 2 marker bytes; text
                // "AB" with a 3-byte payload gives 9 bytes. A null payload throws here and is
                // returned through Fail.
                byte[] frame = new byte[text.Length + payload.Length + 4];
                Buffer.BlockCopy(marker, 0, frame, 0, 2);
                Buffer.BlockCopy(text, 0, frame, 2, text.Length);
                Buffer.BlockCopy(payload, 0, frame, 2 + text.Length, payload.Length);
                Buffer.BlockCopy(marker, 0, frame, frame.Length - 2, 2);
                // Status 0 only means the bytes were handed to the socket; the reply is read by
                // ReceivePlus.
                socket.Send(frame);
                ret.Status = 0;
                return ret;
            }
            catch (Exception ex)
            {
                return Fail(ret, ex.Message);
            }
        }

        public ResponseMessage ReceivePlus(ref byte[] response, TimeSpan timeout, TimeSpan idleTimeout)
        {
            ResponseMessage ret = new ResponseMessage();
            // Set to an empty array, not null, so callers get a usable value on every failure
            // path.
            response = new byte[0];
            try
            {
                Socket socket = Socket;
                if (socket == null)
                {
                    return Fail(ret, "Servizio non collegato.");
                }

                List<byte> buffer = new List<byte>();
                byte[] chunk = new byte[8192];
                DateTime start = DateTime.Now;
                DateTime lastData = DateTime.Now;
                while (true)
                {
                    // Poll waits 200000 microseconds (200 ms). While data keeps arriving the loop
                    // only reads and does not try to parse.
                    if (socket.Poll(200000, SelectMode.SelectRead))
                    {
                        int read = socket.Receive(chunk);
                        if (read == 0)
                        {
                            // A readable socket that returns zero bytes means the service closed
                            // the connection.
                            return Fail(ret, "Connessione chiusa dal servizio.");
                        }

                        for (int i = 0; i < read; i++)
                        {
                            buffer.Add(chunk[i]);
                        }

                        lastData = DateTime.Now;
                        continue;
                    }

                    // nessun dato per 200 ms: la risposta è completa se le marche tornano
                    byte[] data = buffer.ToArray();
                    int k = FindMessageStart(data);
                    if (k >= 0)
                    {
                        // Trace: FF FE a b FF FE FF FE t FF FE (11 bytes) gives k = 6. The
                        // response is a b (k - 4 = 2 bytes from index 2) and the text is "t" (11 -
                        // 6 - 4 = 1 byte from index 8).
                        response = new byte[k - 4];
                        Buffer.BlockCopy(data, 2, response, 0, response.Length);
                        ret.message.Add(Encoding.ASCII.GetString(data, k + 2, data.Length - k - 4));
                        ret.Status = 0;
                        return ret;
                    }

                    // The overall timeout counts from the start of the call. The idle timeout
                    // applies only once some bytes have arrived, so a silent service is limited
                    // only by timeout.
                    if (DateTime.Now - start > timeout || (buffer.Count > 0 && DateTime.Now - lastData > idleTimeout))
                    {
                        return Fail(ret, "Timeout nella risposta del servizio.");
                    }
                }
            }
            catch (Exception ex)
            {
                return Fail(ret, ex.Message);
            }
            finally
            {
                // Runs after every return, so the lock taken by SendPlus is freed after a
                // successful reply too. After Fail has already released it, this second Release
                // does nothing because the lock is no longer held.
                Release();
            }
        }

        /// <summary>
        /// Cerca dalla fine l'inizio del testo: i dati binari possono contenere FF FE, il testo ASCII no.
        /// </summary>
        private static int FindMessageStart(byte[] data)
        {
            int len = data.Length;
            // Needs at least 8 bytes, which is four markers around empty data and empty text. Both
            // ends must carry the marker; otherwise the reply is treated as still incomplete.
            if (len < 8 || data[0] != 0xFF || data[1] != 0xFE || data[len - 2] != 0xFF || data[len - 1] != 0xFE)
            {
                return -1;
            }

            // The first FF FE found going backward from len - 4 is taken as the start of the text
            // block. The two bytes before it must close the data block, otherwise the result is
            // -1.
            for (int k = len - 4; k >= 4; k--)
            {
                if (data[k] == 0xFF && data[k + 1] == 0xFE)
                {
                    return data[k - 2] == 0xFF && data[k - 1] == 0xFE ? k : -1;
                }
            }

            return -1;
        }

        private ResponseMessage Fail(ResponseMessage ret, string reason)
        {
            ret.Status = -1;
            ret.message.Add(reason);
            if (ModelConsole != null)
            {
                ModelConsole.IsConnectToServiceBroken = true;
            }

            if (utils != null)
            {
                utils.DebugWrite("ModelTCP: " + reason);
            }

            Release();
            return ret;
        }

        private void Release()
        {
            // IsEntered is true only for the owning thread, so a call from another thread, or with
            // the lock free, does nothing.
            if (Monitor.IsEntered(requestLock))
            {
                Monitor.Exit(requestLock);
            }
        }

        public void Dispose()
        {
            Socket socket = Socket;
            // Cleared before closing, so IsConnected and SendPlus see no socket from this point
            // on.
            Socket = null;
            if (socket != null)
            {
                socket.Close();
            }
        }
    }
}
