using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SyviRix.Tests {
    /// <summary>
    /// MainWindow as Program starts it (preview false), against the service stand-in, behind the
    /// licence check: the activation is stored by the test.
    /// </summary>
    public class LiveWindowTests {
        static List<Control> All(Control root) => Dialogs.All(root);
        static bool Shows(Control root, string text) => All(root).OfType<Label>().Any(l => l.Visible && l.Text.Contains(text));

        [Fact]
        public void AccountScreenAndNavigationShowTheServiceData() => Gui.Run(() => {
            using (var service = new Service()) {
                // Links go to opened instead of a browser, so the support link can be checked.
                var root = Service.Activated(); var window = new MainWindow(root, false); string opened = null; window.Browser = url => opened = url;
                window.Show();
                // Balance 7 and the family name appear only once the service data has arrived.
                Gui.Until(() => Shows(window, "L3250 / L3251 / L3260") && All(window).OfType<Label>().Any(l => l.Text == "7"));
                var badge = All(window).OfType<ConnectionBadge>().Single(); Assert.True(badge.Connected);
                string profileText = null, rechargeItems = null, purchase = null; int historyRows = 0, stage = 0;
                // Histórico: Próxima, Anterior back to page 1, then "Compras e recargas" loaded by Anterior.
                Func<Form, bool> history = form => {
                    if (!form.Text.Contains("Histórico")) return false;
                    var grid = All(form).OfType<DataGridView>().Single();
                    // The trailing space keeps "Página 1 " from matching "Página 10". Page 1 must
                    // hold rows before the test moves on.
                    if (stage == 0 && Shows(form, "Página 1 ") && (historyRows = grid.Rows.Count) > 0) { stage++; Dialogs.Button(form, "Próxima").PerformClick(); }
                    else if (stage == 1 && Shows(form, "Página 2 ")) { stage++; Dialogs.Button(form, "Anterior").PerformClick(); }
                    else if (stage == 2 && Shows(form, "Página 1 ")) { stage++; All(form).OfType<ComboBox>().Single().SelectedIndex = 1; Dialogs.Button(form, "Anterior").PerformClick(); }
                    else if (stage == 3 && grid.Rows.Count > 0) { purchase = string.Join("|", grid.Rows[0].Cells.Cast<DataGridViewCell>().Select(c => c.Value)); form.Close(); return true; }
                    return false;
                };
                // The answers follow the order in which the buttons below are clicked.
                using (var dialogs = new Dialogs(window,
                    Dialogs.Close("Minha conta", f => (profileText = All(f).OfType<TextBox>().Single().Text) != null),
                    service.Pay(root, f => { rechargeItems = string.Join("|", All(f).OfType<ComboBox>().Single().Items.Cast<object>()); All(f).OfType<NumericUpDown>().Single().Value = 20; }, new { }),
                    history)) {
                    // Each click opens its dialog, and that dialog is answered from the timer.
                    foreach (var name in new[] { "Perfil e famílias", "Recargas e planos", "Histórico" }) Dialogs.Button(window, name).PerformClick();
                    Gui.Until(() => dialogs.Done, 20000);
                }
                // 20 rows on page 1, and the first purchase row must show the universal prepaid
                // product as confirmed.
                Assert.Contains("Saldo: 7 créditos", profileText); Assert.Contains("L3250 / L3251 / L3260", rechargeItems); Assert.Equal(20, historyRows);
                Assert.Contains("Pré-pago universal", purchase); Assert.Contains("Pagamento confirmado", purchase);
                Gui.Until(() => All(window).OfType<Label>().Any(l => l.Text == "27"));
                Dialogs.Button(window, "Suporte").PerformClick();
                Assert.True(CoverageWindow.AllowedLink("SUPPORT", opened));
                window.Close();
            }
        });

        [Fact]
        public void RevokedKeyLocksTheScreen() => Gui.Run(() => {
            using (var service = new Service()) {
                // The token is revoked before the window starts, so the first check already sees
                // it.
                service.Post("/__test/revoke", new { token = "token-revoked" });
                using (var window = new MainWindow(Service.Activated("token-revoked"), false)) {
                    window.Show();
                    var badge = All(window).OfType<ConnectionBadge>().Single();
                    Gui.Until(() => badge.Caption == "Acesso bloqueado");
                    Assert.True(Shows(window, "SALDO") && Shows(window, "FAMÍLIAS LIBERADAS"));
                    // A revoked key must not fall back to the trial or no-key screens.
                    Assert.False(Shows(window, "TESTE GRÁTIS") || Shows(window, "SEM CHAVE ATIVA") || Shows(window, "15% do contador"));
                    Assert.All(new[] { "RESET RÁPIDO", "Recargas e planos", "Histórico" }, name => Assert.False(Dialogs.Button(window, name).Enabled));
                    Assert.True(Dialogs.Button(window, "Suporte").Enabled);
                }
            }
        });

        [Fact]
        public void ChangeKeyWaitsForThePendingReportThenAsksForAKey() => Gui.Run(() => {
            using (var service = new Service()) {
                var root = Service.Activated(); var report = Path.Combine(root, "motor-2.12.3", "pending-report.json");
                // While this report file exists, changing the key must wait.
                Data.Write(report, new byte[] { 123, 125 });
                using (var window = new MainWindow(root, false)) {
                    window.Show(); Gui.Until(() => Shows(window, "L3250"));
                    using (var dialogs = new Dialogs(window, Dialogs.Click("Minha conta", "Vincular outra chave"))) { Dialogs.Button(window, "Perfil e famílias").PerformClick(); Gui.Until(() => dialogs.Done); }
                    // The activation is kept and a wait message is shown.
                    Assert.True(File.Exists(Path.Combine(root, "activation.dat"))); Assert.True(Shows(window, "Aguarde o envio"));
                    File.Delete(report);
                    // Once the report is gone the change goes ahead. The key prompt that follows
                    // is closed unanswered.
                    using (var dialogs = new Dialogs(window, Dialogs.Click("Minha conta", "Vincular outra chave"), Dialogs.Close("Informar chave"))) { Dialogs.Button(window, "Perfil e famílias").PerformClick(); Gui.Until(() => dialogs.Done); }
                    Assert.False(File.Exists(Path.Combine(root, "activation.dat")));
                    Assert.True(Dialogs.Button(window, "GuestKey").Visible);
                }
            }
        });

        [Fact]
        public void NewerReleaseClosesTheIdleWindowWithTheVersionLink() => Gui.Run(() => {
            using (var service = new Service()) {
                service.Post("/__test/release", new { version = "1.5.14", sha256 = new string('b', 64) });
                var window = new MainWindow(Service.Activated(), false); string opened = null; window.Browser = url => opened = url;
                // The notice titled SyviRix is closed, and the idle window then closes itself.
                using (var dialogs = new Dialogs(window, Dialogs.Close("SyviRix"))) { window.Show(); Gui.Until(() => window.IsDisposed); }
                // The download link carries the new version in its query.
                Assert.Equal("https://syvirix.example/downloads/SyviRix.exe?v=1.5.14", opened);
            }
        });

        [Fact]
        public void FirstRunShowsTheRefusedKeyAndStillOffersTheTrial() => Gui.Run(() => {
            using (var service = new Service()) {
                var root = Service.Folder(); var window = new MainWindow(root, false);
                Func<Form, bool> key = form => { if (!form.Text.Contains("Informar chave")) return false; All(form).OfType<TextBox>().Single().Text = "RI-" + new string('K', 61); Dialogs.Button(form, "ActivateKey").PerformClick(); return true; };
                using (var dialogs = new Dialogs(window, Dialogs.Click("Boas-vindas", "HasKey"), key, Dialogs.Close("SyviRix"))) { window.Show(); Gui.Until(() => dialogs.Done); }
                Gui.Until(() => Shows(window, "Chave não reconhecida"));
                // A refused key stores nothing, and the trial stays available.
                Assert.False(File.Exists(Path.Combine(root, "activation.dat")));
                var trial = Dialogs.Button(window, "Iniciar teste grátis"); Assert.True(trial.Enabled && trial.Visible);
                window.Close();
            }
        });
    }
}
