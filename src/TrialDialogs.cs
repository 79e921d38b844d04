/*
 * Builds the modal WinForms dialogs of a key and trial flow: showing a bought key, choosing key or
 * trial, entering a key, confirming a trial counter reduction, reporting its end, and signing in
 * or registering before payment. Every window comes from Window, which applies Ui.Theme and calls
 * Ui.Fit once shown, and buttons come from Button, whose DialogResult lets a click end a modal
 * dialog. Methods that return a Form leave showing and disposal to the caller. The others show the
 * dialog over a parent, dispose it through using, and map its DialogResult to a string, bool or
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
namespace SyviRix
{
    internal static class TrialDialogs
    {
        /// <summary>
        /// The key is checked before any control is built, so a key that fails Data.IsLicenseKey
        /// throws ArgumentException and no window exists. The returned form is not shown yet and
        /// belongs to the caller.
        /// </summary>
        internal static Form PurchasedKeyWindow(string key)
        {
            if (!Data.IsLicenseKey(key))
            {
                throw new ArgumentException("Chave inválida.");
            }
            Form window = Window("Pagamento confirmado", 780, 318);
            Ui.Label(window, "Pagamento Confirmado! Liberação efetuada.", 26, 22, 728, 40, 20F, Ui.Ink, true);
            Ui.Label(window, "Esta é sua chave para o reset completo. Ela também fica registrada na sua conta e no painel Master.", 26, 76, 728, 56, 12F, Ui.Muted);
            TextBox input = new TextBox() { Text = key, Name = "PurchasedKey", ReadOnly = true, Font = new Font("Consolas", 10F), BackColor = Ui.Surface, ForeColor = Ui.Ink };
            input.SetBounds(26, 153, 728, 30);
            window.Controls.Add(input);
            TechButton copy = Button(window, "Copiar chave", "CopyPurchasedKey", 26, 228, 353, 47, DialogResult.None);
            // The copy button has DialogResult.None, so it never closes the window. If
            // Clipboard.SetText throws, the read-only box is selected and focused so the key can
            // be copied by hand.
            copy.Click += delegate
            {
                try { Clipboard.SetText(key); copy.Text = "Chave copiada"; }
                catch { input.SelectAll(); input.Focus(); }
            };
            Button(window, "Continuar com minha chave", "ContinuePurchasedKey", 401, 228, 353, 47, DialogResult.OK, true);
            return window;
        }
        /// <summary>
        /// The dialog result is ignored, so continuing and closing the window end the same way. An
        /// invalid key throws before anything is shown.
        /// </summary>
        internal static void ShowPurchasedKey(Form parent, string key)
        {
            using (Form window = PurchasedKeyWindow(key))
            {
                window.ShowDialog(parent);
            }
        }
        /// <summary>
        /// Ui.Fit is hooked to Shown rather than called here because callers add their controls
        /// after this returns.
        /// </summary>
        private static Form Window(string title, int width, int height)
        {
            Form window = new Form();
            Ui.Theme(window);
            window.Text = "SyviRix • " + title;
            window.ClientSize = new Size(width, height);
            window.Shown += delegate { Ui.Fit(window); };
            return window;
        }
        /// <summary>
        /// A result other than None makes a click close the modal dialog with that result. With
        /// None, closing is left to a click handler.
        /// </summary>
        private static TechButton Button(Form window, string text, string name, int x, int y, int width, int height, DialogResult result, bool primary = false)
        {
            TechButton button = new TechButton() { Text = text, Name = name, Primary = primary, DialogResult = result };
            button.SetBounds(x, y, width, height);
            window.Controls.Add(button);
            return button;
        }
        /// <summary>
        /// The caller reads Yes as having a key and No as choosing the trial. Closing from the
        /// title bar yields Cancel, which is neither.
        /// </summary>
        internal static Form Welcome()
        {
            Form window = Window("Boas-vindas", 620, 277);
            Ui.Label(window, "Já possui uma chave?", 26, 28, 568, 42, 22F, Ui.Ink, true);
            Ui.Label(window, "Ative sua conta ou experimente um teste grátis de 15% do contador principal, uma única vez por impressora.", 26, 87, 568, 67, 12F, Ui.Muted);
            Button(window, "Já tenho uma chave", "HasKey", 26, 199, 273, 47, DialogResult.Yes, true);
            Button(window, "Iniciar teste grátis", "UseTrial", 321, 199, 273, 47, DialogResult.No);
            return window;
        }
        /// <summary>
        /// Returns the trimmed key only when the dialog ends with OK. Voltar and closing the window
        /// both give string.Empty, and stored pre-fills the box.
        /// </summary>
        internal static string Key(Form parent, string stored = "")
        {
            using (Form window = Window("Informar chave", 600, 255))
            {
                Ui.Label(window, "Ative sua conta", 24, 23, 552, 34, 20F, Ui.Ink, true);
                Ui.Label(window, "Cole a chave completa recebida após a compra ou fornecida pelo suporte.", 24, 66, 552, 43, 11F, Ui.Muted);
                TextBox input = new TextBox() { Text = stored, MaxLength = 67, Font = new Font("Segoe UI", 12F), BackColor = Ui.Surface, ForeColor = Ui.Ink };
                input.SetBounds(24, 119, 552, 30);
                window.Controls.Add(input);
                TechButton activate = Button(window, "Ativar chave", "ActivateKey", 24, 184, 265, 45, DialogResult.None, true);
                Button(window, "Voltar ao teste", "BackToTrial", 311, 184, 265, 45, DialogResult.Cancel);
                // Activation uses None so a failed check only shows a message and keeps the window
                // open. OK is set only after the trimmed text passes Data.IsLicenseKey.
                activate.Click += delegate
                {
                    if (!Data.IsLicenseKey(input.Text.Trim()))
                    {
                        MessageBox.Show(window, "Confira a chave completa.", "SyviRix");
                        return;
                    }
                    window.DialogResult = DialogResult.OK;
                };
                // Enter goes through the same click handler, so it cannot skip the check.
                window.AcceptButton = activate;
                // The text is read inside the using block, before the window and its TextBox are
                // disposed.
                return window.ShowDialog(parent) == DialogResult.OK ? input.Text.Trim() : string.Empty;
            }
        }
        /// <summary>
        /// The before, reductionUnits and after values are read from plan and only formatted here,
        /// never computed. The form is returned unshown.
        /// </summary>
        internal static Form ConfirmationWindow(Dictionary<string, object> snapshot, Dictionary<string, object> plan)
        {
            Form window = Window("Teste gratuito", 640, 460);
            Ui.Label(window, "Teste grátis de 15%", 26, 22, 588, 38, 21F, Ui.Ink, true);
            Ui.Label(window, "Epson " + Data.Text(snapshot, "model") + " • Serial " + Data.Text(snapshot, "serial"), 26, 73, 588, 32, 12F, Ui.Ink);
            // Single throws InvalidOperationException unless exactly one entry of plan["counters"]
            // has kind "main".
            Dictionary<string, object> main = ((System.Collections.IEnumerable)plan["counters"]).Cast<object>().Select<object, Dictionary<string, object>>(Data.Object).Single(delegate(Dictionary<string, object> counter) { return Data.Text(counter, "kind") == "main"; });
            // Each number is formatted with no decimals. For example, before 1000, reductionUnits
            // 150 and after 850 give "1000 menos 150 = 850".
            string calculation = Convert.ToDecimal(main["before"]).ToString("0") + " menos " + Convert.ToDecimal(main["reductionUnits"]).ToString("0") + " = " + Convert.ToDecimal(main["after"]).ToString("0");
            Ui.Label(window, "O teste reduz 15% da leitura atual do contador principal, arredondado para baixo. Nesta impressora: " + calculation + ". Não é um reset completo.", 26, 118, 588, 69, 12F, Ui.Muted);
            List<string> rows = new List<string>();
            // Every counter gets a row, the main one included. Only the main row shows its
            // reduction; every other row says "sem alteração", whatever its before and after
            // values are.
            foreach (object item in (System.Collections.IEnumerable)plan["counters"])
            {
                Dictionary<string, object> counter = Data.Object(item);
                rows.Add(Data.Text(counter, "name") + ": " + Convert.ToDecimal(counter["before"]).ToString("0") + " → " + Convert.ToDecimal(counter["after"]).ToString("0") + (Data.Text(counter, "kind") == "main" ? " • redução de " + Convert.ToDecimal(counter["reductionUnits"]).ToString("0") : " • sem alteração"));
            }
            Ui.Label(window, string.Join(Environment.NewLine, rows), 26, 199, 588, 103, 12F, Ui.Ink);
            Ui.Label(window, "Uso único por serial, inclusive em outro computador. Os demais contadores permanecem iguais. Mantenha a impressora conectada até a conferência final.", 26, 316, 588, 66, 11F, Ui.Muted);
            Button(window, "Aceitar e continuar", "ConfirmTrial", 26, 398, 283, 43, DialogResult.OK, true);
            Button(window, "Agora não", "CancelTrial", 331, 398, 283, 43, DialogResult.Cancel);
            return window;
        }
        /// <summary>
        /// True only for "Aceitar e continuar". "Agora não" or closing the window gives false.
        /// </summary>
        internal static bool Confirm(Form parent, Dictionary<string, object> snapshot, Dictionary<string, object> plan)
        {
            using (Form window = ConfirmationWindow(snapshot, plan))
            {
                return window.ShowDialog(parent) == DialogResult.OK;
            }
        }
        /// <summary>
        /// True only for "Adquirir chave". Fechar or closing the window gives false.
        /// </summary>
        internal static bool Completed(Form parent)
        {
            using (Form window = Window("Teste concluído", 620, 286))
            {
                Ui.Label(window, "Teste gratuito concluído", 26, 25, 568, 40, 21F, Ui.Ink, true);
                Ui.Label(window, "Os contadores foram lidos novamente e o resultado foi registrado. Para o reset completo, cadastre-se ou entre na sua conta e pague o PIX de reset avulso ou da família. Sua chave será exibida após a confirmação.", 26, 87, 568, 87, 12F, Ui.Muted);
                Button(window, "Adquirir chave", "PurchaseKey", 26, 211, 273, 47, DialogResult.Yes, true);
                Button(window, "Fechar", "CloseTrial", 321, 211, 273, 47, DialogResult.No);
                return window.ShowDialog(parent) == DialogResult.Yes;
            }
        }
        /// <summary>
        /// Returns the dictionary from the Api call after a successful request, or null on Voltar
        /// or on close. Field slots are 0 name, 1 e-mail or login, 2 phone, 3 password, 4
        /// confirmation.
        /// </summary>
        internal static Dictionary<string, object> Login(Form parent, Api trialApi)
        {
            using (Form window = Window("Cadastro e acesso", 610, 590))
            {
                Ui.Label(window, "Sua conta antes do PIX", 25, 19, 560, 36, 20F, Ui.Ink, true);
                Ui.Label(window, "Use um e-mail válido e permanente. Seu cadastro e suas compras ficam na mesma conta do painel.", 25, 67, 560, 48, 11F, Ui.Muted);
                ComboBox mode = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 11F) };
                mode.Items.AddRange(new object[] { "Já tenho uma conta", "Criar minha conta" });
                mode.SetBounds(25, 129, 560, 31);
                window.Controls.Add(mode);
                string[] labels = { "Nome completo", "E-mail ou WhatsApp", "WhatsApp com DDD", "Senha", "Confirme a senha" };
                TextBox[] fields = new TextBox[5];
                Label[] prompts = new Label[5];
                for (int index = 0; index < 5; index++)
                {
                    prompts[index] = Ui.Label(window, labels[index], 25, 174 + index * 60, 195, 27, 11F, Ui.Ink);
                    // Slots 3 and 4 are masked and capped at 128 characters, and the rest at 254.
                    fields[index] = new TextBox() { MaxLength = index >= 3 ? 128 : 254, UseSystemPasswordChar = index >= 3, Font = new Font("Segoe UI", 11F), BackColor = Ui.Surface, ForeColor = Ui.Ink };
                    fields[index].SetBounds(221, 174 + index * 60, 364, 30);
                    window.Controls.Add(fields[index]);
                }
                // Login mode (index 0) hides name, phone and confirmation, leaving slots 1 and 3
                // visible.
                Action update = delegate
                {
                    bool create = mode.SelectedIndex == 1;
                    prompts[0].Visible = prompts[2].Visible = fields[0].Visible = fields[2].Visible = prompts[4].Visible = fields[4].Visible = create;
                    prompts[1].Text = create ? "E-mail permanente" : "E-mail ou WhatsApp";
                };
                // Shows progress and server error messages.
                Label notice = Ui.Label(window, string.Empty, 25, 472, 560, 37, 10F, Ui.Muted);
                TechButton submit = Button(window, "Continuar para o PIX", "LoginSubmit", 25, 530, 268, 43, DialogResult.None, true);
                var cancel = Button(window, "Voltar", "LoginCancel", 317, 530, 268, 43, DialogResult.Cancel);
                // True only while a request is running; FormClosing reads it.
                bool working = false;
                Dictionary<string, object> result = null;
                // The handler is attached before SelectedIndex moves from -1 to 0, so that change
                // runs update and the form opens in login mode.
                mode.SelectedIndexChanged += delegate { update(); };
                mode.SelectedIndex = 0;
                // Both buttons are disabled and working is set before the await. This blocks a
                // second submit and a user close while the request runs.
                submit.Click += async delegate
                {
                    notice.Text = "Confirmando com o servidor...";
                    submit.Enabled = false;
                    cancel.Enabled = false;
                    working = true;
                    try
                    {
                        string email = fields[1].Text.Trim();
                        string phone = (mode.SelectedIndex == 1 ? fields[2] : fields[1]).Text.Trim();
                        // In create mode the phone comes from slot 2. Passwords are not trimmed,
                        // so spaces in them are kept.
                        result = await (mode.SelectedIndex == 1
                            ? trialApi.RegisterAsync(fields[0].Text.Trim(), email, phone, fields[3].Text)
                            : trialApi.LoginAsync(fields[1].Text.Trim(), fields[3].Text));
                        // The request is over before the dialog closes: Mono reports this close
                        // as UserClosing, which the guard below would otherwise cancel.
                        working = false;
                        window.DialogResult = DialogResult.OK;
                    }
                    catch (Exception error)
                    {
                        notice.Text = error.Message;
                        submit.Enabled = true;
                        cancel.Enabled = true;
                        working = false;
                    }
                };
                // Only user closes are cancelled, and only while working. Closing set by
                // DialogResult is not blocked once working is cleared.
                window.FormClosing += delegate(object sender, FormClosingEventArgs args)
                {
                    if (working && args.CloseReason == CloseReason.UserClosing) { args.Cancel = true; }
                };
                // result is read only when the dialog ended with OK. Any other ending returns null
                // even if a request ran.
                return window.ShowDialog(parent) == DialogResult.OK ? result : null;
            }
        }
    }
}
