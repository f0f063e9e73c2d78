/*
 * Starts the example host by running example/run through bash before the tests of the "host"
 * collection, and runs it again with "stop" after them. Because HostCollection implements
 * ICollectionFixture, xUnit builds one HostFixture for the whole collection and disposes it once
 * at the end. Root walks up from the test binary's folder until it finds a folder that contains
 * example/run. Run and EventLogText both build their paths from that folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace JalroVan.Tests
{
    /// <summary>
    /// Starts the example host (example/run) once for the tests that go through it, and stops it
    /// after them.
    /// </summary>
    public sealed class HostFixture : IDisposable
    {
        /// <summary>
        /// The host's Central Administration and content sites; tests build every page and short
        /// link address from these two.
        /// </summary>
        public const string mCentralAdministrationUrl = "http://127.0.0.1:18080";
        public const string mContentUrl = "http://127.0.0.1:18081";

        public HostFixture()
        {
            Run("");
        }

        /// <summary>
        /// The host's event log entries (Mono's local event log in example/run-state).
        /// </summary>
        public static string EventLogText()
        {
            var folder = Path.Combine(Root().FullName, "example", "run-state", "eventlog");
            // Reads every *.log file in all subfolders and joins the files with newlines. Tests
            // check this text with Contains, so entries written by earlier tests count too.
            return string.Join("\n", Directory.GetFiles(folder, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        public void Dispose()
        {
            Run("stop");
        }

        private static DirectoryInfo Root()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "example", "run")))
            {
                folder = folder.Parent;
            }
            return folder;
        }

        private static void Run(string argument)
        {
            using (var process = Process.Start(new ProcessStartInfo("bash", Path.Combine(Root().FullName, "example", "run") + " " + argument) { UseShellExecute = false }))
            {
                process.WaitForExit();
                // A non-zero exit code throws here, so a failed start fails the fixture, and with
                // it every test in the collection.
                if (process.ExitCode != 0)
                    throw new Exception("example/run " + argument + " failed.");
            }
        }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}
