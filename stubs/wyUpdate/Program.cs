// Stand-in for wyUpdate.exe, the outside updater that the offline self-update of the service
// (002_DUService/src/Updater.cs) and of the console (003_DUSConsole/src/DUSConsole/Updater.cs) start from the
// folder of their assembly. The program it updates is the one in its own folder. Only their command lines:
//   /quickcheck /justcheck /noerr /outputinfo="file" -cdata="wyc" -server="zip" -updatepath="zip"
//     compares Version= of Version.txt in its folder with Version.txt inside the zip, writes the result to
//     the outputinfo file and exits 0 (nothing new), 2 (an update is available) or 1 (error);
//   /fromservice or /skipinfo -logfile="file" -cdata="wyc" -server="zip" -updatepath="folder"
//     extracts the zip into its folder and writes "Updated successfully", or the error, to the log file.
// -cdata, -updatepath and the -proxy arguments are accepted and not used: the zip is a local file.
// Usage: mono wyUpdate.exe <arguments as above>
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace wyUpdate
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string arg in args)
            {
                string[] pair = arg.TrimStart('-', '/').Split(new[] { '=', ':' }, 2);
                values[pair[0]] = pair.Length > 1 ? pair[1].Trim('"') : string.Empty;
            }
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string server;
            values.TryGetValue("server", out server);
            if (values.ContainsKey("justcheck"))
            {
                string output;
                values.TryGetValue("outputinfo", out output);
                try
                {
                    Version installed = Installed(folder);
                    Version available;
                    using (ZipArchive zip = ZipFile.OpenRead(server))
                    using (StreamReader reader = new StreamReader(zip.GetEntry("Version.txt").Open()))
                    {
                        available = ReadVersion(reader.ReadToEnd());
                    }
                    bool newer = available > installed;
                    Write(output, newer ? string.Format("Versione {0} disponibile (installata {1}).", available, installed) : string.Format("Nessun aggiornamento: installata {0}, disponibile {1}.", installed, available));
                    return newer ? 2 : 0;
                }
                catch (Exception ex)
                {
                    Write(output, ex.Message);
                    return 1;
                }
            }
            string log;
            values.TryGetValue("logfile", out log);
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(server))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries.Where(entry => entry.Name.Length > 0))
                    {
                        string file = Path.Combine(folder, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(file));
                        entry.ExtractToFile(file, true);
                    }
                }
                Write(log, "Updated successfully to " + Installed(folder));
                return 0;
            }
            catch (Exception ex)
            {
                Write(log, "Update failed: " + ex.Message);
                return 1;
            }
        }

        private static Version Installed(string folder)
        {
            string file = Path.Combine(folder, "Version.txt");
            return File.Exists(file) ? ReadVersion(File.ReadAllText(file)) : new Version();
        }

        private static Version ReadVersion(string text)
        {
            string line = text.Split('\n').First(l => l.StartsWith("Version=", StringComparison.OrdinalIgnoreCase));
            return new Version(line.Substring("Version=".Length).Trim());
        }

        private static void Write(string file, string text)
        {
            if (!string.IsNullOrEmpty(file))
            {
                File.WriteAllText(file, text + Environment.NewLine);
            }
        }
    }
}
