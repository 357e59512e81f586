/*
 * Exercises the service core through its real network endpoints. The "Service" tests share one
 * core started by the fixture and talk to it through console clients over TCP. The lifecycle tests
 * start and stop their own core. Every client is opened in a using block, so its disconnect runs
 * before the next assertion. Download tests queue a section on the slow site and poll job states
 * with WaitJob. The UDP tests send discovery strings directly and check the reply text. Private
 * members of the service and the client (the constants field, the socket) are reached through
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using RENVITIX.Common.Model;
using Xunit;

namespace DUService.Tests
{
    /// <summary>
    /// Joining the "Service" collection gives these tests the shared ServiceFixture and runs them
    /// one at a time. They therefore see the same core, share, queue and persisted settings.
    /// </summary>
    [Collection("Service")]
    public class ServiceTests
    {
        /// <summary>
        /// Shared by every test in the class, so state such as queued sections or the proxy carries
        /// over unless a test undoes it.
        /// </summary>
        private readonly ServiceFixture service;

        public ServiceTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Checks the console lock: while one client is connected, a second one is told the service
        /// is locked, and the lock is released once the first disconnects.
        /// </summary>
        [Fact]
        public void ConsoleHandshakeAndGetDataBringTheModelWithTheDownloads()
        {
            Guid[] jobs = service.Download("PG");
            using (var client = service.NewClient())
            {
                Assert.True(client.Presenter.IsServiceConnected);
                Assert.False(client.Presenter.IsServiceLocked);
                using (var second = service.NewClient())
                {
                    Assert.True(second.Presenter.IsServiceLocked);
                }
                // The job reaches Working because the slow site keeps the a.zip transfer open. Its
                // remote path is the site URL followed by the package name that Download queued.
                Assert.Equal(service.Site.Url + "a.zip", service.WaitJob(client, jobs[0], "Working").FileRemotePath);
                // The downloader works one job at a time, so b waits as Queued behind a.
                service.WaitJob(client, jobs[1], "Queued");
                // Both jobs are cancelled because Download requires the test to close all its jobs
                // before finishing; otherwise they would keep the downloader busy in later tests.
                Assert.Equal(1, client.Presenter.PerformActionJob("CANCEL", new List<Guid>(jobs)).Status);
            }
            using (var again = service.NewClient())
            {
                // Only reached after the first client's Dispose has disconnected it, which shows
                // the lock goes with the connection.
                Assert.False(again.Presenter.IsServiceLocked);
            }
        }

        [Fact]
        public void VersionReportsVersionTxtAndTheShare()
        {
            using (var client = service.NewClient())
            {
                // The reply fields are joined with '|' and searched, so only the presence of the
                // version and of the share path is checked, not which field holds them.
                string[] version = client.Presenter.CheckProtectionServiceVersion();
                Assert.Contains("1.0.0.0", string.Join("|", version));
                Assert.Contains(service.Share, string.Join("|", version));
            }
        }

        [Fact]
        public void ShareIsWritableByTheService()
        {
            using (var client = service.NewClient())
            {
                Assert.Equal(1, client.Presenter.IsDaShareWritableByService(new StringBuilder()).Status);
            }
        }

        [Fact]
        public void SetDaShareTmpIsAccepted()
        {
            using (var client = service.NewClient())
            {
                // Status 1 is the pass value here; the folder is a fresh temporary one.
                Assert.Equal(1, client.Presenter.SetDaShareTmp(new StringBuilder(CommonTests.TempDir())).Status);
            }
        }

        [Fact]
        public void ActionsSuspendResumeCancelAndCompleteTheDownloaderJobs()
        {
            Guid[] jobs = service.Download("PD");
            Guid a = jobs[0], b = jobs[1];
            using (var client = service.NewClient())
            {
                // Wraps a one-job action and returns the client status, which must be 1 for each
                // accepted action.
                Func<string, Guid, int> act = (action, guid) => client.Presenter.PerformActionJob(action, new List<Guid> { guid }).Status;
                service.WaitJob(client, a, "Working");
                Assert.Equal(1, act("SUSPEND", a));
                // b is awaited as Working before a is checked as Suspended, because b only starts
                // once a has released the slot.
                service.WaitJob(client, b, "Working");
                service.WaitJob(client, a, "Suspended");
                Assert.Equal(1, act("RESUME", a));
                service.WaitJob(client, a, "Queued");
                Assert.Equal(1, act("CANCEL", b));
                service.WaitJob(client, a, "Working");
                service.WaitJob(client, b, "EndedWithError");
                Assert.Equal(1, act("COMPLETE", a));
                service.WaitJob(client, a, "EndedWithError");
            }
        }

        [Fact]
        public void ProxySetByTheConsoleComesBackFromTheService()
        {
            // Every field is set to a distinct value, so the read-back comparison would catch any
            // swapped or dropped field.
            var proxy = new ProxySetup(ProxySetType.Manual) { ProxyAddress = "127.0.0.1", ProxyPort = 3128, ProxyDomain = "dom", ProxyUser = "u", ProxyPassword = "segreta" };
            using (var client = service.NewClient())
            {
                Assert.Equal(1, client.Presenter.SetProxy(proxy).Status);
                // GetModelService pulls the service model into Methods; it must succeed (0) before
                // ModelConsoleProxy holds the service's copy.
                Assert.Equal(0, client.Presenter.GetModelService().Status);
                ProxySetup read = client.Methods.ModelConsoleProxy;
                Assert.Equal(new object[] { ProxySetType.Manual, "127.0.0.1", 3128, "dom", "u", "segreta" },
                    new object[] { read.ProxySet, read.ProxyAddress, read.ProxyPort, read.ProxyDomain, read.ProxyUser, read.ProxyPassword });
                // The service stores the proxy in its own file. The password must not appear there
                // in plain text.
                Assert.DoesNotContain("segreta", File.ReadAllText(service.ServiceUtils.ProxyFullName.ToString()));
                // A default ProxySetup is sent so that later downloads do not go through the
                // manual proxy just set.
                Assert.Equal(1, client.Presenter.SetProxy(new ProxySetup()).Status);
            }
        }

        [Fact]
        public void NewsActionWritesTheConsoleNewsFile()
        {
            // The source is a temporary folder outside the share; the target lies under the
            // share's DUS folder, which is what makes the copy allowed.
            string from = CommonTests.TempDir(), to = Directory.CreateDirectory(Path.Combine(service.DirectoryDUS, "NEWSACTION")).FullName;
            var news = new DUSNews();
            // The title contains '|', the separator used by the request strings, and the URL
            // contains '&', which XML must escape. The byte-for-byte comparison shows both survive
            // the copy.
            news.DUSNewsCustoms.DUSNewsCustom = new List<DUSNewsCustom> { new DUSNewsCustom { FeedTitle = "Notizie | Ultime", FeedUrl = "http://127.0.0.1/rss?a=1&b=2" } };
            using (var client = service.NewClient())
            {
                var db = new RENVITIX.Common.Utils.Database(client.Utils);
                db.WriteDBNews(from, news);
                Assert.Equal(1, client.Presenter.News_Action(Path.Combine(to, "news.xml"), Path.Combine(from, "news.xml")).Status);
                Assert.Equal(File.ReadAllText(Path.Combine(from, "news.xml")), File.ReadAllText(Path.Combine(to, "news.xml")));
            }
        }

        [Fact]
        public void NewsActionWritesNothingOutsideTheShare()
        {
            string from = CommonTests.TempDir(), to = CommonTests.TempDir();
            File.WriteAllText(Path.Combine(from, "news.xml"), "<DUSNews />");
            using (var client = service.NewClient())
            {
                // The same copy with a target outside the share is refused with -1, and the
                // assertion after the using block confirms no file was created.
                Assert.Equal(-1, client.Presenter.News_Action(Path.Combine(to, "news.xml"), Path.Combine(from, "news.xml")).Status);
            }
            Assert.False(File.Exists(Path.Combine(to, "news.xml")));
        }

        [Fact]
        public void FileActionDeletesTheFilesOfTheMask()
        {
            // A folder under the share's DUS folder, so the delete request is within the allowed
            // area.
            string dir = Directory.CreateDirectory(Path.Combine(service.DirectoryDUS, "FILEACTION")).FullName;
            foreach (string name in new[] { "a.tmp", "b.tmp", "c.txt" })
            {
                File.WriteAllText(Path.Combine(dir, name), name);
            }
            using (var client = service.NewClient())
            {
                // The request is "DELETE|" followed by a path with a wildcard. "*.tmp" should
                // remove a.tmp and b.tmp and leave c.txt.
                Assert.Equal(1, client.Presenter.File_Action(new StringBuilder("DELETE|" + Path.Combine(dir, "*.tmp"))).Status);
            }
            Assert.Equal(new[] { Path.Combine(dir, "c.txt") }, Directory.GetFiles(dir));
        }

        [Fact]
        public void FileActionDeletesNothingOutsideTheShare()
        {
            string dir = CommonTests.TempDir();
            File.WriteAllText(Path.Combine(dir, "a.tmp"), "a.tmp");
            using (var client = service.NewClient())
            {
                // The same mask pointed at a temporary folder outside the share is refused, and
                // the file is still there afterwards.
                Assert.Equal(-1, client.Presenter.File_Action(new StringBuilder("DELETE|" + Path.Combine(dir, "*.tmp"))).Status);
            }
            Assert.True(File.Exists(Path.Combine(dir, "a.tmp")));
        }

        [Fact]
        public void ExtFindOverUdpGetsTheExtServerReply()
        {
            var constants = new DUS.Plugin.Constants();
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // With a 5 s timeout, a missing reply makes Receive throw and fail the test
                // instead of hanging it.
                udp.Client.ReceiveTimeout = 5000;
                byte[] request = Encoding.ASCII.GetBytes("DUS|CLIENT|EXTFIND");
                udp.Send(request, request.Length, new IPEndPoint(IPAddress.Loopback, constants.ServicePortUDPDefault));
                IPEndPoint from = null;
                string reply = Encoding.ASCII.GetString(udp.Receive(ref from));
                // The reply must begin with this host's name and the service's default TCP port,
                // and carry the brand and host name between separators.
                Assert.StartsWith("DUS|EXTSERVER|" + Dns.GetHostName() + ":" + constants.ServicePortTCPDefault, reply);
                Assert.Contains("|Melreno|" + Dns.GetHostName() + "|", reply);
            }
        }

        [Fact]
        public void AOneByteReadIsDroppedAndTheNextRequestIsAnswered()
        {
            using (var client = service.NewClient())
            {
                // The client's connected socket is taken from ModelTCP by reflection to send one
                // raw byte outside the request framing.
                var socket = (Socket)typeof(RENVITIX.Common.TCP.ModelTCP).GetProperty("Socket", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(client.Methods.ModelTCP);
                socket.Send(new byte[] { 0x0A });
                Thread.Sleep(500);
                // After 500 ms, a normal request on the same connection must still return 0. This
                // shows the stray byte was dropped without closing the link.
                Assert.Equal(0, client.Methods.GetModelConsole(false).Status);
            }
        }
    }

    /// <summary>
    /// Avvio e arresto di un proprio ServiceCore, fuori dalla collezione "Service" (le collezioni girano una alla volta).
    /// </summary>
    public class ServiceLifecycleTests
    {
        [Fact]
        public void StartedServiceAnswersAndRefusesConnectionsOnceTerminated()
        {
            int port = new DUS.Plugin.Constants().ServicePortTCPDefault;
            // Start rewrites the registry values and deletes the service Config folder before
            // creating the core, so this core starts from the same clean state as the fixture's.
            ServiceCore core = ServiceFixture.Start();
            using (var client = new Client())
            {
                Assert.Equal(0, client.Methods.GetModelConsole(false).Status);
            }
            core.Terminate();
            core.Dispose();
            // Once Terminate and Dispose have run, nothing listens on the default TCP port, so a
            // new connection must be refused.
            var refused = Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
            Assert.Equal(SocketError.ConnectionRefused, refused.SocketErrorCode);
        }

        [Fact]
        public void ABusyUdpPortMovesTheDiscoveryToAFreePort()
        {
            int busy = new DUS.Plugin.Constants().ServicePortUDPDefault;
            // la porta UDP del servizio (e la TCP dello stesso numero) tenute da altri, senza riuso dell'indirizzo
            using (var udpBusy = new UdpClient(AddressFamily.InterNetwork) { ExclusiveAddressUse = true })
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // ExclusiveAddressUse together with an explicit Bind keeps the default UDP port
                // taken. A TCP listener holds the same number on TCP as well.
                udpBusy.Client.Bind(new IPEndPoint(IPAddress.Loopback, busy));
                var tcpBusy = new TcpListener(IPAddress.Loopback, busy);
                tcpBusy.Start();
                ServiceCore core = ServiceFixture.Start();
                try
                {
                    // The port the core actually chose is read from its private constants field;
                    // it must differ from the busy default.
                    var constants = (DUS.Plugin.Constants)typeof(ServiceCore).GetField("constants", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(core);
                    Assert.NotEqual(busy, constants.ServicePortUDPDefault);
                    udp.Client.ReceiveTimeout = 5000;
                    byte[] request = Encoding.ASCII.GetBytes("DUS|CLIENT|FIND");
                    udp.Send(request, request.Length, new IPEndPoint(IPAddress.Loopback, constants.ServicePortUDPDefault));
                    IPEndPoint from = null;
                    // A FIND sent to the chosen port must get a SERVER reply, which shows
                    // discovery moved rather than failed.
                    Assert.StartsWith("DUS|SERVER|", Encoding.ASCII.GetString(udp.Receive(ref from)));
                }
                finally
                {
                    // The finally block stops the core and the TCP listener even when an assertion
                    // fails, so the default ports are free for the following tests.
                    core.Terminate();
                    core.Dispose();
                    tcpBusy.Stop();
                }
            }
        }
    }
}
