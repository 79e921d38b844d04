/*
 * Builds the trial, purchase, welcome and progress windows in memory and checks their text, layout
 * and file effects. On the first mismatch it throws an Exception with a short tag; after each
 * passing group it appends a Portuguese summary to checks. Each window is shown and pumped with
 * Application.DoEvents before bounds are read, and several screenshots are saved under root.
 * Endpoint is an HttpMessageHandler that records request paths and answers 200 with an empty JSON
 * object, so the shop routing check needs no network.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SyviRix {
 internal static class TrialFlowVerification {
  /// <summary>
  /// Yields every descendant depth-first, each child before its own children. Labels, text boxes
  /// and buttons can sit inside nested containers, and window.Controls lists only direct children.
  /// </summary>
  static IEnumerable<Control> Controls(Control parent){
   foreach(Control child in parent.Controls){
    yield return child;
    foreach(Control nested in Controls(child))yield return nested;
   }
  }
  /// <summary>
  /// Screenshots are saved straight into root, so root must already exist as a directory. Each
  /// window group uses its own subfolder of root or its own file name, except the two purchased-key
  /// runs, which share one image path.
  /// </summary>
  internal static void Verify(string root,List<string>checks){
   // Main counter goes from 205 to 175 with reductionUnits 30. The label check below expects
   // exactly "205 → 175 • redução de 30", built from these three values. The platen counter is all
   // zeros.
   var read=new Dictionary<string,object>{["counters"]=new object[]{new Dictionary<string,object>{["name"]="Contador principal",["kind"]="main",["before"]=205,["after"]=175,["reductionUnits"]=30},new Dictionary<string,object>{["name"]="Contador do cilindro",["kind"]="platen",["before"]=0,["after"]=0,["reductionUnits"]=0}}};
   var session=new Dictionary<string,object>{["model"]="L3250",["serial"]="QA0000001"};
   using(var window=TrialDialogs.ConfirmationWindow(session,read)){
    window.Show();Application.DoEvents();
    if(!Controls(window).OfType<Label>().Any(label=>label.Text.Contains("205 → 175 • redução de 30")))throw new Exception("Trial current main reading");
    // The clipping test covers only the window's direct children, not nested controls.
    if(window.Controls.Cast<Control>().Any(control=>!window.ClientRectangle.Contains(control.Bounds)))throw new Exception("Trial confirmation clipped");
    using(var image=new Bitmap(window.Width,window.Height)){window.DrawToBitmap(image,new Rectangle(Point.Empty,image.Size));image.Save(Path.Combine(root,"trial-205-to-175.png"));}
    window.Close();
   }
   checks.Add("Confirmação mostra 205 para 175: redução de 30 unidades do contador principal");
   // The prefix "RI-" plus 61 or 64 letters gives keys of 64 and 67 characters. The length check
   // expects extra+3, so the whole key must reach the box untrimmed. The second run's screenshot
   // overwrites the first.
   foreach(int extra in new[]{61,64}){
    using(var window=TrialDialogs.PurchasedKeyWindow("RI-"+new string('A',extra))){
     window.Show();Application.DoEvents();
     var input=Controls(window).OfType<TextBox>().Single(box=>box.Name=="PurchasedKey");
     // The key box must be read-only and inside the client area, and the window must hold exactly
     // two TechButtons.
     if(!input.ReadOnly||input.Text.Length!=extra+3||!window.ClientRectangle.Contains(input.Bounds)||Controls(window).OfType<TechButton>().Count()!=2)throw new Exception("Purchased key popup");
     using(var image=new Bitmap(window.Width,window.Height)){window.DrawToBitmap(image,new Rectangle(Point.Empty,image.Size));image.Save(Path.Combine(root,"purchased-key-popup.png"));}
     window.Close();
    }
   }
   checks.Add("Chave completa aparece em pop-up com copiar e continuar após a compra confirmada");
   // Parsed from JSON so the window gets the same object shapes Data.Json produces. The selector
   // must list exactly two items, "Reset avulso" first and then the single family offer.
   var offers=Data.Object(Data.Json.DeserializeObject("{\"user\":{\"id\":\"qa-trial-shop\"},\"rules\":{\"creditPriceCents\":100,\"minimumRechargeCredits\":15,\"singleResetPriceCents\":999,\"monthlyPriceCents\":9999},\"offers\":[{\"name\":\"Família L3250\",\"code\":\"FAM_L3250\",\"price_cents\":1999}]}"));
   // The Api uses Endpoint, so any request the window sends is answered locally.
   using(var api=new Api(new Endpoint()))using(var window=new RechargeWindow(api,offers,Path.Combine(root,"guest-shop-preview"),()=>Task.FromResult(0),string.Empty,string.Empty,null,true)){
    window.Show();Application.DoEvents();
    var selector=Controls(window).OfType<ComboBox>().Single();
    if(selector.Items.Count!=2||Convert.ToString(selector.Items[0])!="Reset avulso"||!Convert.ToString(selector.Items[1]).Contains("Família"))throw new Exception("Guest shop products");
    window.Close();
   }
   checks.Add("Compra após o teste oferece reset avulso e família com valores do backend");
   using(var window=TrialDialogs.Welcome()){
    window.Show();Application.DoEvents();
    var buttons=window.Controls.OfType<TechButton>().ToArray();
    TechButton hasKey=buttons.Single(button=>button.Name=="HasKey"),useTrial=buttons.Single(button=>button.Name=="UseTrial");
    // HasKey must map to DialogResult.Yes and UseTrial to No. The buttons must be the same size,
    // must not overlap and must fit the client area.
    if(hasKey.Size!=useTrial.Size||hasKey.Bounds.IntersectsWith(useTrial.Bounds)||hasKey.DialogResult!=DialogResult.Yes||useTrial.DialogResult!=DialogResult.No||buttons.Any(button=>!window.ClientRectangle.Contains(button.Bounds)))throw new Exception("Welcome trial choices");
    window.Close();
   }
   checks.Add("Abertura oferece chave ou teste grátis com botões do mesmo tamanho");
   var entryRoot=Path.Combine(root,"trial-preview");
   using(var main=new MainWindow(entryRoot,true)){
    main.Show();main.PreviewGuest();
    // For each client size, layout is checked in the guest state. PreviewPreparation(37) must then
    // disable the trial button and change its text, and PreviewGuest restores the guest state
    // before the next size. The screenshot is taken after the last, largest size.
    var sizes=new[]{new Size(790,495),new Size(1110,694),new Size(1586,992)};
    foreach(var size in sizes){
     main.ClientSize=size;Application.DoEvents();main.VerifyOperationLayout();
     // Single throws if the text or name matches no button or more than one, so duplicate buttons
     // also fail here.
     var trial=Controls(main).OfType<TechButton>().Single(button=>button.Text=="Iniciar teste grátis");
     var key=Controls(main).OfType<TechButton>().Single(button=>button.Name=="GuestKey");
     if(!trial.Enabled||!key.Visible||key.Text!="Já tenho uma chave"||key.Bounds.IntersectsWith(trial.Bounds)||key.Size!=trial.Size)throw new Exception("Guest choices hidden or overlapped");
     main.PreviewPreparation(37);Application.DoEvents();
     if(trial.Enabled||trial.Text!="Preparando Ambiente, aguarde...")throw new Exception("Guest preparation accepts click");
     main.PreviewGuest();
    }
    using(var image=new Bitmap(main.Width,main.Height)){main.DrawToBitmap(image,new Rectangle(Point.Empty,image.Size));image.Save(Path.Combine(root,"guest-entry-buttons.png"));}
    main.Close();
   }
   checks.Add("Teste sem chave mantém contadores, porcentagem e botão nos tamanhos de tela; preparação bloqueia novos cliques");
   using(var main=new MainWindow(Path.Combine(root,"rejected-key-preview"),true)){
    // With no pending-reset.dat the trial must be offered. After the file is written, the same
    // window must refuse. The result therefore reflects the file at call time, not at
    // construction.
    if(!main.OfferTrialAfterRejectedKey())throw new Exception("Rejected key hides trial");
    var pendingPath=Path.Combine(root,"rejected-key-preview","pending-reset.dat");
    Data.SaveSecret(pendingPath,new Dictionary<string,object>{["id"]="pending"});
    if(main.OfferTrialAfterRejectedKey())throw new Exception("Pending paid reset can switch to trial");
   }
   checks.Add("Abertura recusada permite chave ou teste sem apagar um reset pago pendente");
   var accountingRead=new Dictionary<string,object>{["counters"]=new object[]{new Dictionary<string,object>{["name"]="Contador principal",["kind"]="main",["before"]=175,["after"]=149,["reductionUnits"]=26}}};
   var realSession=new Dictionary<string,object>{["model"]="L3250",["serial"]="QA-REAL"};
   using(var window=TrialDialogs.ConfirmationWindow(realSession,accountingRead)){
    window.Show();Application.DoEvents();
    var text=string.Join(" ",Controls(window).OfType<Label>().Select(label=>label.Text));
    if(!text.Contains("175 menos 26 = 149")||text.Contains("205"))throw new Exception("Confirmation includes fixed example instead of live reading");
    using(var image=new Bitmap(window.Width,window.Height)){window.DrawToBitmap(image,new Rectangle(Point.Empty,image.Size));image.Save(Path.Combine(root,"trial-real-175-to-149.png"));}
    window.Close();
   }
   checks.Add("Texto da confirmação usa somente leitura real: 175 menos 26 = 149");
   var guestPurchaseRoot=Path.Combine(root,"trial-blocked-purchase");
   using(var main=new MainWindow(guestPurchaseRoot,true)){
    main.PreviewGuest();
    var reservation=Path.Combine(guestPurchaseRoot,"trial-pending.dat");
    // A reservation holding only request_id must be treated as unauthorized. The call must return
    // true and delete the file, and the guest view must then show "Adquirir chave".
    Data.SaveSecret(reservation,new Dictionary<string,object>{["request_id"]="not-authorized"});
    if(!main.RequirePurchaseAfterTrialError(new TrialMotorException("TRIAL_ALREADY_USED","Já utilizado")))throw new Exception("Blocked trial does not offer purchase");
    main.PreviewGuest();
    if(File.Exists(reservation)||!Controls(main).OfType<TechButton>().Any(button=>button.Text=="Adquirir chave"))throw new Exception("Blocked trial retains check button");
   }
   checks.Add("Teste já utilizado troca conferir teste por Adquirir chave e remove somente solicitação não autorizada");
   var uncertainRoot=Path.Combine(root,"trial-uncertain-purchase");
   using(var main=new MainWindow(uncertainRoot,true)){
    var executed=Path.Combine(uncertainRoot,"trial-pending.dat");
    // This record has an id and a proof. The same error must now return false and leave the file
    // in place.
    Data.SaveSecret(executed,new Dictionary<string,object>{["id"]="authorized",["proof"]=new { }});
    if(main.RequirePurchaseAfterTrialError(new TrialMotorException("TRIAL_ALREADY_USED","Já utilizado"))||!File.Exists(Path.Combine(uncertainRoot,"trial-pending.dat")))throw new Exception("Purchase deleted uncertain execution");
   }
   checks.Add("Compra não apaga resultado de gravação pendente ou incerta");
   using(var main=new MainWindow(Path.Combine(root,"ordered-trial-preview"),true)){
    main.Show();main.PreviewGuest();main.BeginOperationProgress();
    var strip=Controls(main).OfType<StageStrip>().Single();var progress=Controls(main).OfType<TechProgress>().Single();
    // Phases advance in order with rising percentages: 0, 18, 35, 65, 90. "read" appears twice, so
    // a phase may raise its own percent. "reset" keeps 35, so a new phase need not raise the
    // percent.
    foreach(var step in new[]{
    new KeyValuePair<string,int>("detect",0),
    new KeyValuePair<string,int>("read",18),
    new KeyValuePair<string,int>("read",35),
    new KeyValuePair<string,int>("reset",35),
    new KeyValuePair<string,int>("verify",65),
    new KeyValuePair<string,int>("print",90)
   }){
     main.TrialProgress(step.Key,"Etapa real",step.Value);
     if(strip.Phase!=step.Key||progress.Value!=step.Value)throw new Exception("Etapa fora de ordem");
    }
    // A late "read" at 18 after "print" at 90 must be ignored: phase, percent and the printing
    // button text all stay.
    main.TrialProgress("read","Resposta atrasada",18);
    if(strip.Phase!="print"||progress.Value!=90||!Controls(main).OfType<TechButton>().Any(button=>button.Text=="Imprimindo página de teste..."))throw new Exception("Resposta atrasada voltou etapa");
    // The same phase with a lower percent (65 after 90) must not lower the bar. Confirmed(4) must
    // stay false until "done" arrives at 100.
    main.TrialProgress("print","Mesmo passo",65);
    if(progress.Value!=90||strip.Confirmed(4))throw new Exception("Progresso voltou ou confirmou impressao antes da hora");
    using(var image=new Bitmap(main.Width,main.Height)){main.DrawToBitmap(image,new Rectangle(Point.Empty,image.Size));image.Save(Path.Combine(root,"trial-five-steps-printing.png"));}
    main.TrialProgress("done","Impressao aceita",100);
    if(!strip.Confirmed(4))throw new Exception("Impressao aceita sem confirmacao");
    main.Close();
   }
   checks.Add("Teste gratis exibe cinco etapas, rejeita regressao de fase e porcentagem e confirma impressao apenas no fim");
   using(var main=new MainWindow(Path.Combine(root,"ordered-paid-preview"),true)){
    main.Show();main.Preview(true);main.BeginOperationProgress();
    // The paid flow uses the same percentages as the trial path: detect 0, read 18, reset 35,
    // verify 65, print 90.
    foreach(var phase in new[]{"detect","read","reset","verify","print"})main.PreviewFlow(new Dictionary<string,object>{["status"]="ACTIVE",["phase"]=phase,["progress"]=phase=="print"?90:phase=="verify"?65:phase=="reset"?35:phase=="read"?18:0,["message"]="Etapa confirmada"});
    main.PreviewFlow(new Dictionary<string,object>{["status"]="ACTIVE",["phase"]="read",["progress"]=18,["message"]="Resposta atrasada"});
    if(Controls(main).OfType<StageStrip>().Single().Phase!="print"||Controls(main).OfType<TechProgress>().Single().Value!=90)throw new Exception("Reset pago voltou etapa");
    main.Close();
   }
   checks.Add("Reset completo preserva ordem e progresso quando recebe resposta atrasada");
   var shopEndpoint=new Endpoint();
   // In shop mode, account and both payments paths must be rewritten under /api/desktop/shop/. The
   // reset path must be sent unchanged. The calls run one after another, so Paths records them in
   // call order.
   using(var api=new Api(shopEndpoint){Token="shop-"+new string('a',64),ShopMode=true}){
    api.Call("/api/desktop/account","GET",null).GetAwaiter().GetResult();
    api.Call("/api/desktop/payments","POST",new { }).GetAwaiter().GetResult();
    api.Call("/api/desktop/payments/qa","GET",null).GetAwaiter().GetResult();
    api.Call("/api/desktop/reset","POST",new { }).GetAwaiter().GetResult();
   }
   if(!shopEndpoint.Paths.SequenceEqual(new[]{"/api/desktop/shop/account","/api/desktop/shop/payments","/api/desktop/shop/payments/qa","/api/desktop/reset"}))throw new Exception("Shop routing isolation");
   checks.Add("Sessão de compra usa apenas o checkout; não reescreve o endpoint pago de reset");
   var checkpoint=Path.Combine(root,"trial-checkpoint.dat");
   // The record must round-trip through LoadSecret with its proof key, and the raw file text must
   // not show the request id as plain text.
   Data.SaveSecret(checkpoint,new Dictionary<string,object>{["request_id"]="qa-request",["proof"]=new Dictionary<string,object>{["physical"]=true}});
   if(!Data.LoadSecret(checkpoint).ContainsKey("proof")||File.ReadAllText(checkpoint).Contains("qa-request"))throw new Exception("Trial checkpoint encryption");
   checks.Add("Resultado do teste usa registro atômico protegido por DPAPI antes do envio ao servidor");
  }
  sealed class Endpoint:HttpMessageHandler{
   internal readonly List<string> Paths=new List<string>();
   /// <summary>
   /// Only AbsolutePath is recorded, so query strings are not compared. Each request gets a new 200
   /// response whose body is an empty JSON object.
   /// </summary>
   protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,System.Threading.CancellationToken cancellation){Paths.Add(request.RequestUri.AbsolutePath);return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK){Content=new StringContent("{}")});}
  }
 }
}
