/*
 * Starts the Backoffice.exe process once per test domain, runs it under mono and waits until its
 * TCP port accepts a connection, so callers can assume it is listening when Start returns. The
 * process field is the only shared state. The lock, together with the null check, keeps concurrent
 * Start calls from launching it twice, and the DomainUnload handler kills it if it is still
 * running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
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

        /// <summary>
        /// Set by the first Start and never cleared, so every later Start returns at once.
        /// </summary>
        private static Process process;

        internal static void Start()
        {
            lock (typeof(BackofficeStandIn))
            {
                if (process != null)
                {
                    return;
                }
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Backoffice.exe");
                process = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", exe, Port)) { UseShellExecute = false });
                AppDomain.CurrentDomain.DomainUnload += (sender, e) =>
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                };
                // Up to 100 tries with 100 ms pauses, about ten seconds. The first connection that
                // succeeds returns.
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
