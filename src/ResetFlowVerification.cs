using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace SyviRix
{
    /// <summary>
    /// Self-test of the pending-reset record and the reset flow, run against a fake HTTP handler so
    /// no real service is contacted. Each block throws on the first broken rule and adds a line to
    /// checks only when its rules hold.
    /// </summary>
    internal static class ResetFlowVerification
    {
        private static HttpResponseMessage Json(object value, int code = 200)
        {
            return new HttpResponseMessage((HttpStatusCode)code)
            {
                Content = new StringContent(Data.Json.Serialize(value), Encoding.UTF8, "application/json")
            };
        }
        private static Dictionary<string, object> Flow(string id, string status)
        {
            return new Dictionary<string, object>
            {
                {"id", id}, {"status", status}, {"phase", status == "DONE" ? "print" : "reset"}, {"progress", status == "DONE" ? 100 : 35}
            };
        }
        /// <summary>
        /// Pumps the Windows Forms message loop while polling, so an awaited continuation that
        /// needs the UI thread can still run. Blocking with GetResult alone could deadlock on that
        /// thread. A call that takes longer than 5000 ms fails the check.
        /// </summary>
        private static T Await<T>(Task<T> task)
        {
            var watch = Stopwatch.StartNew();
            while (!task.IsCompleted)
            {
                if (watch.ElapsedMilliseconds > 5000L) throw new Exception("Consulta de teste não terminou");
                Application.DoEvents();
                Thread.Sleep(5);
            }
            return task.GetAwaiter().GetResult();
        }
        internal static void Verify(string root, List<string> checks)
        {
            // All records go under a flow-qa subfolder, so the real activation and pending files
            // in root are left alone.
            root = Path.Combine(root, "flow-qa");
            Data.SecureDirectory(root);
            FlowRequests.Save(root, "activation-qa-owner", "resetflow_12345678-1234-1234-1234-123456789abc");
            // The saved id must come back only for the activation that saved it. The raw file
            // bytes must not contain the id in plain text, so the record is stored encrypted.
            if (FlowRequests.Load(root, "activation-qa-owner") != "resetflow_12345678-1234-1234-1234-123456789abc" || FlowRequests.Load(root, "other-activation") != string.Empty || Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(root, "pending-reset.dat"))).Contains("resetflow_12345678-1234-1234-1234-123456789abc")) throw new Exception("Registro de reset sem proteção ou outra ativação");
            // A DONE result seen under another activation must not clear this activation's record.
            FlowRequests.Observed(root, "other-activation", Flow("resetflow_12345678-1234-1234-1234-123456789abc", "DONE"));
            if (FlowRequests.Load(root, "activation-qa-owner") != "resetflow_12345678-1234-1234-1234-123456789abc") throw new Exception("Outra ativação apagou o registro");
            checks.Add("Reset pendente protegido com DPAPI e vinculado à mesma ativação");

            var done = new Endpoint
            {
                Reply = request => Task.FromResult(Json(new { flow = Flow("resetflow_12345678-1234-1234-1234-123456789abc", "DONE") }))
            };
            using (var api = new Api(done))
            {
                var result = Await(FlowRequests.Begin(api, root, "activation-qa-owner"));
                // With a stored id, Begin must ask about that exact id with a single GET and never
                // send a new POST. A reply lost after completion therefore recovers the result
                // instead of resetting twice.
                if (Data.Text(result, "status") != "DONE" || done.Requests.Count != 1 || done.Requests[0] != "GET /api/desktop/reset?id=resetflow_12345678-1234-1234-1234-123456789abc") throw new Exception("Reset concluído repetido após perda de resposta");
                // A finished result for a different sequence id must leave the stored id in place.
                // Only a result whose id matches releases it, as the next step checks.
                FlowRequests.Observed(root, "activation-qa-owner", Flow("resetflow_abcdef12-1234-1234-1234-123456789abc", "DONE"));
                if (FlowRequests.Load(root, "activation-qa-owner") != "resetflow_12345678-1234-1234-1234-123456789abc") throw new Exception("Outra sequência apagou o registro");
                FlowRequests.Observed(root, "activation-qa-owner", result);
                if (FlowRequests.Load(root, "activation-qa-owner") != string.Empty) throw new Exception("Resultado confirmado não liberou o registro");
            }
            checks.Add("Resposta final perdida recupera a mesma sequência com GET, sem iniciar outro reset");

            // Restores the record that the previous block released, so the later blocks start from
            // a known stored id.
            FlowRequests.Save(root, "activation-qa-owner", "resetflow_12345678-1234-1234-1234-123456789abc");
            var pending = new Endpoint
            {
                Reply = request => Task.FromResult(Json(new { flow = Flow("resetflow_12345678-1234-1234-1234-123456789abc", "UNCONFIRMED") }))
            };
            using (var api = new Api(pending))
            {
                var result = Await(FlowRequests.Begin(api, root, "activation-qa-owner"));
                FlowRequests.Observed(root, "activation-qa-owner", result);
                // An UNCONFIRMED status keeps the record even after Observed, and no POST may be
                // sent, so an uncertain reset is never retried on its own.
                if (pending.Requests.Any(value => value.StartsWith("POST")) || FlowRequests.Load(root, "activation-qa-owner") != "resetflow_12345678-1234-1234-1234-123456789abc") throw new Exception("Reset incerto repetido ou descartado");
            }
            checks.Add("Reset sem confirmação permanece salvo e nunca é repetido automaticamente");

            // Both access errors and a server error must surface as ApiException with the same
            // code. The one GET is the only request made, and the record must stay intact.
            foreach (var code in new[] {401, 403, 500})
            {
                var failure = new Endpoint
                {
                    Reply = request => Task.FromResult(Json(new { error = "Teste de bloqueio" }, code))
                };
                using (var api = new Api(failure))
                {
                    try
                    {
                        Await(FlowRequests.Begin(api, root, "activation-qa-owner"));
                        throw new Exception("Erro do servidor ignorado");
                    }
                    catch (ApiException error) { if (error.Code != code) throw; }
                    if (failure.Requests.Count != 1 || failure.Requests.Any(value => value.StartsWith("POST")) || FlowRequests.Load(root, "activation-qa-owner") != "resetflow_12345678-1234-1234-1234-123456789abc") throw new Exception("Falha de acesso apagou ou repetiu o reset");
                }
            }
            checks.Add("Chave inválida, revogada e erro do servidor preservam a sequência e não enviam novo reset");

            var interrupted = new Endpoint();
            string posted = string.Empty;
            // A GET by id returns 404 and a GET without a query returns null data, which pushes
            // Begin down to the POST path. The POST handler then drops the reply to imitate a lost
            // response.
            interrupted.Reply = async request =>
            {
                if (request.Method == HttpMethod.Get) return request.RequestUri.Query.Length > 0 ? Json(new { error = "Não encontrado" }, 404) : Json(new { flow = (object)null });
                posted = Data.Text(Data.Object(Data.Json.DeserializeObject(await request.Content.ReadAsStringAsync())), "id");
                // Runs while the POST is in flight. The id must already be on disk at this point,
                // so a crash or lost reply can be resumed.
                if (posted != FlowRequests.Load(root, "activation-qa-owner")) throw new Exception("Identificação não foi salva antes de enviar");
                throw new HttpRequestException("Teste: resposta perdida antes da confirmação");
            };
            using (var api = new Api(interrupted))
            {
                try
                {
                    Await(FlowRequests.Begin(api, root, "activation-qa-owner"));
                    throw new Exception("Resposta perdida ignorada");
                }
                catch (System.Net.Http.HttpRequestException) { }
                // The POSTed id must be the one already saved, and the record must survive the
                // failure. Exactly one POST is allowed.
                if (posted != "resetflow_12345678-1234-1234-1234-123456789abc" || FlowRequests.Load(root, "activation-qa-owner") != posted || interrupted.Requests.Count(value => value.StartsWith("POST")) != 1) throw new Exception("Tentativa mudou a identificação salva");
            }
            checks.Add("Interrupção antes da confirmação mantém a mesma identificação salva antes do POST");

            // A lookup by the old id gives 404 while the server reports an ACTIVE sequence with a
            // new id. Begin must adopt and save that new id without posting.
            var resume = new Endpoint
            {
                Reply = request => Task.FromResult(request.RequestUri.Query.Length > 0 ? Json(new { error = "Não encontrado" }, 404) : Json(new { flow = Flow("resetflow_abcdef12-1234-1234-1234-123456789abc", "ACTIVE") }))
            };
            using (var api = new Api(resume))
            {
                var result = Await(FlowRequests.Begin(api, root, "activation-qa-owner"));
                if (Data.Text(result, "id") != "resetflow_abcdef12-1234-1234-1234-123456789abc" || FlowRequests.Load(root, "activation-qa-owner") != "resetflow_abcdef12-1234-1234-1234-123456789abc" || resume.Requests.Any(value => value.StartsWith("POST"))) throw new Exception("Sequência ativa não foi retomada");
            }
            checks.Add("Sequência já ativa no servidor é retomada sem criar outra tarefa");

            // A reply without the expected object must raise InvalidOperationException. The saved
            // id stays and no POST follows.
            var invalidResume = new Endpoint
            {
                Reply = request => Task.FromResult(Json(new { value = true }))
            };
            using (var api = new Api(invalidResume))
            {
                try
                {
                    Await(FlowRequests.Begin(api, root, "activation-qa-owner"));
                    throw new Exception("Resposta incompleta aceita");
                }
                catch (InvalidOperationException) { }
                if (FlowRequests.Load(root, "activation-qa-owner") != "resetflow_abcdef12-1234-1234-1234-123456789abc" || invalidResume.Requests.Any(value => value.StartsWith("POST"))) throw new Exception("Resposta inválida apagou ou repetiu o reset");
            }
            checks.Add("Resposta incompleta mantém o registro de reset e impede nova execução");

            foreach (var code in new[] {401, 403})
            {
                using (var form = new MainWindow(Path.Combine(root, "access-" + code), true))
                {
                    form.Show();
                    form.Preview(true);
                    form.PreviewAccount("family");
                    // The activation is set by reflection so that HandleAccessFailure sees a
                    // current activation without any network call.
                    typeof(MainWindow).GetField("activation", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, new Dictionary<string, object> { {"activation_id", "activation-qa-owner"} });
                    var handler = typeof(MainWindow).GetMethod("HandleAccessFailure", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (!(bool)handler.Invoke(form, new object[] {new ApiException("Chave sem acesso", code, string.Empty)})) throw new Exception("Bloqueio de acesso não aplicado");
                    // Calls SetBusy(false, false) after the lock to prove that ending a busy state
                    // does not re-enable the locked buttons.
                    typeof(MainWindow).GetMethod("SetBusy", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] {false, false});
                    var controls = new List<Control>();
                    Ui.Collect(form, controls);
                    // Reset, purchases and history must stay disabled, while Suporte stays
                    // enabled.
                    if (controls.OfType<TechButton>().Any(button => new[] {"RESET RÁPIDO", "Recargas e planos", "Histórico"}.Contains(button.Text) && button.Enabled) || !controls.OfType<TechButton>().Single(button => button.Text == "Suporte").Enabled) throw new Exception("Botões operacionais habilitados após revogação");
                    var badge = controls.OfType<ConnectionBadge>().Single();
                    if (badge.Connected || badge.Caption != "Acesso bloqueado") throw new Exception("Acesso revogado mostra conexão segura");
                    form.Close();
                }
            }
            checks.Add("Perda de acesso desabilita reset, compras e histórico mesmo após finalizar a espera; suporte continua disponível");

            using (var form = new MainWindow(Path.Combine(root, "account-switch"), true))
            {
                form.Show();
                form.Preview(true);
                form.PreviewAccount("family");
                string accountRoot = Path.Combine(root, "account-switch");
                var value = new Dictionary<string, object> { {"activation_id", "activation-qa-owner"} };
                typeof(MainWindow).GetField("activation", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, value);
                Data.SaveSecret(Path.Combine(accountRoot, "activation.dat"), value);
                // A result file still waiting to be sent must block the account change.
                string report = Path.Combine(accountRoot, "motor-2.12.3", "pending-report.json");
                Data.Write(report, Encoding.UTF8.GetBytes("{\"outcome\":{\"status\":\"COMPLETED\"}}"));
                var changeKey = typeof(MainWindow).GetMethod("ChangeKey", BindingFlags.Instance | BindingFlags.NonPublic);
                // The first ChangeKey happens while a report is pending. The activation must stay
                // on disk and in memory, and the report must not be deleted.
                changeKey.Invoke(form, new object[0]);
                if (!File.Exists(report) || Data.Text(Data.LoadSecret(Path.Combine(accountRoot, "activation.dat")), "activation_id") != "activation-qa-owner" || typeof(MainWindow).GetField("activation", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form) == null) throw new Exception("Troca de conta apagou resultado aguardando envio");
                File.Delete(report);
                // Once the report is gone, the same call must remove activation.dat and clear the
                // in-memory activation.
                changeKey.Invoke(form, new object[0]);
                if (File.Exists(Path.Combine(accountRoot, "activation.dat")) || typeof(MainWindow).GetField("activation", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form) != null) throw new Exception("Troca autorizada de chave não liberada após envio");
                form.Close();
            }
            checks.Add("Troca de conta preserva a ativação e o resultado pendente e só é liberada após o envio");
        }
        private sealed class Endpoint : HttpMessageHandler
        {
            internal Func<HttpRequestMessage, Task<HttpResponseMessage>> Reply;
            internal readonly List<string> Requests = new List<string>();
            /// <summary>
            /// Records every request before validating it, so the checks can count attempts even
            /// when the host test throws.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Requests.Add(request.Method + " " + request.RequestUri.PathAndQuery);
                // Any request outside the fixed https test host fails, so a misbuilt address
                // cannot reach a real service.
                if (request.RequestUri.Host != "service.example" || request.RequestUri.Scheme != "https") throw new Exception("Destino do teste inválido");
                return Reply(request);
            }
        }
    }
}
