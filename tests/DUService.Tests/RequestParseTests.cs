/*
 * Invokes the non-public Presenter.RequestParse by reflection on version 1 and version 2 update
 * requests and checks what it writes into the caller's objects. Those objects are the client
 * status, the credentials, the module list, the next-request builder and the download path, which
 * comes back through args[1]. xUnit builds a new instance of the class for each test, so these
 * fields start empty every time, and no service fixture is used.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using DUS.Core.ProxyWS.Models;
using DUService.Presenters;
using Xunit;
using Module = DUS.Core.ProxyWS.Models.Module;

namespace DUService.Tests
{
    /// <summary>
    /// Presenter.RequestParse: la richiesta di aggiornamento V1 (posizionale) o V2 (chiave:valore, se contiene "cc:").
    /// </summary>
    public class RequestParseTests
    {
        private readonly ClientStatus cs = new ClientStatus();
        private readonly CustomerCredentials cc = new CustomerCredentials();
        private readonly List<Module> modules = new List<Module>();
        private readonly StringBuilder next = new StringBuilder();
        private string downloadPath;

        private void Parse(string request)
        {
            // Argument order follows RequestParse's parameters; index 1 starts null and, after
            // Invoke, holds the value the method assigned to it, which is read back as the
            // download path.
            object[] args = { new StringBuilder(request), null, modules, cs, cc, new Module(), null, null, next, false };
            typeof(Presenter).GetMethod("RequestParse", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(new Presenter { Utils = CommonTests.NewUtils() }, args);
            downloadPath = (string)args[1];
        }

        private void AssertFields(string brand)
        {
            // All fields are compared in one array so a failure shows every value at once;
            // UpdateType is checked as the integer 2.
            Assert.Equal(new object[] { brand, "C1", "P1", "L1", "E1", "N1", 2, "/tmp/dp" },
                new object[] { cs.Brand, cc.Code, cs.ProductCode, cs.LineCode, cs.Extension, cs.NumProduct, cs.UpdateType, downloadPath });
            // No password appears in either request, yet one must be set in the credentials.
            Assert.False(string.IsNullOrEmpty(cc.Password));
            Assert.Equal(new[] { "M1=1.0", "M2=2.0" }, modules.ConvertAll(m => m.Code + "=" + m.Version));
        }

        [Fact]
        public void V1IsPositionalWithModulePairsAfterTheDownloadPath()
        {
            // V1: seven positional fields, then module code/version pairs. Brand is not in the
            // request, so it gets the default. The next request keeps only the seven fields, each
            // followed by "|".
            Parse("C1|P1|L1|E1|N1|2|/tmp/dp|M1|1.0|M2|2.0|");
            AssertFields("Melreno");
            Assert.Equal("C1|P1|L1|E1|N1|2|/tmp/dp|", next.ToString());
        }

        [Fact]
        public void V2TakesKeysInAnyOrderAndDropsModulesAndUnknownKeysFromTheNextRequest()
        {
            // The module keys mc/mv and the unknown key xx are left out of the next request, while
            // the remaining keys keep their order.
            Parse("mc:M1|mv:1.0|cc:C1|br:B1|pc:P1|lc:L1|ext:E1|np:N1|ut:2|dp:/tmp/dp|xx:1|mc:M2|mv:2.0");
            AssertFields("B1");
            Assert.Equal("cc:C1|br:B1|pc:P1|lc:L1|ext:E1|np:N1|ut:2|dp:/tmp/dp|", next.ToString());
        }

        [Fact]
        public void V2WithAnEmptyBrandGetsTheDefaultBrand()
        {
            // An empty br value gives the same default brand as a V1 request.
            Parse("br:|cc:C1");
            Assert.Equal("Melreno", cs.Brand);
        }
    }
}
