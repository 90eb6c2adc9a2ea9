/*
 * Starts the built AutoUpdateServer as a dotnet child process on a loopback port, passing this
 * secret and any extra arguments as configuration, and returns only once that port accepts
 * connections. Dispose kills the process and waits for it to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Velnorel.AutoUpdate.ApiClient.Tests
{
    /// <summary>
    /// Runs the built stand-in server (stubs/AutoUpdateServer) on a free loopback port, with a client secret of its own.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        public const string ClientSecret = "tests-client-secret";

        private readonly Process process;

        public Uri Uri { get; }

        public StandInServer() : this(string.Empty)
        {
        }

        internal StandInServer(string arguments)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the system choose a free port, which is released again so the server can
            // bind it.
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Uri = new Uri("http://127.0.0.1:" + port + "/");

            // The test output is tests/bin/<Configuration>/net48/; the server is built beside it under the same configuration.
            var output = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
            // With output tests/bin/Debug/net48, the configuration name is Debug and the four
            // parent steps climb from net48 to the root, giving
            // stubs/AutoUpdateServer/bin/Debug/net10.0.
            var serverDirectory = Path.GetFullPath(Path.Combine(output, "../../../../stubs/AutoUpdateServer/bin", Path.GetFileName(Path.GetDirectoryName(output)), "net10.0"));
            process = Process.Start(new ProcessStartInfo("dotnet", "AutoUpdateServer.dll --urls " + Uri + " --ClientSecret=" + ClientSecret + " " + arguments)
            {
                WorkingDirectory = serverDirectory,
                UseShellExecute = false
            });

            // Retries every 100 ms; after 300 failed attempts, about 30 seconds, the filter stops
            // matching and the SocketException leaves the constructor.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException) when (attempt < 300)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// The name matches the Collection attribute on the tests, so xUnit starts one server for them
    /// all and injects it into their constructors.
    /// </summary>
    [CollectionDefinition(nameof(StandInServer))]
    public class StandInServerCollection : ICollectionFixture<StandInServer>
    {
    }
}
