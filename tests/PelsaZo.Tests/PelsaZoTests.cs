/*
 * Each test copies the built PelsaZo.exe and its config into its own temp folder, points the
 * ipUpdateUrl setting at a loopback port picked for that test, and starts it under mono or
 * mono-service. Tests that expect a request open an HttpListener on that port before the process
 * starts. The failure test leaves the port unbound. Dispose kills any process still running,
 * closes the listener and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace PelsaZo.Tests
{
    /// <summary>
    /// Runs the built PelsaZo.exe under Mono as a user would, against a listener of the test's own.
    /// </summary>
    public class PelsaZoTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("pelsazo").FullName;
        private readonly List<Process> started = new List<Process>();
        /// <summary>
        /// xUnit builds a new instance for each test, so folder, port and the started list are
        /// never shared between tests.
        /// </summary>
        private readonly int port = FreePort();
        private HttpListener listener;

        [Fact]
        public async Task PostsTheUserKeyToTheConfiguredAddress()
        {
            // The listener is opened before Install and Start, so it already exists when the
            // service posts.
            Task<HttpListenerContext> request = Listen();
            Install();

            Start("mono-service", "--no-daemon -l:" + Path.Combine(folder, "PelsaZo.lock") + " PelsaZo.exe user-key-1");

            // WhenAny returns the request task only if a request came within 15 seconds; otherwise
            // the delay wins and Assert.Same fails.
            Assert.Same(request, await Task.WhenAny(request, Task.Delay(15000)));
            HttpListenerRequest update = (await request).Request;
            Assert.Equal("POST", update.HttpMethod);
            Assert.Equal("/api/ip_update", update.Url.AbsolutePath);
            using (var reader = new StreamReader(update.InputStream))
            {
                // Exact equality means the form body carries only the key field, with nothing else
                // added.
                Assert.Equal("key=user-key-1", reader.ReadToEnd());
            }
        }

        [Fact]
        public async Task ExitsWithCodeOneWithoutAKey()
        {
            Task<HttpListenerContext> request = Listen();
            Install();

            Process service = Start("mono", "PelsaZo.exe");

            Assert.True(service.WaitForExit(15000), "PelsaZo did not exit");
            Assert.Equal(1, service.ExitCode);
            // With no key the process must not post, so the request task should still be pending
            // after 2 seconds and the delay should win.
            Assert.NotSame(request, await Task.WhenAny(request, Task.Delay(2000)));
        }

        [Fact]
        public async Task LogsAFailedPostAndGoesOnRunning()
        {
            Install();
            string eventLog = Path.Combine(folder, "eventlog");

            // Nothing listens on the port here, so the POST should fail to connect.
            // MONO_EVENTLOG_TYPE with a local: prefix makes Mono write EventLog entries as files
            // under eventLog.
            Process service = Start("mono-service", "--no-daemon -l:" + Path.Combine(folder, "PelsaZo.lock") + " PelsaZo.exe user-key-1", eventLog);

            string entries = "";
            // Polls up to 150 times at 100 ms, about 15 seconds, and stops early once
            // ConnectFailure shows up. It rereads every .log file under the folder on each pass.
            for (int i = 0; i < 150 && !entries.Contains("ConnectFailure"); i++)
            {
                await Task.Delay(100);
                if (Directory.Exists(eventLog))
                    entries = string.Concat(Directory.GetFiles(eventLog, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
            }
            Assert.Contains("Source: error in braritraservice", entries);
            Assert.Contains("ConnectFailure", entries);
            // After logging the failed post, the service must still be running.
            Assert.False(service.HasExited);
        }

        private Task<HttpListenerContext> Listen()
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // Only the first incoming request is awaited.
            return listener.GetContextAsync();
        }

        /// <summary>
        /// Gives the test its own copy of PelsaZo.exe, its ipUpdateUrl setting pointed at the test's port.
        /// </summary>
        private void Install()
        {
            string built = Path.Combine(AppContext.BaseDirectory, "PelsaZo");
            File.Copy(Path.Combine(built, "PelsaZo.exe"), Path.Combine(folder, "PelsaZo.exe"));
            XDocument config = XDocument.Load(Path.Combine(built, "PelsaZo.exe.config"));
            // Single throws if the config has no add element with key ipUpdateUrl, or more than
            // one.
            config.Descendants("add").Single(a => (string)a.Attribute("key") == "ipUpdateUrl")
                .SetAttributeValue("value", "http://127.0.0.1:" + port + "/api/ip_update");
            config.Save(Path.Combine(folder, "PelsaZo.exe.config"));
        }

        private Process Start(string fileName, string arguments, string eventLog = null)
        {
            // UseShellExecute must be false for Environment to be applied.
            var info = new ProcessStartInfo(fileName, arguments) { WorkingDirectory = folder, UseShellExecute = false };
            if (eventLog != null)
                info.Environment["MONO_EVENTLOG_TYPE"] = "local:" + eventLog;
            Process process = Process.Start(info);
            started.Add(process);
            return process;
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Binding port 0 makes the OS pick a free port. Stop releases it so the test can
            // listen on it later.
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            foreach (Process process in started)
            {
                if (!process.HasExited)
                {
                    // Kill(true) ends the whole process tree. Waiting for exit lets the folder be
                    // deleted afterwards.
                    process.Kill(true);
                    process.WaitForExit();
                }
            }
            listener?.Close();
            Directory.Delete(folder, true);
        }
    }
}
