/*
 * Builds and checks the pop-up that offers ways to unlock a printer model after a reset is refused
 * for lack of coverage. Required decides from a flow's status, failure code and coverage whether
 * the pop-up applies. Show opens CoverageWindow modally and passes the chosen product kind and
 * family code on to AccountDialogs.Recharge. CoverageWindow turns the coverage's options into up
 * to six cards, each with a button that either records a purchase choice or opens a link accepted
 * by AllowedLink. Verify runs all of this against fixed sample data and adds a line to checks
 * after each group passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SyviRix {
    internal static class CoverageDialogs {
        /// <summary>
        /// Any failing check throws with a short message, so the remaining checks and their lines
        /// in checks are skipped.
        /// </summary>
        internal static void Verify(string root, List<string> checks) {
            // The sample has six options, one of each kind the window accepts, so all six should
            // become cards; the SUPPORT option has a null amountCents, which exercises the
            // no-price label.
            var coverage = Data.Object(Data.Json.DeserializeObject("{\"requestedModel\":\"L3250\",\"reason\":\"FAMILY_INCOMPATIBLE\",\"activeFamilies\":[{\"models\":[\"L5290\",\"L5190\",\"L455\",\"L565\"],\"remainingUnits\":18}],\"options\":[{\"kind\":\"SINGLE_RESET\",\"familyCode\":\"\",\"title\":\"Reset avulso via PIX\",\"description\":\"1 reset para Epson L3250.\",\"amountCents\":999},{\"kind\":\"FAMILY_PACKAGE\",\"familyCode\":\"FAM_L3250\",\"title\":\"Liberar família no painel\",\"description\":\"5 resets para L3250 / L3251 / L3260.\",\"amountCents\":1999},{\"kind\":\"MERCADO_LIVRE\",\"familyCode\":\"FAM_L3250\",\"title\":\"Comprar pelo Mercado Livre\",\"description\":\"Anúncio da família L3250 / L3251 / L3260.\",\"amountCents\":2499,\"url\":\"https://produto.mercadolivre.com.br/MLB-123456789\"},{\"kind\":\"MONTHLY_UNLIMITED\",\"familyCode\":\"\",\"title\":\"Plano mensal ilimitado\",\"description\":\"Todos os modelos suportados por 30 dias.\",\"amountCents\":9999},{\"kind\":\"GENERAL_PREPAID_CREDIT\",\"familyCode\":\"\",\"title\":\"Recarga universal\",\"description\":\"15 créditos para qualquer família.\",\"amountCents\":1500,\"credits\":15},{\"kind\":\"SUPPORT\",\"familyCode\":\"\",\"title\":\"Chamar no WhatsApp\",\"description\":\"Mensagem pronta com o modelo e sua família atual.\",\"amountCents\":null,\"url\":\"https://wa.me/5500123456789?text=Resumo\"}]}"));
            var flow = new Dictionary<string,object>{
                {"id","qa-family"},{"status","FAILED"},{"failure_code","FAMILY_INCOMPATIBLE"},{"coverage",coverage}};
            // A FAILED flow with FAMILY_INCOMPATIBLE and a non-empty requestedModel must open the
            // pop-up.
            if(!Required(flow))throw new Exception("Missing family popup");
            // Any status other than FAILED must block the pop-up even when the coverage is
            // complete.
            flow["status"]="UNCONFIRMED";
            if(Required(flow))throw new Exception("Uncertain reset became a purchase prompt");
            flow["status"]="FAILED";
            // An empty failure code stands for a failure without a benefit reason, so no purchase
            // may be offered.
            flow["failure_code"]=string.Empty;
            if(Required(flow))throw new Exception("Physical failure became a purchase prompt");
            // NO_BENEFIT is the second code that must open the pop-up.
            flow["failure_code"]="NO_BENEFIT";
            if(!Required(flow))throw new Exception("Missing no-benefit popup");
            checks.Add("Pop-up exige bloqueio de beneficio confirmado pelo servidor");
            // DoEvents processes the messages queued by Show, so the controls are created and laid
            // out before they are inspected.
            using(var dialog=new CoverageWindow(coverage)){dialog.Show();Application.DoEvents();
                var controls=new List<Control>();
                Ui.Collect(dialog,controls);
                // The detected-model card shows the prefix plus the requested model, and the
                // current-family card joins the active models with " / ", so both texts are
                // checked directly.
                if(dialog.Choices.Count!=6
                    ||!controls.OfType<Label>().Any(label=>label.Text=="Epson L3250")
                    ||!controls.OfType<Label>().Any(label=>label.Text.Contains("L5290 / L5190")))throw new Exception("Coverage options");
                // A visible control whose bounds are not fully inside its parent's client area
                // counts as clipped.
                if(controls.Any(control=>control.Parent!=null&&control.Visible&&!control.Parent.ClientRectangle.Contains(control.Bounds)))throw new Exception("Coverage clipped");
                // The rendered window is saved as an image in root next to the other verification
                // output.
                using(var bitmap=new Bitmap(dialog.Width,dialog.Height)){dialog.DrawToBitmap(bitmap,new Rectangle(Point.Empty,bitmap.Size));bitmap.Save(Path.Combine(root,"popup-fora-da-familia.png"));}
                RenderingVerification.VerifyWindow(dialog,root,"family-popup",checks);
            }
            checks.Add("Pop-up mostra modelo, familia adquirida e seis opcoes dentro da janela");

            var account=Data.Object(Data.Json.DeserializeObject("{\"user\":{\"id\":\"qa-client\"},\"rules\":{\"creditPriceCents\":100,\"minimumRechargeCredits\":15,\"singleResetPriceCents\":999,\"monthlyPriceCents\":9999},\"offers\":[{\"name\":\"L3250 / L3251 / L3260\",\"code\":\"FAM_L3250\",\"price_cents\":1999}]}"));
            // Only the four PIX kinds are tested here, because the two external kinds open a link
            // and set no purchase.
            using(var api=new Api(null))foreach(var kind in new[]{"SINGLE_RESET","FAMILY_PACKAGE","MONTHLY_UNLIMITED","GENERAL_PREPAID_CREDIT"}){
                using(var dialog=new CoverageWindow(coverage)){
                    dialog.Show();
                    // Each button keeps its option dictionary in Tag, which is how the button for
                    // a given kind is found.
                    var control=dialog.Choices.Single(button=>Data.Text(Data.Object(button.Tag),"kind")==kind);
                    control.PerformClick();
                    if(dialog.SelectedPurchase==null||Data.Text(dialog.SelectedPurchase,"kind")!=kind)throw new Exception("Purchase selection");
                    // The refresh callback returns a finished task, so the recharge window can be
                    // built without a live account refresh.
                    using(var recharge=new RechargeWindow(api,account,root,()=>Task.FromResult(true),kind,Data.Text(dialog.SelectedPurchase,"familyCode"))){
                        if(Data.Text(recharge.SelectedOption,"kind")!=kind||Data.Text(recharge.SelectedOption,"familyCode")!=Data.Text(dialog.SelectedPurchase,"familyCode"))throw new Exception("PIX product selection");
                        // 1999 is the price_cents of the FAM_L3250 offer in the sample account, so
                        // the family package must take its price from that offer.
                        if(kind=="FAMILY_PACKAGE"&&Convert.ToInt32(recharge.SelectedOption["price"])!=1999)throw new Exception("Family price");
                    }
                }
            }
            checks.Add("Cada escolha PIX preserva o produto e a familia no fluxo de recarga");
            using(var api=new Api(null))using(var recharge=new RechargeWindow(api,account,root,()=>Task.FromResult(true),"FAMILY_PACKAGE","FAM_L3250")){
                var controls=new List<Control>();
                Ui.Collect(recharge,controls);
                var families=controls.OfType<ComboBox>().Single();
                // Reading Handle forces the combo box's native window to exist before products are
                // applied to it.
                var handle=families.Handle;
                // A pending payment uses its own amount of 700 cents, not the catalog's 999 for a
                // single reset. The window must show that amount, keep the family list usable for
                // browsing, and disable generating a new PIX.
                var pending=new Dictionary<string,object>{{"kind","SINGLE_RESET"},{"familyCode",string.Empty},{"credits",2},{"amountCents",700}};
                recharge.ApplyPaymentProduct(pending,"PIX pendente • ");
                if(Data.Text(recharge.SelectedOption,"kind")!="SINGLE_RESET"
                    ||Convert.ToInt32(recharge.SelectedOption["price"])!=700
                    ||!controls.OfType<Label>().Any(label=>label.Text==AccountDialogs.Money(700))
                    ||!families.Enabled
                    ||controls.OfType<TechButton>().Single(button=>button.Name=="GeneratePix").Enabled)throw new Exception("Pending PIX product mismatch");
                // FAM_REMOVED is not in the account's offers, yet the pending family must still be
                // selected and shown.
                pending["kind"]="FAMILY_PACKAGE";
                pending["familyCode"]="FAM_REMOVED";
                recharge.ApplyPaymentProduct(pending,"PIX pendente • ");
                if(Data.Text(recharge.SelectedOption,"familyCode")!="FAM_REMOVED"||!families.Text.Contains("FAM_REMOVED"))throw new Exception("Removed pending family: "+Data.Json.Serialize(recharge.SelectedOption)+" / "+families.Text+" / "+Convert.ToString(families.SelectedItem));
                // For prepaid credit the pending quantity of 7 must appear in the combo text, not
                // the catalog minimum of 15.
                pending["kind"]="GENERAL_PREPAID_CREDIT";
                pending["familyCode"]=string.Empty;
                pending["credits"]=7;
                recharge.ApplyPaymentProduct(pending,"PIX pendente • ");
                if(!families.Text.Contains("7 créditos"))throw new Exception("Pending credit quantity");
            }
            checks.Add("PIX pendente mostra o produto, a familia, a quantidade e o valor originais e permite consultar o catálogo sem alterar a cobrança");

            // Accepted: the fixed support path with a query, and a product page on the marketplace
            // domain. Rejected: another support path, a foreign host, a non-https scheme, and a
            // host that only begins with the marketplace domain.
            if(!CoverageWindow.AllowedLink("SUPPORT","https://wa.me/5500123456789?text=Resumo")
                ||!CoverageWindow.AllowedLink("MERCADO_LIVRE","https://produto.mercadolivre.com.br/MLB-123456789")
                ||CoverageWindow.AllowedLink("SUPPORT","https://wa.me/5511111111111")
                ||CoverageWindow.AllowedLink("MERCADO_LIVRE","https://evil.invalid")
                ||CoverageWindow.AllowedLink("MERCADO_LIVRE","javascript:alert(1)")
                ||CoverageWindow.AllowedLink("MERCADO_LIVRE","https://produto.mercadolivre.com.br.evil.invalid/file"))throw new Exception("Coverage link safety");
            checks.Add("Pop-up permite somente os destinos autorizados de Mercado Livre e suporte");
        }

        /// <summary>
        /// Returns true only when status is FAILED, failure_code is FAMILY_INCOMPATIBLE or
        /// NO_BENEFIT, a coverage entry exists and its requestedModel is non-empty.
        /// </summary>
        internal static bool Required(Dictionary<string,object> flow){
            object coverage;
            return Data.Text(flow,"status")=="FAILED"
                &&new[]{"FAMILY_INCOMPATIBLE","NO_BENEFIT"}.Contains(Data.Text(flow,"failure_code"))
                &&flow.TryGetValue("coverage",out coverage)
                &&Data.Text(Data.Object(coverage),"requestedModel").Length>0;
        }

        /// <summary>
        /// context is the coverage dictionary that Verify also passes to CoverageWindow.
        /// </summary>
        internal static void Show(Form parent,Api api,Dictionary<string,object> account,string root,Func<Task> refreshed,Dictionary<string,object> context){
            using(var dialog=new CoverageWindow(context)){
                // Cancel, Escape, or a click on an external-link button leaves SelectedPurchase
                // null, so nothing further happens.
                if(dialog.ShowDialog(parent)!=DialogResult.OK||dialog.SelectedPurchase==null)return;
                // Without account data the recharge window cannot be built, so a message is shown
                // and the chosen product is dropped.
                if(account==null){MessageBox.Show(parent,"Não foi possível atualizar a conta. Confira a conexão e tente novamente.","SyviRix");return;}
                AccountDialogs.Recharge(parent,api,account,root,refreshed,Data.Text(dialog.SelectedPurchase,"kind"),Data.Text(dialog.SelectedPurchase,"familyCode"));
            }
        }
    }

    /// <summary>
    /// The window is 860 by 658 pixels. It shows a heading picked by reason, two cards comparing
    /// the current families with the detected model, a two-column grid of option cards and a
    /// footer.
    /// </summary>
    internal sealed class CoverageWindow : Form {
        /// <summary>
        /// Holds only the buttons of options that were actually rendered, in display order.
        /// </summary>
        internal readonly List<TechButton> Choices=new List<TechButton>();
        /// <summary>
        /// Stays null until a PIX-kind button is clicked.
        /// </summary>
        internal Dictionary<string,object> SelectedPurchase;
        internal CoverageWindow(Dictionary<string,object> context){
            Ui.Theme(this);Text="SyviRix • Liberação do modelo";ClientSize=new Size(860,658);
            AccessibleName="Opções para liberar a impressora";
            var model=Data.Text(context,"requestedModel");
            var familyIncompatible=Data.Text(context,"reason")=="FAMILY_INCOMPATIBLE";
            Ui.Label(this,familyIncompatible?"Modelo fora da família comprada!":"Nenhum benefício disponível para este reset",24,18,812,36,19F,Ui.Ink,true);
            Ui.Label(this,"Escolha uma opção para liberar a Epson "+model+" na sua conta.",24,62,812,27,11F,Ui.Muted);

            var current=new TechCard();current.SetBounds(24,98,400,88);Controls.Add(current);
            Ui.Label(current,"SUA COMPRA ATUAL",14,12,372,20,9F,Ui.Muted,true);
            // Flattens the models list of every active family, dropping case-insensitive
            // duplicates; the sample's single family gives "L5290 / L5190 / L455 / L565".
            var models=Rows(context,"activeFamilies").SelectMany(family=>family.TryGetValue("models",out var value)&&value is System.Collections.IEnumerable
                ?((System.Collections.IEnumerable)value).Cast<object>().Select(Convert.ToString):Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            Ui.Label(current,models.Length>0?string.Join(" / ",models):"Sem família com saldo disponível",14,38,372,40,11F,Ui.Ink,true);
            var detected=new TechCard();detected.SetBounds(436,98,400,88);Controls.Add(detected);
            Ui.Label(detected,"IMPRESSORA DETECTADA",14,12,372,20,9F,Ui.Muted,true);
            Ui.Label(detected,"Epson "+model,14,38,372,33,15F,Ui.Cyan,true);

            Ui.Label(this,"Como deseja continuar?",24,194,812,24,11F,Ui.Ink,true);
            var index=0;
            // index counts rendered cards, not source options, so a skipped option leaves no gap
            // in the grid.
            foreach(var option in Rows(context,"options")){
                var kind=Data.Text(option,"kind");
                // Unknown kinds are skipped, and once six cards exist every later option is
                // skipped too.
                if(!new[]{"SINGLE_RESET","FAMILY_PACKAGE","MONTHLY_UNLIMITED","GENERAL_PREPAID_CREDIT","MERCADO_LIVRE","SUPPORT"}
                    .Contains(kind)||index>=6)continue;
                var external=kind=="MERCADO_LIVRE"||kind=="SUPPORT";
                // An external option whose url fails AllowedLink gets no card and uses no grid
                // slot.
                if(external&&!AllowedLink(kind,Data.Text(option,"url")))continue;
                // Cards alternate between x 24 and 436 and drop 112 pixels every two; the sixth
                // card (index 5) sits at 436,448 and ends at y 550, above the footer at 568.
                var card=new TechCard();card.SetBounds(24+(index%2)*412,224+(index/2)*112,400,102);Controls.Add(card);
                Ui.Label(card,Data.Text(option,"title"),14,10,278,24,10.5F,Ui.Ink,true);
                // A present, non-null amountCents is formatted as money; otherwise SUPPORT shows
                // "Suporte" and other kinds show "Ver anúncio".
                var priceText=option.TryGetValue("amountCents",out var amount)&&amount!=null?AccountDialogs.Money(amount):kind=="SUPPORT"?"Suporte":"Ver anúncio";
                var price=Ui.Label(card,priceText,292,10,94,24,10.5F,Ui.Cyan,true);price.TextAlign=ContentAlignment.TopRight;
                Ui.Label(card,Data.Text(option,"description"),14,36,372,28,9F,Ui.Muted);
                var button=new TechButton{Text=external?kind=="SUPPORT"?"CHAMAR NO WHATSAPP":"VER ANÚNCIO":"GERAR PIX",Primary=!external,Tag=option};
                button.SetBounds(14,68,372,28);button.Font=new Font("Segoe UI",9F,FontStyle.Bold);Choices.Add(button);card.Controls.Add(button);
                // The lambda captures option and external, so each button acts on its own option.
                button.Click+=(sender,args)=>{
                    if(external){
                        // A link that cannot be opened only shows a message; the window stays open
                        // and nothing is selected.
                        try{Process.Start(new ProcessStartInfo(Data.Text(option,"url")){UseShellExecute=true});}
                        catch{MessageBox.Show(this,"Não foi possível abrir o link. Use o botão Suporte da tela principal.","SyviRix");}
                    } else {SelectedPurchase=option;DialogResult=DialogResult.OK;Close();}
                };
                index++;
            }
            Ui.Label(this,"A liberação depende da confirmação do pagamento. Depois, volte ao RESET RÁPIDO.",24,568,812,28,9F,Ui.Muted);
            // CancelButton lets Escape close the window with Cancel, leaving SelectedPurchase
            // null.
            var close=new TechButton{Text="Fechar",Primary=false,DialogResult=DialogResult.Cancel};close.SetBounds(692,606,144,34);
            close.Click+=(sender,args)=>Close();Controls.Add(close);CancelButton=close;
            Shown+=(sender,args)=>Ui.Fit(this);
        }

        /// <summary>
        /// Converts each element stored under key with Data.Object; a missing key or a
        /// non-enumerable value gives no rows.
        /// </summary>
        static IEnumerable<Dictionary<string,object>> Rows(Dictionary<string,object> value,string key){
            return value.TryGetValue(key,out var raw)&&raw is System.Collections.IEnumerable
                ?((System.Collections.IEnumerable)raw).Cast<object>().Select(Data.Object):Enumerable.Empty<Dictionary<string,object>>();
        }

        /// <summary>
        /// Only absolute https addresses without user info pass; the check depends on the kind.
        /// </summary>
        internal static bool AllowedLink(string kind,string value){
            Uri uri;
            if(!Uri.TryCreate(value,UriKind.Absolute,out uri)||uri.Scheme!="https"||uri.UserInfo.Length>0)return false;
            // SUPPORT needs the exact host and path, and the query is ignored. MERCADO_LIVRE needs
            // the bare domain or a subdomain of it. Any other kind returns false.
            return kind=="SUPPORT"?uri.Host=="wa.me"&&uri.AbsolutePath=="/5500123456789"
                :kind=="MERCADO_LIVRE"&&(uri.Host=="mercadolivre.com.br"||uri.Host.EndsWith(".mercadolivre.com.br",StringComparison.OrdinalIgnoreCase));
        }
    }
}
