/*
 * Process entry point: it computes a fixed start-log path, then logs markers around creating the
 * service object and around ServiceBase.Run. Run blocks while the service is running, so "-- END"
 * is written only after it stops.
 */
using System;
using System.IO;
using System.Text;
using System.ServiceProcess;

namespace DUService {
    internal static class Program {
        /// <summary>
        /// Filled by Main before the first writeLog; if building the path fails, it keeps its
        /// initial value and every write fails silently.
        /// </summary>
        static StringBuilder dirLogFullName = new StringBuilder();

        static void Main() {
            try {
                #region Determina il percorso della directory di log
                StringBuilder fullLogRootPath = new StringBuilder(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                fullLogRootPath = new StringBuilder(Path.Combine(fullLogRootPath.ToString(), "Melreno"));
                fullLogRootPath = new StringBuilder(Path.Combine(fullLogRootPath.ToString(), "CommunicationServices"));
                fullLogRootPath = new StringBuilder(Path.Combine(fullLogRootPath.ToString(), "DUS"));
                fullLogRootPath = new StringBuilder(Path.Combine(fullLogRootPath.ToString(), "Service"));
                fullLogRootPath = new StringBuilder(Path.Combine(fullLogRootPath.ToString(), "Log"));
                //Se la directory non esiste, la crea
                if (!Directory.Exists(fullLogRootPath.ToString())) Directory.CreateDirectory(fullLogRootPath.ToString());
                //Una volta determinata la directory di log, accoda il percorso completo del file di log
                dirLogFullName = new StringBuilder(Path.Combine(fullLogRootPath.ToString(), "ServiceStart.log"));
                #endregion
            }
            catch { }

            //Scrive l'entry del log
            writeLog("-- START");

            writeLog("---- ServiceBase[] ServicesToRun...");
            // Constructing Main runs its constructor, which writes to its own log files before Run
            // is called.
            ServiceBase[] ServicesToRun = new ServiceBase[] { new Main() };
            writeLog("---- ServiceBase[] ServicesToRun.");

            writeLog("---- ServiceBase.Run(ServicesToRun)...");
            ServiceBase.Run(ServicesToRun);
            writeLog("---- ServiceBase.Run(ServicesToRun).");

            //Scrive l'exit del log
            writeLog("-- END");
        }

        /// <summary>
        /// Reads the whole file to measure it. Above 48000 bytes the file is deleted and restarted
        /// with a DELETE marker line and then the message; for example, a 48001-byte file is
        /// replaced by a two-line file. Every error is swallowed.
        /// </summary>
        private static void writeLog(string message) {
            try {
                //Sostituisce il contenuto del file, se questo ha superato i 47 kbytes
                if (File.Exists(dirLogFullName.ToString()) && (File.ReadAllBytes(dirLogFullName.ToString()).Length > 48000)) {
                    //Delete the file
                    File.Delete(dirLogFullName.ToString());
                    File.AppendAllText(dirLogFullName.ToString(), string.Format("{0} | {1}{2}", DateTime.Now.ToString("dd-MM-yyyy HH.mm.ss.fff"), "DELETE " + dirLogFullName.ToString(), Environment.NewLine));
                }

                File.AppendAllText(dirLogFullName.ToString(), string.Format("{0} | {1}{2}", DateTime.Now.ToString("dd-MM-yyyy HH.mm.ss.fff"), message, Environment.NewLine));
            }
            catch { }
        }
    }
}
