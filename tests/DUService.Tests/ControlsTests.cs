using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DUSConsole.View;
using RENVITIX.Common.Model;
using Xunit;

namespace DUService.Tests
{
    /// <summary>
    /// I controlli di DUSConsole ospitati in un Form come fa l'esempio (--show), contro il servizio vero
    /// e il backoffice sostitutivo. I dialoghi modali che i controlli aprono li chiude Answer.
    /// </summary>
    [Collection("Service")]
    public class ControlsTests
    {
        private readonly ServiceFixture service;

        public ControlsTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void BroadcastFindsTheServiceByUnicastAndSalvaSavesTheChosenAddress()
        {
            var constants = new DUS.Plugin.Constants();
            using (var client = service.NewClient())
            {
                var uc = new ucBroadcast { ServiceNameShort = constants.ServiceNameShort, SOLROTIADefaultBroadcastPort = constants.ServicePortUDPDefault };
                uc.SOLROTIAToolStripItemClicked += delegate { client.Presenter.ConnectToServiceSave(uc.Address, uc.Port); };
                using (Host(uc))
                {
                    uc.StartUnicast(IPAddress.Loopback);
                    Thread.Sleep(1000);
                    uc.Stop();
                    uc.Display();

                    DataGridView grid = Find<DataGridView>(uc, "dgSocket");
                    DataGridViewRow row = grid.Rows.Cast<DataGridViewRow>().Single(r => r.Visible);
                    Assert.Equal(Dns.GetHostName(), row.Cells["Name"].Value);
                    Assert.Equal(constants.ServicePortTCPDefault, row.Cells["Port"].Value);
                    grid.CurrentCell = row.Cells[0];
                    try
                    {
                        ItemClicked(Find<ToolStrip>(uc, "toolStrip1"), "cmdSaveServer");
                        Assert.Equal(row.Cells["Address"].Value + ":" + constants.ServicePortTCPDefault, client.Presenter.LoadPropertyServiceIP());
                    }
                    finally
                    {
                        client.ConsoleTCP.SaveServiceIP("127.0.0.1:" + constants.ServicePortTCPDefault);
                    }
                }
            }
        }

        [Fact]
        public void BroadcastTakesEachAddressOfAnExtServerReplyOnceAndSkipsOtherReplies()
        {
            using (var responder = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var uc = new ucBroadcast { ServiceNameShort = "DUS", SOLROTIADefaultBroadcastPort = ((IPEndPoint)responder.Client.LocalEndPoint).Port };
                uc.StartUnicast(IPAddress.Loopback);
                IPEndPoint client = null;
                Assert.Equal("DUS|CLIENT|EXTFIND", Encoding.ASCII.GetString(responder.Receive(ref client)));
                string full = "DUS|EXTSERVER|srv:9500;10.0.0.5:9501;senzaporta|Melreno|srv|C1,C2|P1";
                foreach (string reply in new[] { "ALTRO|EXTSERVER|x:1|B|x|c|p", "DUS|SERVER|y:2|B|y|c|p", "DUS|EXTSERVER|z:3|B", full, full, "DUS|EXTSERVER|q:4|B|q" })
                {
                    responder.Send(Encoding.ASCII.GetBytes(reply), reply.Length, client);
                }
                Thread.Sleep(500);
                uc.Stop();

                Assert.Equal(new[] { "srv srv:9500 C1,C2 P1", "srv 10.0.0.5:9501 C1,C2 P1", "srv :0 C1,C2 P1", "q q:4  " },
                    uc.SOLROTIAServers.ConvertAll(s => string.Format("{0} {1}:{2} {3} {4}", s.Name, s.Address, s.Port, s.Customers, s.Products)));
            }
        }

        [Fact]
        public void CardIconFollowsTheSectionStatus()
        {
            // Le immagini sono tutte lo stesso segnaposto: per riconoscere quella scelta, ognuna porta il suo nome in Tag.
            FieldInfo resourceMan = typeof(DUSConsole.Properties.Resources).GetField("resourceMan", BindingFlags.NonPublic | BindingFlags.Static);
            resourceMan.SetValue(null, new NamedImages());
            try
            {
                var statuses = new[] { QueueSectionStatus.Queued, QueueSectionStatus.Working, QueueSectionStatus.Finished, QueueSectionStatus.Error, QueueSectionStatus.Info, QueueSectionStatus.Processing, QueueSectionStatus.None };
                var sections = statuses.Select(s => new DUSSection { SectionGuid = Guid.NewGuid(), Status = s, SectionUpdateInfo = new QueueSectionUpdateInfo { PackageDir = s.ToString(), Updates = new[] { new QueueUpdateInfo { Status = "Ended" } } } }).ToList();
                var uc = new ucDownloads1();
                using (Host(uc))
                {
                    uc.Show(sections, null);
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

        private static string[] Icons(ucDownloads1 uc, List<DUSSection> sections)
        {
            return sections.Select(s => (string)Find<PictureBox>(Find<ucListMin>(uc, "ucList_" + s.SectionGuid + "_" + s.SectionUpdateInfo.PackageDir), "pictureBox1").Image?.Tag).ToArray();
        }

        private class NamedImages : System.Resources.ResourceManager
        {
            public override object GetObject(string name, CultureInfo culture)
            {
                return new Bitmap(1, 1) { Tag = name };
            }
        }

        /// <summary>
        /// Il controllo in un Form, come lo ospita l'esempio.
        /// </summary>
        internal static Form Host(Control control)
        {
            Form form = new Form { Width = 900, Height = 500 };
            control.Dock = DockStyle.Fill;
            form.Controls.Add(control);
            form.Show();
            Application.DoEvents();
            return form;
        }

        internal static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// Il clic di una voce della barra come lo riceve ItemClicked (sotto Mono PerformClick solleva solo Click).
        /// </summary>
        internal static void ItemClicked(ToolStrip toolStrip, string item)
        {
            typeof(ToolStrip).GetMethod("OnItemClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(toolStrip, new object[] { new ToolStripItemClickedEventArgs(toolStrip.Items[item]) });
        }

        /// <summary>
        /// Il clic su un collegamento come lo solleva la LinkLabel.
        /// </summary>
        internal static void LinkClicked(LinkLabel link)
        {
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
        }

        /// <summary>
        /// Esegue action e risponde, nell'ordine, ai dialoghi modali che apre (MessageBox, FormProxyTwin)
        /// con un timer sul thread dei controlli. Restituisce quanti dialoghi si sono aperti.
        /// </summary>
        internal static int Answer(Action action, params Action<Form>[] answers)
        {
            int answered = 0;
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (Form dialog in new ArrayList(Application.OpenForms))
                {
                    if (dialog.Modal && dialog.Tag == null && answered < answers.Length)
                    {
                        dialog.Tag = "risposto";
                        answers[answered++](dialog);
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
                timer.Dispose();
            }
            return answered;
        }

        internal static readonly Action<Form> Yes = dialog => dialog.DialogResult = DialogResult.Yes;

        internal static readonly Action<Form> No = dialog => dialog.DialogResult = DialogResult.No;

        internal static readonly Action<Form> Ok = dialog => dialog.DialogResult = DialogResult.OK;
    }
}
