/*
 * Builds the account dialogs and the formatting helpers they share. Profile and History read
 * loosely typed dictionaries, either from the account payload or from Api.History, and turn each
 * field into display text through Money, Date and Label, so raw codes, cents and timestamps are
 * not shown as they arrive. Each dialog creates its own Form inside a using block, shows it
 * modally over the given parent and disposes it on return. Profile passes the user's choice back
 * only through the changeKey callback, and Recharge hands all of its arguments to RechargeWindow.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
namespace SyviRix {
    internal static class AccountDialogs {
        /// <summary>
        /// Amounts arrive as integer cents and are divided by 100 before being formatted as
        /// Brazilian currency, so 1990 shows as R$ 19,90. Convert.ToDecimal accepts any numeric
        /// box, including long or double.
        /// </summary>
        internal static string Money(object cents) { return (Convert.ToDecimal(cents) / 100m).ToString("C", CultureInfo.GetCultureInfo("pt-BR")); }
        /// <summary>
        /// Any text that TryParse rejects, including an empty string, shows as a dash. A timestamp
        /// with no offset parses as unspecified kind, which ToLocalTime treats as UTC before
        /// converting it to the machine's zone.
        /// </summary>
        internal static string Date(string value) { DateTime instant; return DateTime.TryParse(value, out instant) ? instant.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : "—"; }
        /// <summary>
        /// Statuses, purchase kinds and job actions all go through this one mapping. Some codes
        /// share a label (PENDING and OPEN, PAID and APPROVED), and any code not listed, including
        /// an empty one, falls back to the under-review label instead of showing the raw value.
        /// </summary>
        internal static string Label(string value) {
            switch (value) {
                case "COMPLETED": return "Concluída"; case "FAILED": return "Falhou"; case "UNCONFIRMED": return "Sem confirmação"; case "PENDING": case "OPEN": return "Pendente";
                case "RESERVED": return "Reservado"; case "EXECUTING": return "Em andamento"; case "CREATING": return "Preparando"; case "AWAITING_CREDIT": return "Aguardando créditos"; case "RUNNING": return "Executando";
                case "UNSUPPORTED": return "Não suportada"; case "CANCELLED": return "Cancelada"; case "EXPIRED": return "Expirada"; case "PAID": case "APPROVED": return "Pagamento confirmado"; case "REFUNDED": return "Estornado";
                case "DETECT_PRINTER": return "Detectar impressora"; case "READ_COUNTERS": return "Ler contadores"; case "RESET_COUNTERS": return "Resetar contadores"; case "PRINT_TEST_PAGE": return "Página de teste";
                case "GET_PRINTER_STATUS": return "Estado da impressora"; case "HEAD_CLEANING": return "Limpeza de cabeçote"; case "POWER_CLEANING": return "Limpeza intensa"; case "OPEN_MAINTENANCE_UTILITY": return "Utilitário de manutenção";
                case "GENERAL_PREPAID_CREDIT": return "Pré-pago universal"; case "FAMILY_PACKAGE": return "Família de impressoras"; case "MONTHLY_UNLIMITED": return "Plano mensal"; case "SINGLE_RESET": return "Reset avulso";
                default: return "Em análise";
            }
        }
        /// <summary>
        /// The only path that yields DialogResult.OK is the replace-key button. changeKey runs
        /// after the modal loop ends, so it never runs while this window is still open. Closing
        /// with Fechar or with the window frame returns without calling it.
        /// </summary>
        internal static void Profile(Form parent, Dictionary<string,object> account, Action changeKey) {
            using (var window = new Form()) {
                Ui.Theme(window); window.Text = "SyviRix • Minha conta"; window.ClientSize = new Size(590, 455);
                // A missing user or wallet key is passed to Data.Object as null rather than
                // indexed, because indexing a Dictionary with an absent key throws
                // KeyNotFoundException.
                var user = Data.Object(account.ContainsKey("user") ? account["user"] : null); var wallet = Data.Object(account.ContainsKey("wallet") ? account["wallet"] : null);
                Ui.Label(window, Data.Text(user, "name"), 24, 20, 540, 35, 18, Ui.Ink, true); Ui.Label(window, Data.Text(user, "email"), 24, 60, 540, 24, 10, Ui.Muted, false);
                var details = new TextBox { Multiline=true, ReadOnly=true, ScrollBars=ScrollBars.Vertical, BackColor=Ui.Surface, ForeColor=Ui.Ink, BorderStyle=BorderStyle.FixedSingle }; details.SetBounds(24,99,540,272);
                // The account counts as unlimited only when the wallet holds a boxed bool true. A
                // string "true" or a number leaves it metered, and the balance line then shows the
                // number with its unit instead of the infinity sign.
                var lines = new List<string>(); object unlimited; bool subscribed = wallet.TryGetValue("unlimited", out unlimited) && unlimited is bool && (bool)unlimited;
                lines.Add("Saldo: " + (subscribed ? "∞" : Data.Text(wallet, "balance") + " créditos")); lines.Add("Pré-pago universal: " + Data.Text(wallet, "prepaid") + " créditos");
                // The subscription expiry line appears only when the account carries a non-empty
                // value for it.
                lines.Add("Créditos avulsos: " + Data.Text(wallet, "manual")); string subscriptionUntil = Data.Text(account, "monthly_expires_at"); if (subscriptionUntil.Length > 0) lines.Add("Mensalidade até: " + Date(subscriptionUntil));
                // Each family adds its name with its remaining resets, an optional models line
                // joined with slashes, and a blank separator. hasFamilies records that at least
                // one entry was seen, so that an empty or absent list falls through to the
                // fallback message below.
                lines.Add(string.Empty); lines.Add("FAMÍLIAS LIBERADAS"); var hasFamilies = false; object rawFamilies; if (account.TryGetValue("families", out rawFamilies)) foreach (var rawFamily in (System.Collections.IEnumerable)rawFamilies) { hasFamilies = true; var family = Data.Object(rawFamily); lines.Add(Data.Text(family, "name") + " • " + Data.Text(family, "remaining_resets") + " resets restantes"); object models; if (family.TryGetValue("models", out models)) lines.Add("Modelos: " + string.Join(" / ", ((System.Collections.IEnumerable)models).Cast<object>().Select(Convert.ToString))); lines.Add(string.Empty); }
                // With no families, subscribers are told that every supported model is covered,
                // while other accounts are told that nothing was bought.
                if (!hasFamilies) lines.Add(subscribed ? "Todos os modelos suportados pelo sistema." : "Nenhuma família adquirida."); lines.Add("Créditos, pedidos e operações usam a mesma conta do painel.");
                details.Text = string.Join(Environment.NewLine, lines); window.Controls.Add(details);
                var replace = new TechButton { Text="Vincular outra chave", Primary=false }; replace.SetBounds(24,392,235,40); replace.Click += (_, __) => { window.DialogResult = DialogResult.OK; window.Close(); }; window.Controls.Add(replace);
                var close = new TechButton { Text="Fechar" }; close.SetBounds(434,392,130,40); close.Click += (_, __) => window.Close(); window.Controls.Add(close);
                window.Shown += (_, __) => Ui.Fit(window);
                if (window.ShowDialog(parent) == DialogResult.OK) changeKey();
            }
        }
        /// <summary>
        /// Builds a read-only grid with single full-row selection and themed colours, places it at
        /// a fixed spot below the header and adds it to the window before returning it. Callers
        /// supply the columns and rows themselves.
        /// </summary>
        static DataGridView Grid(Form window) {
            var grid = new DataGridView { ReadOnly=true, AllowUserToAddRows=false, AllowUserToDeleteRows=false, RowHeadersVisible=false, BackgroundColor=Ui.Surface, BorderStyle=BorderStyle.None, AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill, SelectionMode=DataGridViewSelectionMode.FullRowSelect, MultiSelect=false, EnableHeadersVisualStyles=false };
            grid.DefaultCellStyle.BackColor=Ui.Surface; grid.DefaultCellStyle.ForeColor=Ui.Ink; grid.DefaultCellStyle.SelectionBackColor=Ui.PrimaryFirst; grid.DefaultCellStyle.SelectionForeColor=Color.White; grid.ColumnHeadersDefaultCellStyle.BackColor=Ui.Inset; grid.ColumnHeadersDefaultCellStyle.ForeColor=Ui.Ink; grid.GridColor=Ui.Border; grid.RowTemplate.Height=32;
            grid.SetBounds(22,88,716,350); window.Controls.Add(grid);
            return grid;
        }
        internal static void History(Form parent, Api api) {
            using (var window = new Form()) {
                Ui.Theme(window); window.Text = "SyviRix • Histórico da conta"; window.ClientSize = new Size(760, 505);
                Ui.Label(window,"Histórico da sua conta",22,18,530,33,18,Ui.Ink,true);
                var type = new ComboBox { DropDownStyle=ComboBoxStyle.DropDownList }; type.Items.AddRange(new object[] { "Operações", "Compras e recargas", "Teste grátis" }); type.SelectedIndex=0; type.SetBounds(527,26,210,27); window.Controls.Add(type);
                var grid = Grid(window); var note = Ui.Label(window,"Carregando…",22,457,360,24,9,Ui.Muted,false);
                var previous = new TechButton { Text="Anterior", Primary=false, Enabled=false }; var next = new TechButton { Text="Próxima", Primary=false, Enabled=false }; previous.SetBounds(514,451,105,34); next.SetBounds(633,451,105,34); window.Controls.AddRange(new Control[] { previous,next });
                // State shared by the closures below: data holds the last page fetched, offset is
                // the record offset sent to the server in steps of 20, and loading blocks page
                // requests from overlapping.
                Dictionary<string,object> data=null; int offset=0; bool loading=false;
                // Rebuilds the grid from scratch on every call. Both the column set and the list
                // key read from data follow the current combo index: 0 reads jobs, 1 reads
                // purchases and 2 reads trials.
                Action render = () => { grid.Columns.Clear(); grid.Rows.Clear();
                    bool purchases = type.SelectedIndex == 1; bool trials = type.SelectedIndex == 2; var names = trials ? new[] { "Data", "Modelo", "Serial", "Custo", "Situação" } : purchases ? new[] { "Data", "Compra", "Valor", "Situação" } : new[] { "Data", "Operação", "Modelo", "Créditos", "Situação" };
                    foreach (var name in names) grid.Columns.Add(name, name);
                    // Trial rows always show the cost as free. Operation rows take the model from
                    // the job's nested target object, which may be absent.
                    if (data != null) { object raw; if (data.TryGetValue(trials ? "trials" : purchases ? "purchases" : "jobs", out raw)) foreach (var item in (System.Collections.IEnumerable)raw) { var value=Data.Object(item); if (trials) grid.Rows.Add(Date(Data.Text(value,"created_at")),Data.Text(value,"model"),Data.Text(value,"serial"),"Grátis",Label(Data.Text(value,"status"))); else if (purchases) grid.Rows.Add(Date(Data.Text(value,"created_at")),Label(Data.Text(value,"kind")),Money(value["amount_cents"]),Label(Data.Text(value,"status"))); else grid.Rows.Add(Date(Data.Text(value,"created_at")),Label(Data.Text(value,"action")),Data.Text(Data.Object(value.ContainsKey("target")?value["target"]:null),"expected_model"),Data.Text(value,"credit_cost"),Label(Data.Text(value,"status"))); } }
                    // The page number is derived from the offset, so an offset of 40 shows Página
                    // 3.
                    note.Text="Página "+(offset/20+1)+" • registros vinculados à sua conta"; };
                // Fetches the page for the selected kind at the current offset. Próxima is enabled
                // only when page.has_next is a boxed bool true, and Anterior is enabled after any
                // successful load. The finally block clears loading even when the request throws,
                // so the buttons still respond after an error.
                Func<Task> load = async () => { loading = true; try { data = await api.History(type.SelectedIndex == 1 ? "purchases" : type.SelectedIndex == 2 ? "trials" : "jobs", offset); next.Enabled = Data.Object(data["page"])["has_next"] is bool && (bool)Data.Object(data["page"])["has_next"]; previous.Enabled = true; render(); } finally { loading = false; } };
                // "Previous" never takes the offset below zero; on the first page it reloads the
                // same page. A click while a page is loading is ignored. Changing the kind
                // re-renders the data already held without fetching.
                previous.Click += async (_, __) => { if (loading) return; if (offset > 0) offset -= 20; await load(); }; next.Click += async (_, __) => { if (loading) return; offset += 20; await load(); }; type.SelectedIndexChanged += (_, __) => { if (data != null) render(); };
                // The first page is requested only after the window is shown and fitted, so the
                // grid first appears empty alongside the loading note.
                window.Shown += async (_, __) => { Ui.Fit(window); await load(); }; window.ShowDialog(parent);
            }
        }
        internal static void Recharge(Form parent, Api api, Dictionary<string,object> account, string root, Func<Task> refreshed, string selectedKind = "", string familyCode = "") {
            using (var window = new RechargeWindow(api, account, root, refreshed, selectedKind, familyCode)) window.ShowDialog(parent);
        }
    }
}
