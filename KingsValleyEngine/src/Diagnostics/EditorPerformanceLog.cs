/*
 * Collects editor timings and events into a bounded in-memory queue and writes them as JSON lines
 * to a per-session file once a second. Start opens the file and sets Enabled. While enabled,
 * Measure scopes, Frame, Input/DrawCompleted and Event feed Enqueue. Record also folds each timing
 * into per-name aggregates under Gate, and Frame drains these into a summary event about every two
 * seconds. Flush runs from the timer and from Stop, serializing queued entries under WriterGate,
 * and Stop also runs at process exit.
 */
#nullable enable

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using KingsValley.Core.SaveSystem;

namespace KingsValley.Engine.Diagnostics;

/// <summary>Desktop-only, non-blocking diagnostics. The file contains timings, not paths or save data.</summary>
internal static class EditorPerformanceLog
{
    /// <summary>
    /// Filled by Enqueue and drained by Flush; _queued tracks its size so Enqueue can cap it at
    /// 1024 without reading the queue's count.
    /// </summary>
    private static readonly ConcurrentQueue<Entry> Pending = new();
    private static readonly Dictionary<string, Aggregate> Totals = [];
    private static readonly object Gate = new();
    private static Timer? _timer;
    private static StreamWriter? _writer;
    private static int _queued;
    /// <summary>
    /// Counts entries discarded by the queue cap or the file-size cap; every summary reports it.
    /// </summary>
    private static int _dropped;
    private static readonly object WriterGate = new();
    /// <summary>
    /// Zero means no frame has been seen yet, so the first Frame call after Start records no
    /// interval.
    /// </summary>
    private static long _lastUpdate;
    private static long _lastSummary;
    /// <summary>
    /// Zero means no input is waiting for a draw; DrawCompleted checks and resets it.
    /// </summary>
    private static long _inputStart;
    private static string? _inputName;
    /// <summary>
    /// Null forces the first Frame call to log a focus event whatever the value of isActive.
    /// </summary>
    private static bool? _focus;

    public static bool Enabled { get; private set; }

    public static string? FilePath { get; private set; }

    static EditorPerformanceLog() => AppDomain.CurrentDomain.ProcessExit += (_, _) => Stop();

