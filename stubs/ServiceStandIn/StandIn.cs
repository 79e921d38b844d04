// Plain in-memory stand-in for the SyviRix service, for tests and local tries; not the real service.
// Listens on 127.0.0.1 only. It never pays a charge, issues no keys or activation tokens and never
// moves a reset flow by itself: those change only through the /__test/ routes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using D = System.Collections.Generic.Dictionary<string, object>;

namespace SyviRix.StandIn;

/// <summary>Starts the stand-in in-process (e.g. from a test). Dispose the result to stop it.</summary>
public static class StandIn
{
    public static IDisposable Start(int port) { var h = new Host(port); h.Run(); return h; }
}

internal static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out var port) || port < 1 || port > 65535)
        { Console.Error.WriteLine("usage: ServiceStandIn.exe PORT"); return 2; }
        using (StandIn.Start(port))
        {
            Console.WriteLine($"SyviRix stand-in on http://127.0.0.1:{port}/ (close stdin or Ctrl+C to stop)");
            var done = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
            new Thread(() => { try { while (Console.In.ReadLine() != null) { } } catch { } done.Set(); }) { IsBackground = true }.Start();
            done.WaitOne();
        }
        return 0;
    }
}

/// <summary>A refused request: becomes {"error":message} with the given status.</summary>
internal sealed class Fail : Exception { public readonly int Code; public Fail(int code, string msg) : base(msg) { Code = code; } }

internal sealed class Pay { public string Id, Kind, Family, CopyPaste, ExpiresAt, CreatedAt, Status = "PENDING", Key; public int Credits, Price, Seq; public bool Shop; }

/// <summary>One account's current state; FamilyResets is -1 while the offered family is not held.</summary>
internal sealed class Wallet { public int Balance, Prepaid, Manual, FamilyResets = -1; public bool Unlimited; public string MonthlyUntil = ""; }

internal sealed class Host : IDisposable
{
    const string Version = "1.5.13", Fam = "L3250 / L3251 / L3260";
    static readonly string[] Agent = { "epson-cloud-agent.mjs", "epson-maintenance.ps1", "epson-agent-config.ps1", "counter-profiles.json" },
        Trial = { "epson-trial.mjs", "trial-plan.mjs", "trial-profiles.json", "epson-maintenance.ps1" },
        Authed = { "account", "shop/account", "history", "payments", "shop/payments", "components", "reset" },
        Statuses = { "ACTIVE", "UNCONFIRMED", "DONE", "FAILED" }, Phases = { "detect", "read", "reset", "verify", "print" };
    static readonly Regex FlowId = new Regex("^resetflow_[a-f0-9]{8}(-[a-f0-9]{4}){3}-[a-f0-9]{12}$");

    readonly HttpListener listener = new HttpListener();
    readonly object gate = new object();
    readonly HashSet<string> revoked = new HashSet<string>(), usedSerials = new HashSet<string>();
    readonly Dictionary<string, Pay> pays = new Dictionary<string, Pay>(), paysByRequest = new Dictionary<string, Pay>();
    readonly Dictionary<string, D> flows = new Dictionary<string, D>();
    readonly List<string> flowOrder = new List<string>();
    readonly Dictionary<string, (string Model, string Serial)> reservations = new Dictionary<string, (string, string)>();
    readonly Wallet[] wallets = { new Wallet { Balance = 7, Prepaid = 5, Manual = 2, FamilyResets = 5 }, new Wallet() }; // activation's account, shop account
    readonly List<object> jobs = new List<object>(), trials = new List<object>();
    string version = Version, versionSha = Sha(Encoding.UTF8.GetBytes("SyviRix stand-in " + Version));

    public Host(int port)
    {
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        var t0 = new DateTime(2025, 1, 31, 12, 0, 0, DateTimeKind.Utc);
        for (int i = 0; i < 25; i++)
            jobs.Add(new D { ["created_at"] = Iso(t0.AddHours(-i)), ["action"] = "RESET_COUNTERS", ["target"] = new D { ["expected_model"] = "L3250" }, ["credit_cost"] = 1, ["status"] = "COMPLETED" });
        trials.Add(new D { ["created_at"] = Iso(t0.AddDays(-3)), ["model"] = "L3250", ["serial"] = "X0000001", ["status"] = "COMPLETED" });
    }

