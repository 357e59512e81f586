using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using DUService.Downloaders;
using RENVITIX.Common.Model;
using Xunit;

namespace DUService.Tests
{
    /// <summary>
    /// L'auto aggiornamento: SelfDownloader dal sito AutoUpdate del backoffice sostitutivo e Updater con
    /// il sostituto di wyUpdate accanto a DUService.exe.
    /// </summary>
    [Collection("Service")]
    public class SelfUpdateTests : IDisposable
    {
        /// <summary>
        /// Pipe-separated request; WriteProducts takes field 1 (PROD1) as the product code.
        /// </summary>
        private const string Authorised = "1001|PROD1|LIN1|EXT1|NP1|0";
        private readonly ServiceFixture service;
        private readonly string products;
        private readonly byte[] productsBefore;

        public SelfUpdateTests(ServiceFixture service)
        {
            this.service = service;
            products = Path.Combine(service.DirectoryDUS, "products.xml");
            // Null records that no products.xml existed, so Dispose then only deletes the test's
            // copy.
            productsBefore = File.Exists(products) ? File.ReadAllBytes(products) : null;
            if (Directory.Exists(ServiceUpd(service.Share)))
            {
                Directory.Delete(ServiceUpd(service.Share), true);
            }
        }

        public void Dispose()
        {
            File.Delete(products);
            if (productsBefore != null)
            {
                File.WriteAllBytes(products, productsBefore);
            }
        }

        [Fact]
        public void TheTimerSelfDownloadBringsTheListedFilesOnlyToAProductThatAuthTxtAuthorises()
        {
            WriteProducts("1002|PROD2|LIN2|EXT2|NP2|0");
            // A three-hour tick of dtLastCheckCheckAutoUpdate makes the check due; for the
            // unauthorised PROD2 nothing reaches the share.
            ServiceTimer.Tick(service.Core, "dtLastCheckCheckAutoUpdate", TimeSpan.FromHours(3));
            Assert.False(Directory.Exists(ServiceUpd(service.Share)));

            WriteProducts(Authorised);
            ServiceTimer.Tick(service.Core, "dtLastCheckCheckAutoUpdate", TimeSpan.FromHours(3));
            // For the authorised product, both listed files arrive, compared in ordinal order as
            // Files sorts them.
            Assert.Equal(new[] { "updateserviceoffline.all.to.1.1.0.zip", "wyserverDUService.zip" }, Files(ServiceUpd(service.Share)));
        }

        [Fact]
        public void TheOfflineSelfUpdateAppliesTheDownloadedZipThroughWyUpdateAndTheNextStartReadsTheResult()
        {
            // Version.txt beside the test binaries is what the update rewrites, so its bytes are
            // saved here and restored in finally.
            string versionTxt = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Version.txt");
            byte[] installed = File.ReadAllBytes(versionTxt);
            string log = Path.Combine(CommonTests.NewUtils("SERVICE").DirWorkFullName.ToString(), "DUS.UpdateServiceOffline.log");
            // Removing the old log makes WaitForSuccess see only this run's result.
            File.Delete(log);
            WriteProducts(Authorised);
            try
            {
                using (new AppSetting("IsAutoUpdateEnabled", "true"))
                {
                    ServiceTimer.Call(service.Core, "CheckDownloadAutoUpdate");
                    // After CheckDownloadAutoUpdate fetches the zip, CheckUpdateOffline must
                    // report true, and the update runs until Version.txt reads 1.1.0.
                    Assert.True((bool)ServiceTimer.Call(service.Core, "CheckUpdateOffline"));
                    WaitForSuccess(log);
                    Assert.Equal("Version=1.1.0", File.ReadAllLines(versionTxt)[0]);

                    // il successivo avvio (0: l'aggiornamento precedente è riuscito) legge il risultato una volta
                    using (var updater = new Updater(CommonTests.NewUtils("SERVICE"), null))
                    {
                        Assert.Equal(0, updater.Start("clientOffline.wyc"));
                    }
                    // Reading the result on start deletes the log, so a second CheckUpdateOffline
                    // has nothing to apply and reports false.
                    Assert.False(File.Exists(log));
                    Assert.False((bool)ServiceTimer.Call(service.Core, "CheckUpdateOffline"));
                }
            }
            finally
            {
                File.WriteAllBytes(versionTxt, installed);
            }
        }

