/*
 * Opens a session-bus connection and drives the desktop ScreenCast portal through CreateSession,
 * SelectSources and Start, turning the Start results into stream descriptions plus an optional
 * restore token. Each portal call goes through RequestAsync, which subscribes to the Response
 * signal on a precomputed request path before sending the call, so an early reply is still caught.
 * The session handle from CreateSession is stored and reused by SelectSources, Start,
 * OpenPipeWireRemote and DisposeAsync, so StartAsync must finish before the PipeWire remote is
 * opened. A watch on the session's Closed signal raises the Closed event, and disposal drops that
 * watch, closes the session and disposes the connection.
 */
using System.Runtime.Versioning;
using Gartetix.Capture.Engine;
using Gartetix.Utilities;
using Microsoft.Win32.SafeHandles;
using Tmds.DBus.Protocol;

namespace Gartetix.Capture.Portal;

/// <summary>
/// Client for <c>org.freedesktop.portal.ScreenCast</c>, talked to directly over DBus with
/// Tmds.DBus.Protocol.
///
/// The portal is asynchronous: every method answers with a Request child object that delivers
/// its result as a Response signal.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class ScreenCastPortal : IScreenCastSession, IAsyncDisposable
{
    private const string Dest = "org.freedesktop.portal.Desktop";
    private const string ObjPath = "/org/freedesktop/portal/desktop";
    private const string Iface = "org.freedesktop.portal.ScreenCast";

    /// <summary>
    /// Source type bits can be combined, e.g. SourceMonitor | SourceWindow = 3 offers both kinds of
    /// source.
    /// </summary>
    public const uint SourceMonitor = 1;
    public const uint SourceWindow = 2;
    /// <summary>
    /// Sent as the cursor_mode value, while PersistUntilRevoked is sent as persist_mode.
    /// </summary>
    public const uint CursorMetadata = 4;
    public const uint PersistUntilRevoked = 2;

    private readonly DBusConnection _bus;
    /// <summary>
    /// Object path of the portal session, null until CreateSession succeeds; later calls read it
    /// with the null-forgiving operator.
    /// </summary>
    private string? _session;
    /// <summary>
    /// Shared by request and session tokens and bumped with Interlocked, so concurrent requests get
    /// distinct handles.
    /// </summary>
    private int _counter;
    /// <summary>
    /// Subscription to the session's Closed signal, set in StartAsync and disposed first in
    /// DisposeAsync.
    /// </summary>
    private IDisposable? _closedWatch;

    private ScreenCastPortal(DBusConnection bus) => _bus = bus;

    /// <inheritdoc />
    public event EventHandler? Closed;

    public static async Task<ScreenCastPortal> ConnectAsync(string appId, CancellationToken cancellationToken)
    {
        // Fails before any connection is made when no session bus address is known.
        var address = DBusAddress.Session
            ?? throw new ScreenSourceException(false, "no session bus", null);
        var bus = new DBusConnection(address);

        try
        {
            // The connect is bounded at five seconds; on the listed failures the connection is
            // disposed and the error is rewrapped.
            await bus.ConnectAsync().AsTask()
                .WaitAsync(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is DBusExceptionBase or TimeoutException or IOException or System.Net.Sockets.SocketException)
        {
            bus.Dispose();
            throw new ScreenSourceException(false, $"session bus: {ex.Message}", ex);
        }

        var portal = new ScreenCastPortal(bus);
        // Registration is only attempted for a non-empty app id, and only DBus error replies are
        // downgraded to a warning.
        if (!string.IsNullOrEmpty(appId))
        {
            try
            {
                await bus.CallMethodAsync(portal.Message(
                    ObjPath, "org.freedesktop.host.portal.Registry", "Register", "sa{sv}",
                    (ref MessageWriter w) => { w.WriteString(appId); w.WriteDictionary(new Dictionary<string, VariantValue>()); },
                    destination: Dest)).ConfigureAwait(false);
                Logger.Info("[PORTAL] Registered as {AppId}", appId);
            }
            catch (DBusErrorReplyException ex)
            {
                // Registration only names the consent record; without it the grant is filed
                // under the current process rather than this application.
                Logger.Warning("[PORTAL] Registering {AppId} failed ({Error}); restore tokens are kept for no app id", appId, ex.ErrorName);
            }
        }

        return portal;
    }

    /// <summary>
    /// Builds a method call.
    /// </summary>
    private MessageBuffer Message(string path, string iface, string member, string? signature,
                                  BodyWriter body, string? destination = Dest)
    {
        // The writer is disposed in finally even if the body delegate throws.
        var writer = _bus.GetMessageWriter();
        try
        {
            writer.WriteMethodCallHeader(destination, path, iface, member, signature);
            body(ref writer);
            return writer.CreateMessage();
        }
        finally
        {
            writer.Dispose();
        }
    }

    /// <summary>
    /// The portal's interface version.
    /// </summary>
    public Task<uint> GetVersionAsync() =>
        _bus.CallMethodAsync<uint>(
            Message(ObjPath, "org.freedesktop.DBus.Properties", "Get", "ss",
                (ref MessageWriter w) => { w.WriteString(Iface); w.WriteString("version"); }, destination: Dest),
            static (Message m, object? _) => m.GetBodyReader().ReadVariantValue().GetUInt32());

    /// <summary>
    /// Calls a portal method and waits for its Response signal. The handle is derived from the
    /// sender name and a token so it can be computed without the reply.
    /// </summary>
    private async Task<Dictionary<string, VariantValue>> RequestAsync(string member, string signature,
                                                                      BodyWriter writeArgs,
                                                                      Dictionary<string, VariantValue> options,
                                                                      CancellationToken cancellationToken)
    {
        // Example: in process 4242, the third token drawn from the counter is "gartetix4242_3".
        var token = $"gartetix{Environment.ProcessId}_{Interlocked.Increment(ref _counter)}";
        // A unique name ":1.57" becomes "1_57", giving the handle
        // /org/freedesktop/portal/desktop/request/1_57/gartetix4242_3.
        var sender = _bus.UniqueName.TrimStart(':').Replace('.', '_');
        var handle = $"/org/freedesktop/portal/desktop/request/{sender}/{token}";

        var tcs = new TaskCompletionSource<(uint response, Dictionary<string, VariantValue> results)>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Awaited before the method call is sent so a Response arriving right after the call is
        // not lost; the subscription is disposed when this method returns or throws.
        using var subscription = await _bus.WatchSignalAsync(Dest, handle, "org.freedesktop.portal.Request", "Response",
            static (Message m, object? _) =>
            {
                var reader = m.GetBodyReader();
                return (reader.ReadUInt32(), reader.ReadDictionaryOfStringToVariantValue());
            },
            n =>
            {
                // Signal values complete the task and a watch exception faults it; other
                // notifications leave it pending.
                if (n.HasValue) tcs.TrySetResult(n.Value);
                else if (n.Exception is { } exception) tcs.TrySetException(exception);
            }).ConfigureAwait(false);

        // Adds handle_token to the caller's dictionary so the portal files the request under the
        // precomputed handle.
        options["handle_token"] = token;
        await _bus.CallMethodAsync(Message(ObjPath, Iface, member, signature,
            (ref MessageWriter w) => { writeArgs(ref w); w.WriteDictionary(options); })).ConfigureAwait(false);

        // Registered only after the call is sent; cancellation stops the wait here with a
        // cancelled task.
        using var _ = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));
        var (response, results) = await tcs.Task.ConfigureAwait(false);
        // Response 1 is a user cancel and is flagged true; any other nonzero code, e.g. 2, is
        // flagged false.
        if (response == 1)
            throw new ScreenSourceException(true, $"{member}: cancelled by the user", null);
        if (response != 0)
            throw new ScreenSourceException(false, $"{member}: portal response {response}", null);
        return results;
    }

    public async Task<PortalStartResult> StartAsync(uint sourceTypes, string? restoreToken,
                                                    CancellationToken cancellationToken)
    {
        // CreateSession takes only options; a second token from the same counter names the
        // session.
        var create = await RequestAsync(
            "CreateSession", "a{sv}",
            static (ref MessageWriter _) => { },
            new Dictionary<string, VariantValue>
            {
                ["session_handle_token"] = $"gartetix{Environment.ProcessId}_{Interlocked.Increment(ref _counter)}",
            }, cancellationToken).ConfigureAwait(false);
        // session_handle is returned as a string result and kept for every later session call.
        _session = create["session_handle"].GetString();

        // Any Closed signal logs a warning and raises Closed; watch errors are ignored.
        _closedWatch = await _bus.WatchSignalAsync(Dest, _session, "org.freedesktop.portal.Session", "Closed",
            static (Message _, object? _) => true,
            n => { if (n.HasValue) { Logger.Warning("[PORTAL] The screen-cast session was closed by the system"); Closed?.Invoke(this, EventArgs.Empty); } })
            .ConfigureAwait(false);

        var options = new Dictionary<string, VariantValue>
        {
            ["types"] = VariantValue.UInt32(sourceTypes),
            ["cursor_mode"] = VariantValue.UInt32(CursorMetadata),
            ["multiple"] = VariantValue.Bool(false),
            // Persistent yields a restore token, which lets the next selection start without the
            // picker dialog instead of a grant that only lives for this session.
            ["persist_mode"] = VariantValue.UInt32(PersistUntilRevoked),
        };
        // The restore token is only sent when non-empty, so a null or empty value always shows the
        // picker.
        if (!string.IsNullOrEmpty(restoreToken))
            options["restore_token"] = restoreToken;

        // SelectSources returns nothing useful here; only its success or failure matters.
        await RequestAsync("SelectSources", "oa{sv}",
            (ref MessageWriter w) => w.WriteObjectPath(_session!), options, cancellationToken).ConfigureAwait(false);

        // The empty string leaves the parent window unspecified.
        var start = await RequestAsync("Start", "osa{sv}",
            (ref MessageWriter w) => { w.WriteObjectPath(_session!); w.WriteString(string.Empty); },
            new Dictionary<string, VariantValue>(), cancellationToken).ConfigureAwait(false);

        var streams = new List<PortalStream>();
        // A reply without streams yields an empty list rather than an error.
        if (start.TryGetValue("streams", out var array))
            for (var i = 0; i < array.Count; i++)
                streams.Add(ParseStream(array.GetItem(i)));

        // Null when the portal handed back no restore token.
        var token = start.TryGetValue("restore_token", out var t) ? t.GetString() : null;
        return new PortalStartResult(streams, token);
    }

    private static PortalStream ParseStream(VariantValue item)
    {
        // (node id, properties), and the source type rides in the properties rather than with the
        // node, which is also how a window is told apart from a monitor.
        var properties = item.GetItem(1);
        // Missing properties keep these defaults; placed stays false so a stream without a
        // position differs from one at (0, 0).
        uint sourceType = 0;
        int x = 0, y = 0, width = 0, height = 0;
        var placed = false;
        for (var i = 0; i < properties.Count; i++)
        {
            var (key, value) = properties.GetDictionaryEntry(i);
            switch (key.GetString())
            {
                // Keys other than these three are ignored.
                case "source_type": sourceType = value.GetUInt32(); break;
                case "size":
                    (width, height) = (value.GetItem(0).GetInt32(), value.GetItem(1).GetInt32());
                    break;
                case "position":
                    (x, y) = (value.GetItem(0).GetInt32(), value.GetItem(1).GetInt32());
                    placed = true;
                    break;
            }
        }
        // The node id comes from the first tuple item.
        return new PortalStream(item.GetItem(0).GetUInt32(), sourceType, x, y, width, height, placed);
    }

    /// <summary>
    /// Returns the file descriptor from the reply and depends on _session, so StartAsync must have
    /// finished first.
    /// </summary>
    public Task<SafeFileHandle> OpenPipeWireRemoteAsync() =>
        _bus.CallMethodAsync<SafeFileHandle>(
            Message(ObjPath, Iface, "OpenPipeWireRemote", "oa{sv}",
                (ref MessageWriter w) =>
                {
                    w.WriteObjectPath(_session!);
                    w.WriteDictionary(new Dictionary<string, VariantValue>());
                }, destination: Dest),
            static (Message m, object? _) => m.GetBodyReader().ReadHandle<SafeFileHandle>());

    public async ValueTask DisposeAsync()
    {
        // Dropping the watch first means a Closed signal during shutdown no longer raises the
        // event.
        _closedWatch?.Dispose();
        if (_session is { } session)
        {
            // The session is meant to die with the process, but an explicit close keeps the portal
            // from holding the source past the end of the capture.
            try
            {
                // Close is bounded at three seconds; DBus errors are swallowed silently while
                // timeouts and other failures are logged.
                await _bus.CallMethodAsync(Message(session, "org.freedesktop.portal.Session", "Close", null,
                    static (ref MessageWriter _) => { }, destination: Dest))
                    .WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
                Logger.Info("[PORTAL] ScreenCast session closed");
            }
            catch (Exception ex)
            {
                if (ex is not DBusExceptionBase)
                    Logger.Warning("[PORTAL] Closing the ScreenCast session failed: {Message}", ex.Message);
            }
        }
        // The connection is disposed whether or not the session close succeeded.
        _bus.Dispose();
    }

    /// <summary>
    /// A ref parameter is needed because MessageWriter is written through by reference, which the
    /// generic delegate types cannot express.
    /// </summary>
    private delegate void BodyWriter(ref MessageWriter writer);
}
