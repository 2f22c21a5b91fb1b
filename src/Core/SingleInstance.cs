/*
 * Lets one process per name act as the primary instance and makes later launches pass their file
 * lists to it. Start tries to take a named mutex: the owner gets a Primary that accepts named-pipe
 * connections, and any other launch calls Forward to send its files and wait for an "OK" reply. A
 * request is a header line, one path per line and a blank line, and ReadRequest parses it on the
 * primary side. Requests that arrive before SetHandler is called are queued and then replayed to
 * the handler. If the mutex cannot be created or forwarding fails before its deadline, the caller
 * gets Standalone.
 */
namespace Norsavio.Core;
using System.IO.Pipes;
public static class SingleInstance
{
    public enum Outcome { Primary, Forwarded, Standalone }
    const string Magic = "NORSAVIO1";
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeServerProcessId(nint pipe, out uint pid);
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    static extern bool AllowSetForegroundWindow(uint pid);
    /// <summary>
    /// Builds a per-user, per-session name: every character of the user name that is not a letter
    /// or digit becomes '_', so "a.b" gives "a_b", and the session id is 0 if the process query
    /// throws.
    /// </summary>
    public static string DefaultName()
    {
        int sid = 0; try { sid = System.Diagnostics.Process.GetCurrentProcess().SessionId; } catch { }
        var user = new string((Environment.UserName ?? "user").Select(c => char.IsLetterOrDigit(c)?c:'_').ToArray());
        return $"Norsavio.SI.{user}.{sid}";
    }
    public sealed class Primary : IDisposable
    {
        readonly System.Threading.Mutex _mutex;
        readonly string _pipe;
        readonly System.Threading.CancellationTokenSource _cts = new();
        /// <summary>
        /// Stays null until SetHandler runs; until then parsed requests go to _pending, and both
        /// fields are only touched under _lock.
        /// </summary>
        Action<string[]>? _handler;
        readonly List<string[]> _pending = new();
        readonly object _lock = new();

