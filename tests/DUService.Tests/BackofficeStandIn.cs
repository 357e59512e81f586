using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace DUService.Tests
{
    /// <summary>
    /// Il backoffice sostitutivo (stubs/Backoffice, copiato accanto ai test con backoffice.xml e www)
    /// su 127.0.0.1:18090 come vuole App.config: avviato una volta, fermato quando xunit scarica il dominio dei test.
    /// </summary>
    internal static class BackofficeStandIn
    {
        internal const int Port = 18090;

        private static Process process;

        internal static void Start()
        {
            lock (typeof(BackofficeStandIn))
            {
                if (process != null)
                {
                    return;
                }
                // Mono: il primo client SOAP (o HttpUtility) mette il sistema di configurazione di System.Web, che in un
                // dominio senza entry assembly, come quello dei test, non legge gli appSettings: scatta qui e si rimette il precedente.
                FieldInfo configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
                object system = configSystem.GetValue(null);
                new DUS.Core.ProxyWS.DusService().Dispose();
                configSystem.SetValue(null, system);

                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Backoffice.exe");
                process = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", exe, Port)) { UseShellExecute = false });
                AppDomain.CurrentDomain.DomainUnload += (sender, e) =>
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                };
                for (int i = 0; i < 100; i++)
                {
                    try
                    {
                        using (new TcpClient("127.0.0.1", Port))
                        {
                            return;
                        }
                    }
                    catch (SocketException)
                    {
                        Thread.Sleep(100);
                    }
                }
            }
        }
    }
}
