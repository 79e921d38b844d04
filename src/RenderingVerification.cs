/*
 * Checks that the main window paints correctly on screen and that its five-stage reset indicator
 * behaves correctly, and keeps a local record of a reset flow that is still pending. Verify drives
 * a preview MainWindow through account, balance and flow states, asserting label layout, icon
 * animation, stage confirmation and failure display, then calls VerifyWindow twice to compare real
 * window captures. Each passed check appends one sentence to the caller's list, and any failure
 * throws. FlowRequests stores one reset id per root in pending-reset.dat, reconciles it with the
 * server in Existing and Begin, and deletes it once Observed sees a final status for that id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace SyviRix;

internal static class RenderingVerification {
    /// <summary>
    /// Called below with flag 2, which is PW_RENDERFULLCONTENT, so the window is rendered into the
    /// target device context as it appears on screen.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool PrintWindow(IntPtr window, IntPtr target, uint flags);

    /// <summary>
    /// Processes the message queue in 10 ms slices until the time has passed, so pending paints run
    /// before a capture; the loop body runs at least once even for zero.
    /// </summary>
    private static void Pump(int milliseconds) {
        var stop = DateTime.UtcNow.AddMilliseconds(milliseconds);
        do {
            Application.DoEvents();
            Thread.Sleep(10);
        } while (DateTime.UtcNow < stop);
    }
    /// <summary>
    /// Captures the whole owning form, then crops to the control. The crop origin is the control's
    /// screen origin minus the form's window origin: a form at (100,50) with the control at screen
    /// (130,90) crops from (30,40). The caller owns and must dispose the returned bitmap.
    /// </summary>
    private static Bitmap WindowImage(Control control) {
        var form = control as Form ?? control.FindForm();
        if (form == null || !form.Visible || form.WindowState == FormWindowState.Minimized) throw new Exception("Janela de teste indisponivel.");
        var whole = new Bitmap(form.Width, form.Height);
        try {
            using (var graphics = Graphics.FromImage(whole)) {
                var device = graphics.GetHdc();
                try {
                    if (!PrintWindow(form.Handle, device, 2)) throw new Exception("Windows recusou a captura da janela de teste.");
                } finally { graphics.ReleaseHdc(device); }
            }
            if (ReferenceEquals(control, form)) return whole;
            var location = control.PointToScreen(Point.Empty);
            location.Offset(-form.Left, -form.Top);
            var clone = whole.Clone(new Rectangle(location, control.Size), PixelFormat.Format32bppArgb);
            whole.Dispose();
            return clone;
        } catch {
            // The full capture is released if capturing or cropping fails, for example when the
            // crop rectangle falls outside the form.
            whole.Dispose(); throw;
        }
    }
    /// <summary>
    /// Returns the mean absolute difference per color channel on a 0 to 255 scale, so a result of
    /// 2.0 means compared channels differ by 2 on average. Only the first three bytes of each pixel
    /// are compared, which is blue, green and red in this format's memory order; the fourth byte is
    /// ignored. The area comes from the first image, so the second must be at least as large for
    /// LockBits to succeed.
    /// </summary>
    private static double Difference(Bitmap first, Bitmap second) {
        var area = new Rectangle(Point.Empty, first.Size);
        BitmapData a = null; BitmapData b = null;
        try {
            a = first.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            b = second.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            // Buffers hold whole rows including stride padding, so pixel offsets are computed from
            // each image's own stride.
            var left = new byte[Math.Abs(a.Stride) * first.Height];
            var right = new byte[Math.Abs(b.Stride) * second.Height];
            Marshal.Copy(a.Scan0, left, 0, left.Length);
            Marshal.Copy(b.Scan0, right, 0, right.Length);
            long total = 0; long count = 0;
            // A 3-pixel margin on every side is skipped. An image 6 pixels or smaller in either
            // dimension compares nothing, and count stays 0.
            for (var y = 3; y < first.Height - 3; y++) for (var x = 3; x < first.Width - 3; x++) {
                var firstPixel = y * Math.Abs(a.Stride) + x * 4;
                var secondPixel = y * Math.Abs(b.Stride) + x * 4;
                for (var band = 0; band < 3; band++) { total += Math.Abs(left[firstPixel + band] - right[secondPixel + band]); count++; }
            }
            return count == 0 ? 0 : (double)total / count;
        } finally {
            if (a != null) first.UnlockBits(a);
            if (b != null) second.UnlockBits(b);
        }
    }
    /// <summary>
    /// Restores and repaints the window, then saves a full capture. Each visible TechButton drawn
    /// alone with DrawToBitmap must match its crop from the real window within a mean of 5. The
    /// middle third of every button and label is then repainted, and a new capture must match the
    /// first within 0.15. Together these checks catch partial repaints that leave leftover text or
    /// borders.
    /// </summary>
    internal static void VerifyWindow(Form window, string root, string name, List<string> checks) {
        window.WindowState = FormWindowState.Normal;
        window.Invalidate(true);
        window.Refresh();
        Pump(50);
        var all = new List<Control>();
        Ui.Collect(window, all);
        var buttons = all.OfType<TechButton>().Where(button => button.Visible).ToArray();
        using (var captured = WindowImage(window)) {
            captured.Save(Path.Combine(root, name + "-native.png"));
            foreach (var button in buttons) {
                using (var isolated = new Bitmap(button.Width, button.Height))
                using (var native = WindowImage(button)) {
                    button.DrawToBitmap(isolated, new Rectangle(Point.Empty, isolated.Size));
                    var differenceButton = Difference(isolated, native);
                    if (differenceButton > 5) throw new Exception(name + ": desenho real diferente do botao isolado " + button.Text + " (" + differenceButton.ToString("0.00") + ")");
                }
                // Invalidates the strip from one third to two thirds of the width. For a 90 px
                // button that is x 30 to 60; Math.Max keeps the strip at least 1 px wide on
                // buttons narrower than 3 px.
                button.Invalidate(new Rectangle(button.Width / 3, 0, Math.Max(1, button.Width / 3), button.Height));
                // Update paints the invalidated region immediately rather than waiting for the
                // message loop.
                button.Update();
            }
            foreach (var label in all.OfType<Label>().Where(label => label.Visible)) {
                label.Invalidate(new Rectangle(label.Width / 3, 0, Math.Max(1, label.Width / 3), label.Height));
                label.Update();
            }
            Pump(50);
            using (var partial = WindowImage(window)) {
                partial.Save(Path.Combine(root, name + "-partial-repaint.png"));
                var difference = Difference(captured, partial);
                if (difference > 0.15) throw new Exception(name + ": repintura deixou residuos de texto ou bordas (" + difference.ToString("0.00") + ")");
            }
        }
        checks.Add(name + ": captura da janela real e repinturas parciais sem residuos nos botoes, textos ou bordas");
    }
    internal static void Verify(string root, List<string> checks) {
        using (var window = new MainWindow(Path.Combine(root, "native-paint-preview"), true)) {
            window.Show();
            window.Preview(true);
            window.PreviewAccount("family");
            window.PreviewBalance(9);
            var all = new List<Control>();
            Ui.Collect(window, all);
            var nine = all.OfType<Label>().Single(label => label.Text == "9");
            var creditWord = all.OfType<Label>().Single(label => label.Text == "crédito(s)");
            var compatible = all.OfType<Label>().Single(label => label.Text.Contains("L3250 / L3251 / L3260"));
            // Scale relative to a 1586 by 992 client area, taking the smaller axis. A 793 by 620
            // client gives min(0.5, 0.625) = 0.5, so the gap allowed between the two labels is
            // ceil(2) = 2 px.
            var visualScale = Math.Min(window.ClientSize.Width / 1586f, window.ClientSize.Height / 992f);
            // The balance and the credit word must use the compatible-models label's font size
            // within 0.1, share top and height, use pixel font units, sit no farther apart than
            // the scaled gap without overlapping, and the credit word's measured text must fit its
            // width.
            if (Math.Abs(nine.Font.Size - compatible.Font.Size) > .1f || Math.Abs(creditWord.Font.Size - compatible.Font.Size) > .1f ||
                nine.Top != creditWord.Top || nine.Height != creditWord.Height || creditWord.Left - nine.Right > Math.Ceiling(4 * visualScale) ||
                nine.Font.Unit != GraphicsUnit.Pixel || !creditWord.Visible ||
                nine.Bounds.IntersectsWith(creditWord.Bounds) || TextRenderer.MeasureText(creditWord.Text, creditWord.Font).Width > creditWord.Width)
                throw new Exception("Saldo reduzido ou palavra creditos cortada");
            checks.Add("Saldo no mesmo tamanho da fonte das familias, com credito(s) junto e na mesma linha");
            string[] allPhases = { "detect", "read", "reset", "verify", "print" };
            foreach (var phase in allPhases) {
                window.PreviewFlow(new Dictionary<string, object> { { "status", "ACTIVE" }, { "phase", phase }, { "message", phase == "detect" ? "Detectar impressora" : "Operacao em andamento" }, { "progress", 0 }, { "counters", new object[0] } });
                Pump(20);
            }
            // Single throws unless exactly one control of each type was collected.
            var icon = all.OfType<StageIcon>().Single();
            var progress = all.OfType<TechProgress>().Single();
            var strip = all.OfType<StageStrip>().Single();
            // For each phase at a fixed 35 percent, the icon is captured before and after 11
            // visual frames. A mean difference below 0.2 means the icon did not change, and the
            // progress bar must still read 35 afterwards.
            foreach (string phase in allPhases) {
                window.PreviewFlow(new Dictionary<string, object> { { "status", "ACTIVE" }, { "phase", phase }, { "message", "Etapa confirmada pelo servidor" }, { "progress", 35 }, { "counters", new object[0] } });
                window.Activate(); window.Refresh(); Pump(80);
                using (var first = WindowImage(icon)) {
                    for (var step = 0; step < 11; step++) window.AdvanceVisualFrame();
                    window.Refresh(); Pump(80);
                    using (var second = WindowImage(icon)) if (Difference(first, second) < .2) throw new Exception("Icone sem animacao: " + phase);
                }
                if (progress.Value != 35) throw new Exception("Animacao alterou o progresso confirmado");
            }
            checks.Add("Cinco etapas animadas na janela Windows sem alterar a porcentagem confirmada");
            // The stage strip must confirm stages only at these progress values. In trial mode, 35
            // confirms stages 0 and 1 and 90 confirms up to stage 3; in the full reset, 65
            // confirms up to stage 2 only; in trial mode, 100 confirms stage 4.
            strip.Trial = true;
            strip.Value = 35;
            if (!strip.Confirmed(0) || !strip.Confirmed(1) || strip.Confirmed(2) || strip.Confirmed(3) || strip.Confirmed(4)) throw new Exception("Confirmacao parcial antecipada");
            strip.Value = 90;
            if (!strip.Confirmed(3) || strip.Confirmed(4)) throw new Exception("Teste gratuito confirmou impressao inexistente");
            strip.Trial = false;
            strip.Value = 65;
            if (!strip.Confirmed(2) || strip.Confirmed(3)) throw new Exception("Conferencia antecipada no reset completo");
            strip.Trial = true;
            strip.Value = 100;
            if (!strip.Confirmed(4)) throw new Exception("Teste gratis nao confirmou impressao");
            checks.Add("As cinco etapas confirmam somente marcos reais, incluindo impressao no teste gratis");
            // After a FAILED status, advancing a frame must leave the icon in the error phase, not
            // running, on the same frame, and stage 3 unconfirmed.
            window.PreviewFlow(new Dictionary<string, object> { { "status", "FAILED" }, { "phase", "verify" }, { "message", "Leitura sem confirmacao" }, { "progress", 65 }, { "counters", new object[0] } });
            var frame = icon.Frame;
            window.AdvanceVisualFrame();
            if (icon.Phase != "error" || icon.Running || icon.Frame != frame || strip.Confirmed(3)) throw new Exception("Falha exibida como sucesso");
            checks.Add("Falha encerra animacao e mantem etapas sem confirmacao pendentes");
            window.PreviewFlow(new Dictionary<string, object> { { "status", "ACTIVE" }, { "phase", "detect" }, { "message", "Detectar impressora" }, { "progress", 0 }, { "counters", new object[0] } });
            VerifyWindow(window, root, "main-busy", checks);
            // The account is switched to monthly and back to family and the balance is set again
            // before the finished state is captured.
            window.PreviewAccount("monthly");
            window.PreviewAccount("family");
            window.PreviewBalance(9);
            window.PreviewFlow(new Dictionary<string, object> { { "status", "DONE" }, { "phase", "verify" }, { "message", "Reset concluido" }, { "progress", 100 }, { "counters", new object[0] } });
            VerifyWindow(window, root, "main-ready", checks);
        }
    }
}

/// <summary>
/// Keeps the id of the reset flow in progress for an activation, so that it can be matched with the
/// server's flows.
/// </summary>
internal static class FlowRequests {
    /// <summary>
    /// Accepts "resetflow_" followed by a lowercase hyphenated GUID, the same form
    /// Guid.NewGuid().ToString() produces in Begin.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Identifier = new System.Text.RegularExpressions.Regex("^resetflow_[a-f0-9]{8}(?:-[a-f0-9]{4}){3}-[a-f0-9]{12}$");
    private static string PathFor(string root) { return System.IO.Path.Combine(root, "pending-reset.dat"); }
    /// <summary>
    /// Returns an empty string when there is no file or the file belongs to another activation, and
    /// throws when the stored id does not match the pattern.
    /// </summary>
    internal static string Load(string root, string activationId) {
        var path = PathFor(root);
        if (!File.Exists(path)) return string.Empty;
        var saved = Data.LoadSecret(path);
        if (Data.Text(saved, "activation_id") != activationId) return string.Empty;
        var id = Data.Text(saved, "id");
        if (!Identifier.IsMatch(id)) throw new InvalidOperationException("O registro do reset salvo não é válido. Confira o histórico ou chame o suporte.");
        return id;
    }
    /// <summary>
    /// Validates before writing, and overwrites the single file, so at most one pending id is kept
    /// per root.
    /// </summary>
    internal static void Save(string root, string activationId, string id) {
        if (activationId.Length == 0 || !Identifier.IsMatch(id)) throw new InvalidOperationException("Identificação do reset inválida.");
        Data.SaveSecret(PathFor(root), new Dictionary<string, object> { { "activation_id", activationId }, { "id", id } });
    }
    /// <summary>
    /// A reply without a "flow" key is an error, while a null flow yields an empty dictionary,
    /// which callers treat as no flow by checking for an empty id. Any other flow needs a valid id
    /// and one of four statuses.
    /// </summary>
    private static Dictionary<string, object> ReadFlow(Dictionary<string, object> reply) {
        object value; if (!reply.TryGetValue("flow", out value)) throw new InvalidOperationException("O servidor não confirmou o estado do reset. O registro salvo foi preservado.");
        if (value == null) return new Dictionary<string, object>();
        var flow = Data.Object(value);
        if (!Identifier.IsMatch(Data.Text(flow, "id")) || !new[] { "ACTIVE", "UNCONFIRMED", "DONE", "FAILED" }.Contains(Data.Text(flow, "status"))) throw new InvalidOperationException("O estado recebido do reset não é válido. Consulte novamente antes de iniciar outra operação.");
        return flow;
    }
    /// <summary>
    /// A saved id is looked up first, and a reply carrying a different id throws. A 404 falls
    /// through to asking for the active flow, while other API errors propagate. An active flow's id
    /// replaces the saved one.
    /// </summary>
    internal static async System.Threading.Tasks.Task<Dictionary<string, object>> Existing(Api api, string root, string activationId) {
        var local = Load(root, activationId);
        if (local.Length > 0) try { var saved = ReadFlow(await api.Call("/api/desktop/reset?id=" + Uri.EscapeDataString(local), "GET", null)); if (Data.Text(saved, "id") != local) throw new InvalidOperationException("O servidor respondeu com outra sequência. O reset salvo foi preservado."); return saved; } catch (ApiException exception) { if (exception.Code != 404) throw; }
        var active = ReadFlow(await api.Call("/api/desktop/reset", "GET", null));
        if (Data.Text(active, "id").Length > 0) Save(root, activationId, Data.Text(active, "id"));
        return active;
    }
    /// <summary>
    /// Reuses an id still saved locally, including one the server answered with 404, before
    /// creating a new one. The id is saved before the POST so it survives a failed call, and the id
    /// the server returns is saved afterwards.
    /// </summary>
    internal static async System.Threading.Tasks.Task<Dictionary<string, object>> Begin(Api api, string root, string activationId) {
        var existing = await Existing(api, root, activationId); if (Data.Text(existing, "id").Length > 0) return existing;
        var id = Load(root, activationId); if (id.Length == 0) id = "resetflow_" + Guid.NewGuid().ToString();
        Save(root, activationId, id); var flow = ReadFlow(await api.Call("/api/desktop/reset", "POST", new { action = "start", id = id })); if (Data.Text(flow, "id").Length == 0) throw new InvalidOperationException("O servidor não confirmou o início. Consulte novamente para retomar este reset."); Save(root, activationId, Data.Text(flow, "id")); return flow;
    }
    /// <summary>
    /// Deletes the record only for DONE or FAILED and only when the flow id equals the saved id for
    /// this activation; in every other case the record stays.
    /// </summary>
    internal static void Observed(string root, string activationId, Dictionary<string, object> flow) {
        if (!new[]{"DONE","FAILED"}.Contains(Data.Text(flow,"status"))) return;
        var saved=Load(root,activationId);
        if(saved.Length>0&&saved==Data.Text(flow,"id")) File.Delete(PathFor(root));
    }
}
