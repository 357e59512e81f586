/*
 * Unit tests for the shared library, with no running service. They cover the blocked-hours check,
 * the queue, product and news XML files on a folder, the proxy file, file encryption, and binary
 * serialization of service replies. They also cover a socket exchange that ends in STOP, and port
 * probing. NewUtils gives each test a console-type Utils that is already initialized, which
 * Database and Methods need. TempDir gives each test its own new folder, so tests running in
 * parallel never share files. Reply plays the service end of a socket for one request, answering
 * with data followed by STOP.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;
using RENVITIX.Common;
using RENVITIX.Common.Model;
using Xunit;

namespace DUService.Tests
{
    public class CommonTests
    {
        /// <summary>
        /// InstallType is set before Initialize so that initialization runs with the requested
        /// type. The default is Console.
        /// </summary>
        internal static RENVITIX.Common.Utils.Console NewUtils(string installType = "Console")
        {
            var utils = new RENVITIX.Common.Utils.Console("Melreno", "CommunicationServices", "DUS", "SOLROTIA");
            utils.InstallType = installType;
            utils.Initialize();
            return utils;
        }

        internal static string TempDir()
        {
            // A GUID in N format (32 hex digits, no dashes) makes each folder unique under
            // dus-tests in the system temp path.
            string dir = Path.Combine(Path.GetTempPath(), "dus-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void BlockedHoursWindowWrapsPastMidnightAndEqualHoursNeverBlock()
        {
            var utils = NewUtils();
            // Windows are built around the current hour, so the result does not depend on when the
            // test runs. For example, at 14 the window 14 to 15 blocks and 15 to 16 does not. The
            // modulo turns 23+1 into 0.
            int h = DateTime.Now.Hour;
            var block = RENVITIX.Common.Utils.Console.Block.Transmission;

            Assert.True(utils.IsTransmissionBlocked(block, h, (h + 1) % 24));
            Assert.False(utils.IsTransmissionBlocked(block, (h + 1) % 24, (h + 2) % 24));
            // finestra oltre la mezzanotte che contiene l'ora corrente
            Assert.True(utils.IsTransmissionBlocked(block, h == 0 ? 23 : h, h == 0 ? 1 : 0, null, false));
            // Equal start and end hours form an empty window, so nothing is blocked.
            Assert.False(utils.IsTransmissionBlocked(block, h, h));
            // Same window as the first assertion, but with true passed as the extra argument it
            // must report no block.
            Assert.False(utils.IsTransmissionBlocked(block, h, (h + 1) % 24, true));
        }

        [Fact]
        public void QueueLeavesOutDeletedSectionsAndFiltersWorking()
        {
            string dir = TempDir();
            // The section whose PackageDir is the deleted marker must be left out by both reads
            // even though it is Working. B is Queued, so only the working read drops it.
            var sections = new List<DUSSection>
            {
                Section("A", QueueSectionStatus.Working),
                Section("---DELETED---", QueueSectionStatus.Working),
                Section("B", QueueSectionStatus.Queued),
            };
            // queue.xml holding a List<DUSSection> in XmlSerializer form is what both Database
            // reads load from the folder.
            using (var w = new StreamWriter(Path.Combine(dir, "queue.xml")))
            {
                new XmlSerializer(typeof(List<DUSSection>)).Serialize(w, sections);
            }

            var db = new RENVITIX.Common.Utils.Database(NewUtils());
            // Assert.Equal on arrays checks order too, so the sections must come back in file
            // order, A then B.
            Assert.Equal(new[] { "A", "B" }, db.GetAllSection(dir).ConvertAll(s => s.SectionUpdateInfo.PackageDir));
            Assert.Equal(new[] { "A" }, db.GetWorkingSection(dir).ConvertAll(s => s.SectionUpdateInfo.PackageDir));
        }

        [Fact]
        public void ProductsAndNewsAreReadFromTheShare()
        {
            string dir = TempDir();
            var products = new List<DUSDownload> { new DUSDownload { ProductCode = "P1" } };
            using (var w = new StreamWriter(Path.Combine(dir, "products.xml")))
            {
                new XmlSerializer(typeof(List<DUSDownload>)).Serialize(w, products);
            }

            var db = new RENVITIX.Common.Utils.Database(NewUtils());
            // Assert.Single fails unless exactly one download is read back.
            Assert.Equal("P1", Assert.Single(db.ReadDBDwn(dir)).ProductCode);

            var news = new DUSNews();
            news.DUSNewsScheduler.RefreshTimeMinutes = 42;
            // News go through the library's own writer and reader. 42 only has to survive the
            // round trip.
            db.WriteDBNews(dir, news);
            Assert.Equal(42, db.ReadDBNews(dir).DUSNewsScheduler.RefreshTimeMinutes);
        }

        [Fact]
        public void ProxyFileRoundTripsThroughMethodsWithOneKey()
        {
            var methods = new Methods { Utils = NewUtils() };
            // A manual proxy with a password, so the round trip shows the password comes back
            // unchanged from the local file.
            var proxy = new ProxySetup(ProxySetType.Manual) { ProxyAddress = "127.0.0.1", ProxyPort = 3128, ProxyUser = "u", ProxyPassword = "secret" };

            // Status 0 is success for both the save and the read. GetModelProxyLocal fills the ref
            // argument, starting from null.
            Assert.Equal(0, methods.SetModelProxyLocal(proxy).Status);
            Assert.Equal("secret", methods.getModelProxy().ProxyPassword);

            ProxySetup read = null;
            Assert.Equal(0, methods.GetModelProxyLocal(ref read).Status);
            Assert.Equal(ProxySetType.Manual, read.ProxySet);
            Assert.Equal("secret", read.ProxyPassword);
        }

        [Fact]
        public void ProxyFileThatCannotBeWrittenIsNotReportedAsSaved()
        {
            var utils = NewUtils();
            var methods = new Methods { Utils = utils };
            // una cartella al posto del file del proxy: la scrittura fallisce
            utils.ProxyFullName.Clear().Append(TempDir());

            // A folder now sits where the proxy file should be, so the save must return -1. A 0
            // would tell the caller the proxy was stored.
            Assert.Equal(-1, methods.SetModelProxyLocal(new ProxySetup(ProxySetType.Manual) { ProxyAddress = "127.0.0.1" }).Status);
        }

        [Fact]
        public void FileEncryptAndDecryptReplaceALongerOutputFile()
        {
            string dir = TempDir();
            string clear = Path.Combine(dir, "clear.txt"), encrypted = Path.Combine(dir, "enc.bin"), decrypted = Path.Combine(dir, "dec.txt");
            File.WriteAllText(clear, "dati del file");
            var methods = new Methods { Utils = NewUtils() };

            // The output file already exists and is 4096 bytes, far longer than the encrypted
            // data. Leftover bytes from it would corrupt the decrypted text, so the check covers
            // overwriting a longer file.
            File.WriteAllBytes(encrypted, new byte[4096]);
            methods.Encrypt(clear, encrypted, "chiave");
            methods.Decrypt(encrypted, decrypted, "chiave");
            Assert.Equal("dati del file", File.ReadAllText(decrypted));

            // Same for decryption: a 4096-character file is overwritten, and the text read back
            // must equal the short plaintext exactly.
            File.WriteAllText(decrypted, new string('x', 4096));
            methods.Decrypt(encrypted, decrypted, "chiave");
            Assert.Equal("dati del file", File.ReadAllText(decrypted));
        }

        [Fact]
        public void ServiceRepliesDeserializeTheModelAndTheProxyAndRefuseOtherTypes()
        {
            var methods = new Methods { Utils = NewUtils() };
            // Every list and DPServiceIP are filled, so the assertions show each part survives
            // serialization.
            var model = new RENVITIX.Common.Model.Main
            {
                Requests = new List<SocketRequest> { new SocketRequest { Command = "DPSC_GETDATA" } },
                Infos = new List<SocketInfo> { new SocketInfo { UserID = "u" } },
                Downloads = new List<Download> { new Download { GuidJob = Guid.NewGuid(), State = "Working" } },
                DPServiceIP = new IPDPS { HostNameOrAddress = "127.0.0.1", HostPort = 19500 },
            };
            // Written with the shared serializer and read with the console deserializer, so both
            // sides must agree on the format.
            RENVITIX.Common.Model.Main read = methods.DeserializeModelConsole(methods.SerializeModelShared(model));
            Assert.Equal("DPSC_GETDATA", read.Requests[0].Command);
            Assert.Equal("u", read.Infos[0].UserID);
            Assert.Equal(model.Downloads[0].GuidJob, read.Downloads[0].GuidJob);
            Assert.Equal(19500, read.DPServiceIP.HostPort);
            var proxy = new ProxySetup(ProxySetType.Manual) { ProxyAddress = "127.0.0.1", ProxyPort = 3128 };
            Assert.Equal(ProxySetType.Manual, methods.DeserializeProxy(methods.SerializeProxy(proxy)).ProxySet);

            // A serializable type that neither method expects. Both must throw
            // SerializationException. Deserialized staying false shows no instance was completed,
            // because its OnDeserialized callback would have set the flag.
            var other = new MemoryStream();
            new BinaryFormatter().Serialize(other, new OtherReply());
            Assert.Throws<SerializationException>(() => methods.DeserializeModelShared(other.ToArray()));
            Assert.Throws<SerializationException>(() => methods.DeserializeProxy(other.ToArray()));
            Assert.False(OtherReply.Deserialized);
        }

        [Fact]
        public void StopFromTheServiceStaysAFailureWhenTheDataDeserialize()
        {
            var utils = NewUtils();
            // ModelTCP gets its connection through a non-public Socket property, so the test sets
            // it by reflection. The socket is connected to a listener on loopback port 0, which
            // lets the OS choose a free port.
            var methods = new Methods { Utils = utils, ModelTCP = new RENVITIX.Common.TCP.ModelTCP(utils) };
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.Connect(listener.LocalEndpoint);
                typeof(RENVITIX.Common.TCP.ModelTCP).GetProperty("Socket", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(methods.ModelTCP, socket);
                // Accepting the pending connection gives the test the service end of the socket.
                using (Socket service = listener.AcceptSocket())
                {
                    // The reply task starts before the call so the service end is ready to answer.
                    // The data deserialize correctly, yet the STOP frame after them must still
                    // make the call return -1.
                    Task reply = Reply(service, methods.SerializeModelShared(new RENVITIX.Common.Model.Main()));
                    Assert.Equal(-1, methods.GetModelConsole(false).Status);
                    // Waiting ensures the first exchange has finished before the second one reuses
                    // the same socket.
                    reply.Wait();
                    reply = Reply(service, methods.SerializeProxy(new ProxySetup()));
                    Assert.Equal(-1, methods.GetModelProxy().Status);
                    reply.Wait();
                }
                socket.Close();
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void PortHeldByAListenerOnAnotherLoopbackAddressIsBusy()
        {
            // in ascolto su 127.0.0.2: la connessione a 127.0.0.1 e' rifiutata, la porta resta occupata
            var listener = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);
            listener.Start();
            // Port 0 was given to the listener, so the OS-chosen port is read back from
            // LocalEndpoint.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            string msgErrorPort = null;
            try
            {
                // IsBusy fills msgErrorPort through ref, and it serves as the failure message.
                Assert.True(new RENVITIX.Common.Utils.CheckIP().IsBusy(port, ProtocolType.Tcp, ref msgErrorPort), msgErrorPort);
            }
            finally
            {
                listener.Stop();
            }
            // Once the listener has stopped, the same port must be reported free.
            Assert.False(new RENVITIX.Common.Utils.CheckIP().IsBusy(port, ProtocolType.Tcp, ref msgErrorPort), msgErrorPort);
        }

        /// <summary>
        /// Il servizio che risponde STOP alla prossima richiesta: [FF FE dati FF FE][FF FE "STOP|" FF FE].
        /// </summary>
        private static Task Reply(Socket service, byte[] data)
        {
            // Reads up to 4096 bytes of the request and ignores them, then sends both frames in a
            // single Send.
            return Task.Run(() =>
            {
                service.Receive(new byte[4096]);
                var frame = new MemoryStream();
                frame.Write(new byte[] { 0xFF, 0xFE }, 0, 2);
                frame.Write(data, 0, data.Length);
                // Four bytes: the closing marker of the data frame, then the opening marker of the
                // STOP frame.
                frame.Write(new byte[] { 0xFF, 0xFE, 0xFF, 0xFE }, 0, 4);
                byte[] text = Encoding.ASCII.GetBytes("STOP|");
                frame.Write(text, 0, text.Length);
                frame.Write(new byte[] { 0xFF, 0xFE }, 0, 2);
                service.Send(frame.ToArray());
            });
        }

        [Serializable]
        private class OtherReply
        {
            internal static bool Deserialized;

            [OnDeserialized]
            private void Done(StreamingContext context)
            {
                Deserialized = true;
            }
        }

        /// <summary>
        /// Builds a queue section whose PackageDir doubles as the name the queue tests compare.
        /// </summary>
        private static DUSSection Section(string packageDir, QueueSectionStatus status)
        {
            return new DUSSection { Status = status, SectionUpdateInfo = new QueueSectionUpdateInfo { PackageDir = packageDir } };
        }
    }
}
