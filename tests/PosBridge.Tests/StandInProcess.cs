/*
 * Launches an assembly from the test output folder under the dotnet host and treats its first
 * standard output line as the ready signal, waiting up to 30 seconds. After that it drains output
 * until Dispose kills the whole process tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace PosBridge.Tests
{
    /// <summary>Starts a stand-in program from the test output and waits for its first line.</summary>
    internal sealed class StandInProcess : IDisposable
    {
        private readonly Process _process;

        public StandInProcess(string assembly, string workingDirectory, params string[] arguments)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false, WorkingDirectory = workingDirectory };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assembly));
            foreach (var argument in arguments) info.ArgumentList.Add(argument);
            _process = Process.Start(info);
            var ready = _process.StandardOutput.ReadLineAsync();
            // A timeout, or a null line because output closed before any line was written, kills
            // the process and throws.
            if (!ready.Wait(TimeSpan.FromSeconds(30)) || ready.Result == null)
            {
                Dispose();
                throw new InvalidOperationException(assembly + " did not start.");
            }
            // Keeps reading so the stand-in never blocks on a full pipe.
            _process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system pick an unused port; stopping the listener frees it
            // for the child.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Kill(true) also ends processes the child started, not just the dotnet host.
            _process.Kill(true);
            _process.WaitForExit();
            _process.Dispose();
        }
    }
}
