using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SyviRix.Tests {
    /// <summary>
    /// The main window's preview, walked the way SelfTest.Run and RenderingVerification do, without
    /// the Windows 10 check and the user32 window capture.
    /// </summary>
    public class PreviewTests {
        static List<Control> All(Control root) => Dialogs.All(root);
        /// <summary>
        /// Counter reading in the shape PreviewFlow takes.
        /// </summary>
        static Dictionary<string, object> Counter(string kind, int value, int limit, int percent) => new Dictionary<string, object> { { "kind", kind }, { "status", "read" }, { "value", value }, { "limit", limit }, { "percentage", percent } };
        static string Folder() => Path.Combine(Path.GetTempPath(), "syvirix-" + System.Guid.NewGuid().ToString("N"));

        [Fact]
        public void AccountPreviewFollowsPreparationFlowAndLayout() => Gui.Run(() => {
            using (var window = new MainWindow(Folder(), true)) {
                window.Show(); window.Preview(false); Application.DoEvents();
                window.Preview(true); window.PreviewAccount("family"); Application.DoEvents();
                var controls = All(window);
                Assert.Single(controls.OfType<Button>(), b => b.Text == "RESET RÁPIDO");
                Assert.Contains(controls.OfType<Label>(), l => l.Text == "24");
                Assert.Contains(controls.OfType<Label>(), l => l.Text.Contains("L3250 / L3251 / L3260"));
                Assert.Equal(controls.OfType<Button>().Single(b => b.Text == "Perfil e famílias").Size, controls.OfType<Button>().Single(b => b.Text == "Recargas e planos").Size);
                var action = controls.OfType<Button>().Single(b => b.Text == "RESET RÁPIDO");
                // Steps 0, 25, 50, 75 and 100: the action stays off through the whole preparation,
                // 100% included.
                for (int percent = 0; percent <= 100; percent += 25) {
                    window.PreviewPreparation(percent); Application.DoEvents();
                    Assert.False(action.Enabled); Assert.Equal("Preparando Ambiente, aguarde...", action.Text);
                    Assert.Contains(controls.OfType<Label>(), l => l.Text == percent + "%");
                    window.VerifyOperationLayout();
                }
                // Each counter is read at half its limit, for example 3173 of 6346 is 50%.
                var counters = new object[] { Counter("main", 3173, 6346, 50), Counter("platen", 1708, 3416, 50), Counter("ink_system", 650, 1300, 50) };
                var flow = new Dictionary<string, object> { { "status", "ACTIVE" }, { "phase", "verify" }, { "message", "Ler contadores apos o reset" }, { "progress", 65 }, { "counter_stage", "read" }, { "counters", counters } };
                window.PreviewFlow(flow); Application.DoEvents(); window.VerifyOperationLayout();
                Assert.False(action.Enabled); Assert.Equal("Reset em andamento...", action.Text);
                // A click during an ACTIVE flow does not turn the action back on.
                action.PerformClick(); Assert.False(action.Enabled);
                var tiles = controls.OfType<CounterTile>().ToArray();
                // The limit uses a dot as thousands separator: 6346 shows as "6.346".
                Assert.Equal(3, tiles.Length); Assert.All(tiles, t => Assert.Equal("50%", t.Reading)); Assert.Contains("6.346", tiles[0].Amount);
                // 1586×992 is the reference size, and 790×495 is about half of it.
                foreach (var size in new[] { new Size(790, 495), new Size(1110, 694), new Size(1586, 992) }) { window.ClientSize = size; Ui.Fit(window); Application.DoEvents(); window.VerifyOperationLayout(); }
                window.ClientSize = new Size(1110, 694);
                flow["status"] = "DONE"; flow["progress"] = 100;
                // The same counter objects are changed in place and passed again.
                foreach (var value in counters) { var item = Data.Object(value); item["value"] = 0; item["percentage"] = 0; }
                window.PreviewFlow(flow);
                Assert.True(action.Enabled); Assert.Equal("RESET RÁPIDO", action.Text); Assert.All(tiles, t => Assert.Equal("0%", t.Reading));
                // An unavailable counter shows placeholders instead of numbers.
                tiles[2].Apply(new Dictionary<string, object> { { "status", "unavailable" } });
                Assert.Equal("Não disponível", tiles[2].Reading); Assert.Equal("—", tiles[2].Amount);
                // Mono under Xvfb does not report a maximized state, so the chrome is checked through
                // its close button at the end.
                Assert.Equal(new[] { "minimize", "maximize", "close" }, controls.OfType<ChromeButton>().Select(b => b.Kind));
                window.PreviewAccount("monthly"); Application.DoEvents();
                Assert.Contains(controls.OfType<Label>(), l => l.Text == "∞" && l.Visible);
                Assert.DoesNotContain(controls.OfType<Label>(), l => l.Text == "crédito(s)" && l.Visible);
                Assert.NotNull(window.Icon);
                controls.OfType<ChromeButton>().Single(b => b.Kind == "close").PerformClick(); Assert.True(window.IsDisposed);
            }
            // At 125% and 150% scale no visible control may leave its parent.
            foreach (var scale in new[] { 1.25f, 1.5f }) using (var scaled = new MainWindow(Folder(), true)) {
                scaled.Show(); scaled.Preview(true); scaled.PreviewAccount("family");
                scaled.Scale(new SizeF(scale, scale)); Ui.Fit(scaled); Application.DoEvents();
                Assert.DoesNotContain(All(scaled), c => c.Parent != null && c.Visible && !c.Parent.ClientRectangle.Contains(c.Bounds));
            }
        });

        [Fact]
        public void BalanceWordStagesAndFailureFollowTheRenderingRules() => Gui.Run(() => {
            using (var window = new MainWindow(Folder(), true)) {
                window.Show(); window.Preview(true); window.PreviewAccount("family"); window.PreviewBalance(9);
                var all = All(window);
                var nine = all.OfType<Label>().Single(l => l.Text == "9"); var word = all.OfType<Label>().Single(l => l.Text == "crédito(s)"); var families = all.OfType<Label>().Single(l => l.Text.Contains("L3250 / L3251 / L3260"));
                // Scale against the 1586×992 reference. At 1110×694 it is about 0.70, so the gap
                // allowed is Ceiling(2.8) = 3 px.
                var scale = System.Math.Min(window.ClientSize.Width / 1586f, window.ClientSize.Height / 992f);
                // Sizes must agree to one decimal place; the number's font is set in pixels.
                Assert.Equal(families.Font.Size, nine.Font.Size, 1); Assert.Equal(families.Font.Size, word.Font.Size, 1); Assert.Equal(GraphicsUnit.Pixel, nine.Font.Unit);
                Assert.Equal(nine.Top, word.Top); Assert.Equal(nine.Height, word.Height); Assert.InRange(word.Left - nine.Right, 0, System.Math.Ceiling(4 * scale));
                Assert.False(nine.Bounds.IntersectsWith(word.Bounds)); Assert.True(TextRenderer.MeasureText(word.Text, word.Font).Width <= word.Width);
                var icon = all.OfType<StageIcon>().Single(); var progress = all.OfType<TechProgress>().Single(); var strip = all.OfType<StageStrip>().Single();
                foreach (var phase in new[] { "detect", "read", "reset", "verify", "print" }) {
                    window.PreviewFlow(new Dictionary<string, object> { { "status", "ACTIVE" }, { "phase", phase }, { "message", "Etapa" }, { "progress", 35 }, { "counters", new object[0] } });
                    // Each ACTIVE phase advances the stage animation by exactly one frame.
                    var frame = icon.Frame; window.AdvanceVisualFrame();
                    Assert.True(icon.Running); Assert.Equal(frame + 1, icon.Frame); Assert.Equal(35, progress.Value);
                }
                // A late "read" update after "print" is ignored; progress does not drop from 35 to
                // 18.
                window.PreviewFlow(new Dictionary<string, object> { { "status", "ACTIVE" }, { "phase", "read" }, { "progress", 18 }, { "message", "Resposta atrasada" } });
                Assert.Equal("print", strip.Phase); Assert.Equal(35, progress.Value);
                window.PreviewFlow(new Dictionary<string, object> { { "status", "FAILED" }, { "phase", "verify" }, { "message", "Leitura sem confirmacao" }, { "progress", 65 }, { "counters", new object[0] } });
                // A failed flow freezes the animation and turns the action back on.
                var stopped = icon.Frame; window.AdvanceVisualFrame();
                Assert.Equal("error", icon.Phase); Assert.False(icon.Running); Assert.Equal(stopped, icon.Frame); Assert.False(strip.Confirmed(3)); Assert.True(strip.Failed);
                var action = all.OfType<Button>().Single(b => b.Text == "RESET RÁPIDO"); Assert.True(action.Enabled);
            }
        });

        [Fact]
        public void DownloadProgressIsMeasuredInBytesAndBounded() {
            var seen = new List<int>();
            // 200000 bytes: progress starts at 0, ends at 100, has values in between and never
            // goes down.
            using (var content = new System.Net.Http.ByteArrayContent(new byte[200000]))
                Assert.Equal(200000, DownloadProgress.Read(content, seen.Add, CancellationToken.None).GetAwaiter().GetResult().Length);
            Assert.Equal(0, seen.First()); Assert.Equal(100, seen.Last()); Assert.Contains(seen, v => v > 0 && v < 100); Assert.Equal(seen.OrderBy(v => v), seen);
            // 20000 bytes against a 16384-byte limit must throw IOException.
            using (var response = new System.Net.Http.HttpResponseMessage { Content = new System.Net.Http.ByteArrayContent(new byte[20000]) })
                Assert.Throws<IOException>(() => HttpDownloads.ReadBounded(response, 16384, null, CancellationToken.None).GetAwaiter().GetResult());
        }
    }
}
