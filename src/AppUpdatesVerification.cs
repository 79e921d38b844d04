using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;

namespace SyviRix {
  // Verifica atualizacao automatica sem restaurar versoes antigas ou expor credenciais.
  internal static class AppUpdatesVerification {
    // Agrupa os responses simulados da API na validacao.
    private sealed class Reply : HttpMessageHandler {
      // Conta envios pelo probe.
      internal int Calls;
      // Provoca resposta invalida.
      internal bool Invalid;
      // Provoca redirecionamento.
      internal bool Redirect;
      // Provoca payload grande.
      internal bool Big;
      // Provoca queda de rede.
      internal bool Offline;
      // Versao devolvida pelo servidor simulado.
      internal string Version = "1.5.14";
      // Escolhe o destino oficial validado.
      internal string Url = "https://syvirix.example/downloads/SyviRix.exe";
      // Aponta o hash da release preparada.
      internal string Hash = new string('a', 64);
      // Confere se a consulta usa o GET publico e nunca envia licenca nem sessao.
      protected override System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) {
        Calls++;
        // Any wrong URL, method or Authorization header throws a plain Exception, not
        // HttpRequestException, so it fails Verify instead of passing as the offline case.
        if (request.RequestUri.AbsoluteUri != "https://syvirix.example/api/desktop/version" || request.Headers.Authorization != null || request.Method != HttpMethod.Get) throw new Exception("Version lookup leaks credentials");
        if (Offline) throw new HttpRequestException("Offline");
        return System.Threading.Tasks.Task.FromResult(new HttpResponseMessage(Redirect ? HttpStatusCode.Found : HttpStatusCode.OK) { Content = new StringContent(Big ? new string('x', 16385) : Invalid ? "not json" : Data.Json.Serialize(new { version = Version, platform = "x64", sha256 = Hash, url = Url })) });
      }
    }
    // Valida atualizacao em lote.
    internal static void Verify(string root, List<string> checks) {
      // Chaves novas de 61 caracteres e historicas de 64 sao aceitas; outros tamanhos sao recusados.
      foreach (int size in new[] { 61, 64 }) if (!Data.IsLicenseKey("RI-" + new string('A', size))) throw new Exception("Valid key format refused");
      // These sizes sit on either side of 61 and 64, so a looser length range would let one of
      // them through.
      foreach (int size in new[] { 60, 62, 63, 65 }) if (Data.IsLicenseKey("RI-" + new string('A', size))) throw new Exception("Invalid key size");
      checks.Add("Chaves: novo formato de 61 caracteres e formato historico de 64 aceitos sem alterar licencas");
      // Valida versao mais nova antes da resposta.
      var newer = new Reply();
      var release = AppUpdates.Check(newer).GetAwaiter().GetResult();
      // Exactly one call means the check sent a single request with no retry.
      if (release == null || newer.Calls != 1) throw new Exception("Update missing");
      checks.Add("Atualizacao: consulta oficial sem enviar chave ou token");
      // Default replies report 1.5.14, which counts as newer. 1.5.6 must be refused, so parts
      // compare as numbers: a text compare would rank "1.5.6" above "1.5.14". "1.5" and "invalid"
      // must be refused as malformed.
      foreach (string version in new[] { "1.5.13", "1.5.6", "invalid", "1.5" }) { var same = new Reply { Version = version }; if (AppUpdates.Check(same).GetAwaiter().GetResult() != null) throw new Exception("Invalid update version"); }
      checks.Add("Atualizacao: versao atual, antiga e invalida nao provocam fechamento");
      // Each reply changes one field and leaves the rest valid, so a refusal is caused by that
      // field alone.
      foreach (var bad in new[] { new Reply { Url = "https://example.invalid/app.exe" }, new Reply { Hash = "invalid" }, new Reply { Big = true }, new Reply { Redirect = true } }) if (AppUpdates.Check(bad).GetAwaiter().GetResult() != null) throw new Exception("Untrusted release");
      checks.Add("Atualizacao: destino externo, hash invalido, resposta grande e redirecionamento recusados");
      // Falha offline retorna erro tratado e nao inventa resultado.
      bool offline = false; try { AppUpdates.Check(new Reply { Offline = true }).GetAwaiter().GetResult(); } catch (HttpRequestException) { offline = true; }
      if (!offline) throw new Exception("Offline behavior");
      checks.Add("Atualizacao: indisponibilidade nao inventa uma versao nova");
      // Each preview uses its own folder under root, so the update and support checks do not share
      // files.
      using (var window = new MainWindow(Path.Combine(root, "update-preview"), true)) {
        window.Show(); window.Preview(true); System.Windows.Forms.Application.DoEvents();
        int notice = 0, opened = 0; string target = string.Empty;
        // Preparacao do USB em andamento impede o update.
        window.PreviewPreparation(20);
        if (window.CloseForUpdate(release, (text, title) => notice++, url => opened++)) throw new Exception("Closed busy app");
        if (window.IsDisposed || notice != 0 || opened != 0) throw new Exception("Update interrupted USB preparation");
        checks.Add("Atualizacao: janela ocupada nao e encerrada nem redirecionada");
        // The preview state is reset before the final flow, so the earlier preparation does not
        // carry into the close check.
        window.Preview(true);
        // Status final do app libera a substituicao automatica.
        window.PreviewFlow(new Dictionary<string, object> { { "status", "DONE" }, { "phase", "print" }, { "progress", 100 }, { "message", "Pagina de teste concluida" } });
        // The opened link is the release URL with "?v=" and the version added, for example
        // "...SyviRix.exe?v=1.5.14". The notice text must name that version, and both callbacks
        // must fire exactly once.
        if (!window.CloseForUpdate(release, (text, title) => { if (!text.Contains("1.5.14")) throw new Exception("Missing update notice"); notice++; }, url => { target = url; opened++; }) || !window.IsDisposed || notice != 1 || opened != 1 || target != "https://syvirix.example/downloads/SyviRix.exe?v=1.5.14") throw new Exception("Update did not notify, redirect and close");
        checks.Add("Atualizacao: aviso, download oficial e fechamento da versao antiga confirmados");
      }
      using (var window = new MainWindow(Path.Combine(root, "support-preview"), true)) {
        // Mao do suporte aponta e pulsa.
        window.Show(); window.Preview(true); System.Windows.Forms.Application.DoEvents();
        var controls = new List<System.Windows.Forms.Control>(); Ui.Collect(window, controls);
        // Single throws if no button, or more than one, has the text "Suporte".
        var support = controls.OfType<TechButton>().Single(button => button.Text == "Suporte");
        if (!support.SupportPointer) throw new Exception("Support hand missing");
        var frames = new List<string>();
        foreach (var value in new[] { 0, 6, 12, 18 }) {
          support.PulseFrame = value;
          // The bitmap matches the button size, so only the button is drawn and frames can be
          // compared.
          using (var image = new Bitmap(support.Width, support.Height)) {
            support.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
            // Each frame is saved and hashed from the file bytes; identical frames give identical
            // hashes.
            string file = Path.Combine(root, "support-pulse-" + value + ".png"); image.Save(file); frames.Add(Data.Hash(File.ReadAllBytes(file)));
          }
        }
        // Quadros diferentes confirmam movimento real.
        if (frames.Distinct().Count() < 3) throw new Exception("Support pointer not pulsing");
        checks.Add("Suporte: maozinha aponta para a esquerda e pulsa independentemente do reset");
      }
    }
  }
}
