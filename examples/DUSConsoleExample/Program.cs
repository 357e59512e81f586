using System;
using System.IO;
using System.Threading;
using DUSConsole.COM;

/// <summary>
/// Plays the COM client of DUSConsole: Communication, CommunicationLock and Events for one product,
/// against the running service. Prints what each member returns.
/// Usage: DUSConsoleExample host:port CustomerCode ProductCode LineCode Extension [status.inf]
/// </summary>
class Program
{
    static Communication com, current;

    static void Main(string[] args)
    {
        string customer = args[1], product = args[2], line = args[3], extension = args[4];
        current = com = new Communication();
        com.SetConfigService(args[0]);
        Print("GetConfigService", () => com.GetConfigService());

        Events events = new Events();
        ManualResetEvent done = new ManualResetEvent(false);
        events.OnDone += (status, message) => { Console.WriteLine("OnDone: " + status + " / " + message); done.Set(); };

        DUSRequests request = new DUSRequests { Code = customer, ProductCode = product, LineCode = line, Extension = extension, NumProduct = "1" };
        request.AddItem(new DUSRequestModule { Code = "0000", Version = "00100000000" });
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
        foreach (string name in new[] { "Ping", "PingToWeb", "IsDaShareWritableByService", "IsDaShareWritableByConsole" })
        {
            names.AddItem(new DUSCheckName { Name = name });
        }
        Print("ServiceChecks", () => { DUSChecks c = com.ServiceChecks(names); return c.Result + " " + string.Join(", ", c.List.ConvertAll(x => x.Name + "=" + x.Result)); });

        Print("SetProductVersion", () => com.SetProductVersion(request));
        Print("SetCurrentVersion", () => { com.SetCurrentVersion(customer, product, "SN1", "00100000000", DateTime.Now.ToString("yyyyMMdd")); return ""; });
        Print("SetCurrentVersionWithBrand", () => { com.SetCurrentVersionWithBrand(customer, product, "SN1", "00100000000", DateTime.Now.ToString("yyyyMMdd"), "Melreno"); return ""; });
        Print("GetNewUpdates", () => Infos(com.GetNewUpdates(request)));
        Print("GetNewAllUpdates", () => Infos(com.GetNewAllUpdates(request)));
        Print("QueueUpdates", () => com.QueueUpdates(request));
        Print("QueueAllUpdates", () => com.QueueAllUpdates(request));
        Print("CheckUpdates", () => { com.CheckUpdates(request); return ""; });
        Print("CheckAllUpdates", () => { com.CheckAllUpdates(request); return ""; });
        if (args.Length > 5)
        {
            Print("CheckUpdatesByStatusInf", () => { com.CheckUpdatesByStatusInf(args[5], extension); return ""; });
        }
        Thread.Sleep(5000);
        Print("GetQueueInfo", () => Infos(com.GetQueueInfo(dusProduct, true, true, false, request)));
        Print("IsDownloadInProgress", () => com.IsDownloadInProgress(dusProduct));
        Print("GetProductDir", () => com.GetProductDir(dusProduct));

        DUSFeed feed = new DUSFeed { CustomerCode = customer, ProductCode = product, LineCode = line, Extension = extension, ProductDescription = product, Brand = "Melreno" };
        DUSPill pill = new DUSPill { CustomerCode = customer, ProductCode = product, LineCode = line, Extension = extension, ProductDescription = product, Brand = "Melreno" };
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

        if (com.GetDaShare() != null)
        {
            string tmp = Path.Combine(com.GetDaShare(), "DUSConsoleExample.tmp");
            File.WriteAllText(tmp, "x");
            Print("DeleteFile", () => { com.DeleteFile(tmp); return "exists after: " + File.Exists(tmp); });
        }
        Print("CleanCache", () => { com.CleanCache(new DUSCleanCache { ProductCode = product }); return ""; });
        Print("CleanCacheAll", () => { com.CleanCacheAll(); return ""; });

        using (CommunicationLock communicationLock = new CommunicationLock())
        {
            communicationLock.LockProduct = new DUSLockProduct { Brand = "Melreno", ProductCode = product, LineCode = line, Extension = extension };
            Console.WriteLine("Lock: " + communicationLock.Lock());
            communicationLock.KeepAlive();
            Console.WriteLine("Unlock: " + communicationLock.Unlock());
        }

        string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dus-example-standalone")).FullName;
        using (Communication standalone = new Communication { IsStandalone = true, RootDaShareTmp = root })
        {
            current = standalone;
            Print("Standalone CheckUpdates", () => { standalone.CheckUpdates(request); return ""; });
            Print("Standalone IsDownloadInProgress", () => standalone.IsDownloadInProgress(dusProduct));
            Print("Standalone GetQueueInfo", () => Infos(standalone.GetQueueInfo(dusProduct, true, false, false, request)));
        }
        Console.WriteLine("OnDone within 60 s: " + done.WaitOne(60000));
        com.Dispose();
    }

    static void Print(string name, Func<object> call)
    {
        object result = call();
        Console.WriteLine("{0}: {1}{2}", name, result, string.IsNullOrEmpty(current.LastError) ? "" : "  LastError: " + current.LastError.Trim());
    }

    static string Servers(DUSServers servers)
    {
        return string.Join(", ", Array.ConvertAll(servers.List, s => s.Name + " " + s.Address + ":" + s.Port));
    }

    static string Infos(DUSQueueInfos infos)
    {
        return infos.List.Count + " " + string.Join(", ", infos.List.ConvertAll(i => i.ProductCode + " " + i.ReleaseCodeDotted + " " + i.Status + (i.Downloaded ? " downloaded" : "")));
    }
}