    public static void Start(string context, string? directory = null)
    {
        // A repeated Start while logging is on reuses the open file and only records an
        // editor_enter event.
        if (Enabled) { Event("session", "editor_enter", context); return; }
        try
        {
            directory ??= Path.Combine(Path.GetDirectoryName(ProfileSaveService.SaveFilePath)!, "Diagnostics");
            Directory.CreateDirectory(directory);
            // The name combines the UTC time to the millisecond with the process id, and
            // FileMode.CreateNew throws IOException if the file already exists, which the catch
            // below handles.
            FilePath = Path.Combine(directory, $"editor-performance-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Environment.ProcessId}.jsonl");
            _writer = new StreamWriter(new FileStream(FilePath, FileMode.CreateNew, FileAccess.Write, FileShare.ReadWrite));
            _lastUpdate = 0;
            _lastSummary = Stopwatch.GetTimestamp();
            _focus = null;
            Totals.Clear();
            Enabled = true;
            Event("session", "start", context,
                new { Version = typeof(EditorPerformanceLog).Assembly.GetName().Version?.ToString(), environment_version = Environment.Version.ToString(),
                    os = Environment.OSVersion.ToString(), processor_count = Environment.ProcessorCount, Environment.ProcessId });
            // First flush after one second, then every second, on a thread-pool thread.
            _timer = new Timer(_ => Flush(), null, 1000, 1000);
            Console.WriteLine("[Editor diagnostics] Automatic performance log: " + FilePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Enabled = false;
            Console.WriteLine("[Editor diagnostics] Logging unavailable: " + exception.Message);
        }
    }

    /// <summary>
    /// When disabled, returns a default Scope whose null name makes Dispose record nothing.
    /// </summary>
    public static Scope Measure(string name, string? context = null) => Enabled ? new Scope(name, context) : default;

    private static void Record(string name, double ms, long bytes, string? context)
    {
        if (!Enabled) return;
        lock (Gate)
        {
            if (!Totals.TryGetValue(name, out var value)) Totals[name] = value = new();
            value.Count++; value.Total += ms; value.Maximum = Math.Max(value.Maximum, ms); value.Bytes += bytes;
            // The thresholds overlap: a 40 ms sample counts in Over16 and Over33 but not in
            // Over100.
            if (ms >= 16) value.Over16++;
            if (ms >= 33) value.Over33++;
            if (ms >= 100) value.Over100++;
        }
        // Frame intervals are logged individually only from 33 ms, other names from 16 ms; a 20 ms
        // interval is only aggregated, while a 20 ms phase is also queued as "slow".
        if (ms >= (name == "frame.interval" ? 33 : 16))
            Enqueue(new(DateTime.UtcNow, "slow", name, ms, bytes, context, null));
    }

    public static void Frame(string context, bool isActive = true)
    {
        if (!Enabled) return;
        if (_focus != isActive) { _focus = isActive; Event("focus", isActive ? "active" : "inactive", context); }
        var now = Stopwatch.GetTimestamp();
        if (_lastUpdate != 0) Record("frame.interval", Stopwatch.GetElapsedTime(_lastUpdate, now).TotalMilliseconds, 0, context);
        _lastUpdate = now;
        // Summaries come at most once per two seconds, measured from the previous summary or from
        // Start.
        if (Stopwatch.GetElapsedTime(_lastSummary, now).TotalSeconds < 2) return;
        _lastSummary = now;
        ReportSummary(context);
    }

    internal static void ReportSummary(string? context)
    {
        object[] phases;
        lock (Gate)
        {
            phases = [.. Totals.Select(p => new { p.Key, p.Value.Count, average_ms = p.Value.Total / Math.Max(1, p.Value.Count),
                maximum_ms = p.Value.Maximum, over_16ms = p.Value.Over16, over_33ms = p.Value.Over33, over_100ms = p.Value.Over100, p.Value.Bytes })];
            // Clearing after the snapshot makes each summary cover only the time since the
            // previous one, while the GC counts reported below are process-wide running totals.
            Totals.Clear();
        }
        Event("summary", "frame_phases", context, new { phases, gc0 = GC.CollectionCount(0), gc1 = GC.CollectionCount(1),
            gc2 = GC.CollectionCount(2), managed_heap_bytes = GC.GetTotalMemory(false), dropped = _dropped });
    }

    public static void Input(string name, string context)
    {
        if (!Enabled) return;
        _inputStart = Stopwatch.GetTimestamp();
        _inputName = name;
        Event("input", name, context);
    }

    public static void DrawCompleted()
    {
        if (!Enabled || _inputStart == 0) return;
        Enqueue(new(DateTime.UtcNow, "input_to_draw", _inputName ?? "action", Stopwatch.GetElapsedTime(_inputStart).TotalMilliseconds, 0, "CPU draw completed; excludes monitor presentation latency", null));
        // Resetting means one input yields at most one entry; a second Input before a draw
        // overwrites the start time.
        _inputStart = 0;
    }

    public static void Event(string kind, string name, string? context = null, object? data = null)
    {
        if (Enabled) Enqueue(new(DateTime.UtcNow, kind, name, 0, 0, context, data));
    }

    private static void Enqueue(Entry entry)
    {
        // Incrementing first reserves a slot atomically; the 1025th pending entry undoes its
        // increment and counts as dropped.
        if (Interlocked.Increment(ref _queued) > 1024) { Interlocked.Decrement(ref _queued); Interlocked.Increment(ref _dropped); return; }
        Pending.Enqueue(entry);
    }

    internal static void Flush()
    {
        lock (WriterGate)
        {
            try
            {
                while (Pending.TryDequeue(out var entry))
                {
                    // Decremented for every dequeued entry, even skipped ones, so the counter
                    // keeps matching the queue.
                    Interlocked.Decrement(ref _queued);
                    if (_writer is null) continue;
                    // Once the file reaches 5 MiB (5,242,880 bytes), later entries are counted as
                    // dropped instead of written.
                    if (_writer.BaseStream.Position >= 5 * 1024 * 1024) { Interlocked.Increment(ref _dropped); continue; }
                    _writer.WriteLine(JsonSerializer.Serialize(entry));
                }
                _writer?.Flush();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ObjectDisposedException)
            {
                // Any write failure turns logging off for the rest of the session.
                Enabled = false;
                Console.WriteLine("[Editor diagnostics] Logging stopped: " + exception.Message);
            }
        }
    }

    internal static void Stop()
    {
        _timer?.Dispose();
        _timer = null;
        lock (WriterGate)
        {
            // WriterGate is already held here, and Flush takes it again, which works because
            // Monitor locks are reentrant on the same thread.
            Event("session", "stop");
            Flush();
            Enabled = false;
            _writer?.Dispose();
            _writer = null;
        }
    }

    private sealed record Entry(DateTime Utc, string Kind, string Name, double Milliseconds, long AllocatedBytes, string? Context, object? Data);

    private sealed class Aggregate
    {
        public int Count;
        public int Over16;
        public int Over33;
        public int Over100;
        public double Total;
        public double Maximum;
        public long Bytes;
    }

    public readonly struct Scope : IDisposable
    {
        private readonly string? _name;
        private readonly string? _context;
        private readonly long _start;
        private readonly long _bytes;

        internal Scope(string name, string? context)
        {
            _name = name;
            _context = context;
            _start = Stopwatch.GetTimestamp();
            // Allocation counts are per thread, so the difference in Dispose only counts
            // allocations made on the thread that created the scope.
            _bytes = GC.GetAllocatedBytesForCurrentThread();
        }

        public void Dispose()
        {
            if (_name is not null)
                EditorPerformanceLog.Record(_name, Stopwatch.GetElapsedTime(_start).TotalMilliseconds,
                    GC.GetAllocatedBytesForCurrentThread() - _bytes, _context);
        }
    }
}
