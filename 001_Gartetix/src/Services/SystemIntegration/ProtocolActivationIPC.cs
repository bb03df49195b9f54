using System.IO.Pipes;
using System.Text;
using System.Windows;
using Gartetix.Debugging;
using Gartetix.Services.UI;
using Gartetix.Utilities;
using Gartetix.Windows.AppShell;

namespace Gartetix.Services.SystemIntegration;

/// <summary>
/// The channel a second launch uses to hand its work to the running instance: a named pipe for this
/// user (and debug instance), scoped to the package as the single-instance mutex is, one line a
/// connection, answered "OK" once received.
/// </summary>
public sealed class ProtocolActivationIPC
{
    public const string ActivateMessage = "gartetix-internal:activate";

    private static readonly string DefaultPipeName = SingleInstanceMutexCoordinator.GetMutexNameForCurrentPackage(
        "Gartetix-Activation-" + Environment.UserName + DebugInstance.Suffix);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);
    private const int SendAttempts = 3;

    public static ProtocolActivationIPC Instance { get; } = new(DefaultPipeName, Route);

    private readonly string _pipeName;
    private readonly Action<string> _onMessage;
    private CancellationTokenSource? _listening;

    internal ProtocolActivationIPC(string pipeName, Action<string> onMessage)
    {
        _pipeName = pipeName;
        _onMessage = onMessage;
    }

    /// <summary>
    /// Sends one message to the running instance, retrying while it may still be starting its
    /// listener. True once the listener confirmed it.
    /// </summary>
    public static bool SendToExistingInstance(string message) => Send(DefaultPipeName, message);

    internal static bool Send(string pipeName, string message)
    {
        for (var attempt = 1; attempt <= SendAttempts; attempt++)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
                pipe.Connect((int)ConnectTimeout.TotalMilliseconds);
                using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
                using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
                writer.WriteLine(message);
                if (reader.ReadLine() == "OK") return true;
            }
            catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
            {
                Logger.Warning("[IPC] Hand-off attempt {Attempt} failed: {Message}", attempt, ex.Message);
            }
            Thread.Sleep(250 * attempt);
        }
        return false;
    }

    public void StartListening()
    {
        if (_listening is not null) return;
        _listening = new CancellationTokenSource();
        var token = _listening.Token;
        _ = Task.Run(() => ListenAsync(token));
        Logger.Info("[IPC] Listening on {Pipe}", _pipeName);
    }

    public void StopListening()
    {
        _listening?.Cancel();
        _listening = null;
    }

    private async Task ListenAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
                using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
                await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
                var message = await reader.ReadLineAsync(token).ConfigureAwait(false);
                if (string.IsNullOrEmpty(message)) continue;
                await writer.WriteLineAsync("OK").ConfigureAwait(false);
                Logger.Info("[IPC] Received {Message}", Logger.SanitizeUriForLog(message));
                _onMessage(message);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                // One broken connection must not end the hand-off path for every later launch; a
                // pipe that can't be made fails at once, so the next try waits a moment.
                Logger.Warning(ex, "[IPC] Listener connection failed");
                await Task.WhenAny(Task.Delay(RetryDelay, token)).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Jump list tasks, "activate" and protocol links, each to its handler on the UI thread.</summary>
    private static void Route(string message)
    {
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (JumpListService.TryHandleMessage(message)) return;
            if (message == ActivateMessage) ShellCommands.OpenLauncher();
            else if (ProtocolActivationParser.IsGartetixActivationUrl(message)) URLSchemeHandler.Instance.ProcessURL(message);
            else Logger.Warning("[IPC] Ignoring an unknown message");
        });
    }
}
