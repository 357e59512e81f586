/*
 * Hosts the Windows service and defers starting its engine to a background timer. The constructor
 * builds the log folder and prepares a one-shot timer; OnStart only logs diagnostics and arms it,
 * so it returns without waiting for the engine. When the timer fires, old logs are pruned and
 * ServiceCore is created and initialized. OnStop tears it down. The timer object doubles as the
 * lock that keeps creation and teardown from overlapping. Two logs are kept: ServiceStart.log for
 * lifecycle markers and a daily file for detailed lines.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.ServiceProcess;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Timers;

namespace DUService {
    public class Main : ServiceBase {
        /// <summary>
        /// Besides scheduling startup, this instance is the lock object shared by the elapsed
        /// handler and OnStop, so it must not be replaced.
        /// </summary>
        System.Timers.Timer timerCheckStartService = new System.Timers.Timer();
        /// <summary>
        /// Stays null until the timer handler runs, and OnStop sets it back to null after disposing
        /// it.
        /// </summary>
        ServiceCore serviceCore = null;

        DUS.Plugin.Constants constants = new DUS.Plugin.Constants();
        StringBuilder dirFullName;
        StringBuilder dirLogFullName;
        StringBuilder dirLogFullNameStart;
        /// <summary>
        /// Prefix of the daily log name, shared by DebugWrite, which writes files named
        /// "UService_yyyy-MM-dd.LOG", and DeleteLog, which matches them.
        /// </summary>
        StringBuilder prefixLog = new StringBuilder("UService");

        public Main() {
            // The path is CommonApplicationData\BrandName\SuiteName\ServiceNameShort\Service, with
            // a Log subfolder. Any failure is swallowed, leaving the fields null; both log writers
            // then fail inside their own try blocks and write nothing rather than crash.
            try {
                dirFullName = new StringBuilder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), constants.BrandName));
                dirFullName = new StringBuilder(Path.Combine(dirFullName.ToString(), constants.SuiteName));
                dirFullName = new StringBuilder(Path.Combine(dirFullName.ToString(), constants.ServiceNameShort));
                dirFullName = new StringBuilder(Path.Combine(dirFullName.ToString(), "Service"));
                dirLogFullName = new StringBuilder(Path.Combine(dirFullName.ToString(), "Log"));
                if (!Directory.Exists(dirLogFullName.ToString())) Directory.CreateDirectory(dirLogFullName.ToString());
                dirLogFullNameStart = new StringBuilder(Path.Combine(dirLogFullName.ToString(), "ServiceStart.log"));
            }
            catch { }

            WriteLogStart("------ DUService - Main...");

            DebugWrite("--------------------------------------------------------------------------------------------");
            DebugWrite("DUService - Main... v3.0");

            // Sets ServiceName to "DUService", the same name the installer registers, and turns
            // off the base class's event-log entries.
            InitializeComponent();

            DebugWrite("DUService - Timer Initialize");
            // --> Timer per partenza servizi
            timerCheckStartService.Elapsed += new ElapsedEventHandler(timerCheckStartedService_Elapsed);
            // One second, so startup work begins about 1000 ms after OnStart arms the timer.
            timerCheckStartService.Interval = new TimeSpan(0, 0, 0, 1).TotalMilliseconds;

            WriteLogStart("------ DUService - Main.");

            DebugWrite("DUService - Main.");
        }

        protected override void OnStart(string[] args) {
            DebugWrite("DUService - OnStart...");

            WriteLogStart("------ DUService - OnStart...");

            // A failure here is only logged; startup continues with the default timeout.
            try { RequestAdditionalTime(30 * 1000); } // --> Aggiunge ulteriori 30 sec al timeout lato SCM
            catch (Exception ex) { DebugWrite("DUService - OnStart RequestAdditionalTime Exception: " + ex.Message); }

            DebugWrite("DUService - Check WindowsIdentity");
            // Diagnostics only: records the account and privileges the service runs under, and any
            // failure is logged without stopping the start.
            try {
                using (var identity = WindowsIdentity.GetCurrent()) {
                    var principal = new WindowsPrincipal(identity);

                    DebugWrite(string.Format("IsAdmin: {0}", principal.IsInRole(WindowsBuiltInRole.Administrator)));
                    DebugWrite(string.Format("Identity Name: {0}", identity.Name));
                    DebugWrite(string.Format("Identity Token: {0}", identity.Token));
                    DebugWrite(string.Format("Identity User: {0}", identity.User));
                    DebugWrite(string.Format("Identity Owner AccountDomainSid: {0}", identity.Owner.AccountDomainSid));
                    DebugWrite(string.Format("Identity IsAnonymous: {0}", identity.IsAnonymous));
                    DebugWrite(string.Format("Identity IsAuthenticated: {0}", identity.IsAuthenticated));
                    DebugWrite(string.Format("Identity IsGuest: {0}", identity.IsGuest));
                    DebugWrite(string.Format("Identity IsSystem: {0}", identity.IsSystem));
                }
            }
            catch (Exception ex) { DebugWrite("DUService - WindowsIdentity Exception: " + ex.Message); }

            DebugWrite("DUService - Timer Enabled");
            // With AutoReset off, the handler runs once per OnStart instead of every second.
            timerCheckStartService.AutoReset = false;
            timerCheckStartService.Enabled = true; // --> Attiva il timer

            DebugWrite("DUService - OnStart.");

            WriteLogStart("------ DUService - OnStart.");
        }

        #region EVENT

        // --> Timer per partenza servizi
        private void timerCheckStartedService_Elapsed(object sender, ElapsedEventArgs e) {
            DebugWrite("DUService - timerCheckStartedService_Elapsed...");
            
            DebugWrite("DUService - DeleteLog...");
            // Pruning happens before the engine starts, so it runs once per service start.
            DeleteLog();
            
            DebugWrite("DUService - DUService.Core ServiceCore Initialize");
            // Until this runs, serviceCore is null. A stop that arrives inside the first second
            // finds nothing to terminate; one that arrives during Initialize waits for it.
            lock (timerCheckStartService) {
                try {
                    serviceCore = new ServiceCore();
                    serviceCore.Initialize();
                }
                catch (Exception ex) {
                    // The engine did not start: logged, and the service stops instead of running without it.
                    DebugWrite("DUService - ServiceCore Initialize Exception: " + ex.ToString());
                    WriteLogStart("------ DUService - ServiceCore Initialize Exception: " + ex.Message);
                    // If the ServiceCore constructor succeeded but Initialize threw, serviceCore
                    // is non-null, so OnStop still calls Terminate and Dispose on it.
                    Stop();
                }
            }
            
            DebugWrite("DUService - timerCheckStartedService_Elapsed.");
        }

        #region Log

        /// <summary>
        /// Runs on the timer thread. Any exception ends the whole pass and is only logged, so files
        /// after the failing one are left for the next start.
        /// </summary>
        private void DeleteLog() {
            //Elimina i file di log più vecchi di 30 giorni e il log di avvio se supera i 50 KB
            try {
                DateTime dt;
                dt = DateTime.Now;
                // The cutoff keeps the current time of day, so a file dated exactly 30 days back,
                // read as midnight of that day, falls before the cutoff and is deleted.
                DateTime dtMenoTrediciGiorni = dt.AddDays(-30);

                foreach (var fileInDir in Directory.GetFiles(dirLogFullName.ToString(), string.Format("{0}_*.LOG", prefixLog))) {
                    // A name like "UService_yyyy-MM-dd" splits into exactly two parts on '_', and
                    // the date into three on '-'; names of any other shape are skipped.
                    string[] fileParts = Path.GetFileNameWithoutExtension(fileInDir).Split('_');
                    if (fileParts.Length == 2) {
                        string[] dateParts = fileParts[1].Split('-');
                        if (dateParts.Length == 3) {
                            // Non-numeric parts, or an impossible date such as month 13, throw
                            // here; the outer catch then ends the pass.
                            int year = Convert.ToInt32(dateParts[0]);
                            int mounth = Convert.ToInt32(dateParts[1]);
                            int day = Convert.ToInt32(dateParts[2]);
                            DateTime DataSalvataInFile = new DateTime(year, mounth, day);
                            if (DataSalvataInFile < dtMenoTrediciGiorni) {
                                DebugWrite("DeleteLog File: " + fileInDir);
                                File.Delete(fileInDir);
                            }
                        }
                    }
                }

                foreach (var fileInDir in Directory.GetFiles(dirLogFullName.ToString(), string.Format("ServiceStart.log", 1))) {
                    FileInfo fi = new FileInfo(fileInDir);
                    // The limit is 51200 bytes; once deleted, the next WriteLogStart recreates the
                    // file by appending.
                    if (fi.Length > 1024 * 50) {
                        DebugWrite("DeleteLog File: " + fileInDir);
                        File.Delete(fileInDir);
                    }
                }
            }
            catch (Exception ex) { DebugWrite("DeleteLog Exception: " + ex.Message); }
        }

        #endregion

        protected override void OnStop() {
            DebugWrite("DUService - OnStop...");

            WriteLogStart("------ DUService - OnStop...");

            timerCheckStartService.Enabled = false;
            Thread.Sleep(1000);

            lock (timerCheckStartService) {
                // Null if the timer never fired. Terminate runs before Dispose, and the reset to
                // null means a later stop finds nothing to release.
                if (serviceCore != null) {
                    DebugWrite("DUService - DUService.Core Terminate.");

                    serviceCore.Terminate();
                    serviceCore.Dispose();
                    serviceCore = null;
                }
            }

            DebugWrite("DUService - OnStop.");

            WriteLogStart("------ DUService - OnStop.");
        }

        /// <summary>
        /// The command code is only logged; no command changes the service's behaviour.
        /// </summary>
        protected override void OnCustomCommand(int command) {
            base.OnCustomCommand(command);

            try {
                DebugWrite("DUService - OnCustomCommand: " + command.ToString());
            }
            catch (Exception ex) { DebugWrite("DUService - OnCustomCommand Exception: " + ex.Message); }
        }

        #endregion

        #region FUNZIONI

        /// <summary>
        /// Lines read "dd-MM-yyyy HH.mm.ss.fff | text". Every error is swallowed, including a null
        /// path when the constructor failed.
        /// </summary>
        private void WriteLogStart(string contents) {
            try { File.AppendAllText(dirLogFullNameStart.ToString(), string.Format("{0} | {1}{2}", DateTime.Now.ToString("dd-MM-yyyy HH.mm.ss.fff"), contents, Environment.NewLine)); }
            catch { }
        }

        /// <summary>
        /// Public, so code outside this class can write to the daily file too. The file name comes
        /// from the date of each call, so logging rolls to a new file after midnight.
        /// </summary>
        public void DebugWrite(string bufferLog) {
            try {
                StringBuilder fileLog = new StringBuilder(Path.Combine(dirLogFullName.ToString(), string.Format("{1}_{0}.LOG", DateTime.Now.ToString("yyyy-MM-dd"), prefixLog)));
                bufferLog = DateTime.Now.ToString("HH.mm.ss.fff") + ";" + bufferLog;
                // Up to 100 attempts 10 ms apart, about one second in all; after that the line is
                // dropped. Errors other than IOException skip the retries through the outer catch.
                for (int i = 0; i < 100; i++) {
                    // File already open by another thread: the line is retried.
                    try {
                        using (StreamWriter sw = new StreamWriter(fileLog.ToString(), true)) {
                            sw.WriteLine(bufferLog);
                            // Leaving the using block disposes the writer, so the line is flushed
                            // and the file closed before the loop ends.
                            break;
                        }
                    }
                    catch (IOException) { Thread.Sleep(10); }
                }
            }
            catch { }
        }

        #endregion

        #region Designer

        IContainer components = null;
        /// <summary>
        /// In this class components is only ever set to null, so disposal only calls the base
        /// class.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent() {
            this.AutoLog = false;
            this.ServiceName = "DUService";
        }

        #endregion
    }
}
