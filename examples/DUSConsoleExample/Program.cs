/*
 * Runs in one of two modes, chosen by the first argument. In the normal mode, Main configures one
 * Communication and then calls a long series of its members through Print, which runs each call
 * and prints its result together with the LastError of the instance held in current. It then runs
 * CommunicationLock and a standalone Communication, and finally waits for OnDone. With --show,
 * ShowControl wires a presenter to the service, hosts the named control and disconnects once the
 * form closes. In both modes SetConfigService is called on com before any other member.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using DUSConsole.COM;
using DUSConsole.View;

/// <summary>
/// Plays the COM client of DUSConsole: Communication, CommunicationLock and Events for one product,
/// against the running service. Prints what each member returns.
/// Usage: DUSConsoleExample host:port CustomerCode ProductCode LineCode Extension [status.inf]
/// or: DUSConsoleExample --show ucDownloads|ucDownloadsStandalone|ucDownloads1|ucProducts|ucBroadcast host:port
/// </summary>
class Program
{
    /// <summary>
    /// com is the client configured from the command line. current is the instance Print reads
    /// LastError from, and it is switched to the standalone client inside its using block.
    /// </summary>
    static Communication com, current;

    static void Main(string[] args)
    {
        // With no arguments this indexing throws IndexOutOfRangeException. The --show mode needs
        // two more arguments, and the normal mode needs at least five in total.
        if (args[0] == "--show")
        {
            ShowControl(args[1], args[2]);
            return;
        }
        // args[0] is host:port, which goes to SetConfigService. args[1] to args[4] identify the
        // product in every request built below.
        string customer = args[1], product = args[2], line = args[3], extension = args[4];
        // current must be set before the first Print, which dereferences it to read LastError.
        current = com = new Communication();
        com.SetConfigService(args[0]);
        Print("GetConfigService", () => com.GetConfigService());

        Events events = new Events();
        ManualResetEvent done = new ManualResetEvent(false);
        // The handler is attached before any request is sent. It signals done, which the final
        // line waits on.
        events.OnDone += (status, message) => { Console.WriteLine("OnDone: " + status + " / " + message); done.Set(); };

        // The installed state is one module, code 0000 at version 00100000000. This same request
        // object is passed to every version, update and queue call below.
        DUSRequests request = new DUSRequests { Code = customer, ProductCode = product, LineCode = line, Extension = extension, NumProduct = "1" };
        request.AddItem(new DUSRequestModule { Code = "0000", Version = "00100000000" });
        // dusProduct names the same product without modules, for the calls that need only its
        // identity.
        DUSProduct dusProduct = new DUSProduct { CustomerCode = customer, ProductCode = product, LineCode = line, Extension = extension };

        Print("Ping", () => com.Ping());
        Print("GetVersionConsole", () => com.GetVersionConsole());
        Print("GetVersionService", () => com.GetVersionService());
        Print("GetVersionWebService", () => com.GetVersionWebService());
        Print("PingToWeb", () => com.PingToWeb());
        Print("GetUIService", () => com.GetUIService());
        Print("GetDaShareNoCache", () => com.GetDaShareNoCache());
        Print("GetDaShare", () => com.GetDaShare());
        Print("GetDaShareNews", () => com.GetDaShareNews());
        Print("IsDaShareWritableByService", () => com.IsDaShareWritableByService());
        Print("IsDaShareWritableByConsole", () => com.IsDaShareWritableByConsole());
        Print("GetServices", () => Servers(com.GetServices()));
        Print("GetServicesName", () => Servers(com.GetServicesName()));
        DUSCheckNames names = new DUSCheckNames();
        // Each name is a Communication member already called above. ServiceChecks returns an
        // overall Result plus one Result per name, and the line below prints both.
        foreach (string name in new[] { "Ping", "PingToWeb", "IsDaShareWritableByService", "IsDaShareWritableByConsole" })
        {
            names.AddItem(new DUSCheckName { Name = name });
        }
        Print("ServiceChecks", () => { DUSChecks c = com.ServiceChecks(names); return c.Result + " " + string.Join(", ", c.List.ConvertAll(x => x.Name + "=" + x.Result)); });

        Print("SetProductVersion", () => com.SetProductVersion(request));
        // Void members are wrapped to return an empty string, so Print can still show their
        // LastError. The date argument is today's date as eight digits, year then month then day.
        Print("SetCurrentVersion", () => { com.SetCurrentVersion(customer, product, "SN1", "00100000000", DateTime.Now.ToString("yyyyMMdd")); return ""; });
        Print("SetCurrentVersionWithBrand", () => { com.SetCurrentVersionWithBrand(customer, product, "SN1", "00100000000", DateTime.Now.ToString("yyyyMMdd"), "Melreno"); return ""; });
        Print("GetNewUpdates", () => Infos(com.GetNewUpdates(request)));
        Print("GetNewAllUpdates", () => Infos(com.GetNewAllUpdates(request)));
        Print("QueueUpdates", () => com.QueueUpdates(request));
        Print("QueueAllUpdates", () => com.QueueAllUpdates(request));
        Print("CheckUpdates", () => { com.CheckUpdates(request); return ""; });
        Print("CheckAllUpdates", () => { com.CheckAllUpdates(request); return ""; });
        // The status.inf path is optional, so this check runs only when a sixth argument is given.
        if (args.Length > 5)
        {
            Print("CheckUpdatesByStatusInf", () => { com.CheckUpdatesByStatusInf(args[5], extension); return ""; });
        }
        // The five-second pause separates queuing and checking from the reads of queue state. This
        // call asks GetQueueInfo with true, true, false, while the standalone call later uses
        // true, false, false.
        Thread.Sleep(5000);
        Print("GetQueueInfo", () => Infos(com.GetQueueInfo(dusProduct, true, true, false, request)));
        Print("IsDownloadInProgress", () => com.IsDownloadInProgress(dusProduct));
        Print("GetProductDir", () => com.GetProductDir(dusProduct));

        // Feed, pill and custom feed each go through add, download, full-name lookup and delete in
        // that order, so each sequence ends by deleting what it added.
        DUSFeed feed = new DUSFeed { CustomerCode = customer, ProductCode = product, LineCode = line, Extension = extension, ProductDescription = product, Brand = "Melreno" };
        DUSPill pill = new DUSPill { CustomerCode = customer, ProductCode = product, LineCode = line, Extension = extension, ProductDescription = product, Brand = "Melreno" };
        // Combining a base Uri with a path that starts with '/' replaces the base's whole path.
        // Only the scheme, host and port of rssUrl survive, so a base whose path is /a/b becomes
        // /feeds/custom.xml on the same host.
        DUSCustomFeed customFeed = new DUSCustomFeed { Title = product, Url = new Uri(new Uri(new DUS.Plugin.Constants().rssUrl), "/feeds/custom.xml").ToString() };
        Print("AddNews", () => com.AddNews(feed));
        Print("DownloadNews", () => com.DownloadNews());
        Print("GetNewsFullname", () => com.GetNewsFullname(feed));
        Print("DeleteNews", () => com.DeleteNews(feed));
        Print("AddPill", () => com.AddPill(pill));
        Print("DownloadPills", () => com.DownloadPills());
        Print("GetPillFullname", () => com.GetPillFullname(pill));
        Print("DeletePill", () => com.DeletePill(pill));
        Print("AddCustomNews", () => com.AddCustomNews(customFeed));
        Print("DownloadCustomNews", () => com.DownloadCustomNews());
        Print("GetCustomNewsFullname", () => com.GetCustomNewsFullname(customFeed));
        Print("DeleteCustomNews", () => com.DeleteCustomNews(customFeed));

        // This runs only when a share path is returned. The file is written first, so the printed
        // File.Exists shows whether DeleteFile removed it.
        if (com.GetDaShare() != null)
        {
            string tmp = Path.Combine(com.GetDaShare(), "DUSConsoleExample.tmp");
            File.WriteAllText(tmp, "x");
            Print("DeleteFile", () => { com.DeleteFile(tmp); return "exists after: " + File.Exists(tmp); });
        }
        Print("CleanCache", () => { com.CleanCache(new DUSCleanCache { ProductCode = product }); return ""; });
        Print("CleanCacheAll", () => { com.CleanCacheAll(); return ""; });

        // Lock, KeepAlive and Unlock run in this order on one instance, and the using block
        // disposes it even if a call throws.
        using (CommunicationLock communicationLock = new CommunicationLock())
        {
            communicationLock.LockProduct = new DUSLockProduct { Brand = "Melreno", ProductCode = product, LineCode = line, Extension = extension };
            Console.WriteLine("Lock: " + communicationLock.Lock());
            communicationLock.KeepAlive();
            Console.WriteLine("Unlock: " + communicationLock.Unlock());
        }

        // CreateDirectory also succeeds when the folder already exists, so repeated runs reuse the
        // same temp folder.
        string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dus-example-standalone")).FullName;
        // The object initializer sets IsStandalone and RootDaShareTmp before the first call on
        // this instance.
        using (Communication standalone = new Communication { IsStandalone = true, RootDaShareTmp = root })
        {
            // From here on Print reports this instance's LastError. current is not switched back,
            // and com's remaining Dispose call is not printed.
            current = standalone;
            Print("Standalone CheckUpdates", () => { standalone.CheckUpdates(request); return ""; });
            Print("Standalone IsDownloadInProgress", () => standalone.IsDownloadInProgress(dusProduct));
            Print("Standalone GetQueueInfo", () => Infos(standalone.GetQueueInfo(dusProduct, true, false, false, request)));
        }
        // WaitOne returns false if OnDone has not fired within 60000 ms. com is disposed only
        // after the wait, so it stays alive for the whole 60 s.
        Console.WriteLine("OnDone within 60 s: " + done.WaitOne(60000));
        com.Dispose();
    }

    /// <summary>
    /// Hosts one control in a Form, with a presenter wired as CommunicationLock wires it; the lists
    /// are read again every 3 s.
    /// </summary>
    static void ShowControl(string control, string service)
    {
        current = com = new Communication();
        com.SetConfigService(service);
        // The share path is read once. It is reused by ucDownloads1 for its section list and by
        // ucProducts, which receives its parent directory.
        string dus = com.GetDaShare();
        DUS.Plugin.Constants constants = new DUS.Plugin.Constants();
        // The objects are built in dependency order. utils comes first, then the model and the TCP
        // layer sharing one Main model, then Methods and the presenter, which receive all of them.
        // Each Initialize runs only after its object's properties are set.
        RENVITIX.Common.Utils.Console utils = new RENVITIX.Common.Utils.Console(constants.BrandName, constants.SuiteName, constants.ServiceNameShort, constants.ServiceNameShortSOLROTIA) { InstallType = "Console" };
        utils.Initialize();
        RENVITIX.Common.Model.Main model = new RENVITIX.Common.Model.Main();
        RENVITIX.Common.TCP.ModelTCP modelTCP = new RENVITIX.Common.TCP.ModelTCP(utils) { ModelConsole = model };
        RENVITIX.Common.TCP.Console consoleTCP = new RENVITIX.Common.TCP.Console { ModelConsole = model, Utils = utils, ModelTCP = modelTCP };
        consoleTCP.Initialize();
        RENVITIX.Common.Model.Methods methods = new RENVITIX.Common.Model.Methods { ModelTCP = modelTCP, Utils = utils };
        RENVITIX.Common.Presenter.Console presenter = new RENVITIX.Common.Presenter.Console { ModelConsole = model, Utils = utils, ConsoleTCP = consoleTCP, ModelConsoleMethods = methods, ModelTCP = modelTCP };
        presenter.Initialize();
        presenter.SOLROTIAMessageChanged += (sender, e) => Console.WriteLine(e.Message);
        presenter.SOLROTIAMessageChangedFP += (sender, e) => Console.WriteLine(e.Message);
        string err = string.Empty;
        // The presenter is given the default TCP port from constants, while the host:port argument
        // reaches only com. err receives the error text by ref and is printed next to
        // IsServiceConnected.
        presenter.ConnectToService(ref err, constants.ServicePortTCPDefault, true);
        Console.WriteLine("ConnectToService: {0} {1}", presenter.IsServiceConnected, err);

        Form form = new Form { Text = control, Width = 900, Height = 500 };
        // A Windows Forms timer raises Tick on the UI thread, so the handlers can assign to the
        // controls directly.
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 3000 };
        UserControl uc = null;
        switch (control)
        {
            case "ucDownloads":
                ucDownloads downloads = new ucDownloads { PresenterConsole = presenter, Utils = utils };
                // Each tick first refreshes the presenter's model, then passes
                // methods.Model.Downloads to the control.
                timer.Tick += delegate { presenter.GetModelConsole(); downloads.Downloads = methods.Model.Downloads; };
                uc = downloads;
                break;
            case "ucDownloadsStandalone":
                ucDownloadsStandalone standalone = new ucDownloadsStandalone { PresenterConsole = presenter, Utils = utils };
                timer.Tick += delegate { presenter.GetModelConsole(); standalone.Downloads = methods.Model.Downloads; };
                uc = standalone;
                break;
            case "ucDownloads1":
                ucDownloads1 sections = new ucDownloads1();
                // Every tick builds a new Database reader and reads all sections from the share
                // path, then shows them together with the current downloads.
                timer.Tick += delegate { presenter.GetModelConsole(); sections.Show(new RENVITIX.Common.Utils.Database(utils).GetAllSection(dus), methods.Model.Downloads); };
                uc = sections;
                break;
            case "ucProducts":
                ucProducts products = new ucProducts { PresenterConsole = presenter, Utils = utils };
                // ucProducts is filled once, when the form is shown. The timer still starts, but
                // no Tick handler is attached in this case.
                form.Shown += delegate { products.RefreshListView(Path.GetDirectoryName(dus), constants.ServiceNameShort); products.ReadAutoCheck(); };
                uc = products;
                break;
            case "ucBroadcast":
                ucBroadcast broadcast = new ucBroadcast { ServiceNameShort = constants.ServiceNameShort, SOLROTIADefaultBroadcastPort = constants.ServicePortUDPDefault };
                // The handler saves the address and port chosen in the control through the
                // presenter, then prints the service IP read back.
                broadcast.SOLROTIAToolStripItemClicked += delegate { presenter.ConnectToServiceSave(broadcast.Address, broadcast.Port); Console.WriteLine("Salvato: " + presenter.LoadPropertyServiceIP()); };
                // solo unicast a 127.0.0.1: niente broadcast né multicast
                form.Shown += delegate { broadcast.StartUnicast(IPAddress.Loopback); Thread.Sleep(1000); broadcast.Stop(); broadcast.Display(); };
                uc = broadcast;
                break;
        }
        // An argument that matches no case leaves uc null, so this line throws
        // NullReferenceException before any form is shown.
        uc.Dock = DockStyle.Fill;
        form.Controls.Add(uc);
        // Shown handlers run in subscription order, so the timer starts only after the ucProducts
        // or ucBroadcast handler has finished.
        form.Shown += delegate { timer.Start(); };
        // Application.Run blocks until the form closes, and only then does the presenter
        // disconnect.
        Application.Run(form);
        presenter.DisconnectFromService();
    }

    /// <summary>
    /// The call runs first and LastError is read right after it. A null or empty LastError adds
    /// nothing; otherwise it is trimmed and appended after two spaces.
    /// </summary>
    static void Print(string name, Func<object> call)
    {
        object result = call();
        Console.WriteLine("{0}: {1}{2}", name, result, string.IsNullOrEmpty(current.LastError) ? "" : "  LastError: " + current.LastError.Trim());
    }

    static string Servers(DUSServers servers)
    {
        // Each server becomes "Name Address:Port", and the entries are joined with ", ".
        return string.Join(", ", Array.ConvertAll(servers.List, s => s.Name + " " + s.Address + ":" + s.Port));
    }

    static string Infos(DUSQueueInfos infos)
    {
        // Prints the entry count, then for each entry its product code, dotted release code and
        // status, adding " downloaded" when Downloaded is true.
        return infos.List.Count + " " + string.Join(", ", infos.List.ConvertAll(i => i.ProductCode + " " + i.ReleaseCodeDotted + " " + i.Status + (i.Downloaded ? " downloaded" : "")));
    }
}
