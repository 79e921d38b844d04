using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;

namespace SyviRix.Tests {
    /// <summary>
    /// Starts the service stand-in of stubs/ on a free loopback port and points the program at it
    /// through the SYVIRIX_SERVICE setting for the life of the object.
    /// </summary>
    sealed class Service : IDisposable {
        readonly IDisposable host; readonly HttpClient client = new HttpClient(); internal readonly string Address;
        internal Service() {
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            host = SyviRix.StandIn.StandIn.Start(port); Address = "http://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable("SYVIRIX_SERVICE", Address);
        }
        /// <summary>
        /// A test's own call to one of the stand-in's /__test/ routes.
        /// </summary>
        internal Dictionary<string, object> Post(string path, object body) {
            var reply = client.PostAsync(Address + path, new StringContent(Data.Json.Serialize(body), Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
            reply.EnsureSuccessStatusCode(); return Data.Object(Data.Json.DeserializeObject(reply.Content.ReadAsStringAsync().GetAwaiter().GetResult()));
        }
        /// <summary>
        /// Answers "Recargas e planos": choose picks the product, Gerar PIX is clicked and, once the
        /// charge is saved in root, the test's own call marks it paid with the given body.
        /// </summary>
        internal Func<Form, bool> Pay(string root, Action<Form> choose, object paid) {
            bool generated = false;
            return form => {
                if (!form.Text.Contains("Recargas e planos")) return false;
                if (!generated) { generated = true; choose(form); Dialogs.Button(form, "GeneratePix").PerformClick(); }
                var saved = Path.Combine(root, "pending-pix.dat"); if (!File.Exists(saved)) return false;
                Post("/__test/payments/" + Data.Text(Data.Object(Data.LoadSecret(saved)["payment"]), "paymentId") + "/paid", paid); return true;
            };
        }
        public void Dispose() { Environment.SetEnvironmentVariable("SYVIRIX_SERVICE", null); host.Dispose(); client.Dispose(); }
        internal static string Folder() { var path = Path.Combine(Path.GetTempPath(), "syvirix-live-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }
        /// <summary>
        /// A stored activation, as the licence check would leave it: the tests begin behind it.
        /// </summary>
        internal static string Activated(string token = "token-live") { var root = Folder(); Data.SaveSecret(Path.Combine(root, "activation.dat"), new Dictionary<string, object> { { "activation_id", "activation-live" }, { "token", token } }); return root; }
    }
    /// <summary>
    /// Answers modal dialogs from a timer, in order: each step acts on the first open form (other
    /// than the main window) that it accepts, and returns true once it is done with it.
    /// </summary>
    sealed class Dialogs : IDisposable {
        readonly Timer timer = new Timer { Interval = 40 }; readonly Queue<Func<Form, bool>> steps; internal readonly List<string> Seen = new List<string>();
        internal Dialogs(Form main, params Func<Form, bool>[] answers) {
            steps = new Queue<Func<Form, bool>>(answers); var watch = System.Diagnostics.Stopwatch.StartNew();
            timer.Tick += (sender, args) => {
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f != main && f.Visible).ToArray())
                    // A step still waiting after 30 s closes the dialog, so the test fails rather than hangs in its modal loop.
                    if (steps.Count > 0 && watch.ElapsedMilliseconds > 30000) form.Close();
                    else if (steps.Count > 0 && steps.Peek()(form)) { Seen.Add(form.Text); steps.Dequeue(); }
            };
            timer.Start();
        }
        internal bool Done => steps.Count == 0;
        public void Dispose() { timer.Dispose(); }
        internal static List<Control> All(Control root) { var list = new List<Control>(); Ui.Collect(root, list); return list; }
        internal static TechButton Button(Control root, string name) => All(root).OfType<TechButton>().Single(b => b.Name == name || b.Text == name);
        /// <summary>
        /// Closes a form whose title holds the text once the condition holds.
        /// </summary>
        internal static Func<Form, bool> Close(string title, Func<Form, bool> ready = null) => form => { if (!form.Text.Contains(title) || (ready != null && !ready(form))) return false; form.Close(); return true; };
        internal static Func<Form, bool> Click(string title, string button) => form => { if (!form.Text.Contains(title)) return false; Button(form, button).PerformClick(); return true; };
    }
}
