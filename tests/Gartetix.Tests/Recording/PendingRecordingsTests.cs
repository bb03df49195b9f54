using Gartetix.Core.Models.Events;
using Gartetix.Core.Platform;
using Gartetix.Services.API;
using Gartetix.Services.Authentication;
using Gartetix.Services.Recording;

namespace Gartetix.Tests.Recording;

/// A recording stopped and kept on this PC is found at the next launch and handed to the upload manager.
/// Runs apart from the other users of the app's data folder (its pending store and settings file).
[Collection(Settings.LaunchAtLoginSettingTests.SettingsFile)]
public class PendingRecordingsTests
{
    [Fact]
    public void A_recording_kept_at_stop_is_waiting_at_the_next_launch_with_its_events()
    {
        var root = Path.Combine(TestEnvironment.DataHome, "pending-" + Guid.NewGuid().ToString("N"));
        var stopped = new PendingRecordingStore(root);
        var manifest = Kept("rec_kept");
        File.WriteAllBytes(Path.Combine(stopped.DirectoryFor(manifest.RecordingId), "video.mp4"), [1, 2, 3]);
        stopped.SaveRawEvents(manifest.RecordingId, [new TrackedEventData { EventType = "left_click", Timestamp = 1200 }]);
        manifest.RawEventsFile = PendingRecordingStore.RawEventsFileName;
        stopped.Save(manifest);

        var nextLaunch = new PendingRecordingStore(root);
        nextLaunch.RecoverAfterLaunch(DateTime.UtcNow);

        var waiting = Assert.Single(nextLaunch.Waiting());
        Assert.Equal(manifest.RecordingId, waiting.Manifest.RecordingId);
        Assert.Equal("left_click", Assert.Single(PendingRecordingStore.LoadRawEvents(waiting)).EventType);
    }

    [Fact]
    public void An_upload_the_app_quit_during_is_waiting_again_at_the_next_launch()
    {
        var root = Path.Combine(TestEnvironment.DataHome, "pending-" + Guid.NewGuid().ToString("N"));
        var manifest = Kept("rec_uploading");
        manifest.State = PendingRecordingState.Uploading;
        new PendingRecordingStore(root).Save(manifest);

        var nextLaunch = new PendingRecordingStore(root);
        nextLaunch.RecoverAfterLaunch(DateTime.UtcNow);

        Assert.Equal(manifest.RecordingId, Assert.Single(nextLaunch.Waiting()).Manifest.RecordingId);
    }

    [Fact]
    public void A_recording_the_app_died_during_comes_back_with_its_journal_and_its_restarted_camera()
    {
        var root = Path.Combine(TestEnvironment.DataHome, "pending-" + Guid.NewGuid().ToString("N"));
        var crashed = new PendingRecordingStore(root);
        var manifest = Kept("rec_crashed");
        manifest.State = PendingRecordingState.Recording;
        crashed.Save(manifest);
        // What a recorder that died leaves: its video, a camera track that a restart moved to a new
        // file, and the journal of its events.
        var directory = crashed.DirectoryFor(manifest.RecordingId);
        File.WriteAllBytes(Path.Combine(directory, "video.mp4"), Mp4InspectorTests.TwoSecondFragmentedMp4());
        File.WriteAllBytes(Path.Combine(directory, "camera-video-638712345678901234.mp4"), Mp4InspectorTests.TwoSecondFragmentedMp4());
        new EventJournal(directory).Append(_ => [new TrackedEventData { EventType = "left_click", Timestamp = 900 }]);

        var nextLaunch = new PendingRecordingStore(root);
        Assert.Empty(nextLaunch.RecoverAfterLaunch(DateTime.UtcNow));

        var recovered = Assert.Single(nextLaunch.Waiting());
        Assert.True(recovered.Manifest.RecoveredAfterCrash);
        Assert.Equal(2000, recovered.Manifest.DurationMs);
        Assert.Equal("camera-video-638712345678901234.mp4", recovered.Manifest.CameraVideoFile);
        Assert.Equal("left_click", Assert.Single(PendingRecordingStore.LoadRawEvents(recovered)).EventType);
    }

    [Fact]
    public async Task The_launch_hands_the_waiting_recordings_to_the_upload_manager_once_signed_in()
    {
        var store = PendingRecordingStore.Shared;
        var kept = Kept("rec_" + Guid.NewGuid().ToString("N"));
        kept.Reason = "Recording stopped at the time limit.";
        store.Save(kept);
        var interrupted = Kept("rec_" + Guid.NewGuid().ToString("N"));
        interrupted.State = PendingRecordingState.Uploading;
        store.Save(interrupted);
        // A recording the app died during whose video can't be read.
        var lost = Kept("rec_" + Guid.NewGuid().ToString("N"));
        lost.State = PendingRecordingState.Recording;
        store.Save(lost);
        var uploads = new HandedUploads();
        var auth = new AuthService(new ApiContext(ServerEnvironment.Custom("127.0.0.1:9")!, new WindowsPlatformInfo(), "en"),
            new MemorySecretStore(), new NoBrowser());

        // As App starts it: before anyone has signed in.
        PendingUploadResumer.ResumeAtLaunch(uploads, auth);
        await Task.Delay(500);
        Assert.Empty(uploads.Handed);

        await auth.SignInAsync("token", "user-1");

        for (var i = 0; i < 50 && uploads.Handed.Count < 2; i++) await Task.Delay(100);
        // A kept recording asks before it uploads, giving its reason; an interrupted upload just goes on.
        Assert.Equal(kept.Reason, uploads.Handed[kept.RecordingId]);
        Assert.Null(uploads.Handed[interrupted.RecordingId]);
        // The lost one is reported as failed once someone has signed in, not skipped for good.
        Assert.True(store.Load(lost.RecordingId).Manifest.FailureReported);
    }

    static PendingRecordingManifest Kept(string id) => new()
    {
        RecordingId = id,
        TeamId = "tm_demo",
        UserId = "user-1",
        CreatedAtUtc = DateTime.UtcNow,
        State = PendingRecordingState.Kept,
        DurationMs = 3_000,
        VideoFile = "video.mp4"
    };

    /// The upload manager as the resumer sees it: what it was handed, and with which question.
    sealed class HandedUploads : IUploadManager
    {
        public System.Collections.Concurrent.ConcurrentDictionary<string, string?> Handed { get; } = new();

        public Task UploadAsync(PendingRecording pending, RecordingLifecycle lifecycle, LiveUploadHandles? live, string? askReason)
        {
            Handed[pending.Manifest.RecordingId] = askReason;
            return Task.CompletedTask;
        }
    }
}
