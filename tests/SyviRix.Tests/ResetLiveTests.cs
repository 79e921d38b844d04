using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SyviRix.Tests {
    /// <summary>
    /// RESET RÁPIDO in the live window against the service stand-in.
    /// </summary>
    public class ResetLiveTests {
        static bool Shows(Control root, string text) => Dialogs.All(root).OfType<Label>().Any(l => l.Visible && l.Text.Contains(text));
        /// <summary>
        /// Waiting for the model-list label means the window has finished loading before a test
        /// clicks anything.
        /// </summary>
        static MainWindow Open(string root) { var window = new MainWindow(root, false); window.Show(); Gui.Until(() => Shows(window, "L3250 / L3251 / L3260")); return window; }

        [Fact]
        public void ResetPassesTheComponentCheckThenStopsAtTheNodeDownload() => Gui.Run(() => {
            using (var service = new Service()) {
                var root = Service.Activated(); var window = Open(root); var action = Dialogs.Button(window, "RESET RÁPIDO"); var seen = new List<string>();
                action.PerformClick();
                // The button text is recorded on every poll so the short-lived "Preparando"
                // caption is caught. The wait ends when the button is enabled again, up to 60000
                // ms.
                Gui.Until(() => { seen.Add(action.Text); return action.Enabled; }, 60000);
                Assert.Contains("Preparando Ambiente, aguarde...", seen); Assert.Equal("RESET RÁPIDO", action.Text);
                // The motor scripts are written, but node.exe is not. The reset ends at the node
                // download, and the error label then names "host".
                foreach (var name in new[] { "epson-cloud-agent.mjs", "epson-maintenance.ps1", "epson-agent-config.ps1", "counter-profiles.json" }) Assert.True(File.Exists(Path.Combine(root, "motor-2.12.3", name)));
                Assert.False(File.Exists(Path.Combine(root, "motor-2.12.3", "node.exe")));
                Assert.Contains(Dialogs.All(window).OfType<Label>(), l => l.Text.Contains("host"));
                window.Close();
            }
        });

        [Fact]
        public void OpenFlowIsResumedAtStartAndFollowedToDone() => Gui.Run(() => {
            using (var service = new Service()) {
                var flow = Data.Object(service.Post("/__test/reset", new { status = "ACTIVE", phase = "read", progress = 18, message = "Lendo contadores" })["flow"]);
                // A pending report placed before the window opens makes it resume the open flow at
                // start.
                var root = Service.Activated(); Data.Write(Path.Combine(root, "motor-2.12.3", "pending-report.json"), new byte[] { 123, 125 });
                var window = Open(root); var strip = Dialogs.All(window).OfType<StageStrip>().Single(); var close = Dialogs.All(window).OfType<ChromeButton>().Single(b => b.Kind == "close");
                Gui.Until(() => strip.Phase == "read" && Dialogs.All(window).OfType<Button>().Any(b => b.Text == "Reset em andamento..." && !b.Enabled));
                // This marker exists only while the flow is open. The check at 79 requires it gone
                // after DONE.
                Assert.True(File.Exists(Path.Combine(root, "pending-reset.dat")));
                // The agent's report has no outcome yet: the close button leaves the window open.
                close.PerformClick(); Assert.False(window.IsDisposed); Assert.True(Shows(window, "Aguarde o fim da operação na impressora"));
                // Posting with the same flow id ends that flow. A counter of 0 against a limit of
                // 6346 must read "0%".
                service.Post("/__test/reset", new { id = flow["id"], status = "DONE", phase = "print", progress = 100, message = "Reset concluído", counters = new[] { new { kind = "main", status = "read", value = 0, limit = 6346, percentage = 0 } } });
                Gui.Until(() => Dialogs.All(window).OfType<Button>().Any(b => b.Text == "RESET RÁPIDO" && b.Enabled), 10000);
                Assert.True(Shows(window, "100%")); Assert.Equal("0%", Dialogs.All(window).OfType<CounterTile>().First().Reading);
                Assert.False(File.Exists(Path.Combine(root, "pending-reset.dat")));
                // Once the flow has an outcome, closing disposes the window.
                close.PerformClick(); Assert.True(window.IsDisposed);
            }
        });

        [Fact]
        public void FailedFamilyFlowOpensTheCoveragePopup() => Gui.Run(() => {
            using (var service = new Service()) {
                var flow = Data.Object(service.Post("/__test/reset", new { status = "ACTIVE", phase = "detect", progress = 0 })["flow"]);
                var window = Open(Service.Activated());
                // The handler closes the "Liberação do modelo" popup only when it lists "Epson
                // L3250". Done turns true only after that match.
                using (var dialogs = new Dialogs(window, Dialogs.Close("Liberação do modelo", f => Dialogs.All(f).OfType<Label>().Any(l => l.Text == "Epson L3250")))) {
                    // The failure is posted only after the stage icon runs, so the window has
                    // already picked up the flow.
                    Gui.Until(() => Dialogs.All(window).OfType<StageIcon>().Single().Running);
                    var coverage = new { requestedModel = "L3250", reason = "FAMILY_INCOMPATIBLE", activeFamilies = new object[0], options = new[] { new { kind = "SINGLE_RESET", familyCode = "", title = "Reset avulso via PIX", description = "1 reset.", amountCents = 999 } } };
                    service.Post("/__test/reset", new { id = flow["id"], status = "FAILED", phase = "detect", failure_code = "FAMILY_INCOMPATIBLE", message = "Modelo fora da família", coverage });
                    Gui.Until(() => dialogs.Done, 10000);
                }
                Gui.Until(() => Dialogs.Button(window, "RESET RÁPIDO").Enabled);
                // A failed flow leaves the stage icon in the "error" phase.
                Assert.Equal("error", Dialogs.All(window).OfType<StageIcon>().Single().Phase);
                window.Close();
            }
        });
    }
}
