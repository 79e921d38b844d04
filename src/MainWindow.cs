using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SyviRix {
    /// <summary>
    /// The borderless main window: account summary, the operation area with RESET RÁPIDO and the
    /// navigation. Preview mode shows sample data, makes no network call and opens no dialog.
    /// </summary>
    internal sealed class MainWindow : Form {
        const string SupportLink="https://wa.me/5500123456789?text=Preciso%20de%20ajuda%20com%20o%20SyviRix";
        static readonly string[] Phases={"detect","read","reset","verify","print","done"};
        readonly string root; readonly bool preview; readonly Motor motor;
        readonly ChromeBar bar=new ChromeBar(); readonly WorkspaceSidebar sidebar=new WorkspaceSidebar(); readonly ConnectionBadge badge=new ConnectionBadge();
        readonly TechButton profile=new TechButton{Text="Perfil e famílias",Navigation=true,Symbol="profile",Primary=false}, recharge=new TechButton{Text="Recargas e planos",Navigation=true,Symbol="recharge",Primary=false};
        readonly TechButton history=new TechButton{Text="Histórico",Navigation=true,Symbol="history",Primary=false}, support=new TechButton{Text="Suporte",Navigation=true,Symbol="support",Primary=false,SupportPointer=true};
        readonly TechCard summary=new TechCard(), operation=new TechCard();
        readonly Label balanceCaption, balance, creditWord, familiesCaption, families, message, percent, hint;
        readonly StageIcon icon=new StageIcon(); readonly TechProgress progress=new TechProgress(); readonly StageStrip strip=new StageStrip();
        readonly CounterTile[] tiles={new CounterTile("main","Contador principal"),new CounterTile("platen","Contador do cilindro"),new CounterTile("ink_system","Sistema de tinta")};
        readonly TechButton action=new TechButton{Text="RESET RÁPIDO",Symbol="reset",Name="ResetAction"}, guestKey=new TechButton{Text="Já tenho uma chave",Name="GuestKey",Primary=false,AccentBorder=true};
        readonly System.Windows.Forms.Timer animation=new System.Windows.Forms.Timer{Interval=60};
        Dictionary<string,object> activation, account; Api api;
        bool guest, busy, preparing, trialRunning, locked, trialBlocked, operating; int phaseIndex=-1, shownProgress; string shownPhase="ready";
        Dictionary<string,object> pendingRelease;
        /// <summary>
        /// Opens a link in the browser; tests may point it elsewhere.
        /// </summary>
        internal Action<string> Browser=url=>Process.Start(new ProcessStartInfo(url){UseShellExecute=true});
        internal MainWindow(string root,bool preview) {
            this.root=root; this.preview=preview; Data.SecureDirectory(root); motor=new Motor(root);
            Text="SyviRix"; Icon=Ui.AppIcon; BackColor=Ui.Background; ForeColor=Ui.Ink; Font=new Font("Segoe UI",10f); FormBorderStyle=FormBorderStyle.None; StartPosition=FormStartPosition.CenterScreen; DoubleBuffered=true; AutoScaleMode=AutoScaleMode.None; ClientSize=new Size(1110,694);
            Controls.AddRange(new Control[]{bar,sidebar,summary,operation,action,guestKey});
            sidebar.Controls.AddRange(new Control[]{badge,profile,recharge,history,support});
            balanceCaption=Ui.Label(summary,"SALDO",0,0,1,1,9f,Ui.Muted,true); balance=Ui.Label(summary,"0",0,0,1,1,9f,Ui.Ink,true); creditWord=Ui.Label(summary,"crédito(s)",0,0,1,1,9f,Ui.Ink,true);
            familiesCaption=Ui.Label(summary,"FAMÍLIAS LIBERADAS",0,0,1,1,9f,Ui.Muted,true); families=Ui.Label(summary,"",0,0,1,1,9f,Ui.Cyan,true); families.AutoEllipsis=true;
            operation.Controls.Add(icon); message=Ui.Label(operation,"",0,0,1,1,9f,Ui.Ink,true); message.AutoEllipsis=true; percent=Ui.Label(operation,"0%",0,0,1,1,9f,Ui.Cyan,true); percent.TextAlign=ContentAlignment.MiddleRight;
            operation.Controls.AddRange(new Control[]{progress,strip}); operation.Controls.AddRange(tiles);
            hint=Ui.Label(this,"Mantenha a impressora ligada e conectada por USB durante toda a operação.",0,0,1,1,9f,Ui.Muted);
            Resize+=(sender,args)=>ArrangeLayout();
            action.Click+=async(sender,args)=>{ if(busy||locked) return; if(!guest) await RunReset(); else if(trialBlocked) await BuyKey(); else await RunTrial(); };
            guestKey.Click+=async(sender,args)=>{ if(!busy) await AskKey(); };
            profile.Click+=(sender,args)=>{ if(account!=null) AccountDialogs.Profile(this,account,ChangeKey); };
            recharge.Click+=async(sender,args)=>{ if(account==null||locked) return; AccountDialogs.Recharge(this,api,account,root,LoadAccount); await LoadAccount(); };
            history.Click+=(sender,args)=>{ if(account!=null&&!locked) AccountDialogs.History(this,api); };
            support.Click+=(sender,args)=>OpenLink(SupportLink);
            animation.Tick+=(sender,args)=>AdvanceVisualFrame();
            // Disposing the motor ends the agent, so a user's close waits while this window's operation has the printer.
            FormClosing+=(sender,args)=>{ if(busy&&args.CloseReason==CloseReason.UserClosing&&motor.ExecutingHardware()){ args.Cancel=true; message.Text="Aguarde o fim da operação na impressora antes de fechar."; } };
            FormClosed+=(sender,args)=>{ animation.Stop(); motor.Dispose(); if(api!=null) api.Dispose(); };
            ShowGuest(); ArrangeLayout();
            if(!preview) Shown+=async(sender,args)=>{ animation.Start(); await StartLive(); };
        }
        // ---- layout ----
        float scale;
        void Place(Control control,float x,float y,float w,float h) { control.SetBounds((int)(x*scale),(int)(y*scale),Math.Max(1,(int)(w*scale)),Math.Max(1,(int)(h*scale))); }
        Font Pixels(float size,bool bold) { return new Font("Segoe UI",Math.Max(6f,size*scale),bold?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Pixel); }
        /// <summary>
        /// Everything is laid out on a 1586x992 design, scaled evenly to the client area.
        /// </summary>
        void ArrangeLayout() {
            if(ClientSize.Width<=0||ClientSize.Height<=0) return;
            scale=Math.Min(ClientSize.Width/1586f,ClientSize.Height/992f);
            bar.SetBounds(0,0,ClientSize.Width,Math.Max(24,(int)(46*scale))); bar.Font=Pixels(16,false);
            sidebar.SetBounds(0,bar.Bottom,(int)(300*scale),ClientSize.Height-bar.Bottom);
            Place(badge,20,22,260,44); badge.Font=Pixels(15,true);
            var navigation=new[]{profile,recharge,history,support};
            for(int i=0;i<navigation.Length;i++){ Place(navigation[i],14,100+i*75,272,65); navigation[i].Font=Pixels(17,false); }
            Place(summary,330,70,1226,150); summary.Top+=bar.Bottom-(int)(46*scale);
            Place(balanceCaption,30,22,340,26); balanceCaption.Font=Pixels(14,true); Place(familiesCaption,420,22,760,26); familiesCaption.Font=Pixels(14,true);
            var figures=Pixels(30,true); balance.Font=figures; creditWord.Font=figures; families.Font=figures;
            Place(balance,30,58,100,46); Place(families,420,58,776,46);
            ArrangeBalance();
            Place(operation,330,240,1226,420); operation.Top+=bar.Bottom-(int)(46*scale);
            Place(icon,30,30,112,112); Place(message,170,38,850,44); message.Font=Pixels(22,true); Place(percent,1040,34,156,50); percent.Font=Pixels(34,true);
            Place(progress,170,100,1026,26); Place(strip,30,160,1166,93); strip.Font=Pixels(14,true);
            for(int i=0;i<tiles.Length;i++) Place(tiles[i],30+i*398,280,370,103);
            if(guest){ Place(action,330,690,600,92); Place(guestKey,956,690,600,92); } else Place(action,330,690,1226,92);
            action.Font=Pixels(24,true); guestKey.Font=Pixels(22,true); Place(hint,330,800,1226,50); hint.Font=Pixels(16,false);
            Ui.Fit(this); Invalidate(true);
        }
        /// <summary>
        /// The balance number is as wide as its text and "crédito(s)" follows it on the same line
        /// with a gap of at most 4 design pixels.
        /// </summary>
        void ArrangeBalance() {
            int width=TextRenderer.MeasureText(balance.Text,balance.Font).Width+1;
            balance.Width=Math.Min(width,summary.Width/3);
            creditWord.SetBounds(balance.Right+(int)(2*scale),balance.Top,TextRenderer.MeasureText(creditWord.Text,creditWord.Font).Width+1,balance.Height);
        }
        // ---- screens ----
        void ShowGuest() {
            guest=true; account=null; balanceCaption.Text="TESTE GRÁTIS"; balance.Visible=creditWord.Visible=false;
            familiesCaption.Text="SEM CHAVE ATIVA"; families.Text="15% do contador principal, uma vez por impressora";
            badge.Connected=false; badge.Caption="Ative seu acesso"; guestKey.Visible=true; action.Symbol="print";
            SetBusy(false,false); ArrangeLayout();
        }
        /// <summary>
        /// A stored activation shows the account screen, even before the account is read: its
        /// captions without figures until an account arrives.
        /// </summary>
        void ShowActivation() { guest=false; guestKey.Visible=false; action.Symbol="reset"; balanceCaption.Text="SALDO"; familiesCaption.Text="FAMÍLIAS LIBERADAS"; families.Text=""; SetBusy(busy,preparing); ArrangeLayout(); }
        void ShowAccount(Dictionary<string,object> value) {
            account=value; ShowActivation();
            var wallet=Data.Object(value.ContainsKey("wallet")?value["wallet"]:null); object unlimited;
            bool monthly=wallet.TryGetValue("unlimited",out unlimited)&&unlimited is bool&&(bool)unlimited;
            balance.Text=monthly?"∞":Data.Text(wallet,"balance"); balance.Visible=true; creditWord.Visible=!monthly;
            object rows; var models=new List<string>();
            if(value.TryGetValue("families",out rows)&&rows is System.Collections.IEnumerable) foreach(var row in (System.Collections.IEnumerable)rows){ object list; var family=Data.Object(row); if(family.TryGetValue("models",out list)&&list is System.Collections.IEnumerable) models.AddRange(((System.Collections.IEnumerable)list).Cast<object>().Select(Convert.ToString)); }
            families.Text=models.Count>0?string.Join(" / ",models.Distinct(StringComparer.OrdinalIgnoreCase)):monthly?"Todos os modelos suportados":"Nenhuma família adquirida";
            if(!locked){ badge.Connected=true; badge.Caption="Conexão segura"; }
            SetBusy(busy,preparing); ArrangeBalance();
        }
        /// <summary>
        /// Locked access keeps reset, recharge and history off whatever the busy state; Suporte
        /// always stays available.
        /// </summary>
        void SetBusy(bool value,bool preparation) {
            busy=value; preparing=value&&preparation; if(!value) trialRunning=false;
            action.Enabled=!busy&&!locked;
            action.Text=busy?(preparing?"Preparando Ambiente, aguarde...":trialRunning?TrialText(shownPhase):"Reset em andamento..."):guest?(trialBlocked?"Adquirir chave":"Iniciar teste grátis"):"RESET RÁPIDO";
            guestKey.Enabled=!busy; profile.Enabled=!guest&&!busy; recharge.Enabled=history.Enabled=!guest&&!busy&&!locked; support.Enabled=true;
            if(!busy&&pendingRelease!=null&&!preview&&IsHandleCreated) BeginInvoke(new Action(()=>{ var release=pendingRelease; pendingRelease=null; if(release!=null) OfferUpdate(release); }));
        }
        static string TrialText(string phase) {
            switch(phase){ case "detect": return "Detectando impressora..."; case "read": return "Lendo contadores..."; case "reset": return "Aplicando teste grátis..."; case "verify": return "Conferindo contadores..."; case "print": return "Imprimindo página de teste..."; default: return "Teste em andamento..."; }
        }
        void ShowError(string text) { message.Text=text; icon.Running=strip.Running=progress.Running=false; }
        // ---- operation area ----
        internal void BeginOperationProgress() { operating=true; phaseIndex=-1; shownProgress=0; shownPhase="ready"; strip.Failed=false; strip.Value=0; progress.Value=0; percent.Text="0%"; icon.Phase="ready"; icon.Running=strip.Running=progress.Running=true; }
        /// <summary>
        /// Phase and percent never go back within one operation: an earlier phase is ignored and a
        /// lower percent in the same phase keeps the higher one.
        /// </summary>
        bool Advance(string phase,int value) {
            int index=Array.IndexOf(Phases,phase);
            if(index<phaseIndex) return false;
            if(index>phaseIndex){ phaseIndex=index; shownPhase=phase; }
            shownProgress=Math.Max(shownProgress,Math.Max(0,Math.Min(100,value)));
            progress.Value=shownProgress; strip.Value=shownProgress; strip.Phase=shownPhase; percent.Text=shownProgress+"%";
            return true;
        }
        internal void TrialProgress(string phase,string text,int value) {
            if(!operating) BeginOperationProgress();
            strip.Trial=true; trialRunning=true; busy=true;
            if(!Advance(phase,value)) return;
            message.Text=text; icon.Phase=shownPhase=="done"?"done":shownPhase; icon.Running=shownPhase!="done";
            action.Enabled=false; action.Text=TrialText(shownPhase); guestKey.Enabled=false;
        }
        /// <summary>
        /// Shows one reading of the reset flow: the same path serves the preview and the live
        /// reset. DONE and FAILED end the operation and free the button.
        /// </summary>
        void ShowFlow(Dictionary<string,object> flow) {
            if(!operating) BeginOperationProgress();
            strip.Trial=false; var status=Data.Text(flow,"status"); object value;
            int reported=flow.TryGetValue("progress",out value)&&value!=null?Convert.ToInt32(value):shownProgress;
            if(Advance(Data.Text(flow,"phase"),reported)&&Data.Text(flow,"message").Length>0) message.Text=Data.Text(flow,"message");
            object counters; if(flow.TryGetValue("counters",out counters)&&counters is System.Collections.IEnumerable)
                foreach(var item in (System.Collections.IEnumerable)counters){ var counter=Data.Object(item); var tile=tiles.FirstOrDefault(t=>t.Kind==Data.Text(counter,"kind")); if(tile!=null) tile.Apply(counter); }
            if(status=="DONE"||status=="FAILED"){
                operating=false; icon.Running=strip.Running=progress.Running=false; icon.Phase=status=="FAILED"?"error":"done"; strip.Failed=status=="FAILED";
                if(Data.Text(flow,"message").Length>0) message.Text=Data.Text(flow,"message");
                SetBusy(false,false);
            } else { icon.Phase=shownPhase; icon.Running=strip.Running=progress.Running=status!="UNCONFIRMED"; SetBusy(true,false); }
        }
        void ShowPreparation(int value,string text) {
            operating=false; SetBusy(true,true); progress.Value=value; strip.Value=0; percent.Text=value+"%"; message.Text=text; icon.Phase="read"; icon.Running=true;
        }
        internal void AdvanceVisualFrame() {
            if(icon.Running){ icon.Frame++; icon.Invalidate(); } if(strip.Running){ strip.Frame++; strip.Invalidate(); } if(progress.Running){ progress.Frame++; progress.Invalidate(); }
            support.PulseFrame=(support.PulseFrame+1)%24; support.Invalidate();
        }
        /// <summary>
        /// Throws when a part of the operation area leaves its parent, the description overlaps the
        /// percent, or the percent text does not fit.
        /// </summary>
        internal void VerifyOperationLayout() {
            var parts=new List<Control>{icon,message,percent,progress,strip,operation,action,guestKey}; parts.AddRange(tiles);
            foreach(var part in parts.Where(p=>p.Visible)) if(!part.Parent.ClientRectangle.Contains(part.Bounds)) throw new Exception("Operation layout: "+(part.Name.Length>0?part.Name:part.GetType().Name)+" outside its area");
            if(message.Bounds.IntersectsWith(percent.Bounds)||percent.Bounds.IntersectsWith(progress.Bounds)||message.Bounds.IntersectsWith(progress.Bounds)) throw new Exception("Operation layout: description overlaps the percent");
            if(TextRenderer.MeasureText(percent.Text,percent.Font).Width>percent.Width) throw new Exception("Operation layout: percent cut");
            for(int i=0;i<tiles.Length;i++) for(int j=i+1;j<tiles.Length;j++) if(tiles[i].Bounds.IntersectsWith(tiles[j].Bounds)) throw new Exception("Operation layout: counters overlap");
            if(guestKey.Visible&&guestKey.Bounds.IntersectsWith(action.Bounds)) throw new Exception("Operation layout: buttons overlap");
        }
        // ---- preview ----
        internal void Preview(bool withAccount) {
            operating=false; locked=false; pendingRelease=null; phaseIndex=-1; shownProgress=0; shownPhase="ready"; progress.Value=0; strip.Value=0; strip.Failed=false; percent.Text="0%"; icon.Phase="ready"; icon.Running=strip.Running=progress.Running=false;
            message.Text=withAccount?"Pronto para o reset":"Ative sua chave ou faça o teste grátis"; foreach(var tile in tiles) tile.Apply(new Dictionary<string,object>());
            busy=false; if(withAccount) PreviewAccount("family"); else ShowGuest();
        }
        internal void PreviewGuest() { Preview(false); }
        internal void PreviewAccount(string kind) {
            var sample=Data.Object(Data.Json.DeserializeObject("{\"user\":{\"id\":\"preview\",\"name\":\"Cliente\",\"email\":\"cliente@example.com\"},\"wallet\":{\"balance\":24,\"unlimited\":false,\"prepaid\":20,\"manual\":4},\"families\":[{\"name\":\"Família L3250\",\"remaining_resets\":5,\"models\":[\"L3250\",\"L3251\",\"L3260\"]}],\"rules\":{\"creditPriceCents\":100,\"minimumRechargeCredits\":15,\"singleResetPriceCents\":999,\"monthlyPriceCents\":9999},\"offers\":[]}"));
            if(kind=="monthly"){ Data.Object(sample["wallet"])["unlimited"]=true; sample["families"]=new object[0]; }
            ShowAccount(sample);
        }
        internal void PreviewBalance(int value) { if(account==null) return; Data.Object(account["wallet"])["balance"]=value; ShowAccount(account); }
        internal void PreviewPreparation(int value) { ShowPreparation(value,"Preparando o ambiente do motor…"); }
        internal void PreviewFlow(Dictionary<string,object> flow) { ShowFlow(flow); }
        // ---- rules shared by preview and live ----
        /// <summary>
        /// A rejected key may fall back to the trial only while no paid reset is pending.
        /// </summary>
        internal bool OfferTrialAfterRejectedKey() { return !File.Exists(Path.Combine(root,"pending-reset.dat")); }
        /// <summary>
        /// TRIAL_ALREADY_USED swaps the trial for "Adquirir chave" and drops a reservation that has
        /// no proof. A reservation with proof may already be on the printer, so it is kept and the
        /// purchase is refused.
        /// </summary>
        internal bool RequirePurchaseAfterTrialError(TrialMotorException error) {
            if(error.Code!="TRIAL_ALREADY_USED") return false;
            var reservation=Path.Combine(root,"trial-pending.dat");
            if(File.Exists(reservation)){
                try { if(Data.LoadSecret(reservation).ContainsKey("proof")) return false; } catch(Exception) { return false; }
                File.Delete(reservation);
            }
            trialBlocked=true; SetBusy(busy,preparing); return true;
        }
        bool HandleAccessFailure(ApiException error) {
            if(activation==null||(error.Code!=401&&error.Code!=403)) return false;
            locked=true; badge.Connected=false; badge.Caption="Acesso bloqueado"; badge.Invalidate();
            ShowError("Esta chave está sem acesso. Fale com o suporte."); SetBusy(busy,preparing); return true;
        }
        /// <summary>
        /// Refused while a motor report waits to be sent; otherwise the stored activation is removed
        /// and a new key is asked for.
        /// </summary>
        void ChangeKey() {
            if(motor.HasPendingReport()){ ShowError("Aguarde o envio do resultado da última operação antes de trocar a chave."); return; }
            var path=Path.Combine(root,"activation.dat"); if(File.Exists(path)) File.Delete(path);
            activation=null; locked=false; if(api!=null){ api.Dispose(); api=null; }
            ShowGuest(); if(!preview) BeginInvoke(new Action(async()=>await AskKey()));
        }
        /// <summary>
        /// Closes for a valid newer release once no preparation or reset runs: notice, then the
        /// download link with ?v=, then close.
        /// </summary>
        internal bool CloseForUpdate(Dictionary<string,object> release,Action<string,string> notice,Action<string> open) {
            if(busy) return false;
            var version=Data.Text(release,"version");
            notice("Uma nova versão do SyviRix ("+version+") está disponível. O aplicativo será fechado para a atualização.","SyviRix");
            open(Data.Text(release,"url")+"?v="+Uri.EscapeDataString(version)); Close(); return true;
        }
        void OfferUpdate(Dictionary<string,object> release) { if(!CloseForUpdate(release,(text,title)=>MessageBox.Show(this,text,title),OpenLink)) pendingRelease=release; }
        void OpenLink(string url) { try { Browser(url); } catch(Exception) { ShowError("Não foi possível abrir o link: "+url); } }
        // ---- live mode ----
        string ActivationId { get { return Data.Text(activation,"activation_id"); } }
        async Task StartLive() {
            try { var release=await AppUpdates.Check(null); if(release!=null){ OfferUpdate(release); if(IsDisposed) return; } } catch(HttpRequestException) {}
            var stored=Path.Combine(root,"activation.dat");
            if(File.Exists(stored)){
                activation=Data.LoadSecret(stored); api=new Api(null){Token=Data.Text(activation,"token")}; ShowActivation();
                if(await LoadAccount()) await Resume();
                return;
            }
            using(var welcome=TrialDialogs.Welcome()) if(welcome.ShowDialog(this)==DialogResult.Yes) await AskKey();
        }
        /// <summary>
        /// Reads the account from the service; false when it could not be shown.
        /// </summary>
        async Task<bool> LoadAccount() {
            if(api==null) return false;
            try { ShowAccount(await api.Call("/api/desktop/account","GET",null)); return true; }
            catch(ApiException error) { if(!HandleAccessFailure(error)) ShowError(error.Message); }
            catch(HttpRequestException) { badge.Connected=false; badge.Caption="Sem conexão"; badge.Invalidate(); ShowError("Sem conexão com o servidor. Confira sua internet."); }
            return false;
        }
        async Task AskKey() {
            var key=TrialDialogs.Key(this); if(key.Length>0) await Activate(key);
        }
        /// <summary>
        /// The service confirms the key; the activation is stored with DPAPI before the account is
        /// shown. A refused key shows the server's message.
        /// </summary>
        async Task Activate(string key) {
            try {
                Dictionary<string,object> reply;
                using(var client=new Api(null)) reply=await client.Call("/api/desktop/activate","POST",new Dictionary<string,object>{{"key",key},{"installation_id",Guid.NewGuid().ToString()}});
                Data.SaveSecret(Path.Combine(root,"activation.dat"),reply); activation=reply; locked=false;
                if(api!=null) api.Dispose(); api=new Api(null){Token=Data.Text(reply,"token")};
                await LoadAccount();
            } catch(Exception error) when(error is ApiException||error is HttpRequestException) {
                ShowError(error.Message); MessageBox.Show(this,error.Message,"SyviRix");
                if(activation==null){ ShowGuest(); action.Enabled=OfferTrialAfterRejectedKey(); }
            }
        }
        /// <summary>
        /// RESET RÁPIDO: prepare the motor, start it, begin (or resume) the flow and follow it.
        /// </summary>
        async Task RunReset() {
            SetBusy(true,true);
            try {
                await motor.Prepare(api,activation,(text,value)=>ShowPreparation(value,text));
                SetBusy(true,false); BeginOperationProgress(); message.Text="Conectando o motor interno…";
                await motor.Start(text=>message.Text=text);
                await Follow(await FlowRequests.Begin(api,root,ActivationId));
            }
            catch(ApiException error) { if(!HandleAccessFailure(error)) ShowError(error.Message); }
            catch(Exception error) { ShowError(error.Message); }
            finally { operating=false; SetBusy(false,false); }
        }
        /// <summary>
        /// A flow still open on the service is resumed when the window starts.
        /// </summary>
        async Task Resume() {
            try {
                var flow=await FlowRequests.Existing(api,root,ActivationId);
                if(Data.Text(flow,"id").Length==0) return;
                BeginOperationProgress(); SetBusy(true,false); await Follow(flow);
            }
            catch(ApiException error) { if(!HandleAccessFailure(error)) ShowError(error.Message); }
            catch(Exception error) { ShowError(error.Message); }
            finally { operating=false; SetBusy(false,false); }
        }
        async Task Follow(Dictionary<string,object> flow) {
            while(true){
                ShowFlow(flow); FlowRequests.Observed(root,ActivationId,flow);
                var status=Data.Text(flow,"status"); if(status!="ACTIVE") break;
                await Task.Delay(1000); if(IsDisposed) return;
                var next=await FlowRequests.Existing(api,root,ActivationId); if(Data.Text(next,"id").Length==0) break; flow=next;
            }
            await LoadAccount();
            if(CoverageDialogs.Required(flow)) CoverageDialogs.Show(this,api,account,root,LoadAccount,Data.Object(flow["coverage"]));
        }
        /// <summary>
        /// Free trial: prepare, read the printer, confirm, run, keep the result with DPAPI and only
        /// then report it.
        /// </summary>
        async Task RunTrial() {
            SetBusy(true,true);
            try {
                using(var trialApi=new Api(null)) {
                    await motor.PrepareTrial(trialApi,(text,value)=>ShowPreparation(value,text));
                    BeginOperationProgress(); TrialProgress("detect","Procurando a impressora…",0);
                    var read=Data.Object(await motor.Request("trial-read",string.Empty,TrialProgress,CancellationToken.None));
                    var snapshot=Data.Object(read["printer"]);
                    if(!TrialDialogs.Confirm(this,snapshot,Data.Object(read["plan"]))) return;
                    var reservation=await trialApi.Call("/api/desktop/trial/reserve","POST",new Dictionary<string,object>{{"model",Data.Text(snapshot,"model")},{"serial",Data.Text(snapshot,"serial")}});
                    var requestId=Data.Text(reservation,"request_id"); var pending=Path.Combine(root,"trial-pending.dat"); var checkpoint=Path.Combine(root,"trial-checkpoint.dat");
                    Data.SaveSecret(pending,new Dictionary<string,object>{{"request_id",requestId}});
                    var result=Data.Object(await motor.Request("trial-run",requestId,TrialProgress,CancellationToken.None));
                    var saved=new Dictionary<string,object>{{"request_id",requestId},{"proof",result.ContainsKey("proof")?result["proof"]:null}};
                    Data.SaveSecret(pending,saved); Data.SaveSecret(checkpoint,saved);
                    await trialApi.Call("/api/desktop/trial/report","POST",saved);
                    File.Delete(checkpoint); File.Delete(pending);
                    TrialProgress("done","Teste concluído e registrado.",100);
                }
                SetBusy(false,false);
                if(TrialDialogs.Completed(this)) await BuyKey();
            }
            catch(TrialMotorException error) { RequirePurchaseAfterTrialError(error); ShowError(error.Message); }
            catch(Exception error) { ShowError(error.Message); }
            finally { operating=false; SetBusy(false,false); }
        }
        /// <summary>
        /// Buying a key after the trial: sign in on the shop, pay the PIX, show the key and activate
        /// it.
        /// </summary>
        async Task BuyKey() {
            string purchased=string.Empty;
            try {
                using(var shop=new Api(null)) {
                    var login=TrialDialogs.Login(this,shop); if(login==null) return;
                    shop.Token=Data.Text(login,"token"); shop.ShopMode=true;
                    var shopAccount=await shop.Call("/api/desktop/account","GET",null);
                    using(var window=new RechargeWindow(shop,shopAccount,root,()=>Task.FromResult(0),string.Empty,string.Empty,reply=>{ purchased=Data.Text(reply,"key"); return Task.FromResult(0); },true)) window.ShowDialog(this);
                }
            } catch(Exception error) when(error is ApiException||error is HttpRequestException||error is InvalidOperationException) { ShowError(error.Message); return; }
            if(!Data.IsLicenseKey(purchased)) return;
            TrialDialogs.ShowPurchasedKey(this,purchased); await Activate(purchased);
        }
    }
}
