/*
 * Prepares and runs a local agent in a versioned folder under the given root. Prepare and
 * PrepareTrial fetch script components from the Api, checking each against its manifest digest.
 * Both then install node.exe and the EWR package, each verified by a digest before it is kept.
 * Start launches the main agent and waits for its health file, while Request runs or reuses the
 * trial agent over a named pipe. The launched process and its ChildJob are held in shared fields
 * that Dispose releases and each relaunch replaces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace SyviRix
{

internal sealed class Motor : IDisposable
{
    /// <summary>
    /// Every component, proof, config, health and report path is resolved inside this folder, so
    /// changing the folder name sets up a separate installation.
    /// </summary>
    internal readonly string Folder;
    /// <summary>
    /// Created together with process in Launch and cleared in Dispose; only one job and one process
    /// exist at a time.
    /// </summary>
    ChildJob job;
    Process process;
    internal Motor(string root)
    {
        Folder = Path.Combine(root, "motor-2.12.3");
        // The folder is handed to Data.SecureDirectory before any method writes into it.
        Data.SecureDirectory(Folder);
    }
    /// <summary>
    /// Downloads a public URL with an eight-minute limit that covers both the headers and the body,
    /// and reports progress through the optional callback.
    /// </summary>
    async Task<byte[]> PublicBytes(string url, Action<int> progress = null)
    {
        using (var client = Data.Client(false))
        using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(8)))
        using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token))
        {
            response.EnsureSuccessStatusCode();
            var length = response.Content.Headers.ContentLength;
            // A declared length of zero or less, or one above Data.MaxDownloadBytes, is rejected
            // at once; a missing length is allowed through, and the cap is passed on to
            // ReadBounded for the body.
            if (length.HasValue && length.Value <= 0 || length.HasValue && length.Value > Data.MaxDownloadBytes)
                throw new IOException("Transferência inválida.");
            return await HttpDownloads.ReadBounded(response, Data.MaxDownloadBytes, progress, cts.Token);
        }
    }
    /// <summary>
    /// Runs on the thread pool; returns false if any file is missing. The proof must have exactly
    /// one line, or two when a database is given, and each line must equal the Data.Hash of its
    /// file.
    /// </summary>
    static Task<bool> ValidRuntime(string target, string proof, string database = null)
    {
        return Task.Run(() =>
        {
            if (!File.Exists(target) || !File.Exists(proof) || (database != null && !File.Exists(database))) return false;
            var lines = File.ReadAllLines(proof);
            // The target must also pass Data.IsX64Pe, so a matching proof alone is not enough.
            return lines.Length == (database == null ? 1 : 2) && Data.Hash(File.ReadAllBytes(target)) == lines[0].Trim() && Data.IsX64Pe(target) && (database == null || Data.Hash(File.ReadAllBytes(database)) == lines[1].Trim());
        });
    }

    /// <summary>
    /// Returns early when the existing node.exe still matches its proof, reporting 100.
    /// </summary>
    async Task InstallNode(Action<string> status, Action<int> progress = null)
    {
        var target = Path.Combine(Folder, "node.exe");
        var proof = Path.Combine(Folder, "node.sha256");
        if (await ValidRuntime(target, proof)) { if (progress != null) progress(100); return; }
        status("Preparando o motor integrado…");
        var json = Data.Json;
        var text = System.Text.Encoding.UTF8.GetString(await PublicBytes("https://nodejs.org/dist/index.json"));
        var versions = (System.Collections.IEnumerable)json.DeserializeObject(text);
        string version = string.Empty;
        // Takes the first entry in index order whose version starts with "v22." and that has an
        // lts field. A non-bool lts, such as a release name, counts as LTS, and false does not.
        foreach (var itemValue in versions)
        {
            var item = Data.Object(itemValue); object lts;
            string candidate = Data.Text(item, "version");
            if (candidate.StartsWith("v22.") && item.TryGetValue("lts", out lts) && (!(lts is bool) || (bool)lts)) { version = candidate; break; }
        }
        if (version.Length == 0) throw new IOException("Não foi possível localizar o motor compatível.");
        var baseUrl = "https://nodejs.org/dist/" + version + "/";
        var sums = System.Text.Encoding.UTF8.GetString(await PublicBytes(baseUrl + "SHASUMS256.txt"));
        // Each SHASUMS line is split on spaces or tabs, and only a two-part line whose second part
        // is exactly "win-x64/node.exe" supplies the expected digest.
        var expected = sums.Split('\n').Select(line => line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            .Where(parts => parts.Length == 2 && parts[1] == "win-x64/node.exe").Select(parts => parts[0]).FirstOrDefault();
        // Download progress is scaled by 0.92, so a finished download shows 92, and 100 is only
        // reported after the files are written.
        var bytes = await PublicBytes(baseUrl + "win-x64/node.exe", value => { if (progress != null) progress((int)(value * 0.92)); });
        // If no digest line was found, hash stays null and the check below throws, so nothing is
        // written.
        var hash = expected == null ? null : await Task.Run(() => Data.Hash(bytes));
        if (hash == null || hash != expected) throw new IOException("A integridade do motor não foi confirmada.");
        // The proof is written last, after the PE check. A failure before that leaves no matching
        // proof, and the next call downloads again.
        await Task.Run(() => { Data.Write(target, bytes); if (!Data.IsX64Pe(target)) throw new IOException("Motor incompatível com Windows x64."); Data.Write(proof, System.Text.Encoding.ASCII.GetBytes(hash)); });
        if (progress != null) progress(100);
    }
    /// <summary>
    /// Beyond the proof check, both files must equal the fixed digests below, so a proof rewritten
    /// for other files still fails.
    /// </summary>
    internal static async Task<bool> ValidEwrRuntime(string target, string proof, string database)
    {
        return await ValidRuntime(target, proof, database) && await Task.Run(() => Data.Hash(File.ReadAllBytes(target)) == "1885c2a61261886dda5730cca7bb8d3f749b4a7d8c019a9d31774a47baf521c7"
            && Data.Hash(File.ReadAllBytes(database)) == "fe1fb2e9320e661c6a45411a2496b1dc407bf9df70df3fd8dc11bd0335b13140");
    }
    async Task InstallEwr(Action<string> status, Action<int> progress = null)
    {
        var target = Path.Combine(Folder, "ewr.exe");
        var db = Path.Combine(Folder, "database.json");
        var proof = Path.Combine(Folder, "ewr.sha256");
        if (await ValidEwrRuntime(target, proof, db)) { if (progress != null) progress(100); return; }
        status("Preparando perfis Epson…");
        // Download progress is scaled by 0.9 before the final 100.
        var zip = await PublicBytes("https://github.com/example-dev/Epson-Waste-Reset/releases/download/v1.6.1/EWR-v1.6.1-win.zip", value => { if (progress != null) progress((int)(value * 0.9)); });
        await Task.Run(() => {
            // The archive digest is checked before it is opened, so an unexpected archive is never
            // extracted.
            if (Data.Hash(zip) != "ae7cffc8120e2eb19cf0ec809935b9af16459b9199d9c6766e5adc3f7dadac1d")
                throw new IOException("O pacote Epson não passou na verificação de integridade.");
            using (var archive = new System.IO.Compression.ZipArchive(new MemoryStream(zip), System.IO.Compression.ZipArchiveMode.Read))
            {
                foreach (var name in new[] { "ewr.exe", "database.json" })
                {
                    // Matching uses the entry's file name without its directory, ignoring case,
                    // and exactly one match is required. Two copies in different folders are
                    // rejected just like a missing one.
                    var entries = archive.Entries.Where(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
                    if (entries.Length != 1) throw new IOException("Pacote Epson incompleto.");
                    using (var input = entries[0].Open()) using (var buffer = new MemoryStream())
                    {
                        input.CopyTo(buffer);
                        Data.Write(Path.Combine(Folder, name), buffer.ToArray());
                    }
                }
            }
            if (!Data.IsX64Pe(target)) throw new IOException("EWR incompatível com Windows x64.");
            // The proof holds the executable digest, then the database digest on a second line,
            // which is the two-line layout ValidRuntime expects.
            Data.Write(proof, System.Text.Encoding.ASCII.GetBytes(Data.Hash(File.ReadAllBytes(target)) + "\n" + Data.Hash(File.ReadAllBytes(db))));
        });
        if (progress != null) progress(100);
    }
    /// <summary>
    /// Overall progress runs 0–5 for the manifest, plus 5 for each of the four components (reaching
    /// 25), then 25–60 for node and 60–85 for EWR, ending at 90 once the config is written.
    /// </summary>
    internal async Task Prepare(Api api, Dictionary<string, object> activation, Action<string,int> status)
    {
        status("Conferindo os componentes da conta…", 0);
        var manifest = await api.Call("/api/desktop/components/manifest", "GET", null);
        if (Data.Text(manifest, "agent_version") != "2.12.4") throw new IOException("Atualize o aplicativo pelo painel.");
        var files = ((System.Collections.IEnumerable)manifest["files"]).Cast<object>().ToArray();
        // Exactly four entries are required, and each name must be one of the four allowed below.
        if (files.Length != 4) throw new IOException("Manifesto de componentes incompleto.");
        int done = 0;
        status("Verificando componentes internos…", 5);
        foreach (var fileValue in files)
        {
            var file = Data.Object(fileValue);
            var name = Data.Text(file, "name"); var hash = Data.Text(file, "sha256");
            if (!new[] { "epson-cloud-agent.mjs", "epson-maintenance.ps1", "epson-agent-config.ps1", "counter-profiles.json" }.Contains(name)) throw new IOException("Componente inválido.");
            var path = Path.Combine(Folder, name);
            // A file already on disk with the expected digest is counted without downloading it.
            if (File.Exists(path) && Data.Hash(File.ReadAllBytes(path)) == hash) { done++; status("Componente verificado.", 5 + done * 5); continue; }
            // The download share is v × 0.04 above the current step. For example, with done = 1
            // and v = 50 this gives 5 + 5 + 2 = 12.
            byte[] bytes = await api.Bytes("/api/desktop/components/" + name, "GET", null, v => status("Baixando componentes internos…", 5 + done * 5 + (int)(v * 0.04)));
            if (Data.Hash(bytes) != hash) throw new IOException("Um componente interno não passou na verificação.");
            Data.Write(path, bytes);
            done++;
            status("Componente verificado.", 5 + done * 5);
        }
        await InstallNode(message => status(message, 25), value => status("Preparando o motor integrado…", 25 + (int)(value * 0.35)));
        await InstallEwr(message => status(message, 60), value => status("Preparando perfis Epson…", 60 + (int)(value * 0.25)));
        // The agent's settings come from the activation record, with a fixed poll interval of 1000
        // ms.
        var cfg = new Dictionary<string, object>{ {"apiBase", Api.Address(Api.Service)}, {"agentId", Data.Text(activation, "agent_id")}, {"agentToken", Data.Text(activation, "agent_token")}, {"installationId", Data.Text(activation, "installation_id")}, {"pollIntervalMs", 1000} };
        var plain = System.Text.Encoding.UTF8.GetBytes(Data.Json.Serialize(cfg));
        try
        {
            // The JSON is encrypted with Windows data protection for the current user, so only
            // that user account can decrypt agent-config.json.
            var package = new { version = 2, protection = "CurrentUser", data = Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(plain, null, System.Security.Cryptography.DataProtectionScope.CurrentUser)) };
            Data.Write(Path.Combine(Folder, "agent-config.json"), System.Text.Encoding.UTF8.GetBytes(Data.Json.Serialize(package)));
        }
        finally { Array.Clear(plain, 0, plain.Length); }
        status("Configuração protegida e componentes verificados.", 90);
    }
    /// <summary>
    /// Reuses a running process. Otherwise it releases the old handles and launches the main agent
    /// script.
    /// </summary>
    internal async Task Start(Action<string> status)
    {
        status("Conectando o motor interno…");
        if (process == null || process.HasExited)
        {
            Dispose();
            Launch("epson-cloud-agent.mjs");
        }
        // Polls once a second, up to 45 times. It fails at once if the process exits, and fails
        // after the last attempt if no healthy report arrived.
        for (int i = 0; i < 45; i++)
        {
            if (process.HasExited) throw new IOException("O motor não iniciou. Confira a chave e a conexão.");
            var health = Path.Combine(Folder, "agent-health.json");
            if (File.Exists(health))
            {
                try
                {
                    var item = Data.Object(Data.Json.DeserializeObject(File.ReadAllText(health)));
                    object connected; DateTime timestamp;
                    // Success needs connected to be true and a timestamp later than the process
                    // start. A health file left by an earlier run is therefore ignored.
                    if (item.TryGetValue("connected", out connected) && connected is bool && (bool)connected && DateTime.TryParse(Data.Text(item,"timestamp"), out timestamp) && timestamp.ToUniversalTime() > process.StartTime.ToUniversalTime()) return;
                }
                catch {}
            }
            await Task.Delay(1000);
        }
        throw new IOException("O servidor não confirmou a conexão. Confira sua internet.");
    }
    /// <summary>
    /// Same as Start(status), with status messages discarded.
    /// </summary>
    internal Task Start() { return Start(message => { }); }
    /// <summary>
    /// The script path is quoted so that a folder containing spaces stays a single argument. The
    /// working directory is the motor folder.
    /// </summary>
    void Launch(string script)
    {
        job = new ChildJob();
        process = System.Diagnostics.Process.Start(new ProcessStartInfo(Path.Combine(Folder,"node.exe"), "\"" + Path.Combine(Folder,script) + "\"") {
            UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = Folder
        });
        // The process is added to the job created just before it.
        job.Add(process);
    }
    /// <summary>
    /// The agent serves a named pipe named after this motor folder. One JSON line carries the
    /// command and argument; the agent answers with progress lines {phase, message, percent}, then
    /// one {result} line or one {error: {code, message}} line, which becomes a TrialMotorException.
    /// With no agent running, the trial agent is started for the request.
    /// </summary>
    internal async Task<object> Request(string command, string argument, Action<string,string,int> progress, System.Threading.CancellationToken cancel)
    {
        // An agent that is already running, whichever script it runs, is reused as it is.
        if (process == null || process.HasExited) { Dispose(); Launch("epson-trial.mjs"); }
        // The pipe name comes from the first 16 characters of the Data.Hash of the lower-cased
        // folder path, so differences in letter case alone map to the same pipe.
        using (var pipe = new System.IO.Pipes.NamedPipeClientStream(".", "SyviRix.Motor." + Data.Hash(System.Text.Encoding.UTF8.GetBytes(Folder.ToLowerInvariant())).Substring(0, 16), System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.Asynchronous))
        {
            // Waits up to 30 seconds for the agent's pipe, and the wait can be cancelled.
            await pipe.ConnectAsync(30000, cancel);
            var reader = new StreamReader(pipe, new System.Text.UTF8Encoding(false));
            var writer = new StreamWriter(pipe, new System.Text.UTF8Encoding(false)) { AutoFlush = true };
            await writer.WriteLineAsync(Data.Json.Serialize(new Dictionary<string, object> { { "command", command }, { "argument", argument } }));
            while (true)
            {
                cancel.ThrowIfCancellationRequested();
                var line = await reader.ReadLineAsync();
                if (line == null) throw new IOException("O motor encerrou a conexão sem responder.");
                var message = Data.Object(Data.Json.DeserializeObject(line));
                if (message.ContainsKey("error")) { var error = Data.Object(message["error"]); throw new TrialMotorException(Data.Text(error, "code"), Data.Text(error, "message")); }
                if (message.ContainsKey("result")) return message["result"];
                if (progress != null) progress(Data.Text(message, "phase"), Data.Text(message, "message"), Convert.ToInt32(message["percent"]));
            }
        }
    }
    /// <summary>
    /// Installs Node and EWR when missing, then confirms both against their proofs and pinned
    /// hashes (--runtime-test).
    /// </summary>
    internal async Task VerifyRuntime()
    {
        // Status messages are discarded and no progress is reported.
        await InstallNode(message => { });
        await InstallEwr(message => { });
        if (!await ValidRuntime(Path.Combine(Folder, "node.exe"), Path.Combine(Folder, "node.sha256")) || !await ValidEwrRuntime(Path.Combine(Folder, "ewr.exe"), Path.Combine(Folder, "ewr.sha256"), Path.Combine(Folder, "database.json")))
            throw new IOException("O motor instalado não passou na verificação.");
    }
    /// <summary>
    /// Returns true while a pending report exists without an outcome key. An unreadable or
    /// malformed report also counts as still executing.
    /// </summary>
    internal bool ExecutingHardware()
    {
        var pending = Path.Combine(Folder, "pending-report.json");
        if (!File.Exists(pending)) return false;
        try { return !Data.Object(Data.Json.DeserializeObject(File.ReadAllText(pending))).ContainsKey("outcome"); } catch { return true; }
    }
    /// <summary>
    /// True for any pending report file, whether or not it has an outcome.
    /// </summary>
    internal bool HasPendingReport()
    {
        return File.Exists(Path.Combine(Folder, "pending-report.json"));
    }
    /// <summary>
    /// Releases the job first, then the process handle; both fields are nulled so repeated calls do
    /// nothing.
    /// </summary>
    public void Dispose()
    {
        if (job != null) { job.Dispose(); job = null; }
        if (process != null) { process.Dispose(); process = null; }
    }

    /// <summary>
    /// Progress gives 5 per verified component, reaching 25 after four, then node at 20–60 and EWR
    /// at 60–100, ending at 100.
    /// </summary>
    internal async Task PrepareTrial(Api api, Action<string,int> status)
    {
        status("Conferindo o teste gratuito…", 0);
        var manifest = await api.Call("/api/desktop/trial/components/manifest?v=1.5.13", "GET", null);
        // Both the trial manifest version and the EWR version must match exactly.
        if (!new[] { "1.5.13" } .Contains(Data.Text(manifest, "version")) || Data.Text(manifest, "ewr_version") != "1.6.1")
            throw new IOException("Atualize o aplicativo pelo site oficial.");
        var files = ((System.Collections.IEnumerable)manifest["files"]).Cast<object>().ToArray();
        if (files.Length != 4) throw new IOException("Os componentes do teste não foram confirmados.");
        int done = 0;
        var names = new HashSet<string>();
        foreach (var fileValue in files)
        {
            var file = Data.Object(fileValue);
            var name = Data.Text(file, "name"); var hash = Data.Text(file, "sha256");
            // Besides the allowed names, the HashSet rejects a repeated name, and the digest must
            // be 64 lowercase hex characters.
            if (!new[] { "epson-trial.mjs", "trial-plan.mjs", "trial-profiles.json", "epson-maintenance.ps1" }.Contains(name) || !names.Add(name) || !System.Text.RegularExpressions.Regex.IsMatch(hash, "^[a-f0-9]{64}$")) throw new IOException("Componente do teste inválido.");
            var path = Path.Combine(Folder, name);
            if (File.Exists(path) && Data.Hash(File.ReadAllBytes(path)) == hash) { done++; status("Componente do teste verificado.", 5 + done * 5); continue; }
            // Uses the same v × 0.04 progress share as Prepare.
            var bytes = await api.Bytes("/api/desktop/trial/components/" + name, "GET", null, v => status("Preparando componentes do teste…", 5 + done * 5 + (int)(v * 0.04)));
            if (Data.Hash(bytes) != hash) throw new IOException("A integridade do teste não foi confirmada.");
            Data.Write(path, bytes);
            done++;
            status("Componente do teste verificado.", 5 + done * 5);
        }
        await InstallNode(message => status(message, 20), value => status("Preparando o motor integrado…", 20 + (int)(value * 0.40)));
        await InstallEwr(message => status(message, 60), value => status("Preparando perfis Epson…", 60 + (int)(value * 0.40)));
        status("Ambiente do teste preparado.", 100);
    }
}
}
