using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SyviRix.Tests {
    /// <summary>
    /// The guest's free trial and the purchase of a key after it, in the live window against the
    /// service stand-in.
    /// </summary>
    public class TrialLiveTests {
        /// <summary>
        /// Picks the trial in the "Boas-vindas" dialog and returns only after that click has been
        /// handled.
        /// </summary>
        static MainWindow Guest(string root) {
            var window = new MainWindow(root, false);
            using (var dialogs = new Dialogs(window, Dialogs.Click("Boas-vindas", "UseTrial"))) { window.Show(); Gui.Until(() => dialogs.Done); }
            return window;
        }

        [Fact]
        public void TrialPreparesThenStopsAtTheNodeDownload() => Gui.Run(() => {
            using (var service = new Service()) {
                var root = Service.Folder(); var window = Guest(root); var trial = Dialogs.Button(window, "Iniciar teste grátis"); bool preparing = false;
                trial.PerformClick();
                // The flag latches, so the "Preparando" caption counts even if only one poll sees
                // it. The wait ends when the button is enabled again.
                Gui.Until(() => { preparing |= trial.Text == "Preparando Ambiente, aguarde..."; return trial.Enabled; }, 60000);
                Assert.True(preparing); Assert.Equal("Iniciar teste grátis", trial.Text);
                // Trial mode writes its own motor scripts and profiles. As in the reset test, the
                // run ends at the node download.
                foreach (var name in new[] { "epson-trial.mjs", "trial-plan.mjs", "trial-profiles.json", "epson-maintenance.ps1" }) Assert.True(File.Exists(Path.Combine(root, "motor-2.12.3", name)));
                Assert.Contains(Dialogs.All(window).OfType<Label>(), l => l.Text.Contains("host"));
                window.Close();
            }
        });

        [Fact]
        public void PurchaseAfterTheTrialShowsThePaidKeyAndActivatesIt() => Gui.Run(() => {
            using (var service = new Service()) {
                var root = Service.Folder(); var window = Guest(root); var key = "RI-" + new string('P', 61); string items = null, shown = null;
                // A TRIAL_ALREADY_USED error must send the guest to buying a key.
                Assert.True(window.RequirePurchaseAfterTrialError(new TrialMotorException("TRIAL_ALREADY_USED", "Teste já utilizado")));
                Func<Form, bool> login = form => {
                    if (!form.Text.Contains("Cadastro e acesso")) return false;
                    // The email and password boxes are found by position, so a change in the
                    // form's control order breaks this handler.
                    var fields = form.Controls.OfType<TextBox>().ToArray(); fields[1].Text = "cliente@example.com"; fields[3].Text = "senha-de-teste";
                    Dialogs.Button(form, "LoginSubmit").PerformClick(); return true;
                };
                var pay = service.Pay(root, form => items = string.Join("|", Dialogs.All(form).OfType<ComboBox>().Single().Items.Cast<object>()), new { key });
                Func<Form, bool> purchased = form => { if (!form.Text.Contains("Pagamento confirmado")) return false; shown = Dialogs.All(form).OfType<TextBox>().Single(b => b.Name == "PurchasedKey").Text; Dialogs.Button(form, "ContinuePurchasedKey").PerformClick(); return true; };
                // The handlers run in this order: login, payment, the purchased-key dialog, then
                // the final "SyviRix" message.
                using (var dialogs = new Dialogs(window, login, pay, purchased, Dialogs.Close("SyviRix"))) {
                    Dialogs.Button(window, "Adquirir chave").PerformClick();
                    Gui.Until(() => dialogs.Done, 20000);
                }
                Assert.Equal("Reset avulso|L3250 / L3251 / L3260", items); Assert.Equal(key, shown);
                Gui.Until(() => Dialogs.All(window).OfType<Label>().Any(l => l.Text.Contains("Chave não reconhecida")));
                Assert.False(File.Exists(Path.Combine(root, "activation.dat")));
                window.Close();
            }
        });
    }
}
