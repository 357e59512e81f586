/*
 * Sends product actions to the service through client.ActionProduct or
 * Presenter.PerformActionTabProduct and checks both the returned status (1 done, -1 stopped) and
 * the effect on disk. The disk effects checked are product folders under DirectoryDUS, the Cache
 * folder, the download list in service.Db, and AutoCheck.config. ProductDir prepares a folder
 * whose files each contain their own name, and Files returns the folder's file names sorted, so
 * the results can be compared as arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RENVITIX.Common.Model;
using Xunit;

namespace DUService.Tests
{
    /// <summary>
    /// DUS_ACTIONPRODUCT sulla share del servizio: pulizie, richieste automatiche e intervallo dei controlli.
    /// </summary>
    [Collection("Service")]
    public class ProductActionTests
    {
        private readonly ServiceFixture service;

        public ProductActionTests(ServiceFixture service)
        {
            this.service = service;
        }

        private string ProductDir(string productCode, params string[] files)
        {
            // Folders live under the fixture's DUS directory named by product code;
            // CreateDirectory does nothing if the folder already exists.
            string dir = Path.Combine(service.DirectoryDUS, productCode);
            Directory.CreateDirectory(dir);
            foreach (string file in files)
            {
                File.WriteAllText(Path.Combine(dir, file), file);
            }
            return dir;
        }

        private static string[] Files(string dir)
        {
            // Names are sorted so that the array equality checks below do not depend on the order
            // the file system lists them in.
            string[] names = Array.ConvertAll(Directory.GetFiles(dir), Path.GetFileName);
            Array.Sort(names);
            return names;
        }

        [Fact]
        public void CleanEmptiesTheProductFolder()
        {
            // CLEAN must remove every file in the folder, not only the .zip archives.
            string dir = ProductDir("PC", "a.zip", "lista", "dynet.ok");
            using (var client = service.NewClient())
            {
                Assert.Equal(1, client.ActionProduct("CLEAN", "PC"));
            }
            Assert.Empty(Files(dir));
        }

        [Fact]
        public void CleanVersionDeletesTheFilesOfLaterReleasesOfTheBrand()
        {
            // PV e' in coda come gia' scaricata: v1.zip, v2.zip, v3.zip con ReleaseCode 001, 002, 003, brand Melreno
            string dir = ProductDir("PV", "v1.zip", "v2.zip", "v3.zip");
            using (var client = service.NewClient())
            {
                // A brand other than the product's leaves all three files in place.
                Assert.Equal(1, client.ActionProduct("CLEANVERSIONBRAND", "Altro", "PV", "001"));
                Assert.Equal(3, Files(dir).Length);
                // Everything after release 002 is removed, so only v3.zip goes.
                Assert.Equal(1, client.ActionProduct("CLEANVERSION", "PV", "002"));
                Assert.Equal(new[] { "v1.zip", "v2.zip" }, Files(dir));
                // With the matching brand and release 001, v2.zip is now the later release and
                // goes as well.
                Assert.Equal(1, client.ActionProduct("CLEANVERSIONBRAND", "Melreno", "PV", "001"));
                Assert.Equal(new[] { "v1.zip" }, Files(dir));
            }
        }

        [Fact]
        public void CleanCacheAllEmptiesTheCache()
        {
            // The cache holds both a product subfolder with a file and a loose file; CLEANCACHEALL
            // must remove both.
            string cache = Path.Combine(service.DirectoryDUS, "Cache");
            Directory.CreateDirectory(Path.Combine(cache, "PK"));
            File.WriteAllText(Path.Combine(cache, "PK", "a.zip"), "a");
            File.WriteAllText(Path.Combine(cache, "b.zip"), "b");
            using (var client = service.NewClient())
            {
                Assert.Equal(1, client.ActionProduct("CLEANCACHEALL"));
            }
            Assert.False(Directory.Exists(Path.Combine(cache, "PK")));
            Assert.False(File.Exists(Path.Combine(cache, "b.zip")));
        }

        [Fact]
        public void AutoRequestFalseAndTrueSwitchTheScheduledDownload()
        {
            // Replaces the download list with a single PA entry; the lambda rereads the list on
            // every call, so each assert sees what the last action saved.
            service.Db.WriteSectionsDwn(new List<DUSDownload> { new DUSDownload { ProductCode = "PA" } });
            Func<bool> scheduled = () => service.Db.ReadDBDownload().Find(d => d.ProductCode == "PA").ProductScheduledDownload;
            using (var client = service.NewClient())
            {
                Assert.Equal(1, client.ActionProduct("AUTOREQUESTFALSE", "PA"));
                Assert.False(scheduled());
                Assert.Equal(1, client.ActionProduct("AUTOREQUESTTRUE", "PA"));
                Assert.True(scheduled());
            }
        }

        [Fact]
        public void SaveCheckWritesAutoCheckConfigAndReadCheckReadsIt()
        {
            using (var client = service.NewClient())
            {
                // SAVECHECK stores the value verbatim as the whole content of AutoCheck.config in
                // the configuration folder, and READCHECK returns it as the first message.
                Assert.Equal(1, client.ActionProduct("SAVECHECK", "45"));
                Assert.Equal("45", File.ReadAllText(Path.Combine(service.ServiceUtils.DirConfigFullName.ToString(), "AutoCheck.config")));
                var read = client.Presenter.PerformActionTabProduct("READCHECK", new List<string>());
                Assert.Equal(1, read.Status);
                Assert.Equal("45", read.message[0]);
            }
        }

        [Fact]
        public void ReadCheckGivesTheMaximumForAValueOutOfRange()
        {
            using (var client = service.NewClient())
            {
                // 500 is saved as given, but READCHECK answers 180, the top of the range it
                // allows.
                Assert.Equal(1, client.ActionProduct("SAVECHECK", "500"));
                Assert.Equal("180", client.Presenter.PerformActionTabProduct("READCHECK", new List<string>()).message[0]);
            }
        }

        [Fact]
        public void CleanWithAnEmptyCodeStopsWithTheReason()
        {
            string dir = ProductDir("PE", "a.zip");
            using (var client = service.NewClient())
            {
                // An empty product code stops CLEAN with status -1 and the reason in the messages.
                // The product folder keeps its file, and queue.xml is still present afterwards.
                var reply = client.Presenter.PerformActionTabProduct("CLEAN", new List<string> { "" });
                Assert.Equal(-1, reply.Status);
                Assert.Contains("Codice prodotto mancante.", reply.message);
            }
            Assert.True(File.Exists(Path.Combine(service.DirectoryDUS, "queue.xml")));
            Assert.Single(Files(dir));
        }

        [Fact]
        public void UnknownActionPassesAndDoesNothing()
        {
            string dir = ProductDir("PU", "a.zip");
            using (var client = service.NewClient())
            {
                // An action name the service does not know still returns 1 and leaves the folder's
                // file untouched.
                Assert.Equal(1, client.ActionProduct("PURGE", "PU"));
            }
            Assert.Single(Files(dir));
        }
    }
}
