/*
 * Runs the built RenraVo.dll under the dotnet host, writes one JSON request to its standard input,
 * and returns the exit code together with standard output parsed as one JSON object. The call
 * blocks until the child exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;

namespace PosBridge.Tests
{
    /// <summary>Runs the built RenraVo with one JSON request on its standard input.</summary>
    internal static class RenraVoRunner
    {
        public static (int ExitCode, JObject Answer) Run(string json, string workingDirectory = null)
        {
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = Encoding.UTF8,
                WorkingDirectory = workingDirectory ?? AppContext.BaseDirectory
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RenraVo.dll"));
            using (var process = Process.Start(info))
            {
                process.StandardInput.Write(json);
                // Closing input marks the end of the request. Reading all output before
                // WaitForExit keeps the child from blocking on a full output pipe.
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Output must be exactly one JSON object; anything else makes JObject.Parse throw.
                return (process.ExitCode, JObject.Parse(output));
            }
        }
    }
}
