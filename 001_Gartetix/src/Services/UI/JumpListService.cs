using System.Windows;
using System.Windows.Shell;
using Gartetix.Debugging;
using Gartetix.Localization;
using Gartetix.Utilities;

namespace Gartetix.Services.UI;

/// <summary>
/// The right-click menu on the taskbar icon (Windows calls it a Jump List).
/// </summary>
/// <remarks>
/// For people who keep the main window closed. The tasks are the three things they come
/// here for. They are registered every time the app runs rather than once at install, so
/// a pinned icon picks them up without the user doing anything.
///
/// Each task starts a process that may not be us: nobody wants two copies of the app open
/// at once. So Gartetix's single-instance path tries the running instance first, and only
/// opens a new one when there is none.
/// </remarks>
public static class JumpListService
{
    /// <summary>
    /// The only task words accepted, both on the command line and over the single-instance channel.
    /// </summary>
    public const string NewRecording = "new-recording";
    public const string Settings = "settings";
    public const string Help = "help";

    /// <summary>
    /// The IPC message for a task, for the single-instance channel to carry.
    /// </summary>
    /// <remarks>
    /// Deliberately not the task name alone. The prefix marks a message as one of ours
    /// and carries nothing executable.
    /// </remarks>
    public const string MessagePrefix = "gartetix-internal:jump:";

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
    private static extern bool AllowSetForegroundWindow(int processId);

    public static void Install()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe))
            {
                return;
            }
            // An isolated copy of the app has to open its own, or its tasks would
            // carry it silently into the real one.
            var instance = DebugInstance.IsIsolated ? $"--instance {DebugInstance.Name} " : string.Empty;

            JumpTask Task(string title, string id) => new()
            {
                Title = title,
                ApplicationPath = exe,
                Arguments = $"{instance}--jump {id}",
                // Windows draws this beside the task, often tiny. Its own icon at 0, the
                // same one the taskbar uses, so it stays recognisable at that size.
                IconResourcePath = exe,
                IconResourceIndex = 0,
            };

            var jumpList = new System.Windows.Shell.JumpList
            {
                // Only the tasks; no Recent or Frequent sections.
                ShowRecentCategory = false,
                ShowFrequentCategory = false,
            };
            jumpList.JumpItems.Add(Task(S.Tray_NewRecording, NewRecording));
            jumpList.JumpItems.Add(Task(S.Common_Settings, Settings));
            jumpList.JumpItems.Add(Task(S.Common_Help, Help));

            // Needs Application.Current to exist, so this runs only once the application object is
            // up.
            System.Windows.Shell.JumpList.SetJumpList(System.Windows.Application.Current, jumpList);
            // Writing the properties is not enough on its own, especially unpackaged;
            // Apply writes the list out where Windows reads it, synchronously.
            jumpList.Apply();
            Logger.Info("[JUMP_LIST] Installed");
        }
        catch (Exception ex)
        {
            // The icon still works; only the right-click menu is missing. Worth noting
            // in the log and no more than that.
            Logger.Warning("[JUMP_LIST] Could not install the jump list: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// The task this launch was started for, if it was.
    /// </summary>
    public static string? PendingTask
    {
        get
        {
            var args = Environment.GetCommandLineArgs();
            // Stops one short of the end, so args[i + 1] always exists; a trailing "--jump" with
            // no word is ignored. The switch matches in any case, the task word only exactly.
            for (var i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], "--jump", StringComparison.OrdinalIgnoreCase)
                    && args[i + 1] is NewRecording or Settings or Help)
                {
                    return args[i + 1];
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Carry the task out. Called once the window is up and wired.
    /// </summary>
    public static void Run(string task)
    {
        Logger.Info("[JUMP_LIST] Task {Task}", task);
        // An unrecognised task does nothing beyond the log line.
        switch (task)
        {
            case NewRecording:
                ShellCommands.OpenLauncher();
                break;
            case Settings:
                ShellCommands.OpenSettings();
                break;
            case Help:
                ShellCommands.OpenHelp();
                break;
        }
    }

    /// <summary>
    /// A jump-list launch handed somewhere other than where it can run.
    /// </summary>
    /// <remarks>
    /// A jump task opens a process of its own, so under single-instance it never
    /// reaches the running app unless this is here. Help is the exception: no new
    /// window is wanted, so it happens in place and nothing is sent.
    /// </remarks>
    public static bool TryHandOff(Func<string, bool> sendToRunningInstance)
    {
        var task = PendingTask;
        // Not a jump launch: false, so the caller goes on with its usual start-up.
        if (task is null)
        {
            return false;
        }
        if (task == Help)
        {
            // Help opens from this process; returning true tells the caller the launch is already
            // dealt with.
            ShellCommands.OpenHelp();
            return true;
        }
        // Set before sending, so the running instance may bring its window to the
        // front. -1 opens the right to every process.
        AllowSetForegroundWindow(-1);
        // The result is whatever the sender reports.
        return sendToRunningInstance(MessagePrefix + task);
    }

    /// <summary>
    /// A jump-list task arrived over the single-instance channel.
    /// </summary>
    /// <remarks>
    /// Only a known task word behind the prefix is carried out.
    /// </remarks>
    public static bool TryHandleMessage(string message)
    {
        // Ordinal, so the prefix must match exactly, case included.
        if (!message.StartsWith(MessagePrefix, StringComparison.Ordinal))
        {
            return false;
        }
        var task = message[MessagePrefix.Length..];
        // An unknown word behind our prefix is dropped, yet still returns true: the prefix marks
        // the message as ours, so it is not handed on elsewhere.
        if (task is NewRecording or Settings or Help)
        {
            Run(task);
        }
        return true;
    }
}