        [Fact]
        public void TheConsoleUpdaterChecksAndAppliesAConsoleUpdateFromTheShare()
        {
            string versionTxt = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Version.txt");
            byte[] installed = File.ReadAllBytes(versionTxt);
            string consoleUpd = Path.Combine(service.DirectoryDUS, "ConsoleUpd");
            string log = Path.Combine(CommonTests.NewUtils().DirWorkFullName.ToString(), "DUS.UpdateConsoleOffline.log");
            File.Delete(log);
            try
            {
                ConsoleZip(consoleUpd, "1.0.0.0");
                var updater = new DUSConsole.Updater(CommonTests.NewUtils(), null, null, service.Share, null);
                Assert.Equal("Nessun aggiornamento disponibile.", Assert.Single(updater.Start("clientOffline.wyc").message));

                // con un aggiornamento Start lancia wyUpdate e chiude il processo (Environment.Exit): qui i suoi due passi
                ConsoleZip(consoleUpd, "1.2.0");
                // With 1.2.0 on the share, CheckUpdateAvailableOffline(false) returns 2, and
                // StartUpdateOffline applies it.
                Assert.Equal(2, Call(updater, "CheckUpdateAvailableOffline", false));
                Call(updater, "StartUpdateOffline");
                WaitForSuccess(log);
                Assert.Equal("Version=1.2.0", File.ReadAllLines(versionTxt)[0]);

                var next = new DUSConsole.Updater(CommonTests.NewUtils(), null, null, service.Share, null);
                // A fresh updater reads the finished update once, reports it, and removes the log.
                Assert.Equal("Aggiornamento terminato", Assert.Single(next.Start("clientOffline.wyc").message));
                Assert.False(File.Exists(log));
            }
            finally
            {
                File.WriteAllBytes(versionTxt, installed);
                Directory.Delete(consoleUpd, true);
            }
        }

        [Theory]
        [InlineData("Melreno", "1001", true)]
        [InlineData("MELRENO", "1001", true)]
        [InlineData("Melreno", "1002", false)]
        [InlineData("Altro", "1001", false)]
        public void AuthTxtMatchesBrandAndCustomerIgnoringCaseAndAnythingWhereItHasAStar(string brand, string customerCode, bool authorised)
        {
            var product = new DUSProduct { Brand = brand, CustomerCode = customerCode, NumProduct = "NP9", ProductCode = "X", LineCode = "Y", Extension = "Z" };
            // Length 2 means both listed files were fetched. Brand is matched without regard to
            // case, while a different customer code or a different brand gets nothing.
            Assert.Equal(authorised, SelfDownload(new Version(1, 0, 0, 0), product).Length == 2);
        }

        [Theory]
        [InlineData("0.0", true)]
        [InlineData("1.0.9", true)]
        [InlineData("1.1.0", false)]
        [InlineData("1.2.0", false)]
        public void LastTxtVersionIsFetchedOnlyWhenNewerThanTheInstalledOneOrNoneIsInstalled(string installedVersion, bool fetched)
        {
            var product = new DUSProduct { Brand = "Melreno", CustomerCode = "1001", NumProduct = "NP1", ProductCode = "PROD1", LineCode = "LIN1", Extension = "EXT1" };
            // The site offers 1.1.0, so installed versions 0.0 and 1.0.9 are fetched, and versions
            // 1.1.0 and 1.2.0 are not.
            Assert.Equal(fetched, SelfDownload(new Version(installedVersion), product).Length == 2);
        }

