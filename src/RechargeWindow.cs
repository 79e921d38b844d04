/*
 * Builds a Windows Forms window where the signed-in user picks a recharge, plan or package and
 * pays it by PIX. Two per-user files stored with Data.SaveSecret carry work across restarts:
 * pending-pix-request.dat holds a purchase request that has not yet become a charge, and
 * pending-pix.dat holds an issued charge. When the window is shown, it first restores a saved
 * charge, then a saved request, and only then starts a fresh purchase. While a charge is
 * displayed, a 3-second timer keeps checking it, and the option list gains a temporary entry that
 * mirrors that charge.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace SyviRix {
internal static class PixRequests {
    /// <summary>
    /// Returns null when there is no file or it belongs to another user, but throws when the file
    /// is this user's and malformed, so a broken record blocks a new purchase instead of being
    /// silently ignored.
    /// </summary>
    internal static Dictionary<string,object> Load(string root, string userId) {
        string path=Path.Combine(root,"pending-pix-request.dat");
        if(!File.Exists(path))return null;
        Dictionary<string,object> saved=Data.LoadSecret(path);
        if(Data.Text(saved,"owner_user_id")!=userId)return null;
        Dictionary<string,object> request=Data.Object(saved["request"]);
        Guid requestId;
        if(!Guid.TryParse(Data.Text(request,"requestId"),out requestId)||!saved.ContainsKey("quotedAmountCents"))
            throw new InvalidOperationException("Compra salva inválida. Confira o histórico.");
        return saved;
    }
    /// <summary>
    /// A request already saved for this user is returned unchanged, so repeated calls reuse the
    /// same requestId and quoted amount instead of minting new ones.
    /// </summary>
    internal static Dictionary<string,object> Prepare(string root, string userId, Dictionary<string,object> option, int credits) {
        Dictionary<string,object> saved=Load(root,userId);
        if(saved!=null)return saved;
        string kind=Data.Text(option,"kind");
        decimal unit=Convert.ToDecimal(option["price"]);
        // Only prepaid credit is multiplied by the credit count: a unit price of 150 cents with 10
        // credits quotes 1500, while any other kind quotes its unit price once.
        saved=new Dictionary<string,object>{{"owner_user_id",userId},{"request",new Dictionary<string,object>{{"requestId",Guid.NewGuid().ToString()},{"kind",kind},{"familyCode",Data.Text(option,"familyCode")},{"credits",credits}}},{"quotedAmountCents",unit*(kind=="GENERAL_PREPAID_CREDIT"?credits:1)}};
        // The request is written before it is returned, so it survives a crash that happens before
        // the charge exists.
        Data.SaveSecret(Path.Combine(root,"pending-pix-request.dat"),saved);
        return saved;
    }
    internal static void Clear(string root, string userId, string requestId) {
        Dictionary<string,object> saved=Load(root,userId);
        // The file is deleted only when it still holds the given requestId, so clearing an old
        // request cannot remove a newer one.
        if(saved!=null&&Data.Text(Data.Object(saved["request"]),"requestId")==requestId)File.Delete(Path.Combine(root,"pending-pix-request.dat"));
    }
}
internal sealed partial class RechargeWindow:Form {
    private readonly Api api;
    private readonly Dictionary<string,object> account;
    private readonly string root;
    private readonly Func<Task> refreshed;
    private readonly Func<Dictionary<string,object>,Task> paidCallback;
    private readonly ComboBox products=new ComboBox();
    private readonly NumericUpDown credits=new NumericUpDown();
    private readonly TechButton generate=new TechButton{Text="Gerar PIX",Name="GeneratePix"};
    private readonly TechButton copy=new TechButton{Text="Copiar PIX",Name="CopyPix",Primary=false};
    private readonly Label price; private readonly Label notice; private readonly Label invoiceTitle; private readonly Label invoiceAmount; private readonly Label invoiceNote; private readonly PictureBox qr=new PictureBox(); private readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=3000};
    /// <summary>
    /// payment is the charge on display; unresolvedRequest marks a saved request still being
    /// confirmed; working and polling drive Actions.
    /// </summary>
    private readonly List<Dictionary<string,object>> options=new List<Dictionary<string,object>>(); private Dictionary<string,object> payment; private bool working; private bool unresolvedRequest; private bool polling; private readonly string userId;
    /// <summary>
    /// Index of the temporary option that mirrors the current charge, or -1 when no such entry has
    /// been appended.
    /// </summary>
    private int pendingOptionIndex=-1;
    internal RechargeWindow(Api client, Dictionary<string,object> data, string folder, Func<Task> refresh, string selectedKind="", string familyCode="", Func<Dictionary<string,object>,Task> confirmed=null, bool trialCheckout=false) {
        api=client; account=data; root=folder; refreshed=refresh; paidCallback=confirmed; userId=Data.Text(Data.Object(account["user"]),"id");
        Ui.Theme(this); Text="SyviRix • Recargas e planos"; ClientSize=new Size(890,644);
        Ui.Label(this,"Recargas e planos",28,20,765,43,24f,Ui.Ink,true);
        Ui.Label(this,"Escolha o benefício para a sua impressora.",29,68,815,30,11f,Ui.Muted,false);
        TechCard left=new TechCard(); left.SetBounds(24,113,408,424); Controls.Add(left);
        TechCard right=new TechCard(); right.SetBounds(448,113,418,424); Controls.Add(right);
        Ui.Label(left,"ESCOLHA SUA OPÇÃO",23,23,361,24,10f,Ui.Muted,true);
        var rules=Data.Object(account["rules"]);
        // Options are appended in a fixed order, and products.Items and options are kept at the
        // same indexes so a list position finds its price data.
        if(!trialCheckout) Add("Pré-pago universal", "GENERAL_PREPAID_CREDIT","",Convert.ToDecimal(rules["creditPriceCents"]));
        if(Convert.ToDecimal(rules["singleResetPriceCents"])>0) Add("Reset avulso", "SINGLE_RESET","",Convert.ToDecimal(rules["singleResetPriceCents"]));
        if(!trialCheckout && Convert.ToDecimal(rules["monthlyPriceCents"])>0) Add("Plano mensal", "MONTHLY_UNLIMITED","",Convert.ToDecimal(rules["monthlyPriceCents"]));
        // Offers priced at zero or less are skipped.
        foreach(var row in (IEnumerable<object>)account["offers"]) { var o=Data.Object(row); if(Convert.ToDecimal(o["price_cents"])>0) Add(Data.Text(o,"name"), "FAMILY_PACKAGE",Data.Text(o,"code"),Convert.ToDecimal(o["price_cents"])); }
        products.DropDownStyle=ComboBoxStyle.DropDownList; products.BackColor=Ui.Surface; products.ForeColor=Ui.Ink; products.Font=new Font("Segoe UI",11f); products.DropDownWidth=560; products.SetBounds(23,68,361,31); left.Controls.Add(products);
        Ui.Label(left,"CRÉDITOS / VALOR",23,124,361,26,10f,Ui.Muted,true);
        credits.BackColor=Ui.Surface; credits.ForeColor=Ui.Ink; credits.Font=new Font("Segoe UI",12f); credits.Minimum=Convert.ToDecimal(rules["minimumRechargeCredits"]); credits.Maximum=100000; credits.Value=credits.Minimum; credits.SetBounds(23,168,100,33); left.Controls.Add(credits);
        price=Ui.Label(left,"",137,159,247,49,22f,Ui.Cyan,true); price.TextAlign=ContentAlignment.MiddleRight;
        Ui.Label(left,"Os valores e benefícios são confirmados pelo servidor na sua conta.",23,233,361,60,11f,Ui.Muted,false);
        generate.SetBounds(18,330,372,61); generate.Font=new Font("Segoe UI",11f,FontStyle.Bold); left.Controls.Add(generate);
        invoiceTitle=Ui.Label(right,"SEU PIX",25,20,369,31,11f,Ui.Muted,true); invoiceAmount=Ui.Label(right,"—",25,54,369,41,23f,Ui.Cyan,true); invoiceNote=Ui.Label(right,"Selecione uma opção para gerar o pagamento.",25,98,369,43,10f,Ui.Muted,false); qr.SetBounds(110,147,198,198); qr.SizeMode=PictureBoxSizeMode.Zoom; qr.BackColor=Ui.Surface; right.Controls.Add(qr); copy.SetBounds(23,357,372,48); copy.Enabled=false; right.Controls.Add(copy);
        notice=Ui.Label(this,"PIX com validade de 5 minutos. A liberação ocorre após a confirmação.",28,551,830,61,11f,Ui.Muted,false);
        products.SelectedIndexChanged+=(sender,args)=>Quote(); credits.ValueChanged+=(sender,args)=>Quote();
        // With no preselected kind the first option is chosen; a requested kind/familyCode pair
        // that is no longer offered throws instead of falling back to another product.
        int initial=selectedKind.Length>0?options.FindIndex(option=>Data.Text(option,"kind")==selectedKind&&Data.Text(option,"familyCode")==familyCode):0;
        if(initial<0) throw new InvalidOperationException("Esta opção não está mais disponível. Atualize a conta e tente novamente.");
        products.SelectedIndex=initial;
        generate.Click+=async (sender,args)=>{
            // When a charge is already shown, the click goes through ReplacePayment; otherwise it
            // goes through Create.
            if(working)return; if(payment!=null) await ReplacePayment(); else await Create();
        };
        // The copy-and-paste code is preferred; the ticket URL is opened only when it parses as an
        // absolute https address, and any failure only changes the notice.
        copy.Click+=(sender,args)=>{ try { if(payment!=null){ string pix=Data.Text(payment,"qrCode"); if(pix.Length>0){Clipboard.SetText(pix);notice.Text="PIX copiado. Pague pelo aplicativo do seu banco.";} else { Uri uri; if(Uri.TryCreate(Data.Text(payment,"ticketUrl"),UriKind.Absolute,out uri)&&uri.Scheme=="https")Process.Start(new ProcessStartInfo(uri.AbsoluteUri){UseShellExecute=true}); } } } catch { notice.Text="Não foi possível copiar. Use o QR Code exibido."; } };
        timer.Tick+=async (sender,args)=>await Check();
        // A saved charge takes priority and skips everything else; a saved request is shown and
        // then resumed through Create. Any exception disables generating, so the user checks the
        // history before paying twice.
        Shown+=async (sender,args)=>{Ui.Fit(this);try{string savedPath=Path.Combine(root,"pending-pix.dat");if(File.Exists(savedPath)){Dictionary<string,object> saved=Data.LoadSecret(savedPath);if(Data.Text(saved,"owner_user_id")==userId){payment=Data.Object(saved["payment"]);Display();await Check();return;}}Dictionary<string,object> request=PixRequests.Load(root,userId);if(request!=null){ShowRequest(request);await Create();}else if(selectedKind.Length>0){await Create();}}catch{notice.Text="Não foi possível consultar a compra salva. Confira o histórico antes de gerar outro PIX.";generate.Enabled=false;}};
        // Only closes started by the user are blocked while working; closes from other causes go
        // ahead.
        FormClosing+=(sender,args)=>{if(working&&args.CloseReason==CloseReason.UserClosing){args.Cancel=true;notice.Text="Aguarde a confirmação desta solicitação antes de fechar.";}};
        // The timer and the decoded QR bitmap are released here because neither is owned by
        // another control.
        FormClosed+=(sender,args)=>{timer.Stop(); timer.Dispose(); if(qr.Image!=null) qr.Image.Dispose();};
    }
    private void Add(string name,string kind,string code,decimal cents) {products.Items.Add(name); options.Add(new Dictionary<string,object>{{"kind",kind},{"familyCode",code},{"price",cents}});}
    internal Dictionary<string,object> SelectedOption {get {return options[products.SelectedIndex];}}
    /// <summary>
    /// Button text follows a priority order: checking, then an unresolved request, then a charge
    /// with a different option selected, then the active charge, and finally the default. The lists
    /// stay usable during polling so the user can browse while a charge waits.
    /// </summary>
    private void Actions() { if(IsDisposed) return; credits.Enabled=products.Enabled=!working||polling; bool changed=products.SelectedIndex>=0&&products.SelectedIndex!=pendingOptionIndex; generate.Text=working&&!polling?"Conferindo, aguarde...":unresolvedRequest?"Consultar PIX":payment!=null?(changed?"Cancelar PIX e gerar outro":"PIX ativo"):"Gerar PIX"; generate.Enabled=!working&&(unresolvedRequest||payment==null||changed); }
    /// <summary>
    /// Credits are hidden for the pending entry because its price already holds the full charge
    /// amount: a pending charge of 1500 cents shows 1500 × 1, not 1500 times the credit count.
    /// </summary>
    private void Quote() { if(products.SelectedIndex<0||products.SelectedIndex>=options.Count)return;var option=options[products.SelectedIndex];bool showCredits=pendingOptionIndex!=products.SelectedIndex&&Data.Text(option,"kind")=="GENERAL_PREPAID_CREDIT"; credits.Visible=showCredits;price.Text=AccountDialogs.Money(Convert.ToDecimal(option["price"])*(showCredits?credits.Value:1)); Actions();}
    internal void ApplyPaymentProduct(Dictionary<string,object> value, string prefix="PIX pendente • ") {
        RemovePendingOption();
        string kind=Data.Text(value,"kind"),code=Data.Text(value,"familyCode"),label=AccountDialogs.Label(kind);
        // A family package reuses the visible offer name when it is still listed; prepaid credit
        // adds the credit count to its label.
        if(kind=="FAMILY_PACKAGE"){int existing=options.FindIndex(option=>Data.Text(option,"kind")==kind&&Data.Text(option,"familyCode")==code);label=existing>=0?Convert.ToString(products.Items[existing]):label+" • "+code;} else if(kind=="GENERAL_PREPAID_CREDIT") label=label+" • "+Data.Text(value,"credits")+" créditos";
        // The index is taken before Add, so it points at the entry Add appends at the end of both
        // lists.
        pendingOptionIndex=options.Count; Add(prefix+label,kind,code,Convert.ToDecimal(value["amountCents"])); products.SelectedIndex=pendingOptionIndex;
        invoiceTitle.Text="PIX ATUAL • "+label; invoiceAmount.Text=AccountDialogs.Money(value["amountCents"]); invoiceNote.Text="Este é o valor da cobrança existente. Consultar outras opções não altera este PIX.";
        // Without a charge or an unresolved request, there is nothing for the button to act on, so
        // it is disabled.
        Quote(); if(payment==null&&!unresolvedRequest) generate.Enabled=false;
    }
    /// <summary>
    /// The index is reset before removal; removing the selected entry leaves no selection, so the
    /// first option is picked again.
    /// </summary>
    private void RemovePendingOption() { if(pendingOptionIndex<0)return; int remove=pendingOptionIndex;pendingOptionIndex=-1;options.RemoveAt(remove);products.Items.RemoveAt(remove);if(products.SelectedIndex<0&&options.Count>0)products.SelectedIndex=0; }
    /// <summary>
    /// Returns the right-hand panel and the option list to the state they had before any charge.
    /// </summary>
    private void ResetPayment() {payment=null;unresolvedRequest=false;RemovePendingOption();copy.Enabled=false;if(qr.Image!=null){qr.Image.Dispose();qr.Image=null;}invoiceTitle.Text="SEU PIX";invoiceAmount.Text="—";invoiceNote.Text="Selecione uma opção para gerar o pagamento.";Quote();}
    /// <summary>
    /// The request is copied and given amountCents from its quote, so ApplyPaymentProduct can read
    /// it the same way it reads a payment.
    /// </summary>
    private void ShowRequest(Dictionary<string,object> saved) {unresolvedRequest=true;var request=Data.Object(saved["request"]);var product=new Dictionary<string,object>(request);product["amountCents"]=saved["quotedAmountCents"];ApplyPaymentProduct(product,"Compra em conferência • ");Actions();}

    private void Display() {
        // The 22-character data-URL prefix is stripped before decoding. The image is copied into a
        // new Bitmap because an image from Image.FromStream needs its stream kept open, and that
        // stream is disposed here.
        if(payment==null)return; ApplyPaymentProduct(payment);string encoded=Data.Text(payment,"qrCodeBase64");if(encoded.StartsWith("data:image/png;base64,"))encoded=encoded.Substring(22);if(encoded.Length>0)try{using(MemoryStream stream=new MemoryStream(Convert.FromBase64String(encoded))) using(Image image=Image.FromStream(stream)) { if(qr.Image!=null)qr.Image.Dispose(); qr.Image=new Bitmap(image); }}catch{notice.Text="Use o PIX copia e cola; a imagem não pôde ser aberta.";}
    // The copy button opens the ticket URL when there is no code, and it is enabled only when one
    // of the two can be used.
    bool hasPix=Data.Text(payment,"qrCode").Length>0;Uri uri;bool hasUri=Uri.TryCreate(Data.Text(payment,"ticketUrl"),UriKind.Absolute,out uri)&&uri.Scheme=="https";copy.Text=hasPix?"Copiar PIX":"Abrir PIX";copy.Enabled=hasPix||hasUri;timer.Start();UpdateClock();Actions();
    }
    /// <summary>
    /// Remaining time is clamped at zero: 185 seconds shows as 03:05, and once it reaches zero the
    /// notice says the payment is being checked.
    /// </summary>
    private void UpdateClock() { DateTime expires; if(payment!=null&&DateTime.TryParse(Data.Text(payment,"expiresAt"),out expires)) { int left=Math.Max(0,(int)(expires.ToUniversalTime()-DateTime.UtcNow).TotalSeconds); notice.Text=left>0?"PIX atual: "+(left/60).ToString("00")+":"+(left%60).ToString("00")+" • aguardando pagamento. Você pode consultar as outras opções.":"Conferindo o pagamento antes de encerrar o PIX…"; } }
    /// <summary>
    /// The saved charge is deleted only when both its owner and its paymentId match the charge on
    /// display.
    /// </summary>
    private void ClearSaved(){string path=Path.Combine(root,"pending-pix.dat");if(File.Exists(path)){var saved=Data.LoadSecret(path);if(Data.Text(saved,"owner_user_id")==userId&&Data.Text(Data.Object(saved["payment"]),"paymentId")==Data.Text(payment,"paymentId"))File.Delete(path);}}
}
 }
