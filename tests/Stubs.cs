using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Bravibex.Tests
{
    /// <summary>
    /// Starts a stand-in script of stubs/ with node on a free port of 127.0.0.1 and stops it.
    /// </summary>
    internal sealed class NodeStub : IDisposable
    {
        /// <summary>
        /// Four levels up from the test output folder.
        /// </summary>
        public static readonly string StubsFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));

        private readonly Process process;

        public int Port { get; }

        public string Url => "http://127.0.0.1:" + Port;

        public NodeStub(string script, Func<int, string> arguments)
        {
            // Port 0 lets the system pick a free port. It is freed again so node can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The script gets the port through arguments, in whatever form it expects it.
            process = Process.Start(new ProcessStartInfo("node", script + " " + arguments(Port))
            {
                WorkingDirectory = StubsFolder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Each stand-in prints one line once it serves.
            if (process.StandardOutput.ReadLine() == null)
            {
                // End of output before the ready line means the process already ended.
                throw new InvalidOperationException(script + " did not start");
            }
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit();
            }
        }
    }
}
