/*
 * Runs a QA pass over the PIX recharge window by driving real RechargeWindow instances against a
 * scripted in-memory HTTP handler, then adds Portuguese check descriptions to the caller's list.
 * The handler records each payment POST and holds its reply on a TaskCompletionSource, so the test
 * can inspect UI and disk state while a request is still in flight before it releases a response.
 * Until pumps the Windows message loop until a condition holds, which lets the window's
 * asynchronous work advance between steps. Each scenario gets its own secured subdirectory under a
 * fresh unique folder, and any failed expectation throws, which stops the remaining scenarios.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SyviRix {
    internal static class PixVerification {
        /// <summary>
        /// Fake transport passed to Api. GET always answers that the payment is not cancellable.
        /// DELETE must carry a JSON body with cancel set to true, is counted, and then waits on
        /// CancelResponse. A POST to /api/desktop/payments has its body recorded and waits for a
        /// test-supplied reply. Any other request throws.
        /// </summary>
        private sealed class Endpoint : HttpMessageHandler {
            internal readonly List<Dictionary<string, object>> Requests = new List<Dictionary<string, object>>();
            internal readonly TaskCompletionSource<HttpResponseMessage> Response = new TaskCompletionSource<HttpResponseMessage>();
            internal readonly TaskCompletionSource<HttpResponseMessage> NextResponse = new TaskCompletionSource<HttpResponseMessage>();
            internal readonly TaskCompletionSource<HttpResponseMessage> CancelResponse = new TaskCompletionSource<HttpResponseMessage>();
            /// <summary>
            /// Incremented without locking and read by polling inside Until, so tests wait on it
            /// rather than reading it once.
            /// </summary>
            internal int CancelRequests;

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) {
                if (request.Method.Equals(HttpMethod.Get)) return Json(new { cancellable = false });
                if (request.Method.Equals(new HttpMethod("DELETE"))) {
                    var cancel = Data.Object(Data.Json.DeserializeObject(await request.Content.ReadAsStringAsync()));
                    // A DELETE without an explicit cancel flag fails the request, so any
                    // cancellation the window sends must be deliberate.
                    if (!cancel.ContainsKey("cancel") || ((bool)cancel["cancel"]) == false) throw new Exception("Implicit cancellation");
                    CancelRequests++;
                    return await CancelResponse.Task;
                }
                if (!request.Method.Equals(HttpMethod.Post) || request.RequestUri.AbsolutePath != "/api/desktop/payments") throw new Exception("Unexpected test destination");
                Requests.Add(Data.Object(Data.Json.DeserializeObject(await request.Content.ReadAsStringAsync())));
                // The first POST waits on Response; the second and any later POSTs share
                // NextResponse, so each scenario releases replies in order.
                var completion = Requests.Count == 1 ? Response : NextResponse;
                return await completion.Task;
            }
        }
        /// <summary>
        /// Builds a JSON reply with the given status code and adds the X-SyviRix-Checkout-State
        /// header only when state is non-empty; for example, Json(x, 502, "FAILED") marks the
        /// failure as a confirmed refusal.
        /// </summary>
        private static HttpResponseMessage Json(object value, int code = 200, string state = "") { HttpResponseMessage result = new HttpResponseMessage((HttpStatusCode)code) { Content = new StringContent(Data.Json.Serialize(value), Encoding.UTF8, "application/json") }; if (state.Length > 0) result.Headers.Add("X-SyviRix-Checkout-State", state); return result; }

        /// <summary>
        /// Polls every 5 ms and calls Application.DoEvents so continuations posted to the UI thread
        /// can run. It throws once more than 5000 ms have elapsed. The final DoEvents lets handlers
        /// queued by the last state change finish before the caller asserts.
        /// </summary>
        private static void Until(Func<bool> ready) {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            while (!ready()) { if (timer.ElapsedMilliseconds > 5000) throw new Exception("PIX UI did not settle"); Application.DoEvents(); Thread.Sleep(5); }
            Application.DoEvents(); }
        /// <summary>
        /// Called again after state changes, so assertions see the window's current controls rather
        /// than an earlier list.
        /// </summary>
        private static List<Control> Controls(Form window) { var result = new List<Control>(); Ui.Collect(window, result); return result; }

        /// <summary>
        /// The given root receives screenshots and rendering checks, while all scenario data goes
        /// into a new pix-qa-&lt;guid&gt; subfolder beneath it.
        /// </summary>
        internal static void Verify(string root, List<string> checks) {
            var renderingRoot = root;
            root = Path.Combine(root, "pix-qa-" + Guid.NewGuid().ToString("N")); Data.SecureDirectory(root);
            // sRGB channel linearization as used for WCAG relative luminance. For example, 255
            // gives c = 1 and (2.055/1.055... no, (1.055/1.055)^2.4 = 1, while 10 gives c ≈
            // 0.0392, which is at most 0.04045, so the result is c / 12.92 ≈ 0.00303.
            Func<byte, double> channel = value => { var c = value / 255d; return c <= 0.04045d ? c / 12.92d : Math.Pow((c + 0.055d) / 1.055d, 2.4d); };
            Func<Color, double> perceptualLight = color => 0.2126d * channel(color.R) + 0.7152d * channel(color.G) + 0.0722d * channel(color.B);
            // Contrast ratio is (lighter + 0.05) / (darker + 0.05), with the background as
            // numerator here; white on black gives 1.05 / 0.05 = 21. Any text and background pair
            // below the WCAG AA threshold of 4.5 fails.
            foreach (var background in new[] { Ui.Background, Ui.Surface, Ui.Inset })
                foreach (var text in new[] { Ui.Ink, Ui.Muted, Ui.Cyan }) if ((perceptualLight(background) + .05d) / (perceptualLight(text) + .05d) < 4.5d) throw new Exception("Light-mode text contrast");
            // For buttons the text is white, so white is the numerator and each primary gradient
            // end is the denominator.
            foreach (var background in new[] { Ui.PrimaryFirst, Ui.PrimaryLast }) if ((perceptualLight(Color.White) + .05d) / (perceptualLight(background) + .05d) < 4.5d) throw new Exception("Primary button contrast");
            checks.Add("Modo claro mantém contraste legível nos textos e botões");

            // The user id qa-client is the owner key that later PixRequests.Load and Clear calls
            // use.
            var profile = Data.Object(Data.Json.DeserializeObject("{\"user\":{\"id\":\"qa-client\"},\"rules\":{\"creditPriceCents\":100,\"minimumRechargeCredits\":15,\"singleResetPriceCents\":999,\"monthlyPriceCents\":9999},\"offers\":[{\"name\":\"L3250 / L3251 / L3260\",\"code\":\"FAM_L3250\",\"price_cents\":1999}]}"));
            var cases = new[] { "SINGLE_RESET", "FAMILY_PACKAGE", "MONTHLY_UNLIMITED", "GENERAL_PREPAID_CREDIT" };
            // These arrays run parallel to cases: index 3 pairs GENERAL_PREPAID_CREDIT with 1500
            // cents for 15 credits, which matches the minimum recharge of 15 credits times the
            // credit price of 100 cents.
            var prices = new[] { 1099, 1999, 9999, 1500 };
            var credits = new[] { 2, 10, 30, 15 };
            for (int index = 0; index < cases.Length; index++) {
                var kind = cases[index]; var caseDir = Path.Combine(root, "pix-" + kind); Data.SecureDirectory(caseDir);
                // Each case uses a new Endpoint because each TaskCompletionSource can complete
                // only once.
                var endpoint = new Endpoint(); using (var api = new Api(endpoint))
                using (var window = new RechargeWindow(api, profile, caseDir, () => Task.FromResult(true), kind, kind == "FAMILY_PACKAGE" ? "FAM_L3250" : string.Empty, null, false)) {
                    window.Show(); var controls = Controls(window);
                    var pix = controls.OfType<TechButton>().Single(button => button.Name == "GeneratePix");
                    var copy = controls.OfType<TechButton>().Single(button => button.Name == "CopyPix");
                    // The window sends the request for the preselected kind by itself on opening,
                    // so the test waits for it without clicking.
                    Until(() => endpoint.Requests.Count == 1);
                    // While that request is unanswered, both the generate button and the product
                    // selector must be disabled, and a forced click must not send a second POST.
                    if (pix.Enabled || controls.OfType<ComboBox>().Single().Enabled) throw new Exception("Double click during PIX");
                    pix.PerformClick();
                    if (endpoint.Requests.Count != 1) throw new Exception("Duplicate PIX request");
                    var request = endpoint.Requests[0]; Guid requestId;
                    if (Data.Text(request, "kind") != kind || !Guid.TryParse(Data.Text(request, "requestId"), out requestId) || Data.Text(request, "familyCode") != (kind == "FAMILY_PACKAGE" ? "FAM_L3250" : string.Empty)) throw new Exception("Wrong PIX product");
                    var stagingPath = Path.Combine(caseDir, "pending-pix-request.dat");
                    // The staging file must exist before the server answers, and its raw bytes
                    // must not contain the requestId as UTF-8 text.
                    if (!File.Exists(stagingPath) || Encoding.UTF8.GetString(File.ReadAllBytes(stagingPath)).Contains(Data.Text(request, "requestId"))) throw new Exception("Unprotected checkout request");
                    endpoint.Response.SetResult(Json(new { id="payment_qa_" + kind, kind=kind, familyCode=kind=="FAMILY_PACKAGE"?"FAM_L3250":(kind=="MONTHLY_UNLIMITED"?"MONTHLY_UNLIMITED":string.Empty), credits=credits[index], price=prices[index], copyPaste="000201QA-TEST-ONLY", expiresAt=DateTime.UtcNow.AddMinutes(5).ToString("o") }, 201));
                    // After the 201 reply, the staging file must be gone, pending-pix.dat must
                    // exist, and a label must show the backend price formatted by
                    // AccountDialogs.Money rather than a locally computed amount.
                    Until(() => copy.Enabled); if (File.Exists(stagingPath) || !File.Exists(Path.Combine(caseDir, "pending-pix.dat")) || !controls.OfType<Label>().Any(label => label.Text == AccountDialogs.Money(prices[index])) || pix.Enabled) throw new Exception("Server checkout not preserved");
                    if (kind == "FAMILY_PACKAGE") {
                        // Every visible child control must lie fully inside its parent's client
                        // area; this layout check and the screenshot run only for the family case.
                        if (controls.Any(control => control.Parent != null && control.Visible && !control.Parent.ClientRectangle.Contains(control.Bounds))) throw new Exception("Recharge clipped");
                        using (var renderImage = new Bitmap(window.Width, window.Height)) { window.DrawToBitmap(renderImage, new Rectangle(Point.Empty, renderImage.Size)); renderImage.Save(Path.Combine(renderingRoot, "recargas-e-planos.png")); }
                        RenderingVerification.VerifyWindow(window, renderingRoot, "recharge-pix", checks);
                    }
                    window.Close();
                }
            }
            checks.Add("Quatro botões PIX enviam o produto correto e exibem o valor confirmado pelo backend simulado");
            checks.Add("Geração do PIX bloqueia cliques repetidos e salva a cobrança com DPAPI");

            var recoveryDir = Path.Combine(root, "pix-recovery"); Data.SecureDirectory(recoveryDir);
            var lost = new Endpoint();
            Dictionary<string, object> originalRequest;
            using (var api = new Api(lost))
            using (var window = new RechargeWindow(api, profile, recoveryDir, () => Task.FromResult(true), "SINGLE_RESET", string.Empty, null, false)) {
                window.Show(); Until(() => lost.Requests.Count == 1); originalRequest = lost.Requests[0];
                // Faulting the held task makes the awaited send throw HttpRequestException, which
                // simulates a request whose outcome is unknown.
                lost.Response.SetException(new HttpRequestException("QA: response lost"));
                Until(() => Controls(window).OfType<TechButton>().Any(button => button.Text == "Consultar PIX" && button.Enabled));
                // After the lost response the selector is enabled again, and the stored request
                // must not be readable under any other owner.
                if (!Controls(window).OfType<ComboBox>().Single().Enabled || PixRequests.Load(recoveryDir, "other") != null) throw new Exception("Uncertain request changed owner or product");
                // Clear with a request id that does not match must leave qa-client's stored
                // request in place.
                PixRequests.Clear(recoveryDir, "qa-client", "different-request");
                if (PixRequests.Load(recoveryDir, "qa-client") == null) throw new Exception("Unrelated request deleted");
                window.Close();
            }
            var retry = new Endpoint();
            using (var api = new Api(retry))
            using (var window = new RechargeWindow(api, profile, recoveryDir, () => Task.FromResult(true), "FAMILY_PACKAGE", "FAM_L3250", null, false)) {
                window.Show(); Until(() => retry.Requests.Count == 1);
                // Although this window is opened for FAMILY_PACKAGE, it must resend the stored
                // request byte for byte, compared as serialized JSON, so the retry keeps the
                // original requestId and product.
                if (Data.Json.Serialize(retry.Requests[0]) != Data.Json.Serialize(originalRequest)) throw new Exception("Retry changed request identity");
                retry.Response.SetResult(Json(new { id="payment_original", kind="SINGLE_RESET", familyCode=string.Empty, credits=2, price=999, copyPaste="000201QA-TEST-ONLY", expiresAt=DateTime.UtcNow.AddMinutes(5).ToString("o") }, 201));
                Until(() => Controls(window).OfType<TechButton>().Any(button => button.Name == "CopyPix" && button.Enabled));
                // The selected option follows the product the server confirmed, not the one the
                // window was opened with.
                if (Data.Text(window.SelectedOption, "kind") != "SINGLE_RESET") throw new Exception("Recovered PIX mislabeled");
                window.Close();
            }
            checks.Add("Reabrir após perder a resposta recupera o mesmo pedido sem trocar a família ou duplicar PIX");

            // Without the header, a 502 is uncertain and the stored request must survive. With
            // FAILED it is a confirmed refusal and the request must be cleared, which is what the
            // null check compares against refuse.
            foreach (var refuse in new[] { false, true }) {
                var gatewayDir = Path.Combine(root, refuse ? "pix-refused" : "pix-gateway"); Data.SecureDirectory(gatewayDir);
                var endpoint = new Endpoint();
                using (var api = new Api(endpoint))
                using (var window = new RechargeWindow(api, profile, gatewayDir, () => Task.FromResult(true), "SINGLE_RESET", string.Empty, null, false)) {
                    window.Show(); Until(() => endpoint.Requests.Count == 1);
                    endpoint.Response.SetResult(Json(new { error="QA: provider unavailable" }, 502, refuse ? "FAILED" : ""));
                    Until(() => Controls(window).OfType<TechButton>().Any(button => button.Enabled && (button.Text == "Consultar PIX" || button.Text == "Gerar PIX")));
                    if ((PixRequests.Load(gatewayDir, "qa-client") == null) != refuse || !Controls(window).OfType<ComboBox>().Single().Enabled) throw new Exception("Unsafe error recovery");
                    window.Close();
                }
            }
            checks.Add("Falha incerta preserva a compra; recusa confirmada permite uma nova solicitação explícita");

            foreach (var state in new[] { "confirmed", "uncertain", "already-paid" }) {
                var switchDir = Path.Combine(root, "switch-" + state); Data.SecureDirectory(switchDir);
                var endpoint = new Endpoint();
                using (var api = new Api(endpoint))
                using (var window = new RechargeWindow(api, profile, switchDir, () => Task.FromResult(true), "SINGLE_RESET", string.Empty, null, false)) {
                    window.Show(); Until(() => endpoint.Requests.Count == 1);
                    endpoint.Response.SetResult(Json(new { id="original-qa", kind="SINGLE_RESET", familyCode=string.Empty, credits=2, price=999, copyPaste="000201QA-TEST-ONLY", expiresAt=DateTime.UtcNow.AddMinutes(5).ToString("o") }, 201));
                    Until(() => Controls(window).OfType<TechButton>().Single(button => button.Name == "CopyPix").Enabled);
                    var controls = Controls(window); var choice = controls.OfType<ComboBox>().Single(); var generate = controls.OfType<TechButton>().Single(button => button.Name == "GeneratePix");
                    if (!choice.Enabled) throw new Exception("Catalog blocked by pending PIX");
                    // Index 2 is expected to be the monthly plan, since the confirmed branch later
                    // requires a MONTHLY_UNLIMITED replacement.
                    choice.SelectedIndex = 2; Application.DoEvents();
                    // Browsing the catalog only relabels the button; the shown amount stays at the
                    // pending invoice's 999 cents.
                    if (!generate.Enabled || generate.Text != "Cancelar PIX e gerar outro" || !controls.OfType<Label>().Any(label => label.Text == AccountDialogs.Money(999))) throw new Exception("Catalog browsing changed existing invoice");
                    // The first click sends an explicit cancel DELETE, which the Endpoint holds
                    // open. A second click while it is pending must send neither another POST nor
                    // another DELETE.
                    generate.PerformClick(); Until(() => endpoint.CancelRequests == 1);
                    generate.PerformClick(); if (endpoint.Requests.Count != 1 || endpoint.CancelRequests != 1) throw new Exception("New invoice before verified cancellation");
                    if (state == "confirmed") {
                        // A settled cancel lets the window post the replacement, which must carry
                        // the new kind and a requestId different from the first.
                        endpoint.CancelResponse.SetResult(Json(new { settled = true }));
                        Until(() => endpoint.Requests.Count == 2);
                        if (Data.Text(endpoint.Requests[1], "kind") != "MONTHLY_UNLIMITED" || Data.Text(endpoint.Requests[1], "requestId") == Data.Text(endpoint.Requests[0], "requestId")) throw new Exception("Wrong replacement invoice identity");
                        endpoint.NextResponse.SetResult(Json(new { id="replacement-qa", kind="MONTHLY_UNLIMITED", familyCode="MONTHLY_UNLIMITED", credits=30, price=9999, copyPaste="000201QA-TEST-ONLY", expiresAt=DateTime.UtcNow.AddMinutes(5).ToString("o") }, 201));
                        Until(() => generate.Text == "PIX ativo");
                    } else {
                        // uncertain answers 503 and already-paid answers 409 with nonCancellable
                        // set; in both cases no second invoice may be created.
                        endpoint.CancelResponse.SetResult(Json(new { error="QA preserved invoice", nonCancellable=state=="already-paid" }, state=="uncertain"?503:409));
                        Until(() => generate.Enabled);
                        // The secret pending file is read back, and its payment must still be the
                        // original one, original-qa.
                        if (endpoint.Requests.Count != 1 || !File.Exists(Path.Combine(switchDir, "pending-pix.dat")) || Data.Text(Data.Object(Data.LoadSecret(Path.Combine(switchDir, "pending-pix.dat"))["payment"]), "paymentId") != "original-qa") throw new Exception("Unsafe PIX replacement");
                    }
                    window.Close();
                }
            }
            checks.Add("Catálogo permanece disponível durante um PIX; a cobrança original e seu valor não mudam");
            checks.Add("Troca cancela o PIX antes de criar outro; falha incerta e pagamento confirmado impedem nova cobrança");

            var largeQuote = new Dictionary<string, object> { { "kind", "GENERAL_PREPAID_CREDIT" }, { "familyCode", string.Empty }, { "price", 1000000 } };
            var largeQuoteDir = Path.Combine(root, "large-quote"); Data.SecureDirectory(largeQuoteDir);
            // 1,000,000 cents times 100,000 credits gives 100,000,000,000 cents, well above
            // Int32.MaxValue (2,147,483,647), so the quoted amount must come back exact.
            var prepared = PixRequests.Prepare(largeQuoteDir, "qa-client", largeQuote, 100000);
            if (Convert.ToDecimal(prepared["quotedAmountCents"]) != 100000000000m) throw new Exception("Amount overflow");
            using (var api = new Api(new Endpoint()))
            using (var window = new RechargeWindow(api, profile, largeQuoteDir, () => Task.FromResult(true), string.Empty, string.Empty, null, false)) {
                // Applying a pending product with a decimal amount must keep that value as the
                // option's price without truncation.
                window.ApplyPaymentProduct(
                    new Dictionary<string, object> { { "kind", "GENERAL_PREPAID_CREDIT" }, { "familyCode", string.Empty }, { "credits", 100000 }, { "amountCents", 100000000000m } },
                    "PIX pendente • ");
                if (Convert.ToDecimal(window.SelectedOption["price"]) != 100000000000m) throw new Exception("Pending amount overflow");
            }
            checks.Add("Valores de recarga preservam os centavos sem estouro do inteiro de 32 bits");
        }
    }
}