        internal Primary(System.Threading.Mutex m, string pipe)
        {
            _mutex = m; _pipe = pipe;
            Task.Run(ServeLoop);
        }
        public string PipeName => _pipe;
        /// <summary>
        /// Takes the queue under the lock but runs the handler on queued requests outside it, on
        /// the caller's thread, in arrival order.
        /// </summary>
        public void SetHandler(Action<string[]> h)
        {
            List<string[]> pend;
            lock (_lock) { _handler = h; pend = _pending.ToList(); _pending.Clear(); }
            foreach (var f in pend) h(f);
        }
        /// <summary>
        /// Each pass creates a fresh server instance (-1 allows the maximum number of instances)
        /// and gives the connected stream to Handle on its own task, so a slow client does not hold
        /// up the next one. Setting conn to null hands ownership over, so the catch blocks do not
        /// dispose a stream that is still in use. After other errors the loop waits 300 ms, and a
        /// cancel during that wait ends it.
        /// </summary>
        async Task ServeLoop()
        {
            while (!_cts.IsCancellationRequested)
            {
                NamedPipeServerStream? conn = null;
                try
                {
                    conn = new NamedPipeServerStream(_pipe, PipeDirection.InOut, -1,
                               PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly|PipeOptions.Asynchronous);
                    await conn.WaitForConnectionAsync(_cts.Token);
                    var c = conn; conn = null;
                    _ = Task.Run(() => Handle(c));
                }
                catch (OperationCanceledException) { conn?.Dispose(); break; }
                catch { conn?.Dispose(); try { await Task.Delay(300, _cts.Token); } catch { break; } }
            }
        }
        /// <summary>
        /// Gives each client 5 seconds, also cut short by Dispose. "OK" is written before the
        /// handler runs, so Forward on the other side returns once the request is parsed. A bad
        /// header gets no reply, and the stream is disposed in every case.
        /// </summary>
        async Task Handle(NamedPipeServerStream s)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                cts.CancelAfter(5000);
                var files = await ReadRequest(s, cts.Token);
                if (files is null) return;
                var ok = System.Text.Encoding.UTF8.GetBytes("OK\n");
                await s.WriteAsync(ok, cts.Token); await s.FlushAsync(cts.Token);
                Action<string[]>? h; 
                lock (_lock) { h = _handler; if (h is null) _pending.Add(files); }
                if (h is not null) h(files);
            }
            catch { }
            finally { s.Dispose(); }
        }
        public void Dispose()
        {
            _cts.Cancel();
            try { _mutex.ReleaseMutex(); } catch { }
            _mutex.Dispose();
        }
    }

    /// <summary>
    /// Reads 4096 bytes at a time up to 1048576 bytes, or until the stream ends, and decodes the
    /// whole buffer after each read to look for the terminator. For example, "NORSAVIO1\na.pdf\n\n"
    /// splits into "NORSAVIO1", "a.pdf", "", "" and returns just "a.pdf".
    /// </summary>
    static async Task<string[]?> ReadRequest(Stream s, CancellationToken ct)
    {
        var buf = new MemoryStream();
        var one = new byte[4096];
        while (buf.Length < 1048576)
        {
            var read = await s.ReadAsync(one, ct);
            if (read <= 0) break;
            buf.Write(one, 0, read);
            var txt = System.Text.Encoding.UTF8.GetString(buf.ToArray());
            // The writer always ends a request with an empty line, so a trailing "\n\n" marks a
            // complete request; a request with no files is "NORSAVIO1\n\n".
            if (txt.EndsWith("\n\n") || txt == "NORSAVIO1\n\n") break;
        }
        var lines = System.Text.Encoding.UTF8.GetString(buf.ToArray()).Split('\n');
        if (lines.Length == 0 || lines[0] != Magic) return null;
        return lines.Skip(1).Where(l => l.Length > 0).ToArray();
    }

    /// <summary>
    /// The pipe name is name itself and the mutex name adds ".m". If the mutex already exists,
    /// WaitOne(0) tries once without blocking, and an abandoned mutex counts as owned.
    /// </summary>
    public static Outcome Start(string name, IReadOnlyList<string> files, out Primary? primary, int forwardTimeoutMs = 6000)
    {
        primary = null;
        var mutexName = (OperatingSystem.IsWindows() ? "Local\\" : "Global\\") + name + ".m";
        bool owned;
        System.Threading.Mutex mutex;
        try { mutex = new System.Threading.Mutex(true, mutexName, out owned); }
        catch { return Outcome.Standalone; }
        if (!owned) { try { owned = mutex.WaitOne(0); } catch (AbandonedMutexException) { owned = true; } }
        if (owned)
        {
            primary = new Primary(mutex, name);
            return Outcome.Primary;
        }
        mutex.Dispose();

        if (!Forward(name, files, forwardTimeoutMs)) return Outcome.Standalone;
        return Outcome.Forwarded;
    }

    /// <summary>
    /// Newlines are removed from each path so that it stays on one line. Each try connects for the
    /// remaining time, capped at 1500 ms and at least 200 ms, so 100 ms left still gives 200. It
    /// waits up to 3 s for the reply and retries every 250 ms until the deadline.
    /// </summary>
    public static bool Forward(string name, IReadOnlyList<string> files, int timeoutMs)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        var req = System.Text.Encoding.UTF8.GetBytes("NORSAVIO1\n" + string.Concat(files.Select(f => f.Replace("\n","") + "\n")) + "\n");
        while (true)
        {
            try
            {
                using var c = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
                var left = (int)Math.Max(200, (deadline - DateTime.UtcNow).TotalMilliseconds);
                c.Connect(Math.Min(left, 1500));
                // Windows limits which processes may take the foreground, so the primary's process
                // is granted that right before it is sent the files.
                if (OperatingSystem.IsWindows()) AllowForeground(c);
                c.Write(req); c.Flush();
                var ans = new byte[3]; int got = 0;
                var rt = Task.Run(() => { while (got < 3) { int r=c.Read(ans,got,3-got); if(r<=0)break; got+=r;} });
                if (rt.Wait(3000) && got >= 2 && ans[0]=='O' && ans[1]=='K') return true;
            }
            catch { }
            if (DateTime.UtcNow >= deadline) return false;
            Thread.Sleep(250);
        }
    }

    static void AllowForeground(NamedPipeClientStream c)
    {
        try { if (GetNamedPipeServerProcessId(c.SafePipeHandle.DangerousGetHandle(), out var pid)) AllowSetForegroundWindow(pid); } catch { }
    }

    /// <summary>
    /// Compares full paths with trailing separators removed, or the raw string if GetFullPath
    /// throws. On Windows "C:\Docs\" equals "c:\docs".
    /// </summary>
    public static bool SameFile(string a, string b)
    {
        string N(string p) { try { return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); } catch { return p; } }
        return string.Equals(N(a), N(b), OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
             ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }
}
