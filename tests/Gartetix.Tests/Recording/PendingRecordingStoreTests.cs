using Gartetix.Core.Models.Recording;
using Gartetix.Services.Recording;

namespace Gartetix.Tests.Recording;

/// The Pending folder's manifest.json, written and read back by the store.
public class PendingRecordingStoreTests
{
    private readonly PendingRecordingStore _store = new(Path.Combine(TestEnvironment.DataHome, "pending-" + Guid.NewGuid().ToString("N")));

    private static PendingRecordingManifest Manifest(string id) => new()
    {
        RecordingId = id,
        TeamId = "team-1",
        UserId = "user-7",
        CreatedAtUtc = new DateTime(2025, 3, 4, 5, 6, 7, DateTimeKind.Utc),
        State = PendingRecordingState.Kept,
        DurationMs = 61_500,
        VideoFile = "video.mp4",
        AiVideoFile = "ai-source-video.mp4",
        MicrophoneAudioFile = "microphone-audio.m4a",
        RawEventsFile = PendingRecordingStore.RawEventsFileName,
        Reason = "The disk is nearly full.",
        Viewport = new ViewportDimensions { Width = 1920, Height = 1080, ScaleFactor = 1.5 },
        AiInferenceSourceStartOffsetMs = 120,
        MicrophoneOffsetMs = -40,
    };

    [Fact]
    public void A_saved_manifest_loads_back_with_every_field()
    {
        var saved = Manifest("rec/1");
        _store.Save(saved);

        var loaded = _store.Load("rec/1");

        // A "/" in the id cannot reach outside the store: the folder is named rec_1.
        Assert.Equal(Path.Combine(_store.Root, "rec_1"), loaded.Directory);
        Assert.Equivalent(saved, loaded.Manifest, strict: true);
        Assert.Equal(Path.Combine(loaded.Directory, "video.mp4"), loaded.VideoPath);
    }

    [Fact]
    public void An_unreadable_manifest_is_read_from_the_temp_copy_beside_it()
    {
        _store.Save(Manifest("rec-2"));
        var path = Path.Combine(_store.DirectoryFor("rec-2"), PendingRecordingStore.ManifestFileName);
        File.Copy(path, path + ".tmp");
        File.WriteAllText(path, File.ReadAllText(path)[..40]);

        Assert.Equal(PendingRecordingState.Kept, _store.Load("rec-2").Manifest.State);
    }
}
