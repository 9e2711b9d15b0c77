using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace VelvaRio;

/// <summary>
/// Link to the elevated helper NorvinexElev.exe. Ops are queued from any thread and written by a
/// background pump as newline-delimited JSON over a per-run named pipe
/// <c>norvinex-elev-&lt;nonce&gt;</c>. The helper is launched through UAC when no live connection
/// exists. Messages from the helper are raised as <see cref="Line"/>, <see cref="ClientExit"/>
/// and <see cref="DownDone"/>; <see cref="Failed"/> fires when the helper is unavailable.
/// </summary>
internal sealed class ElevLink : IDisposable
{
    private readonly record struct Item(string Op, bool OnlyIfConnected);

    private readonly object gate = new();
    private readonly ConcurrentQueue<Item> pending = new();
    private readonly string exePath;
    private Task? pump;
    private NamedPipeClientStream? pipe;
    private StreamWriter? writer;
    private bool connected;
    private bool disposed;
    public ElevLink() => exePath = Path.Combine(AppContext.BaseDirectory, "NorvinexElev.exe");

    public bool Connected
    {
        get
        {
            // Both the flag and the stream's own state must agree. The flag alone can lag behind a
            // pipe that has already broken.
            lock (gate) return connected && pipe is { IsConnected: true };
        }
    }

    /// <summary>
    /// From ANY thread. Never blocks on the helper: the op is queued and written by the
    /// background pump.
    /// </summary>
    public void Send(string op)
    {
        Program.TryGuiLog("gui| queue op: " + op);
        Enqueue(new Item(op, false));
    }

    /// <summary>
    /// From ANY thread. Dropped unless the helper is already connected, so no helper is
    /// launched just for this op.
    /// </summary>
    public void SendIfConnected(string op) => Enqueue(new Item(op, true));

    private void Enqueue(Item it)
    {
        lock (gate)
        {
            if (disposed) return;
            pending.Enqueue(it);
            // Starts at most one pump. The pump clears this field under the same lock when it
            // finds the queue empty, so an op queued after that starts a new pump instead of being
            // stranded.
            pump ??= Task.Run(PumpAsync);
        }
    }

    private async Task PumpAsync()
    {
        // Each pump run uses a fresh pipe name. A connection made by an earlier run is still
        // reused, because EnsureAsync checks the live pipe before launching anything.
        var pipeName = "norvinex-elev-" + Guid.NewGuid().ToString("N");
        for (;;)
        {
            Item it;
            lock (gate)
            {
                if (disposed) return;
                if (!pending.TryDequeue(out it))
                {
                    // The empty check and this reset happen under the gate together. Enqueue
                    // therefore either sees a pump that will still dequeue its item, or starts a
                    // new one.
                    pump = null;
                    return;
                }
            }
            // Conditional ops are dropped here, before EnsureAsync, so they never trigger a helper
            // launch.
            if (it is { OnlyIfConnected: true } && !Connected) continue;
            if (!await EnsureAsync(pipeName)) return;
            try
            {
                var w = writer!;
                w.WriteLine(JsonSerializer.Serialize(new Envelope<string>(it.Op)));
                w.Flush();
                Program.TryGuiLog("gui| op sent: " + it.Op);
            }
            catch (Exception ex)
            {
                Program.TryGuiLog("gui! op write FAILED: " + it.Op + " — " + ex.Message);
                NamedPipeClientStream? p;
                // Fields are cleared under the gate, but the pipe is disposed outside it so the
                // lock is not held during I/O.
                lock (gate) { p = pipe; connected = false; pipe = null; writer = null; }
                try { p?.Dispose(); } catch { }
                // Clears every queued op, not just the failed one. Callers learn of the loss only
                // through Failed.
                DrainAndFail();
                return;
            }
        }
    }

