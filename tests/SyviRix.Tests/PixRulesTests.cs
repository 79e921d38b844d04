using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using D = System.Collections.Generic.Dictionary<string, object>;
using Reply = System.Threading.Tasks.TaskCompletionSource<System.Net.Http.HttpResponseMessage>;

namespace SyviRix.Tests;

/// <summary>PixVerification's rules without window capture.</summary>
public class PixRulesTests {
    /// <summary>Holds replies until the test sets First, Next (later POSTs) or Cancel (DELETE).</summary>
    sealed class Endpoint : HttpMessageHandler {
        /// <summary>
        /// Replies are held until the test resolves them. First answers the first POST and Next
        /// every later one.
        /// </summary>
        public List<D> Posts = new List<D>(); public Reply First = new Reply(), Next = new Reply(), Cancel = new Reply(); public int Cancels;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage q, CancellationToken t) {
            // GET always reports the charge as not cancellable.
            var m = q.Method.Method; if (m == "GET") return Json(new { cancellable = false });
            var body = Parse(await q.Content.ReadAsStringAsync());
            // A DELETE must carry cancel:true; anything else throws, so no cancellation is sent
            // implicitly.
            if (m == "DELETE") { if (!body.ContainsKey("cancel") || !(bool)body["cancel"]) throw new Exception("Implicit cancellation"); Cancels++; return await Cancel.Task; }
            // Any other method or path throws, which fails the request.
            if (m != "POST" || q.RequestUri.AbsolutePath != "/api/desktop/payments") throw new Exception("Unexpected destination");
            Posts.Add(body); return await (Posts.Count == 1 ? First : Next).Task;
        }
    }
    static HttpResponseMessage Json(object v, int code = 200, string state = "") { var r = new HttpResponseMessage((HttpStatusCode)code) { Content = new StringContent(Data.Json.Serialize(v)) }; if (state != "") r.Headers.Add("X-SyviRix-Checkout-State", state); return r; }
    /// <summary>
    /// A 201 charge that expires five minutes from now.
    /// </summary>
    static HttpResponseMessage Charge(string id, string kind, string familyCode, int credits, int price) => Json(new { id, kind, familyCode, credits, price, copyPaste = "000201QA-TEST-ONLY", expiresAt = DateTime.UtcNow.AddMinutes(5).ToString("o") }, 201);
    internal static D Parse(string json) => Data.Object(Data.Json.DeserializeObject(json));
    /// <summary>
    /// All prices are in cents. FAM_L3250 costs 1999 and a single reset 999.
    /// </summary>
    internal static D Profile() => Parse("{'user':{'id':'qa-client'},'rules':{'creditPriceCents':100,'minimumRechargeCredits':15,'singleResetPriceCents':999,'monthlyPriceCents':9999},'offers':[{'name':'L3250 / L3251 / L3260','code':'FAM_L3250','price_cents':1999}]}");
    internal static string Dir() { var d = Path.Combine(Path.GetTempPath(), "syvirix-" + Guid.NewGuid().ToString("N")); Data.SecureDirectory(d); return d; }
    internal static List<Control> All(Form w) => Dialogs.All(w);
    /// <summary>
    /// True if any visible child reaches outside its parent's client area.
    /// </summary>
    internal static bool Clipped(Form w) => All(w).Any(c => c.Parent != null && c.Visible && !c.Parent.ClientRectangle.Contains(c.Bounds));
    internal static string T(D d, string key) => Data.Text(d, key);
    internal static TechButton Button(Form w, string name) => All(w).OfType<TechButton>().Single(b => b.Name == name);
    internal static ComboBox Combo(Form w) => All(w).OfType<ComboBox>().Single();
    static bool Offers(Form w, params string[] texts) => All(w).OfType<TechButton>().Any(b => b.Enabled && texts.Contains(b.Text));
    internal static bool Shows(Form w, string text) => All(w).OfType<Label>().Any(l => l.Text == text);
    static void With(string dir, Action<Endpoint, RechargeWindow, string> body, string kind = "SINGLE_RESET", string family = "") {
        var e = new Endpoint();
        // The window posts on opening, so body starts with that request still unanswered.
        using (var api = new Api(e)) using (var w = new RechargeWindow(api, Profile(), dir, () => Task.FromResult(true), kind, family)) { w.Show(); Gui.Until(() => e.Posts.Count == 1); body(e, w, dir); w.Close(); }
    }
    /// <summary>
    /// CopyPix turns on once a charge is displayed.
    /// </summary>
    static void Paid(Form w) => Gui.Until(() => Button(w, "CopyPix").Enabled);

    [Fact] public void UiColoursKeepTextAndPrimaryButtonContrast() => Gui.Run(() => {
        // sRGB channel linearisation.
        Func<byte, double> ch = v => { var c = v / 255d; return c <= .04045 ? c / 12.92 : Math.Pow((c + .055) / 1.055, 2.4); };
        Func<System.Drawing.Color, double> lum = c => .2126 * ch(c.R) + .7152 * ch(c.G) + .0722 * ch(c.B) + .05; // luminance + .05
        // Contrast ratio (L1 + .05) / (L2 + .05) must be at least 4.5.
        foreach (var b in new[] { Ui.Background, Ui.Surface, Ui.Inset }) foreach (var t in new[] { Ui.Ink, Ui.Muted, Ui.Cyan }) Assert.True(lum(b) / lum(t) >= 4.5, $"{t} on {b}");
        // White has luminance 1, so its term is 1.05.
        foreach (var b in new[] { Ui.PrimaryFirst, Ui.PrimaryLast }) Assert.True(1.05 / lum(b) >= 4.5, $"White on {b}");
    });

    [Fact] public void EachKindSendsOneProtectedRequestAndKeepsServerCharge() => Gui.Run(() => {
        // Server prices differ from the profile (1099 against 999 for a single reset). The window
        // must show the server's figure.
        foreach (var (kind, family, price, credits) in new[] { ("SINGLE_RESET", "", 1099, 2), ("FAMILY_PACKAGE", "FAM_L3250", 1999, 10), ("MONTHLY_UNLIMITED", "", 9999, 30), ("GENERAL_PREPAID_CREDIT", "", 1500, 15) }) With(Dir(), (e, w, dir) => {
            var pix = Button(w, "GeneratePix"); var p = e.Posts[0]; var id = T(p, "requestId"); var staging = Path.Combine(dir, "pending-pix-request.dat");
            // While the request is unanswered, both controls are locked and a click adds no second
            // POST.
            Assert.False(pix.Enabled || Combo(w).Enabled); pix.PerformClick(); Assert.Single(e.Posts);
            Assert.Equal(kind, T(p, "kind")); Assert.True(Guid.TryParse(id, out _)); Assert.Equal(family, T(p, "familyCode"));
            // The staging file exists during the request but does not hold the requestId as plain
            // text.
            Assert.True(File.Exists(staging)); Assert.DoesNotContain(id, Encoding.UTF8.GetString(File.ReadAllBytes(staging)));
            // For MONTHLY_UNLIMITED the server returns the kind as familyCode.
            e.First.SetResult(Charge("payment_qa_" + kind, kind, kind == "MONTHLY_UNLIMITED" ? kind : family, credits, price));
            Paid(w);
            // Once the reply arrives, the staging file is replaced by pending-pix.dat.
            Assert.False(File.Exists(staging)); Assert.True(File.Exists(Path.Combine(dir, "pending-pix.dat")));
            Assert.True(Shows(w, AccountDialogs.Money(price))); Assert.False(pix.Enabled);
            if (family != "") Assert.False(Clipped(w));
        }, kind, family);
    });

    [Fact] public void LostReplyKeepsOwnerBoundRequestAndRetriesItIdentically() => Gui.Run(() => {
        var dir = Dir(); D original = null;
        With(dir, (e, w, _) => {
            original = e.Posts[0]; e.First.SetException(new HttpRequestException("QA: response lost"));
            Gui.Until(() => Offers(w, "Consultar PIX"));
            // The kept request belongs to qa-client; another user loads nothing.
            Assert.True(Combo(w).Enabled); Assert.Null(PixRequests.Load(dir, "other"));
            // Clearing with a different requestId leaves the stored request alone.
            PixRequests.Clear(dir, "qa-client", "different-request"); Assert.NotNull(PixRequests.Load(dir, "qa-client"));
        });
        // The second window opens on another product, yet resends the stored body unchanged. Its
        // selection follows the charge returned.
        With(dir, (e, w, _) => {
            Assert.Equal(Data.Json.Serialize(original), Data.Json.Serialize(e.Posts[0]));
            e.First.SetResult(Charge("payment_original", "SINGLE_RESET", "", 2, 999));
            Paid(w); Assert.Equal("SINGLE_RESET", T(w.SelectedOption, "kind"));
        }, "FAMILY_PACKAGE", "FAM_L3250");
    });

    [Fact] public void Gateway502KeepsRequestUnlessStateIsFailed() => Gui.Run(() => {
        foreach (var refused in new[] { false, true }) With(Dir(), (e, w, dir) => {
            // A 502 keeps the request unless the checkout-state header says FAILED.
            e.First.SetResult(Json(new { error = "QA: provider unavailable" }, 502, refused ? "FAILED" : ""));
            Gui.Until(() => Offers(w, "Consultar PIX", "Gerar PIX"));
            Assert.Equal(refused, PixRequests.Load(dir, "qa-client") == null); Assert.True(Combo(w).Enabled);
        });
    });

    [Fact] public void ReplacementOnlyAfterConfirmedCancelWithNewRequestId() => Gui.Run(() => {
        foreach (var state in new[] { "confirmed", "uncertain", "already-paid" }) With(Dir(), (e, w, dir) => {
            e.First.SetResult(Charge("original-qa", "SINGLE_RESET", "", 2, 999));
            Paid(w);
            var choice = Combo(w); var g = Button(w, "GeneratePix");
            // Index 2 selects MONTHLY_UNLIMITED. The shown amount stays 999, the active charge's.
            Assert.True(choice.Enabled); choice.SelectedIndex = 2; Application.DoEvents();
            Assert.True(g.Enabled); Assert.Equal("Cancelar PIX e gerar outro", g.Text); Assert.True(Shows(w, AccountDialogs.Money(999)));
            g.PerformClick(); Gui.Until(() => e.Cancels == 1);
            // A second click while the cancel is unanswered sends nothing more.
            g.PerformClick(); Assert.Single(e.Posts); Assert.Equal(1, e.Cancels);
            if (state == "confirmed") {
                // Only a settled cancel leads to a new POST, and that POST has a new requestId.
                e.Cancel.SetResult(Json(new { settled = true })); Gui.Until(() => e.Posts.Count == 2);
                Assert.Equal("MONTHLY_UNLIMITED", T(e.Posts[1], "kind")); Assert.NotEqual(T(e.Posts[0], "requestId"), T(e.Posts[1], "requestId"));
                e.Next.SetResult(Charge("replacement-qa", "MONTHLY_UNLIMITED", "MONTHLY_UNLIMITED", 30, 9999)); Gui.Until(() => g.Text == "PIX ativo");
            } else {
                // 503 (uncertain) and 409 (already paid) both keep the original charge.
                e.Cancel.SetResult(Json(new { error = "QA preserved invoice", nonCancellable = state == "already-paid" }, state == "uncertain" ? 503 : 409));
                Gui.Until(() => g.Enabled);
                Assert.Single(e.Posts); Assert.Equal("original-qa", T(Data.Object(Data.LoadSecret(Path.Combine(dir, "pending-pix.dat"))["payment"]), "paymentId"));
            }
        });
    });

    [Fact] public void LargeAmountsKeepFullCents() => Gui.Run(() => {
        var dir = Dir(); var big = 100000000000m;
        // The expected quote is 1,000,000 × 100,000 = 100,000,000,000 cents, far above
        // Int32.MaxValue.
        Assert.Equal(big, Convert.ToDecimal(PixRequests.Prepare(dir, "qa-client", Parse("{'kind':'GENERAL_PREPAID_CREDIT','familyCode':'','price':1000000}"), 100000)["quotedAmountCents"]));
        using (var api = new Api(new Endpoint())) using (var w = new RechargeWindow(api, Profile(), dir, () => Task.FromResult(true), "", "")) {
            w.ApplyPaymentProduct(new D { { "kind", "GENERAL_PREPAID_CREDIT" }, { "familyCode", "" }, { "credits", 100000 }, { "amountCents", big } });
            Assert.Equal(big, Convert.ToDecimal(w.SelectedOption["price"]));
        }
    });
}
