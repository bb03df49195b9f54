using System.ComponentModel;
using System.Text.Json;
using Gartetix.Core.Models.Events;
using Gartetix.Core.Models.Recording;
using Gartetix.Core.Platform;
using Gartetix.Services.API;
using Gartetix.Services.Authentication;
using Gartetix.Services.Recording;
using Gartetix.Services.Recording.Upload;
using Gartetix.Utilities;
using Gartetix.Views.Upload;

namespace Gartetix.Tests.Recording;

/// The upload manager taking a kept recording to the backend stand-in: it retries a dropped
/// connection on its own, waits for a sign-in, deletes on the server and here, and finishes the
/// video upload a recording started; a recording waiting its turn leaves room for the next start, and
/// a start in a view-only workspace goes where the user may record. Runs apart from the other users of the app's data folder
/// (its pending store and settings file).
[Collection(Settings.LaunchAtLoginSettingTests.SettingsFile)]
public class UploadManagerTests : IClassFixture<BackendStandIn>
{
    private readonly BackendStandIn _backend;

    public UploadManagerTests(BackendStandIn backend)
    {
        _backend = backend;
        // A finished upload would otherwise open the browser.
        Configuration.OpenRecordingWhenUploaded = false;
    }

    [Fact]
    public async Task A_dropped_connection_pauses_the_upload_and_it_goes_on_by_itself()
    {
        var dropping = new DropFirstRequest { InnerHandler = new HttpClientHandler() };
        var auth = await SignedInThroughAsync(dropping, "retry");
        var pending = await KeptRecordingAsync(auth);
        var surface = new Surface();
        var lifecycle = new RecordingLifecycle(initialPhase: RecordingPhase.Kept);

        await Within(TimeSpan.FromSeconds(60), Manager(auth, surface).UploadAsync(pending, lifecycle, null, null));

        Assert.True(dropping.Dropped);
        Assert.Equal([UploadCardPhase.Paused, UploadCardPhase.Done], surface.Phases.Where(p => p is UploadCardPhase.Paused or UploadCardPhase.Done));
        Assert.Equal(RecordingPhase.Done, lifecycle.Phase);
        Assert.False(Directory.Exists(pending.Directory));
        Assert.Contains(": completed</p>", await RecordingPageAsync(pending));
    }

    [Fact]
    public async Task A_signed_out_upload_waits_for_the_sign_in_and_then_goes_on()
    {
        var pending = await KeptRecordingAsync(await _backend.SignedInAuthAsync());
        var auth = _backend.NewAuth();
        var surface = new Surface();
        var lifecycle = new RecordingLifecycle(initialPhase: RecordingPhase.Kept);

        var upload = Manager(auth, surface).UploadAsync(pending, lifecycle, null, null);
        await surface.Reaches(UploadCardPhase.SignedOut);
        await Task.Delay(500);
        Assert.Equal(UploadCardPhase.SignedOut, surface.Card!.Phase);

        var page = await _backend.SignInPageAsync("later");
        await auth.SignInAsync(page["token"]!, page["user_id"]!, page["refresh_token"], page["email"]);

        await Within(TimeSpan.FromSeconds(60), upload);
        Assert.Equal(UploadCardPhase.Done, surface.Card.Phase);
        Assert.False(Directory.Exists(pending.Directory));
        Assert.Contains(": completed</p>", await RecordingPageAsync(pending));
    }

    [Fact]
    public async Task Deleting_a_kept_recording_cancels_it_on_the_server_and_removes_it_here()
    {
        var auth = await _backend.SignedInAuthAsync();
        var pending = await KeptRecordingAsync(auth);
        var surface = new Surface();
        var lifecycle = new RecordingLifecycle(initialPhase: RecordingPhase.Finishing);

        var upload = Manager(auth, surface).UploadAsync(pending, lifecycle, null, "Recording stopped at the time limit.");
        await surface.Reaches(UploadCardPhase.Kept);
        surface.Card!.ConfirmDelete();

        await Within(TimeSpan.FromSeconds(30), upload);
        Assert.Contains(surface.Card, surface.Removed);
        Assert.Equal(RecordingPhase.Done, lifecycle.Phase);
        Assert.False(Directory.Exists(pending.Directory));
        Assert.Contains(": cancelled</p>", await RecordingPageAsync(pending));
    }

    [Fact]
    public async Task A_recording_waiting_for_an_earlier_upload_leaves_room_for_the_next_start()
    {
        var held = new HoldRefresh { InnerHandler = new HttpClientHandler() };
        var holdingAuth = await SignedInThroughAsync(held, "first");
        var first = Manager(holdingAuth, new Surface()).UploadAsync(await KeptRecordingAsync(holdingAuth),
            new RecordingLifecycle(initialPhase: RecordingPhase.Kept), null, null);
        await held.Reached.Task;

        // The second recording stops while the first still uploads.
        var center = new RecordingSessionCenter(post: action => action());
        var lifecycle = center.Begin()!;
        lifecycle.TryTransition(RecordingPhase.Recording);
        lifecycle.TryTransition(RecordingPhase.Finishing);
        var auth = await _backend.SignedInAuthAsync();
        var surface = new Surface();
        var second = Manager(auth, surface).UploadAsync(await KeptRecordingAsync(auth), lifecycle, null, null);
        try
        {
            await surface.Reaches(UploadCardPhase.Waiting);
            Assert.NotNull(center.Begin());
        }
        finally
        {
            held.Release.SetResult();
        }

        await Within(TimeSpan.FromSeconds(60), Task.WhenAll(first, second));
        Assert.Equal(RecordingPhase.Done, lifecycle.Phase);
    }