    public void Run()
    {
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
                try { var c = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Handle(c)); } catch { break; }
        }) { IsBackground = true }.Start();
    }

    public void Dispose() { try { listener.Stop(); listener.Close(); } catch { } }

    void Handle(HttpListenerContext c)
    {
        int code; object body;
        try { (code, body) = Route(c.Request, c.Response); }
        catch (Fail f) { code = f.Code; body = Err(f.Message); }
        catch (Exception e) { code = 500; body = Err("Erro interno do stand-in: " + e.Message); }
        try
        {
            var r = c.Response; r.StatusCode = code;
            if (!(body is byte[] data)) { r.ContentType = "application/json; charset=utf-8"; data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body)); }
            else r.ContentType = "application/octet-stream";
            r.ContentLength64 = data.Length; r.OutputStream.Write(data, 0, data.Length); r.Close();
        }
        catch { try { c.Response.Abort(); } catch { } }
    }

    (int, object) Route(HttpListenerRequest q, HttpListenerResponse rs)
    {
        string m = q.HttpMethod, p = q.Url.AbsolutePath.TrimEnd('/'), a = "/api/desktop/";
        if (m == "POST" && p == a + "activate") // licence server stand-in: always refuses, whatever is sent
            return (403, Err("Chave não reconhecida pelo servidor de licenças."));
        var b = ReadBody(q);
        if (p.StartsWith("/__test/")) return TestRoute(m, p, b);
        if (Authed.Any(x => p == a + x || p.StartsWith(a + x + "/"))) CheckAuth(q);
        string r = p.StartsWith(a) ? p.Substring(a.Length) : "";
        lock (gate)
        {
            if (m == "GET" && r == "version")
                return (200, new D { ["version"] = version, ["platform"] = "x64", ["sha256"] = versionSha, ["url"] = "https://syvirix.example/downloads/SyviRix.exe" });
            if (m == "GET" && (r == "account" || r == "shop/account")) return (200, Account(r != "account"));
            if (m == "GET" && r == "history") return (200, History(q));
            foreach (var pre in new[] { "shop/payments", "payments" })
                if (r == pre || r.StartsWith(pre + "/")) return Payments(m, r.Substring(pre.Length).Trim('/'), b, rs, pre != "payments");
            if (m == "POST" && (r == "shop/login" || r == "shop/register")) return (200, ShopSignIn(r == "shop/login", b));
            if (m == "GET" && r == "components/manifest") return (200, new D { ["agent_version"] = "2.12.4", ["files"] = Manifest(Agent) });
            if (m == "GET" && r.StartsWith("components/")) return (200, Component(Agent, r.Substring(11)));
            if (m == "GET" && r == "trial/components/manifest") return (200, new D { ["version"] = Version, ["ewr_version"] = "1.6.1", ["files"] = Manifest(Trial) });
            if (m == "GET" && r.StartsWith("trial/components/")) return (200, Component(Trial, r.Substring(17)));
            if (r == "reset") return Reset(m, q, b);
            if (m == "POST" && r == "trial/reserve")
            {
                string serial = Str(b, "serial"), rid = "trial_" + Guid.NewGuid().ToString("N");
                if (Str(b, "model").Length == 0 || serial.Length == 0) throw new Fail(400, "Modelo e número de série são obrigatórios.");
                if (usedSerials.Contains(serial)) return (409, new D { ["error"] = "Teste já utilizado nesta impressora.", ["code"] = "TRIAL_ALREADY_USED" });
                reservations[rid] = (Str(b, "model"), serial); return (200, new D { ["request_id"] = rid });
            }
            if (m == "POST" && r == "trial/report")
            {
                if (!reservations.TryGetValue(Str(b, "request_id"), out var t)) throw new Fail(404, "Reserva de teste não encontrada.");
                if (usedSerials.Add(t.Serial)) trials.Insert(0, new D { ["created_at"] = Iso(DateTime.UtcNow), ["model"] = t.Model, ["serial"] = t.Serial, ["status"] = "COMPLETED" });
                return (200, Ok());
            }
        }
        throw NotFound();
    }

    void CheckAuth(HttpListenerRequest q)
    {
        var h = q.Headers["Authorization"] ?? "";
        var tok = h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h.Substring(7).Trim() : "";
        lock (gate) if (tok.Length == 0 || revoked.Contains(tok)) throw new Fail(401, "Acesso não autorizado.");
    }

    D Account(bool shop)
    {
        var w = wallets[shop ? 1 : 0];
        return new D
        {
            ["user"] = new D { ["id"] = shop ? "shop-user" : "standin-user", ["name"] = "Cliente de teste", ["email"] = "cliente@example.com" },
            ["wallet"] = new D { ["balance"] = w.Balance, ["unlimited"] = w.Unlimited, ["prepaid"] = w.Prepaid, ["manual"] = w.Manual },
            ["families"] = w.FamilyResets < 0 ? new object[0] : new object[] { new D { ["name"] = Fam, ["code"] = "FAM_L3250", ["remaining_resets"] = w.FamilyResets, ["models"] = new[] { "L3250", "L3251", "L3260" } } },
            ["rules"] = new D { ["creditPriceCents"] = 100, ["minimumRechargeCredits"] = 15, ["singleResetPriceCents"] = 999, ["monthlyPriceCents"] = 9999 },
            ["offers"] = new object[] { new D { ["name"] = Fam, ["code"] = "FAM_L3250", ["price_cents"] = 1999 } },
            ["monthly_expires_at"] = w.MonthlyUntil
        };
    }

    // A paid charge changes its own account by its kind (FAMILY_PACKAGE: only FAM_L3250 is offered).
    void Credit(Pay p)
    {
        var w = wallets[p.Shop ? 1 : 0];
        switch (p.Kind)
        {
            case "GENERAL_PREPAID_CREDIT": w.Balance += p.Credits; w.Prepaid += p.Credits; break;
            case "SINGLE_RESET": w.Balance++; w.Manual++; break;
            case "MONTHLY_UNLIMITED": w.Unlimited = true; w.MonthlyUntil = Iso(DateTime.UtcNow.AddDays(30)); break;
            case "FAMILY_PACKAGE": w.FamilyResets = Math.Max(0, w.FamilyResets) + 5; break;
        }
    }

    D History(HttpListenerRequest q)
    {
        var kind = q.QueryString["kind"];
        int off = Math.Max(0, ToInt(q.QueryString["offset"], 0)), lim = Math.Min(20, Math.Max(1, ToInt(q.QueryString["limit"], 20)));
        List<object> rows = kind == "jobs" ? jobs : kind == "trials" ? trials
            : kind == "purchases" ? pays.Values.OrderByDescending(x => x.Seq).Select(x => (object)new D { ["created_at"] = x.CreatedAt, ["kind"] = x.Kind, ["amount_cents"] = x.Price, ["status"] = x.Status }).ToList()
            : throw new Fail(400, "Tipo de histórico inválido.");
        return new D { [kind] = rows.Skip(off).Take(lim).ToList(), ["page"] = new D { ["offset"] = off, ["limit"] = lim, ["has_next"] = off + lim < rows.Count } };
    }

    (int, object) Payments(string m, string id, D b, HttpListenerResponse rs, bool shop)
    {
        if (id.Length == 0 && m == "POST")
        {
            string rid = Str(b, "requestId").ToLowerInvariant(), kind = Str(b, "kind"), fam = Str(b, "familyCode");
            int cr = ToInt(b.TryGetValue("credits", out var o) ? o : null, 0);
            if (!Guid.TryParse(rid, out _)) return CheckoutFail(rs, "requestId inválido.");
            if (paysByRequest.TryGetValue(rid, out var old)) return (200, Charge(old)); // idempotent: same requestId, same charge
            int price = kind == "GENERAL_PREPAID_CREDIT" ? (cr >= 15 ? 100 * cr : -1) : kind == "SINGLE_RESET" ? 999
                : kind == "MONTHLY_UNLIMITED" ? 9999 : kind == "FAMILY_PACKAGE" && fam == "FAM_L3250" ? 1999 : -1;
            if (price < 0) return CheckoutFail(rs, kind == "GENERAL_PREPAID_CREDIT" ? "Recarga mínima de 15 créditos." : "Produto inválido.");
            var pid = "pay_" + Guid.NewGuid().ToString("N");
            var pay = paysByRequest[rid] = pays[pid] = new Pay { Id = pid, Seq = pays.Count, Shop = shop, Kind = kind, Family = fam, Credits = cr, Price = price,
                CreatedAt = Iso(DateTime.UtcNow), ExpiresAt = Iso(DateTime.UtcNow.AddMinutes(5)), CopyPaste = "000201 SyviRix stand-in PIX (not payable) " + pid };
            return (201, Charge(pay));
        }
        if (!pays.TryGetValue(id, out var p)) throw new Fail(404, "Pagamento não encontrado.");
        var r = new D { ["id"] = p.Id, ["status"] = p.Status, ["kind"] = p.Kind, ["amountCents"] = p.Price };
        if (p.Status == "PAID" && p.Key != null) r["key"] = p.Key;
        if (m == "GET") return (200, r);
        if (m != "DELETE") throw NotFound();
        if (!(b.TryGetValue("cancel", out var c) && c is bool cb && cb)) throw new Fail(400, "Pedido de cancelamento inválido.");
        if (p.Status == "PAID") return (409, new D { ["error"] = "PIX já pago.", ["nonCancellable"] = true });
        p.Status = "CANCELLED"; return (200, new D { ["settled"] = true });
    }

    static (int, object) CheckoutFail(HttpListenerResponse rs, string msg) { rs.AddHeader("X-SyviRix-Checkout-State", "FAILED"); return (400, Err(msg)); }

    static D Charge(Pay p) => new D { ["id"] = p.Id, ["kind"] = p.Kind, ["familyCode"] = p.Family, ["credits"] = p.Credits, ["price"] = p.Price,
        ["copyPaste"] = p.CopyPaste, ["expiresAt"] = p.ExpiresAt, ["status"] = p.Status };

    static D ShopSignIn(bool login, D b)
    {
        if ((login ? new[] { "identifier", "password" } : new[] { "name", "email", "phone", "password" }).Any(k => Str(b, k).Length == 0))
            throw new Fail(400, "Preencha todos os campos.");
        string id = Str(b, "identifier"), name = login ? "Cliente de teste" : Str(b, "name"), email = login ? (id.Contains('@') ? id : "cliente@example.com") : Str(b, "email");
        return new D { ["token"] = "shop-" + Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"), ["user"] = new D { ["id"] = "shop-user", ["name"] = name, ["email"] = email } };
    }

    // Component files live in components/ beside the exe (copied there by the build).
    static byte[] CompBytes(string name) => File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(new Uri(typeof(Host).Assembly.CodeBase).LocalPath), "components", name));
    static List<object> Manifest(string[] names) => names.Select(n => (object)new D { ["name"] = n, ["sha256"] = Sha(CompBytes(n)) }).ToList();
    static byte[] Component(string[] allowed, string name) => allowed.Contains(name) ? CompBytes(name) : throw new Fail(404, "Componente não encontrado.");

    (int, object) Reset(string m, HttpListenerRequest q, D b)
    {
        if (m == "GET")
        {
            var id = q.QueryString["id"];
            if (id != null) return flows.TryGetValue(id, out var f) ? (200, new D { ["flow"] = new D(f) }) : throw new Fail(404, "Não encontrado");
            var open = flowOrder.Select(x => flows[x]).LastOrDefault(x => (string)x["status"] == "ACTIVE" || (string)x["status"] == "UNCONFIRMED");
            return (200, new D { ["flow"] = open == null ? null : new D(open) });
        }
        if (m != "POST") throw NotFound();
        if (Str(b, "action") != "start") throw new Fail(400, "Ação inválida.");
        var fid = Str(b, "id");
        if (!FlowId.IsMatch(fid)) throw BadFlow();
        return (200, new D { ["flow"] = new D(flows.TryGetValue(fid, out var g) ? g : StoreFlow(NewFlow(fid))) }); // never commands the motor
    }

    static D NewFlow(string id) => new D { ["id"] = id, ["status"] = "ACTIVE", ["phase"] = "detect", ["progress"] = 0,
        ["message"] = "Aguardando o motor local", ["counter_stage"] = "", ["counters"] = new object[0], ["failure_code"] = "" };
    D StoreFlow(D f) { var id = (string)f["id"]; if (!flows.ContainsKey(id)) flowOrder.Add(id); return flows[id] = f; }

    // Test routes (no auth): the only way to pay a charge, offer a release, revoke a token or move a reset flow.
    (int, object) TestRoute(string m, string p, D b)
    {
        if (m != "POST") throw NotFound();
        lock (gate)
        {
            if (p == "/__test/release")
            {
                var v = Str(b, "version"); if (v.Length == 0) throw new Fail(400, "version é obrigatório.");
                version = v; versionSha = Str(b, "sha256").Length > 0 ? Str(b, "sha256") : Sha(Encoding.UTF8.GetBytes("SyviRix stand-in " + v));
                return (200, Ok());
            }
            if (p == "/__test/revoke")
            {
                var t = Str(b, "token"); if (t.Length == 0) throw new Fail(400, "token é obrigatório.");
                revoked.Add(t); return (200, Ok());
            }
            var pm = Regex.Match(p, "^/__test/payments/([^/]+)/paid$");
            if (pm.Success)
            {
                if (!pays.TryGetValue(pm.Groups[1].Value, out var pay)) throw new Fail(404, "Pagamento não encontrado.");
                if (pay.Status != "PAID") Credit(pay);
                pay.Status = "PAID"; pay.Key = Str(b, "key").Length > 0 ? Str(b, "key") : null; // the key only ever comes from the test
                return (200, Ok());
            }
            if (p == "/__test/reset")
            {
                var id = b.ContainsKey("id") ? Str(b, "id") : "resetflow_" + Guid.NewGuid().ToString("D");
                if (!flows.TryGetValue(id, out var old) && !FlowId.IsMatch(id)) throw BadFlow();
                var f = old != null ? new D(old) : NewFlow(id);
                ApplyFlow(f, b); // on a copy: a refused update changes nothing
                return (200, new D { ["flow"] = new D(StoreFlow(f)) });
            }
        }
        throw NotFound();
    }

    static void ApplyFlow(D f, D b)
    {
        foreach (var (k, allowed) in new[] { ("status", Statuses), ("phase", Phases) })
            if (b.ContainsKey(k)) f[k] = allowed.Contains(Str(b, k)) ? Str(b, k) : throw new Fail(400, "Valor inválido: " + k + ".");
        if (b.ContainsKey("progress")) f["progress"] = Math.Max(0, Math.Min(100, ToInt(b["progress"], 0)));
        foreach (var k in new[] { "message", "failure_code", "counter_stage" }) if (b.ContainsKey(k)) f[k] = Str(b, k);
        if (b.ContainsKey("counters")) f["counters"] = b["counters"] ?? new object[0];
        if (b.ContainsKey("coverage")) { if (b["coverage"] == null) f.Remove("coverage"); else f["coverage"] = b["coverage"]; }
    }

    // ---- small helpers ----
    static D ReadBody(HttpListenerRequest q)
    {
        if (!q.HasEntityBody) return new D();
        string text; using (var r = new StreamReader(q.InputStream, new UTF8Encoding(false))) text = r.ReadToEnd();
        if (string.IsNullOrWhiteSpace(text)) return new D();
        try { return new JavaScriptSerializer().Deserialize<D>(text) ?? new D(); } catch { throw new Fail(400, "JSON inválido."); }
    }

    static Fail NotFound() => new Fail(404, "Rota não encontrada.");
    static Fail BadFlow() => new Fail(400, "Identificador de fluxo inválido.");
    static D Ok() => new D { ["ok"] = true };
    static D Err(string msg) => new D { ["error"] = msg };
    static string Str(D b, string k) => b.TryGetValue(k, out var v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
    static int ToInt(object v, int def) { try { return v == null ? def : Convert.ToInt32(v, CultureInfo.InvariantCulture); } catch { return def; } }
    static string Iso(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    static string Sha(byte[] data) { using (var s = SHA256.Create()) return string.Concat(s.ComputeHash(data).Select(x => x.ToString("x2"))); }
}