    /// <summary>
    /// Launch + connect the helper once per connection; reuse while the pipe is alive.
    /// Only ever called from PumpAsync, so launch attempts are already serialized.
    /// </summary>
    private async Task<bool> EnsureAsync(string pipeName)
    {
        lock (gate)
        {
            if (disposed) return false;
            if (connected && pipe is { IsConnected: true } && writer != null) return true;
        }
        // The SID goes to the helper as its second argument. It is an empty string when the
        // identity has no user SID, and off Windows, where no Windows identity can be read.
        var sid = Environment.OSVersion.Platform == PlatformID.Win32NT
            ? WindowsIdentity.GetCurrent().User?.Value ?? "" : "";
        try
        {
            if (!File.Exists(exePath)) throw new FileNotFoundException("NorvinexElev.exe");
            Process.Start(new ProcessStartInfo(exePath)
            {
                UseShellExecute = true, Verb = "runas",   // UAC prompt
                CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = $"\"{pipeName}\" \"{sid}\"",
            });
            Program.TryGuiLog("gui| helper launched (UAC accepted) pipe=" + pipeName);
        }
        catch (Exception ex)
        {
            Program.TryGuiLog("gui! helper launch FAILED: " + ex.Message);
            DrainAndFail();   // e.g. UAC declined or helper missing
            return false;
        }
        // Each failed attempt costs up to 500 ms to connect plus a 300 ms pause, so the 120 s
        // window allows about 150 attempts.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(120);   // covers UAC-prompt dwell
        while (DateTime.UtcNow < deadline)
        {
            var c = new NamedPipeClientStream(".", pipeName,
                PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await c.ConnectAsync(500);
                // No BOM is written, so the first JSON line reaches the helper without a preamble.
                var w = new StreamWriter(c, new UTF8Encoding(false)) { AutoFlush = true };
                lock (gate)
                {
                    if (disposed)
                    {
                        c.Dispose();
                        return false;
                    }
                    pipe = c; writer = w; connected = true;
                }
                Program.TryGuiLog("gui| helper pipe connected");
                // The reader is given this stream rather than the field, so it ends on its own
                // pipe even after a reconnect has replaced the field.
                _ = Task.Run(() => ReadLoop(c));   // received lines -> declared events
                return true;
            }
            catch { c.Dispose(); await Task.Delay(300); }
        }
        Program.TryGuiLog("gui! helper pipe connect deadline passed");
        DrainAndFail();
        return false;
    }

    private void ReadLoop(NamedPipeClientStream c)
    {
        try
        {
            // leaveOpen keeps disposal of the pipe with the owners of the field, not with the
            // reader.
            using var r = new StreamReader(c, Encoding.UTF8, true, 1024, leaveOpen: true);
            string? line;
            while ((line = r.ReadLine()) != null)
            {
                string? t = null, s = null;
                int code = 0;
                bool ok = false;
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    if (doc.RootElement.TryGetProperty("t", out var tEl)) t = tEl.GetString();
                    if (doc.RootElement.TryGetProperty("s", out var sEl)) s = sEl.GetString();
                    // code stays 0 when the property is missing or is not an Int32.
                    if (doc.RootElement.TryGetProperty("code", out var cEl)) cEl.TryGetInt32(out code);
                    if (doc.RootElement.TryGetProperty("ok", out var okEl))
                        ok = okEl.ValueKind == JsonValueKind.True;
                }
                catch { continue; }   // malformed object: ignore
                switch (t)
                {
                    case "line": if (s is not null) Line?.Invoke(s); break;
                    case "cexit": ClientExit?.Invoke(code); break;
                    // A helper-side start error is reported to listeners as exit code -1.
                    case "start-err": ClientExit?.Invoke(-1); break;
                    case "downdone": DownDone?.Invoke(ok); break;
                }
            }
        }
        catch
        {
            // Broken pipe — helper dead / connection lost. Same-ref discard only: a successful
            // reconnect may already have replaced the field while this loop is about to exit.
        }
        lock (gate)
        {
            if (ReferenceEquals(pipe, c)) { connected = false; pipe = null; writer = null; }
        }
        Program.TryGuiLog("gui! helper pipe read loop ended (helper gone?)");
        // Raised every time a read loop ends, including after Dispose has closed the pipe.
        Failed?.Invoke();
    }

    /// <summary>Re-arm and tell main so clicks fail fast instead of hanging.</summary>
    private void DrainAndFail()
    {
        // Clearing pump lets the next Enqueue start a new pump with a new pipe name. The pump that
        // called this returns right after.
        lock (gate) { pending.Clear(); pump = null; }
        Failed?.Invoke();
    }

    public void Dispose()
    {
        lock (gate)
        {
            // Set first so that any running pump, EnsureAsync or Enqueue stops at its next check.
            disposed = true;
            pending.Clear();
            try
            {
                if (writer != null)
                {
                    // The quit op is written directly under the gate, bypassing the queue that was
                    // just cleared.
                    writer.WriteLine(JsonSerializer.Serialize(new Envelope<string>("quit")));
                    writer.Flush();
                    Program.TryGuiLog("gui| op sent: quit (app closing)");
                }
            }
            catch { }
            try { pipe?.Dispose(); } catch { }
            connected = false;
        }
    }

    public event Action<string>? Line;
    public event Action<int>? ClientExit;
    public event Action<bool>? DownDone;
    public event Action? Failed;
}

/// <summary>One op as the helper reads it: a JSON object on its own line.</summary>
internal sealed record Envelope<T>(T Op);
