using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Gartetix.Utilities;
using Gst;

namespace Gartetix.Capture.Pipeline;

/// <summary>
/// One occurrence of a pipeline's bus messages, kept as plain strings: the GstMessage is unrefd as
/// soon as the bus loop has the text out, so nothing outside the loop holds a native reference.
/// </summary>
internal sealed record PipelineMessage(string Pipeline, string Element, string Text, string Debug, bool IsError);

/// <summary>
/// A retained pipeline.
///
/// Owns everything that has a lifetime across start / drop / resume / stop:
///   (1) the native structures it allocated, which belong to no GstObject and are released with it;
///   (2) a dedicated thread blocking on the bus, which is how the app finds out that the source ended
///       the stream under it.
///
/// The loop never touches a GstMessage after it has been handled: each one is disposed as soon as its
/// text is out.
/// </summary>
[SupportedOSPlatform("linux")]
internal sealed partial class GstPipelineRunner : IDisposable
{
    private readonly Gst.Pipeline _pipeline;
    private readonly Bus _bus;
    private readonly Element _valve;
    /// <summary>
    /// The valve's src pad, into which EOS is pushed.
    /// </summary>
    private readonly nint _valveSrcPad;
    /// <summary>
    /// Valves on the side paths. EOS is sent into each of them directly.
    /// </summary>
    private readonly List<(Element Valve, nint Pad)> _sideValves;
    private readonly Dictionary<string, nint> _eosFlags;
    /// <summary>
    /// Native structures allocated by <see cref="Alloc{T}"/>, released at dispose.
    /// </summary>
    private readonly List<nint> _allocations;
    private readonly TaskCompletionSource _eos;
    private readonly Thread _busThread;
    private volatile bool _stopping;
    private volatile bool _eosRequested;
    private bool _disposed;

    public string Name { get; }

    public unsafe ValveState* Valve { get; }

    public event Action<PipelineMessage>? Message;
    public event Action<GstPipelineRunner>? EndedBySource;

    /// <summary>
    /// Finds an element of the pipeline by its name; throws when there is none.
    /// </summary>
    public Element Element(string name)
        => _pipeline.GetByName(name) ?? throw new InvalidOperationException($"{Name}: no element '{name}'");

    /// <summary>
    /// The native pointer of an element. Valid while this runner is alive.
    /// </summary>
    public nint Handle(string elementName) => Element(elementName).Handle.DangerousGetHandle();

    /// <summary>The bus's native reference. Valid while this runner is alive.</summary>
    public nint BusHandle => _bus.Handle.DangerousGetHandle();

    /// <summary>
    /// Allocates a zero-filled native structure released when the runner is disposed.
    /// </summary>
    public unsafe T* Alloc<T>() where T : unmanaged
    {
        // Zero-filled so every field starts at zero; the pointer lives until dispose, so native
        // code may keep it while the runner exists.
        void* ptr = NativeMemory.AllocZeroed((nuint)sizeof(T));
        _allocations.Add((nint)ptr);
        return (T*)ptr;
    }

    /// <summary>
    /// Binds this pipeline to the shared clock and base time, starts the bus thread and sets PLAYING.
    /// </summary>
    public void Start(Gst.Clock clock, ulong baseTime)
    {
        _pipeline.UseClock(clock);
        // A start time of GST_CLOCK_TIME_NONE (ulong.MaxValue) stops the pipeline from choosing
        // its own base time on state changes, so the shared base time set next is kept.
        _pipeline.SetStartTime(new ClockTime(ulong.MaxValue));
        _pipeline.SetBaseTime(new ClockTime(baseTime));
        // The bus thread runs before PLAYING is requested, so errors posted during the state
        // change are handled as they arrive.
        _busThread.Start();
        if (_pipeline.SetState(State.Playing) == StateChangeReturn.Failure)
            throw new InvalidOperationException($"{Name}: PLAYING was refused");
    }

    /// <summary>
    /// Resumes or drops the video branch at its valve by setting the valve's 'drop' property.
    /// </summary>
    public void SetDrop(bool drop) => SetDrop(_valve, drop);

    /// <summary>
    /// Same drop switch for any valve found by name; throws when the name is unknown.
    /// </summary>
    public void SetValve(string valveName, bool drop) => SetDrop(Element(valveName), drop);

    private static void SetDrop(Element valve, bool drop)
    {
        using var value = new GObject.Value(GObject.Type.Boolean);
        value.SetBoolean(drop);
        valve.SetProperty("drop", value);
    }

    /// <summary>
    /// Ends the stream: drops every valve and pushes EOS into its src pad, the main valve first and then
    /// each side valve.
    /// </summary>
    public void RequestEndOfStream()
    {
        // Set before any EOS is pushed, so the bus thread treats the coming EOS as requested and
        // does not raise EndedBySource.
        _eosRequested = true;
        // The valve drops first so that no further buffers follow the EOS out of its src pad.
        SetDrop(true);
        NativeGst.PushEos(_valveSrcPad);
        foreach (var (valve, pad) in _sideValves)
        {
            SetDrop(valve, true);
            NativeGst.PushEos(pad);
        }
    }

    /// <summary>
    /// True when the pipeline has posted end-of-stream within the timeout.
    /// </summary>
    public async Task<bool> WaitForEndOfStreamAsync(TimeSpan timeout)
        => await Task.WhenAny(_eos.Task, Task.Delay(timeout)).ConfigureAwait(false) == _eos.Task;

    /// <summary>
    /// Runs on the dedicated bus thread until stopping is set or a bus read throws.
    /// </summary>
    private void BusLoop()
    {
        while (!_stopping)
        {
            Message? message;
            try
            {
                // The 100 ms timeout (100_000_000 ns) bounds how long a stop waits to be seen;
                // messages of other types are popped and discarded.
                message = _bus.TimedPopFiltered(new ClockTime(100_000_000), MessageType.Error | MessageType.Warning | MessageType.Eos | MessageType.Latency);
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "[CAPTURE] {Pipeline}: bus read failed", Name);
                // A failed read ends the loop for good; later messages, EOS included, are never
                // handled.
                break;
            }

            // Null means the timeout passed with no matching message.
            if (message is null)
                continue;

            try
            {
                if (message.Type == MessageType.Eos)
                {
                    // TrySetResult because EOS can be posted more than once; only the first
                    // completes the task.
                    _eos.TrySetResult();
                    // An EOS nobody requested means the source ended the stream.
                    if (!_eosRequested)
                        EndedBySource?.Invoke(this);
                    // continue still runs the finally, so the message is disposed.
                    continue;
                }

                if (message.Type == MessageType.Latency)
                {
                    // A sink's latency changed: the pipeline's latency is recalculated here, on the bus thread.
                    _pipeline.RecalculateLatency();
                    continue;
                }

                var raw = message.Handle.DangerousGetHandle();
                var isError = message.Type == MessageType.Error;
                var (text, debug) = NativeGst.ParseErrorOrWarning(raw, isError);
                var element = NativeGst.MessageSourceName(raw);

                if (isError) Logger.Error("[CAPTURE] {Pipeline}/{Element}: {Text} ({Debug})", Name, element, text, debug);
                else Logger.Warning("[CAPTURE] {Pipeline}/{Element}: {Text}", Name, element, text);

                Message?.Invoke(new PipelineMessage(Name, element, text, debug, isError));
            }
            catch (Exception ex)
            {
                // Failures in parsing or in subscribers are logged and the loop keeps reading.
                Logger.Error(ex, "[CAPTURE] {Pipeline}: bus message handling failed", Name);
            }
            finally
            {
                message.Dispose();
            }
        }
    }

}