        [Fact]
        public void ALaterListedFileThatTheSiteDoesNotServeLeavesNoPartialUpdateInTheShare()
        {
            // Urls.txt elenca prima wyserverDUService.zip e poi lo zip della versione: qui il sito non ha il secondo
            string zip = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www", "AutoUpdate", "DUS", "1.1.0", "ServiceUpd", "updateserviceoffline.all.to.1.1.0.zip");
            // Renaming the zip hides it from the test site for this test only; finally moves it
            // back even if the assert fails.
            File.Move(zip, zip + ".off");
            try
            {
                var product = new DUSProduct { Brand = "Melreno", CustomerCode = "1001", NumProduct = "NP1", ProductCode = "PROD1", LineCode = "LIN1", Extension = "EXT1" };
                // The first listed file does download, yet the share must end up with no files at
                // all.
                Assert.Empty(SelfDownload(new Version(1, 0, 0, 0), product));
            }
            finally
            {
                File.Move(zip + ".off", zip);
            }
        }

        /// <summary>
        /// Runs SelfDownloader against a fresh temporary share, with the share and installed
        /// version set by reflection, and returns the sorted names in that share's ServiceUpd
        /// folder (empty if the folder was never created).
        /// </summary>
        private static string[] SelfDownload(Version installed, DUSProduct product)
        {
            string share = CommonTests.TempDir();
            using (var selfDownloader = new SelfDownloader { Utils = CommonTests.NewUtils("SERVICE"), Constants = new DUS.Plugin.Constants() })
            {
                typeof(SelfDownloader).GetProperty("DaShare").SetValue(selfDownloader, share);
                typeof(SelfDownloader).GetProperty("CurrentServiceVersionDUS").SetValue(selfDownloader, installed);
                selfDownloader.Start(new List<DUSProduct> { product });
            }
            return Files(ServiceUpd(share));
        }

        private static void WaitForSuccess(string log)
        {
            // Polls up to 100 times at 100 ms, about 10 s, for the success text; the final assert
            // then fails with the log's actual content, or throws if the log never appeared.
            for (int i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains("Updated successfully")); i++)
            {
                Thread.Sleep(100);
            }
            Assert.StartsWith("Updated successfully", File.ReadAllText(log));
        }

        private static object Call(DUSConsole.Updater updater, string method, params object[] args)
        {
            // Invokes a non-public instance method of the console updater with the given arguments
            // and returns its result.
            return typeof(DUSConsole.Updater).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(updater, args);
        }

        private static void ConsoleZip(string folder, string version)
        {
            Directory.CreateDirectory(folder);
            string zip = Path.Combine(folder, "wyserverDUSConsole.zip");
            // ZipArchiveMode.Create fails on an existing file, so the previous zip is deleted
            // first.
            File.Delete(zip);
            // The writer is disposed before the archive, so the Version.txt entry is complete when
            // the zip is closed.
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("Version.txt").Open()))
            {
                writer.WriteLine("Version=" + version);
            }
        }

        private void WriteProducts(string request)
        {
            // products.xml gets a single scheduled download carrying the request, replacing
            // whatever the file held.
            var download = new DUSDownload { ProductCode = request.Split('|')[1], ProductScheduledDownload = true, ProductRequest = request };
            using (var writer = new StreamWriter(products))
            {
                new XmlSerializer(typeof(List<DUSDownload>)).Serialize(writer, new List<DUSDownload> { download });
            }
        }

        private static string ServiceUpd(string share)
        {
            return Path.Combine(share, "DUS", "ServiceUpd");
        }

        private static string[] Files(string folder)
        {
            // A missing folder yields an empty array, so callers can assert no files without
            // checking that the folder exists.
            string[] names = Directory.Exists(folder) ? Array.ConvertAll(Directory.GetFiles(folder), Path.GetFileName) : new string[0];
            Array.Sort(names, StringComparer.Ordinal);
            return names;
        }
    }
}
