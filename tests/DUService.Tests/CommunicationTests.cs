/*
 * Tests the COM-facing Communication class on four points: how a request becomes its
 * pipe-delimited text, how the queue on the share turns into one entry per update file, that each
 * COM class in the assembly has a distinct ProgId, and how a call to an unreachable service
 * reports its failure. The queue test serializes a section list into a temporary share and reads
 * it back through a standalone Communication, so it needs no running service. The failure test
 * points the configuration at a closed loopback port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using DUSConsole.COM;
using RENVITIX.Common.Model;
using Xunit;

namespace DUService.Tests
{
    public class CommunicationTests
    {
        [Fact]
        public void RequestTextIsV1WithoutBrandAndV2WithBrand()
        {
            // With no Brand, the V1 text is purely positional, in the same order as the labelled
            // form below: cc, pc, lc, ext, np, ut and dp, then mc and mv for each module added
            // with AddItem, with every value followed by a pipe.
            var request = new DUSRequests { Code = "C0001", ProductCode = "P01", LineCode = "L1", Extension = "EXT", NumProduct = "1" };
            request.AddItem(new DUSRequestModule { Code = "0000", Version = "00100000000" });
            Assert.Equal("C0001|P01|L1|EXT|1|0||0000|00100000000|", Communication.requestFormat(request).ToString());

            // Setting Brand switches the whole request to the labelled V2 form, with br first and
            // each value prefixed by its key.
            request.Brand = "Melreno";
            Assert.Equal("br:Melreno|cc:C0001|pc:P01|lc:L1|ext:EXT|np:1|ut:0|dp:|mc:0000|mv:00100000000|", Communication.requestFormat(request).ToString());
        }

        [Fact]
        public void QueueInfoGivesOneEntryPerFileOfTheProductSections()
        {
            string dir = CommonTests.TempDir();
            string dirDUS = Path.Combine(dir, "DUS");
            Directory.CreateDirectory(Path.Combine(dirDUS, "P01"));
            // Only a.zip exists on disk, so of the two updates below only the first can be
            // reported as downloaded.
            File.WriteAllText(Path.Combine(dirDUS, "P01", "a.zip"), "x");
            var sections = new List<DUSSection>
            {
                new DUSSection
                {
                    Status = QueueSectionStatus.Working, CustomerCode = "C0001", NumProduct = "1", Brand = "Melreno",
                    SectionUpdateInfo = new QueueSectionUpdateInfo
                    {
                        ProductCode = "P01", LineCode = "L1", Extension = "EXT", SectionName = "S1", ReleaseDate = new DateTime(2026, 1, 2),
                        Updates = new[]
                        {
                            new QueueUpdateInfo { ReleaseCode = "00100200003", LocalFileNameJob = "a.zip", LocalDirJob = Path.Combine(dirDUS, "P01") },
                            new QueueUpdateInfo { ReleaseCode = "00100200004", LocalFileNameJob = "b.zip", LocalDirJob = Path.Combine(dirDUS, "P01"), LocalDirJobCustom = dir },
                        }
                    }
                },
                new DUSSection { Status = QueueSectionStatus.Queued, SectionUpdateInfo = new QueueSectionUpdateInfo { ProductCode = "P02", Updates = new[] { new QueueUpdateInfo() } } },
            };
            // The queue is written as the XmlSerializer form of a List<DUSSection> to queue.xml in
            // the DUS folder under the share root given to Communication below.
            using (var w = new StreamWriter(Path.Combine(dirDUS, "queue.xml")))
            {
                new XmlSerializer(typeof(List<DUSSection>)).Serialize(w, sections);
            }

            using (var com = new Communication { IsStandalone = true, RootDaShareTmp = dir })
            {
                // The lower-case code still selects the P01 section and leaves out the P02 one, so
                // the product match ignores case.
                var product = new DUSConsole.COM.DUSProduct { ProductCode = "p01" };
                List<DUSQueueInfo> infos = com.GetQueueInfo(product, true, false, false, null).List;
                Assert.Equal(2, infos.Count);
                // Release codes come back dotted in groups of 3, 3 and 5 digits: 00100200003
                // becomes 001.002.00003.
                Assert.Equal(new[] { "001.002.00003", "001.002.00004" }, infos.ConvertAll(i => i.ReleaseCodeDotted));
                // With the second argument true, Downloaded follows the presence of the file in
                // LocalDirJob: a.zip exists and b.zip does not.
                Assert.Equal(new[] { true, false }, infos.ConvertAll(i => i.Downloaded));
                // Every entry carries the fields of its section as well as its own file name, and
                // the release date appears as compact digits.
                Assert.Equal("Working|C0001|1|Melreno|P01|L1|EXT|S1|20260102|a.zip", string.Join("|", infos[0].Status, infos[0].CustomerCode, infos[0].NumProduct, infos[0].Brand, infos[0].ProductCode, infos[0].LineCode, infos[0].Extension, infos[0].SectionName, infos[0].ReleaseDate, infos[0].LocalFileNameJob));
                // With the second argument false, even the entry whose file exists reports
                // Downloaded as false.
                Assert.False(com.GetQueueInfo(product, false, false, false, null).List[0].Downloaded);
            }
        }

        [Fact]
        public void EachComClassHasItsOwnProgId()
        {
            // Collects the ProgId of every type in the DUSConsole assembly that declares one.
            List<string> progIds = typeof(Communication).Assembly.GetTypes()
                .SelectMany(t => t.GetCustomAttributes(typeof(ProgIdAttribute), false).Cast<ProgIdAttribute>())
                .Select(a => a.Value).ToList();
            Assert.Contains("DUSConsole.DUSCheckNames", progIds);
            Assert.Contains("DUSConsole.DUSScheduler", progIds);
            // Two COM classes with the same ProgId could not both be created by name, so no value
            // may appear twice.
            Assert.Empty(progIds.GroupBy(p => p).Where(g => g.Count() > 1).Select(g => g.Key));
        }

        [Fact]
        public void UnreachableServiceGivesMinusOneAndTheErrorInLastError()
        {
            using (var com = new Communication())
            {
                // Nothing listens on port 1 of the loopback address, so each call below fails to
                // connect.
                com.SetConfigService("127.0.0.1:1");
                var request = new DUSRequests { Code = "C0001", ProductCode = "P01" };
                // The failure surfaces as -1 with the message in LastError, not as an exception.
                Assert.Equal(-1, com.QueueUpdates(request));
                Assert.Equal("Il sistema di aggiornamento non è raggiungibile oppure non è configurato correttamente.", com.LastError);
                // GetNewUpdates fails the same way with an empty COM_List instead of throwing.
                Assert.Empty(com.GetNewUpdates(request).COM_List);
            }
        }
    }
}