    [Fact]
    public async Task The_video_goes_up_while_it_is_recorded_and_Stop_hands_its_upload_on()
    {
        var requests = new Requests { InnerHandler = new HttpClientHandler() };
        var auth = await SignedInThroughAsync(requests, "live");

        // Start: the server recording, its files, and the video's upload, as the recording manager opens them.
        var started = await new RecordingSessionService(auth).CreateSessionAsync("tm_demo", "display", "Display 1", IntPtr.Zero);
        var session = started.Session;
        var live = new LiveMultipartUploader(started.ApiService, RecordingApiService.MultipartUploadKind.MainVideo,
            session.TeamId, session.RecordingId, session.MainVideoMultipart!, session.VideoFilePath, "MainVideoLive");
        live.StartPolling();

        // The encoder writes a little over two 5 MiB parts; the second goes up before Stop.
        var video = Enumerable.Range(0, 11 * 1024 * 1024 + 321).Select(i => (byte)(i * 7)).ToArray();
        await using (var file = new FileStream(session.VideoFilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
        {
            for (var at = 0; at < video.Length; at += 1024 * 1024)
            {
                file.Write(video, at, Math.Min(1024 * 1024, video.Length - at));
                file.Flush();
            }
        }
        for (var i = 0; i < 100 && !requests.Has("/main-video/part-urls"); i++) await Task.Delay(100);
        Assert.True(requests.Has("/main-video/part-urls"));

        // Stop: the files beside their manifest, and the running upload handed to the upload manager.
        var pending = SaveKept(session.RecordingId, session.TeamId, Path.GetFileName(session.VideoFilePath));
        var surface = new Surface();
        var lifecycle = new RecordingLifecycle(initialPhase: RecordingPhase.Finishing);

        await Within(TimeSpan.FromSeconds(60), Manager(auth, surface).UploadAsync(pending, lifecycle,
            new LiveUploadHandles(live, null, null, session.V2CompanionUrls), null));

        Assert.Equal(UploadCardPhase.Done, surface.Card!.Phase);
        Assert.False(requests.Has("/refresh-upload-targets"));
        var recording = await RecordingPageAsync(pending);
        Assert.Contains(": completed</p>", recording);
        Assert.Contains($": {video.Length} bytes</li>", recording);
    }

    [Fact]
    public async Task A_start_in_a_view_only_workspace_is_filed_where_the_user_may_record_and_says_so()
    {
        var auth = await _backend.SignedInAuthAsync();

        var session = (await new RecordingSessionService(auth).CreateSessionAsync("tm_viewing", "display", "Display 1", IntPtr.Zero)).Session;

        Assert.Equal(("tm_demo", "Demo Workspace"), (session.TeamId, session.TeamName));
        Assert.Contains("Shared Viewing", session.WorkspaceNoticeMessage);
    }

    [Fact]
    public async Task The_upload_sends_the_recorded_events_with_their_segments()
    {
        var auth = await _backend.SignedInAuthAsync();
        var pending = await KeptRecordingAsync(auth);
        PendingRecordingStore.Shared.SaveRawEvents(pending.Manifest.RecordingId,
            [new TrackedEventData { X = 400, Y = 300, Timestamp = 500 }, new TrackedEventData { X = 400, Y = 300, Timestamp = 1000, EventType = "left_click" }]);
        pending.Manifest.RawEventsFile = PendingRecordingStore.RawEventsFileName;

        await Within(TimeSpan.FromSeconds(60), Manager(auth, new Surface()).UploadAsync(pending, new RecordingLifecycle(initialPhase: RecordingPhase.Kept), null, null));

        // As the stand-in stored them under the keys the completion named.
        var stored = Path.Combine(_backend.DataFolder, "recordings", pending.Manifest.TeamId!, pending.Manifest.RecordingId);
        Assert.Contains("\"left_click\"", File.ReadAllText(Path.Combine(stored, "events.json")));
        var segment = Assert.Single(JsonSerializer.Deserialize<List<EventSegment>>(File.ReadAllText(Path.Combine(stored, "segments-manifest.json")))!);
        Assert.Equal(("left_click", 934), (segment.Type, segment.StartTime));
    }

    /// Signed in on the stand-in, each request of the program going through <paramref name="handler"/>.
    async Task<AuthService> SignedInThroughAsync(DelegatingHandler handler, string state)
    {
        var auth = new AuthService(new ApiContext(ServerEnvironment.Custom(_backend.Url)!, new WindowsPlatformInfo(), "en", new HttpClient(handler)),
            new MemorySecretStore(), new NoBrowser());
        var page = await _backend.SignInPageAsync(state);
        await auth.SignInAsync(page["token"]!, page["user_id"]!, page["refresh_token"], page["email"]);
        return auth;
    }

    static RecordingUploadManager Manager(AuthService auth, Surface surface) =>
        new(auth, new RecordingSessionService(auth), new RecordingNotificationHub(), surface);

    /// A recording started on the stand-in and stopped here: its video, thumbnail and manifest in
    /// the pending store, as the recording manager leaves them.
    static async Task<PendingRecording> KeptRecordingAsync(AuthService auth)
    {
        var started = await new RecordingApiService(auth).StartRecordingV2Async("tm_demo", "display", "Display 1", null, false, false, false);
        File.WriteAllBytes(Path.Combine(PendingRecordingStore.Shared.DirectoryFor(started.RecordingId), "video.mp4"),
            Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray());
        return SaveKept(started.RecordingId, started.TeamPublicId, "video.mp4");
    }

    /// Stop: a thumbnail and the manifest beside the recording's video, in the pending store.
    static PendingRecording SaveKept(string recordingId, string? teamId, string videoFile)
    {
        var directory = PendingRecordingStore.Shared.DirectoryFor(recordingId);
        File.WriteAllBytes(Path.Combine(directory, "thumbnail.jpg"), [0xFF, 0xD8, 0xFF, 0xD9]);
        var manifest = new PendingRecordingManifest
        {
            RecordingId = recordingId,
            TeamId = teamId,
            CreatedAtUtc = DateTime.UtcNow,
            State = PendingRecordingState.Kept,
            DurationMs = 3_000,
            VideoFile = videoFile,
            ThumbnailFile = "thumbnail.jpg"
        };
        PendingRecordingStore.Shared.Save(manifest);
        return new PendingRecording(manifest, directory);
    }

    async Task<string> RecordingPageAsync(PendingRecording pending)
    {
        using var http = new HttpClient();
        return await http.GetStringAsync($"{_backend.Url}/recordings/{pending.Manifest.RecordingId}");
    }

    static async Task Within(TimeSpan limit, Task task)
    {
        Assert.Same(task, await Task.WhenAny(task, Task.Delay(limit)));
        await task;
    }

    /// The network drops the first request for new upload targets, as a connection that is lost.
    sealed class DropFirstRequest : DelegatingHandler
    {
        public bool Dropped { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (!Dropped && request.RequestUri!.AbsolutePath.EndsWith("/refresh-upload-targets", StringComparison.Ordinal))
            {
                Dropped = true;
                throw new HttpRequestException("Connection reset by peer");
            }

            return base.SendAsync(request, cancellationToken);
        }
    }

    /// Holds the first request for new upload targets until the test lets it go: an upload under way.
    sealed class HoldRefresh : DelegatingHandler
    {
        public TaskCompletionSource Reached { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Release { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.RequestUri!.AbsolutePath.EndsWith("/refresh-upload-targets", StringComparison.Ordinal) && Reached.TrySetResult())
            {
                await Release.Task;
            }

            return await base.SendAsync(request, cancellationToken);
        }
    }

    /// Keeps the path of every request the program makes to the stand-in.
    sealed class Requests : DelegatingHandler
    {
        private readonly List<string> _paths = new();

        public bool Has(string ending)
        {
            lock (_paths) return _paths.Any(p => p.EndsWith(ending, StringComparison.Ordinal));
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            lock (_paths) _paths.Add(request.RequestUri!.AbsolutePath);
            return base.SendAsync(request, cancellationToken);
        }
    }

    /// No screen: card changes are applied at once, and the phases the card went through are kept.
    sealed class Surface : IUploadSurface
    {
        private readonly object _sync = new();
        public UploadCardModel? Card { get; private set; }
        public List<UploadCardPhase> Phases { get; } = new();
        public List<UploadCardModel> Removed { get; } = new();

        public void Post(Action action) => action();

        public Task<T?> InvokeAsync<T>(Func<T> func) => Task.FromResult<T?>(func());

        public UploadCardModel Open(PendingRecording pending, bool fresh)
        {
            var card = new UploadCardModel(pending.Manifest.RecordingId, "Recording");
            card.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(UploadCardModel.Phase)) lock (_sync) Phases.Add(card.Phase);
            };
            return Card = card;
        }

        public async Task Reaches(UploadCardPhase phase)
        {
            for (var i = 0; i < 300; i++)
            {
                lock (_sync) if (Phases.Contains(phase)) return;
                await Task.Delay(100);
            }

            lock (_sync) Assert.Fail($"The card never showed {phase}; it went {string.Join(", ", Phases)}");
        }

        public void Reveal(UploadCardModel card) { }
        public void Announce(UploadCardModel card, string text) { }
        public void Remove(UploadCardModel card) => Removed.Add(card);
        public void MarkUploadStarted(UploadCardModel card) { }
        public TimeSpan UploadElapsed(UploadCardModel card) => TimeSpan.Zero;
        public void CloseAfter(UploadCardModel card, TimeSpan delay) { }
        public void ShowNotices(params string?[] messages) { }
        public void CopyText(string text) { }
    }
}
