/*
 * Runs the built monitor end to end under Mono against a collector that runs inside the test
 * process on a free port. Install copies the app build into a fresh temp folder and rewrites its
 * add key/value settings. The program is then started in console mode inside a pseudo-terminal,
 * and the test waits until a harvest sends metric ids before sending Ctrl+C. The collector's
 * recorded calls are then checked for the connect handshake, the run id on every metric post, and
 * a final shutdown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using StandIn = StandInCollector.Collector;

namespace NewRelic.ServerMonitor.Core.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Copies the built program to a folder of its own with the settings given.
        /// </summary>
        private static string Install(params string[] settings)
        {
            // The app build is found by swapping the tests folder in this test's own path for app
            // and keeping the rest. at + 6 skips the separator and the five letters of tests, so a
            // base of /src/tests/bin/Debug/ becomes /src/app/bin/Debug/. If the path has no tests
            // folder, at is -1 and Substring throws.
            var tests = AppDomain.CurrentDomain.BaseDirectory;
            var at = tests.LastIndexOf(Path.DirectorySeparatorChar + "tests" + Path.DirectorySeparatorChar);
            var built = tests.Substring(0, at) + Path.DirectorySeparatorChar + "app" + tests.Substring(at + 6);
            var folder = Path.Combine(Path.GetTempPath(), "monitor-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            // Only the top-level files of the build are copied; its subfolders are not.
            foreach (var file in Directory.GetFiles(built))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));

            var configFile = Path.Combine(folder, "ServerMonitor.exe.config");
            var config = XDocument.Load(configFile);
            // settings is read as key, value pairs. Single throws when a key is absent from the
            // config or appears twice, and an odd count runs past the array's end.
            for (var i = 0; i < settings.Length; i += 2)
                config.Descendants("add").Single(a => (string)a.Attribute("key") == settings[i]).SetAttributeValue("value", settings[i + 1]);
            config.Save(configFile);
            return folder;
        }

        [Fact]
        public void TheConsoleProgramReportsToTheCollectorUntilCtrlC()
        {
            // The collector is given the same license key that the program is configured with
            // below.
            using (var collector = new StandIn(CollectorTests.FreePort(), "account-key", TextWriter.Null))
            {
                collector.Start();
                // Short harvest and sampling intervals keep the run to seconds, and AWS metadata
                // requests go to the collector's address.
                var folder = Install("LicenseKey", "account-key", "Address", collector.Address, "Labels", "env:test",
                    "HarvestInterval", "00:00:02", "SamplingInterval", "00:00:01", "AwsMetadataUrlPrefix", "http://" + collector.Address + "/latest/meta-data/");

                // a terminal of its own, so that Ctrl+C reaches the program as SIGINT
                var start = new ProcessStartInfo("script", "-qfc \"mono ServerMonitor.exe --console\" /dev/null")
                {
                    WorkingDirectory = folder,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                };
                using (var program = Process.Start(start))
                {
                    // Output is read asynchronously, so the pipe is drained while the test waits.
                    program.BeginOutputReadLine();
                    // metric ids came back and a later harvest sent them
                    CollectorTests.WaitFor(() => collector.Calls.Any(c => c.Method == "metric_data" && c.Body[3].Any(e => e[0].Type == JTokenType.Integer)));
                    // The interrupt character written into the pseudo-terminal's input is what the
                    // terminal turns into SIGINT.
                    program.StandardInput.Write('\x03');
                    program.StandardInput.Flush();
                    // Up to a minute is allowed for the program to stop, and only exit code 0
                    // passes.
                    Assert.True(program.WaitForExit(60000));
                    Assert.Equal(0, program.ExitCode);
                }
                Assert.Contains("Stopping", File.ReadAllText(Path.Combine(folder, "ServerMonitor.log")));

                var calls = collector.Calls;
                // The handshake comes first: the redirect host is asked for before connect.
                Assert.Equal(new[] { "get_redirect_host", "connect" }, calls.Take(2).Select(c => c.Method));
                var agent = calls[1].Body[0];
                Assert.Equal(Environment.MachineName, (string)agent["host"]);
                Assert.Equal("[{\"label_type\":\"env\",\"label_value\":\"test\"}]", agent["labels"].ToString(Newtonsoft.Json.Formatting.None));
                // The run id comes from the collector's reply to connect, so every later call can
                // be matched to this session.
                var runId = (string)calls[1].Reply["return_value"]["agent_run_id"];

                var sent = calls.Where(c => c.Method == "metric_data").ToList();
                Assert.All(sent, c => Assert.Equal(runId, c.Query["run_id"]));
                // Entries whose first element is an object still carry the metric name; entries
                // already replaced by integer ids are left out here.
                var names = sent.SelectMany(c => c.Body[3]).Where(e => e[0].Type == JTokenType.Object).Select(e => (string)e[0]["name"]).ToList();
                Assert.Contains("System/CPU/User/percent", names);
                Assert.Contains("System/PhysicalMemory/Free[bytes]", names);

                // The last call the collector saw must be shutdown, under the same run id.
                Assert.Equal("shutdown", calls.Last().Method);
                Assert.Equal(runId, calls.Last().Query["run_id"]);
                Directory.Delete(folder, true);
            }
        }
    }
}
