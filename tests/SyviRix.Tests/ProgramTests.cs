using System.Diagnostics;
using System.IO;
using Xunit;

namespace SyviRix.Tests {
    /// <summary>
    /// The program's command-line starts, run as a separate process under Mono.
    /// </summary>
    public class ProgramTests {
        /// <summary>
        /// Runs the built assembly under mono with the mode and a fresh temp folder, named by a
        /// dash-free Guid so runs never share it. A run longer than 120000 ms (two minutes) fails
        /// the test instead of hanging it.
        /// </summary>
        static (int code, string folder) Start(string mode) {
            var folder = Path.Combine(Path.GetTempPath(), "syvirix-start-" + System.Guid.NewGuid().ToString("N"));
            var info = new ProcessStartInfo("mono", "\"" + typeof(MainWindow).Assembly.Location + "\" " + mode + " \"" + folder + "\"") { UseShellExecute = false };
            using (var process = Process.Start(info)) { Assert.True(process.WaitForExit(120000)); return (process.ExitCode, folder); }
        }
        static System.Collections.Generic.Dictionary<string, object> Read(string path) => Data.Object(Data.Json.DeserializeObject(File.ReadAllText(path)));

        [Fact]
        public void SelfTestRunsItsChecksUpToTheWindowsCheck() {
            var (code, folder) = Start("--self-test");
            var result = Read(Path.Combine(folder, "result.json"));
            // The self-test exits 1 after 4 passing checks and stops at the fifth, whose error
            // names "Manifest".
            Assert.Equal(1, code); Assert.Equal(4, (int)result["passed"]); Assert.Equal(1, (int)result["failed"]); Assert.Contains("Manifest", Data.Text(result, "error"));
        }
        [Fact]
        public void InspectAndRuntimeTestsReportTheRealError() {
            var (inspectCode, inspect) = Start("--inspect-test");
            var inspected = Read(Path.Combine(inspect, "inspect-result.json"));
            Assert.Equal(1, inspectCode); Assert.Equal("failed", Data.Text(inspected, "status")); Assert.Contains("ChildJob", Data.Text(inspected, "error"));
            var (runtimeCode, runtime) = Start("--runtime-test");
            var verified = Read(Path.Combine(runtime, "runtime-result.json"));
            Assert.Equal(1, runtimeCode); Assert.Equal(0, (int)verified["passed"]); Assert.Equal(1, (int)verified["failed"]); Assert.Contains("InstallNode", Data.Text(verified, "error"));
        }
        [Fact]
        public void AnyOtherArgumentsExitWithTwo() => Assert.Equal(2, Start("--unknown").code);
    }
}
