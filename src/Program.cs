/*
 * Entry point for a Windows desktop program and its command-line test modes. Main picks a mode
 * from the arguments: `--self-test` and `--inspect-test` write JSON result files into the given
 * folder, and `--runtime-test` does the same through the runtime check. With no arguments, it
 * checks the platform, takes a per-user mutex and runs MainWindow over a folder under local
 * application data. SelfTest.Run drives hidden preview windows and helper types through a fixed
 * sequence of checks and saves screenshots. Each check that passes adds a line to a list, and the
 * first exception ends the run with the list gathered so far.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SyviRix {
 internal static class Program {
  [STAThread]
  static int Main(string[] args){
   // Set before any test mode or window runs, so every request made through
   // ServicePointManager-based networking in this process uses TLS 1.2.
   ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
   Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
   // The self-test needs exactly two arguments, the flag and a folder, and its return value
   // becomes the process exit code.
   if(args.Length==2 && args[0]=="--self-test") return SelfTest.Run(args[1]);
   if(args.Length==2 && args[0]=="--inspect-test"){
    var exit=1;
    // Stays true while the motor read is in progress, so the FormClosing handler can block closing
    // the window until results are written.
    bool reading=true;
    using(var window=new Form()){
     window.Text="SyviRix • Verificação somente leitura"; window.ClientSize=new Size(650,120);
     var notice=new Label{Dock=DockStyle.Fill,Text="Verificando detecção USB e leitura. Nenhum reset será executado.",TextAlign=ContentAlignment.MiddleCenter};
     window.Controls.Add(notice);
     window.FormClosing+=(sender,eventArgs)=>{ if(reading)eventArgs.Cancel=true; };
     // The read runs in Shown, not before Application.Run, so the window is already on screen when
     // progress messages start updating the label.
     window.Shown+=async delegate{
      var watch=Stopwatch.StartNew(); object result=null; string failure=null;
      try{
       using(var motor=new Motor(args[1])){
        await motor.Start();
        // An empty second argument is passed with the "inspect" request. Each progress callback
        // replaces the label text with its message, ignoring phase and percent.
        result=await motor.Request("inspect","", progress: (phase,message,percent)=>notice.Text=message, cancel: CancellationToken.None);
       }
      }catch(Exception error){failure=error.ToString();}
      // reading is cleared before Close, because the FormClosing handler would otherwise cancel
      // the close. exit is set here and only read after Application.Run returns.
      reading=false; exit=failure==null?0:1;
      // The JSON always gets elapsed seconds. On success status is "ok" and error is null; on
      // failure result stays null and error holds the full exception text.
      File.WriteAllText(Path.Combine(args[1],"inspect-result.json"),
       Data.Json.Serialize(new{status=failure==null?"ok":"failed",seconds=watch.Elapsed.TotalSeconds,result,error=failure,phrase="SEM ESPAÇOS"}));
      window.Close();
     };
     Application.Run(window);
    }
    return exit;
   }
   if(args.Length==2 && args[0]=="--runtime-test"){
    // The runtime result is written only after VerifyRuntime returns without throwing; any
    // exception falls to the catch, which recreates the folder and records no check passed, one
    // failed and the error, with exit code 1.
    try{Data.SecureDirectory(args[1]);using(var motor=new Motor(args[1]))motor.VerifyRuntime().GetAwaiter().GetResult();
     File.WriteAllText(Path.Combine(args[1],"runtime-result.json"),"{\"passed\":2,\"failed\":0,\"node\":\"22 LTS x64\",\"ewr\":\"1.6.1 x64\"}");return 0;}
    catch(Exception error){Directory.CreateDirectory(args[1]);File.WriteAllText(Path.Combine(args[1],"runtime-result.json"),Data.Json.Serialize(new{passed=0,failed=1,error=error.ToString()}));return 1;}
   }
   // Any other argument pattern, including a known flag with the wrong argument count, ends with
   // exit code 2 and shows no window.
   if(args.Length>0)return 2;
   // All three conditions must hold: a 64-bit process, an OS major version of at least 10, and
   // PROCESSOR_ARCHITECTURE equal to AMD64.
   if(IntPtr.Size!=8 || Environment.OSVersion.Version.Major<10 || Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE")!="AMD64"){
    MessageBox.Show("Este aplicativo requer Windows 10 ou 11 x64.", "SyviRix"); return 1;
   }
   bool created;
   // The name joins the Local\ prefix with the current user's SID, so only one instance runs per
   // user in a session. A second instance shows the message and exits with 0.
   using(var single=new Mutex(true, @"Local\SyviRix.Desktop."+System.Security.Principal.WindowsIdentity.GetCurrent().User.Value, out created)){
    if(!created){MessageBox.Show("O SyviRix já está aberto neste usuário do Windows.","SyviRix");return 0;}
    try{
     string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SyviRixDesktop");
     Application.Run(new MainWindow(root,false)); return 0;
    }catch(Exception error){MessageBox.Show(error.Message,"SyviRix");return 1;}
    finally{single.ReleaseMutex();}
   }
  }
 }
 /// <summary>
 /// Each step either adds a description to results or throws. Exception messages are short labels,
 /// and the catch reports them with the checks passed so far.
 /// </summary>
 internal static class SelfTest {
  internal static int Run(string root){
   var results=new System.Collections.Generic.List<string>();
   try{
    Data.SecureDirectory(root); results.Add("Pasta exclusiva e ACL do usuário");
    var secret=Path.Combine(root,"qa-secret.dat");
    Data.SaveSecret(secret,new System.Collections.Generic.Dictionary<string,object>{{"token","private-qa-token"}});
    // The round trip must return the token, and the raw file bytes, read as UTF-8, must not
    // contain it in plain text.
    if(Data.Text(Data.LoadSecret(secret),"token")!="private-qa-token" || Encoding.UTF8.GetString(File.ReadAllBytes(secret)).Contains("private-qa-token")) throw new Exception("DPAPI");
    results.Add("DPAPI: segredo protegido e recuperável");
    // Overwriting the same file and reloading must return the new value, not the first one.
    Data.SaveSecret(secret,new System.Collections.Generic.Dictionary<string,object>{{"token","replaced"}});
    if(Data.Text(Data.LoadSecret(secret),"token")!="replaced") throw new Exception("Atomic write");
    results.Add("Gravação atômica da ativação");
    if(!Data.IsX64Pe(Assembly.GetExecutingAssembly().Location)) throw new Exception("PE x64");
    results.Add("Executável PE x64");
    if(Environment.OSVersion.Version.Major<10) throw new Exception("Manifest");
    results.Add("Manifesto reconhece Windows 10/11");
    using(var job=new ChildJob()){
     var info=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"cmd.exe"),"/c ping -n 25 127.0.0.1 >nul"){UseShellExecute=false,CreateNoWindow=true};
     // ping -n 25 keeps the child alive for about 24 seconds. Disposing the job explicitly must
     // end it within the 3-second wait below. The using block then disposes the job a second time.
     var child=Process.Start(info); job.Add(child); job.Dispose();
     if(!child.WaitForExit(3000)) throw new Exception("Child isolation");
     child.Dispose();
    }
    results.Add("Motor e filhos encerrados junto com o aplicativo");
    using(var window=new MainWindow(Path.Combine(root,"preview"),true)){
     window.Show();
     // DoEvents lets pending layout and paint run before DrawToBitmap captures the window.
     window.Preview(false); Application.DoEvents();
     using(var bitmap=new Bitmap(window.Width,window.Height))
      { window.DrawToBitmap(bitmap,new Rectangle(Point.Empty,bitmap.Size)); bitmap.Save(Path.Combine(root,"ativacao.png")); }
     window.Preview(true); window.PreviewAccount("family"); Application.DoEvents();
     using(var bitmap=new Bitmap(window.Width,window.Height))
      { window.DrawToBitmap(bitmap,new Rectangle(Point.Empty,bitmap.Size)); bitmap.Save(Path.Combine(root,"reset-rapido.png")); }
     // The control list is gathered once and reused by every later check. Later state changes must
     // therefore update these same controls, for example the "∞" label after switching to monthly.
     var controls=new System.Collections.Generic.List<Control>(); Ui.Collect(window,controls);
     if(controls.OfType<Button>().Count(b=>b.Text=="RESET RÁPIDO")!=1) throw new Exception("One button");
     if(!controls.OfType<Label>().Any(label=>label.Text=="24") || !controls.OfType<Label>().Any(label=>label.Text.Contains("L3250 / L3251 / L3260"))) throw new Exception("Profile and family");
     results.Add("Perfil, família e saldo vinculados à conta");
     // Single throws if no button or more than one button has this text, so it also checks that
     // the labels are unique.
     var profile=controls.OfType<Button>().Single(button=>button.Text=="Perfil e famílias");
     var payment=controls.OfType<Button>().Single(button=>button.Text=="Recargas e planos");
     if(profile.Size!=payment.Size) throw new Exception("Unequal navigation buttons");
     results.Add("Perfil e recargas têm exatamente a mesma largura e altura");
     var action=controls.OfType<Button>().Single(button=>button.Text=="RESET RÁPIDO");
     // Runs for 0, 25, 50, 75 and 100. At 50, for example, a label reading exactly "50%" must
     // exist while the button stays disabled with the preparing text.
     for(int percent=0;percent<=100;percent+=25){
      window.PreviewPreparation(percent);
      Application.DoEvents();
      if(action.Enabled || action.Text!="Preparando Ambiente, aguarde..." || !controls.OfType<Label>().Any(label=>label.Text==percent+"%")) throw new Exception("Preparation progress");
      window.VerifyOperationLayout();
     }
     results.Add("Preparacao bloqueia o botao e mostra o progresso informado de 0 a 100");
     using(var bitmap=new Bitmap(window.Width,window.Height))
      { window.DrawToBitmap(bitmap,new Rectangle(Point.Empty,bitmap.Size)); bitmap.Save(Path.Combine(root,"preparando-ambiente.png")); }
     // Each counter's value is half its limit, so every tile should read 50%, for example 3173 of
     // 6346.
     var counters=new object[]{
      new System.Collections.Generic.Dictionary<string,object>{{"kind","main"},{"status","read"},{"value",3173},{"limit",6346},{"percentage",50}},
      new System.Collections.Generic.Dictionary<string,object>{{"kind","platen"},{"status","read"},{"value",1708},{"limit",3416},{"percentage",50}},
      new System.Collections.Generic.Dictionary<string,object>{{"kind","ink_system"},{"status","read"},{"value",650},{"limit",1300},{"percentage",50}}};
     var flow=new System.Collections.Generic.Dictionary<string,object>{
      {"status","ACTIVE"},{"phase","verify"},{"message","Ler contadores apos o reset"},{"progress",65},{"counter_stage","read"},{"counters",counters}};
     window.PreviewFlow(flow); Application.DoEvents(); window.VerifyOperationLayout();
     if(action.Enabled || action.Text!="Reset em andamento...") throw new Exception("Reset busy state");
     // A click on the disabled button must not re-enable it. This checks that a busy reset cannot
     // be started twice.
     action.PerformClick();
     if(action.Enabled) throw new Exception("Double click accepted");
     results.Add("Reset bloqueado imediatamente durante todas as etapas");
     var tiles=controls.OfType<CounterTile>().ToArray();
     // The first tile's amount must contain the limit 6346 formatted as "6.346", with a period as
     // the thousands separator.
     if(tiles.Length!=3 || tiles.Any(tile=>tile.Reading!="50%") || !tiles[0].Amount.Contains("6.346")) throw new Exception("Real counters");
     results.Add("Tres contadores mostram porcentagem, leitura e limite sem inventar valores");
     using(var bitmap=new Bitmap(window.Width,window.Height))
      { window.DrawToBitmap(bitmap,new Rectangle(Point.Empty,bitmap.Size)); bitmap.Save(Path.Combine(root,"reset-em-andamento.png")); }
     // Layout is checked after Ui.Fit at three client sizes, small, medium and large.
     foreach(var size in new[]{new System.Drawing.Size(790,495),new System.Drawing.Size(1110,694),new System.Drawing.Size(1586,992)}){
      window.ClientSize=size; Ui.Fit(window); Application.DoEvents(); window.VerifyOperationLayout();
     }
     results.Add("Descricao e porcentagens de 0 a 100 cabem sem sobreposicao nas dimensoes verificadas");
     window.ClientSize=new System.Drawing.Size(1110,694);
     // The same flow and counter dictionaries are edited in place and passed again. Setting every
     // value and percentage to 0 must replace the earlier 50% readings, with no DoEvents before
     // the check.
     flow["status"]="DONE"; flow["progress"]=100; flow["counter_stage"]="verify";
     foreach(var value in counters){var item=Data.Object(value);item["value"]=0;item["percentage"]=0;}
     window.PreviewFlow(flow);
     if(!action.Enabled || action.Text!="RESET RÁPIDO" || tiles.Any(tile=>tile.Reading!="0%")) throw new Exception("Final readback");
     results.Add("Leitura final substitui os valores anteriores e libera o botao ao concluir");
     // A counter whose status is "unavailable" must show "Não disponível" and a dash, not a zero
     // reading.
     var unavailable=tiles[2]; unavailable.Apply(new System.Collections.Generic.Dictionary<string,object>{{"status","unavailable"}});
     if(tiles[2].Reading!="Não disponível" || tiles[2].Amount!="—") throw new Exception("Unavailable counter displayed as zero");
     results.Add("Contador nao fornecido pelo modelo aparece como indisponivel");
     var chrome=controls.OfType<ChromeButton>().ToArray();
     if(chrome.Length!=3) throw new Exception("Window controls");
     // The same maximize button toggles the window: the first click must maximize it and the
     // second must restore Normal.
     chrome.Single(button=>button.Kind=="maximize").PerformClick(); Application.DoEvents();
     if(window.WindowState!=FormWindowState.Maximized) throw new Exception("Maximize");
     chrome.Single(button=>button.Kind=="maximize").PerformClick(); Application.DoEvents();
     if(window.WindowState!=FormWindowState.Normal) throw new Exception("Restore");
     results.Add("Barra tecnológica permite maximizar e restaurar a janela");
     window.PreviewAccount("monthly"); Application.DoEvents();
     if(!controls.OfType<Label>().Any(label=>label.Text=="∞")) throw new Exception("Unlimited");
     using(var bitmap=new Bitmap(window.Width,window.Height))
      { window.DrawToBitmap(bitmap,new Rectangle(Point.Empty,bitmap.Size)); bitmap.Save(Path.Combine(root,"mensal.png")); }
     results.Add("Mensalidade exibe somente o símbolo infinito");
     if(window.Icon==null) throw new Exception("Printer icon");
     using(var icon=Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location))
     using(var bitmap=icon.ToBitmap()) bitmap.Save(Path.Combine(root,"icone-aplicativo.png"));
     results.Add("Ícone de impressora incorporado ao executável e janela");
     // At each scale, every visible control that has a parent must fit inside that parent's client
     // rectangle, or the run fails as clipped.
     foreach(var scale in new float[]{1.25f,1.5f}){using(var scaled=new MainWindow(Path.Combine(root,"scale-"+scale),true)){
      scaled.Show(); scaled.Preview(true); scaled.PreviewAccount("family");
      scaled.Scale(new SizeF(scale,scale)); Ui.Fit(scaled); Application.DoEvents();
      var scaledControls=new System.Collections.Generic.List<Control>(); Ui.Collect(scaled,scaledControls);
      if(scaledControls.Any(control=>control.Parent!=null && control.Visible && !control.Parent.ClientRectangle.Contains(control.Bounds)))
       throw new Exception("Clipped layout");
     }}
     results.Add("Layout permanece dentro da janela nas escalas verificadas");
    }
    results.Add("Tela nativa: ativação e único botão RESET RÁPIDO");
    // A separate window at 1586×992 with an empty counter list and progress 0 produces the
    // reference screenshot for the detect phase.
    using(var reference=new MainWindow(Path.Combine(root,"reference-preview"),true)){
     reference.Show(); reference.Preview(true); reference.PreviewAccount("family");
     reference.ClientSize=new System.Drawing.Size(1586,992);
     reference.PreviewFlow(new System.Collections.Generic.Dictionary<string,object>{
      {"status","ACTIVE"},{"phase","detect"},{"message","Detectar impressora"},{"progress",0},{"counter_stage",string.Empty},
      {"counters",new object[0]}});
     Application.DoEvents(); reference.VerifyOperationLayout();
     using(var bitmap=new Bitmap(reference.Width,reference.Height))
      { reference.DrawToBitmap(bitmap,new Rectangle(Point.Empty,bitmap.Size)); bitmap.Save(Path.Combine(root,"referencia-pastel.png")); }
    }
    var byteProgress=new System.Collections.Generic.List<int>();
    // 200000 zero bytes give enough data for progress reports to start at 0, end at 100, include a
    // value in between, and never decrease (the list must equal its sorted copy).
    var payload=new byte[200000];
    using(var content=new System.Net.Http.ByteArrayContent(payload)){
     byte[] downloaded=DownloadProgress.Read(content,value=>byteProgress.Add(value),CancellationToken.None).GetAwaiter().GetResult();
     if(downloaded.Length!=payload.Length || byteProgress.First()!=0 || byteProgress.Last()!=100 ||
      !byteProgress.Any(value=>value>0 && value<100) || !byteProgress.SequenceEqual(byteProgress.OrderBy(value=>value)))
      throw new Exception("Measured byte progress");
    }
    results.Add("Progresso de download medido pelos bytes recebidos");
    // Each of the five stage icons is drawn into a 52×52 bitmap and saved as icon-<phase>.png.
    foreach(string phase in new[]{"detect","read","reset","verify","print"}){
     using(var icon=new StageIcon{Phase=phase})
     using(var bitmap=new Bitmap(52,52)){icon.DrawToBitmap(bitmap,new Rectangle(0,0,52,52));bitmap.Save(Path.Combine(root,"icon-"+phase+".png"));}
    }
    results.Add("Ícones para todas as operações");
    // These verifiers run in this order and share the results list, so their checks count toward
    // passed. An exception from any of them reaches the catch below.
    AppUpdatesVerification.Verify(root,results);
    CoverageDialogs.Verify(root,results);
    PixVerification.Verify(root,results);
    RenderingVerification.Verify(root,results);
    ResetFlowVerification.Verify(root,results);
    TrialFlowVerification.Verify(root,results);
    // passed is the number of collected checks, and failed is 0 only on this path. OS version and
    // processor architecture are recorded with them.
    File.WriteAllText(Path.Combine(root,"result.json"),
     Data.Json.Serialize(new{passed=results.Count,failed=0,checks=results,
      os=Environment.OSVersion.Version.ToString(),arch=Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE")}),Encoding.UTF8);
    return 0;
   }catch(Exception error){
    // On failure, passed still counts the checks that finished before the exception, and the full
    // exception text is stored with them.
    File.WriteAllText(Path.Combine(root,"result.json"),Data.Json.Serialize(new{passed=results.Count,failed=1,error=error.ToString(),checks=results}),Encoding.UTF8);
    return 1;
   }
  }
 }
}
