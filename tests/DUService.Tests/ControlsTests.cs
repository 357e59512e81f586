/*
 * Drives the DUSConsole WinForms controls inside a plain Form against the ServiceFixture service,
 * and checks what the grids and cards show and what their buttons change in the service. The
 * constructor takes the service's private download timer by reflection and stretches it to an
 * hour, so queue rounds happen only when Tick forces them. Dispose cancels leftover jobs, lets
 * Working sections end, drops Queued ones from the database and restores the 30-second interval,
 * so each test starts from a settled queue. Started and Finished send a V1 request for a new
 * temporary folder and wait for its section. Answer closes the modal dialogs the controls open,
 * and the reflection helpers raise the protected On… event methods directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DUSConsole.View;
using RENVITIX.Common;
using RENVITIX.Common.Model;
using Xunit;

namespace DUService.Tests
{
    /// <summary>
    /// I controlli di DUSConsole ospitati in un Form come fa l'esempio (--show), contro il servizio vero
    /// e il backoffice sostitutivo. I dialoghi modali che i controlli aprono li chiude Answer.
    /// Il timer di 30 s del servizio resta fermo: i giri della coda li fa Tick.
    /// </summary>
    [Collection("Service")]
    public class ControlsTests : IDisposable
    {
        /// <summary>
        /// The V1 positional request as in Communication: cc, pc, lc, ext, np, ut, dp, mc, mv. The
        /// {0} slot is dp, so the temporary folder becomes LocalDirJobCustom of the queued updates,
        /// which is how Started finds the section again. With ProdErr, one file of the section ends
        /// in Error and one in Ended.
        /// </summary>
        private const string ProdErr = "1002|PRODERR|LINERR|EXTERR|1|0|{0}|E1|00000000000";
        /// <summary>
        /// Prod2 downloads completely, so Finished can use it to leave PROD2 in products.xml with
        /// the temporary folder as its path.
        /// </summary>
        private const string Prod2 = "1002|PROD2|LIN2|EXT2|1|0|{0}|A1|00000000000";

        private readonly ServiceFixture service;
        /// <summary>
        /// The service's own timer, kept so that Dispose can give back its 30-second interval.
        /// </summary>
        private readonly System.Timers.Timer timer;

        public ControlsTests(ServiceFixture service)
        {
            this.service = service;
            // The private field is read by name, so the string must match the field declared in
            // ServiceCore.
            timer = (System.Timers.Timer)typeof(ServiceCore).GetField("timerCheckDownloads", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service.Core);
            // An hour keeps the timer from firing during a test, so the only queue rounds are the
            // ones Tick runs.
            timer.Interval = TimeSpan.FromHours(1).TotalMilliseconds;
            // Waits, for at most 30 s, until the timer is running before the test goes on.
            Until(() => timer.Enabled, () => Thread.Sleep(100));
        }

        /// <summary>
        /// Annulla i job rimasti, fa finire le sezioni in corso, toglie dalla coda quelle in attesa e ridà al timer i suoi 30 s.
        /// </summary>
        public void Dispose()
        {
            using (var client = service.NewClient())
            {
                // Cancels every job the console lists, including jobs of earlier tests, so none
                // keeps a section Working.
                client.Presenter.PerformActionJob("CANCEL", Downloads(client).ConvertAll(d => d.GuidJob));
            }
            // A section leaves Working only during a queue round, so each check that fails is
            // followed by a forced Tick.
            Until(() => Queue().All(s => s.Status != QueueSectionStatus.Working), Tick);
            var dbManager = (DUService.Database.Manager)typeof(ServiceCore).GetField("dbManager", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service.Core);
            // Rewrites the database without the Queued sections so that a later test's round can't
            // start them; sections in every other status stay.
            dbManager.WriteDB(dbManager.ReadDBFull().FindAll(s => s.Status != QueueSectionStatus.Queued));
            timer.Interval = TimeSpan.FromSeconds(30).TotalMilliseconds;
        }

        [Fact]
        public void DownloadsGridShowsTheServiceJobsAndPlayPauseDeleteReachThem()
        {
            using (var client = service.NewClient())
            {
                DUSSection section = Started(client, ProdErr);
                // The job of the missing file is the one whose state the buttons change; Single
                // fails if the section has no such file or more than one.
                Guid missing = section.SectionUpdateInfo.Updates.Single(u => u.LocalFileNameJob == "mancante.txt").GuidJob;
                var uc = new ucDownloads { PresenterConsole = client.Presenter, Utils = client.Utils };
                using (Host(uc))
                {
                    uc.Downloads = Downloads(client);
                    DataGridView grid = Find<DataGridView>(uc, "dataGridViewModules");
                    // The grid also lists jobs from other tests, so only the rows whose GuidJob
                    // belongs to this section are checked.
                    List<DataGridViewRow> rows = grid.Rows.Cast<DataGridViewRow>().Where(r => section.SectionUpdateInfo.Updates.Any(u => u.GuidJob.Equals(r.Cells["GuidJob"].Value))).ToList();
                    // Sorted so that the order of the rows doesn't matter: the present file ends
                    // and the missing one is in error.
                    Assert.Equal(new[] { "Ended", "Error" }, rows.Select(r => r.Cells["State"].Value).OrderBy(v => v));
                    grid.ClearSelection();
                    rows.Single(r => missing.Equals(r.Cells["GuidJob"].Value)).Selected = true;

                    ToolStripItemCollection buttons = Find<ToolStrip>(uc, "toolStrip1").Items;
                    // Each button asks for one confirmation, answered Yes, so Answer reports a
                    // single dialog.
                    Assert.Equal(1, Answer(() => buttons["cmdPause"].PerformClick(), Yes));
                    Assert.Equal("Suspended", Job(client, missing).State);
                    Assert.Equal(1, Answer(() => buttons["cmdPlay"].PerformClick(), Yes));
                    // Play only has to take the job out of Suspended; the state it moves to is not
                    // fixed here.
                    Assert.NotEqual("Suspended", Job(client, missing).State);
                    Assert.Equal(1, Answer(() => buttons["cmdDelete"].PerformClick(), Yes));
                    // Delete leaves the job ended with error and "Annullato" as its status
                    // message.
                    Assert.Equal("EndedWithError Annullato", Job(client, missing).State + " " + Job(client, missing).StatusMessage);
                }
            }
        }

        [Fact]
        public void ProxyButtonOpensFormProxyTwinThatSavesAndTestsThroughTheService()
        {
            using (var client = service.NewClient())
            {
                // The second proxy setup is the one the dialog's Salva changes, as checked below;
                // it is kept so that finally can put it back.
                ProxySetup before = client.Presenter.getProxies()[1];
                var uc = new ucDownloads { PresenterConsole = client.Presenter, Utils = client.Utils };
                using (Host(uc))
                {
                    ToolStripItem proxy = Find<ToolStrip>(uc, "toolStrip1").Items["cmdProxy"];
                    try
                    {
                        // le caselle di testo di FormProxyTwin: indirizzo, dominio, utente, password
                        Assert.Equal(2, Answer(() => proxy.PerformClick(), dialog => { dialog.Controls.OfType<TextBox>().ElementAt(1).Text = "dominio-test"; Click(dialog, "Salva"); }, Ok));
                        Assert.Equal("dominio-test", client.Presenter.getProxies()[1].ProxyDomain);

                        // The proxy test queues a section with product code TestProxy, so a higher
                        // count afterwards shows that Test reached the service.
                        int probes = Queue().Count(s => s.SectionUpdateInfo.ProductCode == "TestProxy");
                        Assert.Equal(2, Answer(() => proxy.PerformClick(), dialog => Click(dialog, "Test"), Ok));
                        Assert.True(Queue().Count(s => s.SectionUpdateInfo.ProductCode == "TestProxy") > probes);
                    }
                    finally
                    {
                        // Puts the saved proxy setup back even if an assertion failed.
                        client.Presenter.SetProxy(before);
                    }
                }
            }
        }

        [Fact]
        public void DownloadsStandaloneGridShowsTheServiceJobs()
        {
            using (var client = service.NewClient())
            {
                DUSSection section = Started(client, ProdErr);
                var uc = new ucDownloadsStandalone { PresenterConsole = client.Presenter, Utils = client.Utils };
                using (Host(uc))
                {
                    uc.Downloads = Downloads(client);
                    DataGridView grid = Find<DataGridView>(uc, "dataGridViewModules");
                    // The standalone grid shows the file path in place of the module; sorting
                    // makes the check independent of the order of the rows.
                    Assert.Equal(new[] { "mancante.txt Error", "presente.txt Ended" }, grid.Rows.Cast<DataGridViewRow>()
                        .Where(r => section.SectionUpdateInfo.Updates.Any(u => u.GuidJob.Equals(r.Cells["GuidJob"].Value)))
                        .Select(r => r.Cells["FileLocalPath"].Value + " " + r.Cells["State"].Value).OrderBy(v => v));
                }
            }
        }

        [Fact]
        public void SectionCardShowsDescriptionCounterProgressAndIconAndExpandsAndCollapses()
        {
            using (var client = service.NewClient())
            {
                DUSSection section = Started(client, ProdErr);
                var uc = new ucDownloads1();
                using (Host(uc))
                {
                    uc.Show(Queue(), Downloads(client));
                    // Each card is named ucList_, then the section GUID, an underscore and
                    // PackageDir, the same scheme that CardName builds.
                    ucListMin card = Find<ucListMin>(uc, "ucList_" + section.SectionGuid + "_" + section.SectionUpdateInfo.PackageDir);
                    // Product, title, the HTML description and the counter "1 di 2": one of the
                    // section's two files is done.
                    Assert.Equal("Prodotto con un file mancante|File mancante|<p>Il secondo file non c'è sul mirror</p>|1 di 2",
                        string.Join("|", Find<Label>(card, "labelProduct").Text, Find<Label>(card, "labelTitle").Text, Find<HtmlRenderer.HtmlPanel>(card, "htmlLabel1").Text, Find<TextBox>(card, "textBox1").Text));
                    Assert.NotNull(Find<PictureBox>(card, "pictureBox1").Image);

                    int height = card.Height;
                    LinkClicked(Find<LinkLabel>(card, "linkLabelDetails"));
                    Assert.True(Find<Panel>(card, "panelDetails").Visible);
                    // Opening the details exactly doubles the height of the card.
                    Assert.Equal(2 * height, card.Height);
                    // la barra prende il valore al giro seguente, ora che è visibile: presente.txt è finito
                    uc.Show(Queue(), Downloads(client));
                    Assert.Equal(100, Find<ProgressBar>(card, "progressBar1").Value);

                    LinkClicked(Find<LinkLabel>(card, "linkLabelNODetails"));
                    Assert.True(Find<Panel>(card, "panelMaster").Visible);
                    // Closing the details brings back the master panel and the original height.
                    Assert.Equal(height, card.Height);
                }
            }
        }

        [Fact]
        public void ProductsListsProductsXmlAndCleanDownloadAutoRequestAndAutoCheckReachTheService()
        {
            using (var client = service.NewClient())
            {
                // After Finished, products.xml lists PROD2 with dir as its path and dir holds the
                // downloaded files.
                string dir = Finished(client, Prod2);
                var uc = new ucProducts { PresenterConsole = client.Presenter, Utils = client.Utils };
                using (Host(uc))
                {
                    // Fills the grid from the DUS folder of the service share.
                    uc.RefreshListView(service.Share, "DUS");
                    uc.ReadAutoCheck();
                    // The saved check interval, restored in finally so that later tests see the
                    // same value.
                    string minutes = Find<ToolStrip>(uc, "toolStrip1").Items["txtCheckMinutes"].Text;
                    DataGridView grid = Find<DataGridView>(uc, "dataGridView1");
                    Select(grid, "PROD2");
                    Assert.Equal(dir, grid.SelectedRows[0].Cells["Percorso"].Value);
                    ToolStripItemCollection items = Find<ToolStrip>(uc, "toolStrip1").Items;

                    Assert.NotEmpty(Directory.GetFiles(dir));
                    // Yes confirms the cleaning and Ok closes the result message; afterwards the
                    // product folder is empty.
                    Assert.Equal(2, Answer(() => items["cmdCleanDashare"].PerformClick(), Yes, Ok));
                    Assert.Empty(Directory.GetFiles(dir));

                    Assert.Equal(2, Answer(() => items["cmdDownload"].PerformClick(), Yes, Ok));
                    // The download button queues a new section for PROD2 that keeps the same
                    // custom folder.
                    Assert.Contains(Queue(), s => s.Status == QueueSectionStatus.Queued && s.SectionUpdateInfo.ProductCode == "PROD2" && s.SectionUpdateInfo.Updates[0].LocalDirJobCustom == dir);

                    // la casella accesa spegne (AUTOREQUESTFALSE), spenta accende (AUTOREQUESTTRUE); la griglia rilegge products.xml
                    Assert.Equal(1, Answer(() => CellClick(grid, "PROD2", "Abilitato"), Yes));
                    // ProductScheduledDownload is read back from the service's products.xml
                    // through Product, not from the grid.
                    Assert.False(Product("PROD2").ProductScheduledDownload);
                    Assert.Equal(false, Select(grid, "PROD2").Cells["Abilitato"].Value);
                    Assert.Equal(1, Answer(() => CellClick(grid, "PROD2", "Abilitato"), Yes));
                    Assert.True(Product("PROD2").ProductScheduledDownload);

                    try
                    {
                        items["txtCheckMinutes"].Text = "45";
                        // The only dialog is the message after saving.
                        Assert.Equal(1, Answer(() => items["cmdSaveCheck"].PerformClick(), Ok));
                        items["txtCheckMinutes"].Text = "180";
                        // The text is changed to 180 without saving, then reloaded: getting 45
                        // back shows that the first value reached the service.
                        uc.ReadAutoCheck();
                        Assert.Equal("45", items["txtCheckMinutes"].Text);
                    }
                    finally
                    {
                        // Sends the original interval straight through the presenter, so it is
                        // restored even if the dialog flow failed.
                        client.Presenter.PerformActionTabProduct("SAVECHECK", new List<string> { minutes });
                    }
                }
            }
        }

        [Fact]
        public void ProductActionsAskFirstSendNothingOnNoAndSaveOnlyMinutesFrom30To180()
        {
            using (var client = service.NewClient())
            {
                string dir = Finished(client, Prod2);
                var uc = new ucProducts { PresenterConsole = client.Presenter, Utils = client.Utils };
                using (Host(uc))
                {
                    uc.RefreshListView(service.Share, "DUS");
                    uc.ReadAutoCheck();
                    ToolStripItemCollection items = Find<ToolStrip>(uc, "toolStrip1").Items;
                    string minutes = items["txtCheckMinutes"].Text;
                    DataGridView grid = Find<DataGridView>(uc, "dataGridView1");

                    // senza righe scelte nessuna domanda; con No nulla parte
                    grid.ClearSelection();
                    // With no selected row the command returns without asking, so neither answer
                    // is used and Answer reports 0.
                    Assert.Equal(0, Answer(() => items["cmdCleanDashare"].PerformClick(), Yes, Ok));
                    Select(grid, "PROD2");
                    // Answering No sends nothing, so the folder keeps its files and scheduling
                    // stays on.
                    Assert.Equal(1, Answer(() => items["cmdCleanDashare"].PerformClick(), No));
                    Assert.NotEmpty(Directory.GetFiles(dir));
                    Assert.Equal(1, Answer(() => CellClick(grid, "PROD2", "Abilitato"), No));
                    Assert.True(Product("PROD2").ProductScheduledDownload);

                    // fuori da 30-180 o non numerico: avviso, torna l'ultimo valore buono, SAVECHECK non parte
                    foreach (string text in new[] { "29", "181", "abc" })
                    {
                        items["txtCheckMinutes"].Text = text;
                        Assert.Equal(1, Answer(() => items["cmdSaveCheck"].PerformClick(), Ok));
                        // After the warning the box shows the last valid value again.
                        Assert.Equal(minutes, items["txtCheckMinutes"].Text);
                    }
                    // READCHECK from the service returns the original value, so none of the bad
                    // inputs was saved.
                    Assert.Equal(minutes, client.Presenter.PerformActionTabProduct("READCHECK", new List<string> { "" }).message[0]);
                }
            }
        }

        [Fact]
        public void BroadcastFindsTheServiceByUnicastAndSalvaSavesTheChosenAddress()
        {
            // Supplies the service's short name and its default UDP and TCP ports.
            var constants = new DUS.Plugin.Constants();
            using (var client = service.NewClient())
            {
                var uc = new ucBroadcast { ServiceNameShort = constants.ServiceNameShort, SOLROTIADefaultBroadcastPort = constants.ServicePortUDPDefault };
                // Saving stores the chosen address and port through the presenter, and the
                // assertion below reads them back.
                uc.SOLROTIAToolStripItemClicked += delegate { client.Presenter.ConnectToServiceSave(uc.Address, uc.Port); };
                using (Host(uc))
                {
                    // Sends the probe to the loopback address only, waits a second for replies,
                    // stops listening and then fills the grid.
                    uc.StartUnicast(IPAddress.Loopback);
                    Thread.Sleep(1000);
                    uc.Stop();
                    uc.Display();

                    DataGridView grid = Find<DataGridView>(uc, "dgSocket");
                    // Only one visible row is allowed: the local service.
                    DataGridViewRow row = grid.Rows.Cast<DataGridViewRow>().Single(r => r.Visible);
                    Assert.Equal(Dns.GetHostName(), row.Cells["Name"].Value);
                    // The row carries the TCP port from the reply, not the UDP port that was
                    // probed.
                    Assert.Equal(constants.ServicePortTCPDefault, row.Cells["Port"].Value);
                    grid.CurrentCell = row.Cells[0];
                    try
                    {
                        // Raises the toolstrip's item event, which is what the save handler
                        // listens to.
                        ItemClicked(Find<ToolStrip>(uc, "toolStrip1"), "cmdSaveServer");
                        Assert.Equal(row.Cells["Address"].Value + ":" + constants.ServicePortTCPDefault, client.Presenter.LoadPropertyServiceIP());
                    }
                    finally
                    {
                        // Puts the service address back on loopback so later clients connect as
                        // before.
                        client.ConsoleTCP.SaveServiceIP("127.0.0.1:" + constants.ServicePortTCPDefault);
                    }
                }
            }
        }

        [Fact]
        public void FormDownloadsShowsItsRowsAndTheDetailsOpenAndClose()
        {
            using (var client = service.NewClient())
            {
                string dir = Finished(client, Prod2);
                // The section that Finished left for dir, found through the custom folder of its
                // first update.
                DUSSection section = Queue().Single(s => s.SectionUpdateInfo.Updates[0].LocalDirJobCustom == dir);
                // le righe del rapporto rep.log della sezione scaricata
                List<SyncDownload> rows = section.SectionUpdateInfo.Updates.Select(u => new SyncDownload { Sezione = section.SectionUpdateInfo.SectionName, Nome = u.LocalFileNameJob, BytesScaricati = u.BytesScaricati, Dimensione = u.Size, Esito = u.Status }).ToList();
                // IsCorrect follows the Finished status and picks the success message checked
                // below.
                using (var form = new FormDownloads { IsCorrect = section.Status == QueueSectionStatus.Finished, SyncDownloads = rows })
                {
                    form.Show();
                    Application.DoEvents();
                    Assert.Equal("Aggiornamenti scaricati con successo.", Find<Label>(form, "labelMessage").Text);
                    Assert.Equal(rows.Select(r => r.Nome), Find<DataGridView>(form, "dataGridView1").Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Nome"].Value));

                    LinkLabel details = Find<LinkLabel>(form, "linkLabelDetails");
                    // Collapsed height 146; each click on the link toggles between 146 and 330 and
                    // swaps the link text.
                    Assert.Equal(146, form.Height);
                    LinkClicked(details);
                    Assert.Equal("Nascondi dettagli 330", details.Text + " " + form.Height);
                    LinkClicked(details);
                    Assert.Equal("Visualizza dettagli 146", details.Text + " " + form.Height);
                }
            }
        }

        [Fact]
        public void BroadcastTakesEachAddressOfAnExtServerReplyOnceAndSkipsOtherReplies()
        {
            using (var responder = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // A UDP socket on a free loopback port receives the probe, because its port is
                // given as the broadcast port.
                var uc = new ucBroadcast { ServiceNameShort = "DUS", SOLROTIADefaultBroadcastPort = ((IPEndPoint)responder.Client.LocalEndPoint).Port };
                uc.StartUnicast(IPAddress.Loopback);
                IPEndPoint client = null;
                // The control probes with the short name, CLIENT and EXTFIND.
                Assert.Equal("DUS|CLIENT|EXTFIND", Encoding.ASCII.GetString(responder.Receive(ref client)));
                // Fields: short name, kind, addresses separated by ';', a fourth field that the
                // result doesn't use, server name, customers, products.
                string full = "DUS|EXTSERVER|srv:9500;10.0.0.5:9501;senzaporta|Melreno|srv|C1,C2|P1";
                // Skipped: a different short name, kind SERVER, and a reply of only four fields.
                // The full reply counts once although it is sent twice, and the five-field reply
                // is taken with empty customers and products.
                foreach (string reply in new[] { "ALTRO|EXTSERVER|x:1|B|x|c|p", "DUS|SERVER|y:2|B|y|c|p", "DUS|EXTSERVER|z:3|B", full, full, "DUS|EXTSERVER|q:4|B|q" })
                {
                    responder.Send(Encoding.ASCII.GetBytes(reply), reply.Length, client);
                }
                Thread.Sleep(500);
                uc.Stop();

                // Each address of the full reply gives one server; "senzaporta" has no port and
                // becomes an empty address with port 0.
                Assert.Equal(new[] { "srv srv:9500 C1,C2 P1", "srv 10.0.0.5:9501 C1,C2 P1", "srv :0 C1,C2 P1", "q q:4  " },
                    uc.SOLROTIAServers.ConvertAll(s => string.Format("{0} {1}:{2} {3} {4}", s.Name, s.Address, s.Port, s.Customers, s.Products)));
            }
        }

        [Fact]
        public void CardIconFollowsTheSectionStatus()
        {
            // Le immagini sono tutte lo stesso segnaposto: per riconoscere quella scelta, ognuna porta il suo nome in Tag.
            FieldInfo resourceMan = typeof(DUSConsole.Properties.Resources).GetField("resourceMan", BindingFlags.NonPublic | BindingFlags.Static);
            // Replaces the cached ResourceManager of Resources so every image lookup returns a 1×1
            // bitmap tagged with its name; finally sets it back to null so the manager is rebuilt
            // later.
            resourceMan.SetValue(null, new NamedImages());
            try
            {
                var statuses = new[] { QueueSectionStatus.Queued, QueueSectionStatus.Working, QueueSectionStatus.Finished, QueueSectionStatus.Error, QueueSectionStatus.Info, QueueSectionStatus.Processing, QueueSectionStatus.None };
                var sections = statuses.Select(s => new DUSSection { SectionGuid = Guid.NewGuid(), Status = s, SectionUpdateInfo = new QueueSectionUpdateInfo { PackageDir = s.ToString(), Updates = new[] { new QueueUpdateInfo { Status = "Ended" } } } }).ToList();
                var uc = new ucDownloads1();
                using (Host(uc))
                {
                    uc.Show(sections, null);
                    // Queued and Processing both show package_waiting, Info shows information, and
                    // None shows no image.
                    Assert.Equal(new[] { "package_waiting", "package_download", "package_ok", "package_error", "information", "package_waiting", null }, Icons(uc, sections));
                    // una sezione Processing con tutti gli aggiornamenti finiti si mostra Finished
                    uc.Show(sections, null);
                    Assert.Equal("package_ok", Icons(uc, sections)[5]);
                }
            }
            finally
            {
                resourceMan.SetValue(null, null);
            }
        }

        [Fact]
        public void CardsCloseUpWhenOneGoesAndTheGoneOneIsReleased()
        {
            // Four sections that differ only in PackageDir; a, b and c are shown first, and d is
            // added later.
            var a = Card("PROD1_001");
            var b = Card("PROD1_002");
            var c = Card("PROD2_001");
            var d = Card("PRODERR_001");
            var uc = new ucDownloads1();
            using (Host(uc))
            {
                uc.Show(new List<DUSSection> { a, b, c }, null);
                ucListMin gone = Find<ucListMin>(uc, CardName(a));
                int height = gone.Height;
                Panel panel = Find<Panel>(uc, "panel1");

                // a se ne va: b e c salgono di una riga, il pannello ne perde una, la scheda di a è rilasciata
                uc.Show(new List<DUSSection> { b, c }, null);
                Assert.True(gone.IsDisposed);
                // After a is removed, b moves to the top and c sits one card height below it.
                Assert.Equal(new[] { 0, height }, new[] { b, c }.Select(s => Find<ucListMin>(uc, CardName(s)).Top));
                Assert.Equal(3 * height, panel.Height);

                // d va sotto c, non sopra
                uc.Show(new List<DUSSection> { b, c, d }, null);
                // A new section is placed after the last existing card, not in the place a left
                // empty.
                Assert.Equal(new[] { 0, height, 2 * height }, new[] { b, c, d }.Select(s => Find<ucListMin>(uc, CardName(s)).Top));
            }
        }

        [Fact]
        public void BroadcastWithOnlyLocalhostSelectsItAgainWhenViewIpIsTicked()
        {
            // Only the current server is known and no search is run, so localhost is the only
            // candidate row.
            var uc = new ucBroadcast { ServiceNameShort = "DUS", CurrentServer = "127.0.0.1" };
            using (Host(uc))
            {
                uc.Display();
                Find<CheckBox>(uc, "checkBoxViewIP").Checked = true;
                Assert.Equal("127.0.0.1", Find<DataGridView>(uc, "dgSocket").CurrentRow.Cells["Address"].Value);
            }
        }

        private static DUSSection Card(string packageDir)
        {
            // A Queued section with no updates, so only its GUID and PackageDir set the card's
            // name and place.
            return new DUSSection { SectionGuid = Guid.NewGuid(), Status = QueueSectionStatus.Queued, SectionUpdateInfo = new QueueSectionUpdateInfo { PackageDir = packageDir, Updates = new QueueUpdateInfo[0] } };
        }

        private static string CardName(DUSSection section)
        {
            return "ucList_" + section.SectionGuid + "_" + section.SectionUpdateInfo.PackageDir;
        }

        private static string[] Icons(ucDownloads1 uc, List<DUSSection> sections)
        {
            // The icon name comes from the Tag that NamedImages sets; null means the card shows no
            // image.
            return sections.Select(s => (string)Find<PictureBox>(Find<ucListMin>(uc, "ucList_" + s.SectionGuid + "_" + s.SectionUpdateInfo.PackageDir), "pictureBox1").Image?.Tag).ToArray();
        }

        private class NamedImages : System.Resources.ResourceManager
        {
            public override object GetObject(string name, CultureInfo culture)
            {
                // Ignores the culture and returns a new bitmap on each call, tagged with the
                // requested resource name.
                return new Bitmap(1, 1) { Tag = name };
            }
        }

        #region Aiuti

        /// <summary>
        /// Chiede gli aggiornamenti per la cartella dir (richiesta V1, DUS_CHECKUPD) e fa girare la coda finché
        /// i job della sezione nel downloader non sono finiti (Ended) o in errore (Error).
        /// </summary>
        private DUSSection Started(Client client, string request)
        {
            string dir = CommonTests.TempDir();
            // The request is built by putting dir into the template, so dir is the dp field of
            // that request.
            client.Presenter.CheckOrQueueRequest(new StringBuilder(string.Format(request, dir)), RequestType.Update, false, false, false);
            // il servizio accoda dopo aver risposto; la richiesta seguente aspetta che abbia finito
            client.Presenter.PingToWeb(new StringBuilder());
            // The section is looked up again on every call, so each check reads the current status
            // from the database.
            Func<DUSSection> section = () => Queue().Single(s => s.SectionUpdateInfo.Updates[0].LocalDirJobCustom == dir);
            // The section becomes Working only in a queue round, so Tick is run between checks.
            Until(() => section().Status == QueueSectionStatus.Working, Tick);
            // Jobs progress in the downloader without queue rounds, so this only polls; Job may
            // still be null before the job is created.
            Until(() => section().SectionUpdateInfo.Updates.All(u => new[] { "Ended", "Error" }.Contains(Job(client, u.GuidJob)?.State)), () => Thread.Sleep(100));
            return section();
        }

        /// <summary>
        /// Come Started, fino alla sezione finita: products.xml ha il prodotto con la cartella dir come percorso.
        /// </summary>
        private string Finished(Client client, string request)
        {
            // The folder is read back from the section that Started returned, which is the dir
            // that Started created.
            string dir = Started(client, request).SectionUpdateInfo.Updates[0].LocalDirJobCustom;
            // Moving to Finished needs a queue round, so Tick is run until that section's status
            // becomes Finished.
            Until(() => Queue().Exists(s => s.SectionUpdateInfo.Updates[0].LocalDirJobCustom == dir && s.Status == QueueSectionStatus.Finished), Tick);
            return dir;
        }

        private DUSDownload Product(string productCode)
        {
            // Reads the products database from the service's DUS folder; Single fails if the code
            // is missing or appears twice.
            return new RENVITIX.Common.Utils.Database(CommonTests.NewUtils()).ReadDBDwn(service.DirectoryDUS).Single(p => p.ProductCode == productCode);
        }

        private static DataGridViewRow Select(DataGridView grid, string productCode)
        {
            // Matches the Codice column and leaves that row as the only selected one, which the
            // toolbar commands act on.
            DataGridViewRow row = grid.Rows.Cast<DataGridViewRow>().Single(r => productCode.Equals(r.Cells["Codice"].Value));
            grid.ClearSelection();
            row.Selected = true;
            return row;
        }

        /// <summary>
        /// Il clic su una cella come lo riceve CellClick.
        /// </summary>
        private static void CellClick(DataGridView grid, string productCode, string column)
        {
            // Calls the protected OnCellClick with the column and row indexes, raising CellClick
            // without a mouse event.
            typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid, new object[] { new DataGridViewCellEventArgs(grid.Columns[column].Index, Select(grid, productCode).Index) });
        }

        private static List<Download> Downloads(Client client)
        {
            // Refreshes the console model before its download list is read.
            client.Presenter.GetModelConsole();
            return client.Methods.Model.Downloads;
        }

        private static Download Job(Client client, Guid guid)
        {
            // Null when the console no longer lists a job with that GUID.
            return Downloads(client).Find(d => d.GuidJob == guid);
        }

        private List<DUSSection> Queue()
        {
            // An empty list replaces null, so the LINQ calls in the tests work when the queue is
            // empty.
            return new RENVITIX.Common.Utils.Database(CommonTests.NewUtils()).GetAllSection(service.DirectoryDUS) ?? new List<DUSSection>();
        }

        /// <summary>
        /// Un giro del timer del servizio, con il controllo della coda scaduto.
        /// </summary>
        private void Tick()
        {
            // The short pause keeps the Until loops from spinning between rounds.
            Thread.Sleep(50);
            // Moves the last queue check back a day so the forced round treats the check as due.
            ServiceTimer.Tick(service.Core, "dtLastCheckQueue", TimeSpan.FromDays(1));
        }

        private static void Until(Func<bool> condition, Action between)
        {
            // The condition is tested before each wait, so between never runs if it already holds;
            // after 30 s the assertion fails the test.
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "Condizione non raggiunta in 30 s.");
                between();
            }
        }

        private static void Click(Form dialog, string button)
        {
            // Finds the button by its caption; Single fails if no button or more than one has that
            // text.
            dialog.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
        }

        /// <summary>
        /// Il controllo in un Form, come lo ospita l'esempio.
        /// </summary>
        private static Form Host(Control control)
        {
            Form form = new Form { Width = 900, Height = 500 };
            control.Dock = DockStyle.Fill;
            form.Controls.Add(control);
            // Showing the form and pumping messages creates the handles and lays out the control
            // before the tests look at it; disposing the returned form also disposes the control.
            form.Show();
            Application.DoEvents();
            return form;
        }

        private static T Find<T>(Control parent, string name) where T : Control
        {
            // Searches all nested controls; Single requires the name to be unique within the
            // parent.
            return (T)parent.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// Il clic di una voce della barra come lo riceve ItemClicked (sotto Mono PerformClick solleva solo Click).
        /// </summary>
        private static void ItemClicked(ToolStrip toolStrip, string item)
        {
            typeof(ToolStrip).GetMethod("OnItemClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(toolStrip, new object[] { new ToolStripItemClickedEventArgs(toolStrip.Items[item]) });
        }

        /// <summary>
        /// Il clic su un collegamento come lo solleva la LinkLabel.
        /// </summary>
        private static void LinkClicked(LinkLabel link)
        {
            // Passes the first link of the label, the one that both toggle links in these tests
            // use.
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
        }

        /// <summary>
        /// Esegue action e risponde, nell'ordine, ai dialoghi modali che apre (MessageBox, FormProxyTwin)
        /// con un timer sul thread dei controlli; un dialogo in più riceve OK. Restituisce quanti se ne sono aperti.
        /// </summary>
        private static int Answer(Action action, params Action<Form>[] answers)
        {
            int answered = 0;
            // A WinForms timer ticks on the UI thread even while action is blocked inside a modal
            // message loop, so it can answer the dialog.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                // Copies OpenForms first, because answering a dialog closes it and changes the
                // collection during the loop.
                foreach (Form dialog in new ArrayList(Application.OpenForms))
                {
                    // Tag marks a dialog as answered, so one that is still open at the next tick
                    // is not answered a second time.
                    if (dialog.Modal && dialog.Tag == null)
                    {
                        dialog.Tag = "risposto";
                        (answered < answers.Length ? answers[answered] : Ok)(dialog);
                        answered++;
                    }
                }
            };
            timer.Start();
            try
            {
                action();
            }
            finally
            {
                // Disposed even on failure, so the timer can't answer dialogs opened by later
                // code.
                timer.Dispose();
            }
            return answered;
        }

        /// <summary>
        /// Setting DialogResult on a modal form closes it with that result; Yes, No and Ok differ
        /// only in the value set.
        /// </summary>
        private static readonly Action<Form> Yes = dialog => dialog.DialogResult = DialogResult.Yes;

        private static readonly Action<Form> No = dialog => dialog.DialogResult = DialogResult.No;

        private static readonly Action<Form> Ok = dialog => dialog.DialogResult = DialogResult.OK;

        #endregion
    }
}
