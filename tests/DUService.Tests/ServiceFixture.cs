using System;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DUService.Tests
{
    /// <summary>
    /// Il servizio vero (ServiceCore) nel processo dei test, su una share in una cartella temporanea
    /// registrata nel registro di Mono come farebbe l'installer.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public ServiceCore Core { get; private set; }

        public string Share { get; private set; }

        /// <summary>
        /// La cartella del database della share: Share/DUS.
        /// </summary>
        public string DirectoryDUS { get { return Path.Combine(Share, "DUS"); } }

        public ServiceFixture()
        {
            BackofficeStandIn.Start();
            Share = Start(out ServiceCore core);
            Core = core;
        }

        internal static string Start(out ServiceCore core)
        {
            string root = CommonTests.TempDir();
            string share = Path.Combine(root, "share");
            string key = Path.Combine(root, "registry", "LocalMachine", "software", "melreno", "dus");
            Directory.CreateDirectory(share);
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), string.Format(
                "<values>\n<value name=\"ShareName\" type=\"string\">{0}</value>\n<value name=\"SharePath\" type=\"string\">{0}</value>\n<value name=\"SharePathFull\" type=\"string\">{0}</value>\n</values>\n", share));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));
            core = new ServiceCore();
            core.Initialize();
            return share;
        }

        public Client NewClient()
        {
            return new Client();
        }

        public void Dispose()
        {
            Core.Terminate();
            Core.Dispose();
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// Il lato console come lo collega CommunicationLock: Methods, Presenter.Console, TCP.Console e ModelTCP.
    /// </summary>
    public class Client : IDisposable
    {
        public RENVITIX.Common.Utils.Console Utils { get; private set; }

        public RENVITIX.Common.Model.Methods Methods { get; private set; }

        public RENVITIX.Common.Presenter.Console Presenter { get; private set; }

        public RENVITIX.Common.TCP.Console ConsoleTCP { get; private set; }

        public System.Collections.Generic.List<string> Messages { get; } = new System.Collections.Generic.List<string>();

        public Client()
        {
            var constants = new DUS.Plugin.Constants();
            var model = new RENVITIX.Common.Model.Main();
            Utils = CommonTests.NewUtils();
            var modelTCP = new RENVITIX.Common.TCP.ModelTCP(Utils) { ModelConsole = model };
            ConsoleTCP = new RENVITIX.Common.TCP.Console { ModelConsole = model, Utils = Utils, ModelTCP = modelTCP };
            ConsoleTCP.Initialize();
            Methods = new RENVITIX.Common.Model.Methods { ModelTCP = modelTCP, Utils = Utils };
            Presenter = new RENVITIX.Common.Presenter.Console { ModelConsole = model, Utils = Utils, ConsoleTCP = ConsoleTCP, ModelConsoleMethods = Methods, ModelTCP = modelTCP };
            Presenter.Initialize();
            Presenter.SOLROTIAMessageChanged += (sender, e) => Messages.Add(e.Message);
            Presenter.SOLROTIAMessageChangedFP += (sender, e) => Messages.Add(e.Message);
            ConsoleTCP.SaveServiceIP("127.0.0.1:" + constants.ServicePortTCPDefault);
            string err = string.Empty;
            Presenter.ConnectToService(ref err, constants.ServicePortTCPDefault, true);
            Assert.Equal(string.Empty, err);
        }

        public void Dispose()
        {
            Presenter.DisconnectFromService();
        }
    }
}
