/*
 * Starts a v2 recording on the server and turns the response into a local RecordingSession with
 * temp file paths and upload targets. CreateSessionAsync picks the team id, calls
 * StartRecordingV2Async with the stored project and the capture preferences, and then builds the
 * session under the team id the server returns. If local setup throws after the server call, a
 * start-phase failure report is sent in the background and the original exception is rethrown. The
 * remaining public methods convert upload URL shapes between the API client's types and the
 * session model, replace multipart targets after a refresh, and serialize viewport dimensions to
 * JSON.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Gartetix.Core.Enums;
using Gartetix.Core.Models.Recording;
using Gartetix.Services.API;
using Gartetix.Services.Authentication;
using Gartetix.Services.Storage;
using Gartetix.Services.Workspace;
using Gartetix.Utilities;

namespace Gartetix.Services.Recording
{
    /// <summary>
    /// Holds only the auth service. Each CreateSessionAsync call builds its own RecordingApiService
    /// from it and returns that client with the session.
    /// </summary>
    public sealed class RecordingSessionService : IRecordingSessionService
    {
        private readonly AuthService _authService;

        public RecordingSessionService(AuthService authService)
        {
            _authService = authService;
        }

        public async Task<RecordingSessionInitializationResult> CreateSessionAsync(
            string teamId,
            string recordingType,
            string recordingTypeDetails,
            nint windowHandle)
        {
            // A fresh client per session. It is returned in the result and is also the client the
            // failure report goes through.
            var apiService = new RecordingApiService(_authService);

            // A non-blank team id in WorkspaceTargetStore wins over the teamId argument. A blank
            // or whitespace-only stored id counts as absent, so a store value of "" with teamId
            // "t1" uses "t1".
            string teamIdToUse = WorkspaceTargetStore.Instance.RequestedTeamId;
            if (string.IsNullOrWhiteSpace(teamIdToUse))
            {
                teamIdToUse = teamId;
            }

            Logger.Info("Calling v2 start recording API for team: {TeamId}", teamIdToUse);
            // This call is outside the try, so if it throws, the exception propagates with no
            // failure report, since no recording id exists yet.
            var response = await apiService.StartRecordingV2Async(teamIdToUse, recordingType, recordingTypeDetails,
                WorkspaceTargetStore.Instance.RequestedProjectId, RecordingCapturePreferences.IsMicrophoneEnabled,
                RecordingCapturePreferences.IsCameraEnabled, RecordingCapturePreferences.ShouldCaptureSystemAudio);

            // Server is the source of truth for which team the recording lands in: it re-validates
            // the request target at request time, can fall back to the seat's home team, and may
            // return an id that differs from the one we sent. Every post-capture upload (chunked
            // video, companion zip, manifests, events) must target the id the backend actually
            // filed the recording under. Fall back to what we sent if an older backend omits teamPublicId.
            string effectiveTeamId = string.IsNullOrWhiteSpace(response.TeamPublicId)
                ? teamIdToUse
                : response.TeamPublicId.Trim();

            // The comparison is ordinal, on the trimmed server id, and only logs. For example,
            // sending "t1" and getting back " t2 " gives an effective id of "t2" and one log line;
            // getting back "t1" logs nothing.
            if (!string.Equals(effectiveTeamId, teamIdToUse, StringComparison.Ordinal))
            {
                Logger.Info(
                    "Server filed the recording in team {FiledTeamId} (requested {RequestedTeamId})",
                    effectiveTeamId,
                    teamIdToUse);
            }

            // The try covers only local work: building the session and creating its temp files.
            try
            {
                // The session starts in Preparing with UploadUrls null. Upload targets come from
                // the multipart payloads, which are null when an uploadId or S3 key is missing,
                // and from the companion URLs, which are never null. A blank TeamName or notice
                // message is stored as null.
                var session = new RecordingSession
                {
                    RecordingId = response.RecordingId,
                    TeamId = effectiveTeamId,
                    TeamName = string.IsNullOrWhiteSpace(response.TeamName) ? null : response.TeamName,
                    WorkspaceNoticeMessage = string.IsNullOrWhiteSpace(response.WorkspaceNotice?.Message)
                        ? null
                        : response.WorkspaceNotice.Message,
                    State = RecordingState.Preparing,
                    StartTime = DateTime.UtcNow,
                    RecordingType = recordingType,
                    RecordingTypeDetails = recordingTypeDetails,
                    WindowHandle = windowHandle,
                    UploadUrls = null,
                    MainVideoMultipart = MapMultipart(response.MainVideo),
                    AiInferenceVideoMultipart = MapMultipart(response.AiInferenceVideoMultipart),
                    CameraVideoMultipart = MapMultipart(response.CameraVideoMultipart),
                    V2CompanionUrls = MapV2CompanionUrls(response.UploadUrls)
                };

                // Six temp files are named per track and keyed by the recording id. If any of
                // these creations throws, control goes to the catch, which reports the failure and
                // rethrows.
                session.VideoFilePath = TempFileManager.Instance.CreateTempFile("video", "mp4", session.RecordingId);
                session.AiInferenceSourceVideoPath = TempFileManager.Instance.CreateTempFile("ai-source-video", "mp4", session.RecordingId);
                session.AudioFilePath = TempFileManager.Instance.CreateTempFile("spoken-audio", "m4a", session.RecordingId);
                session.MicrophoneAudioFilePath = TempFileManager.Instance.CreateTempFile("microphone-audio", "m4a", session.RecordingId);
                session.SystemAudioFilePath = TempFileManager.Instance.CreateTempFile("system-audio", "m4a", session.RecordingId);
                session.CameraVideoFilePath = TempFileManager.Instance.CreateTempFile("camera-video", "mp4", session.RecordingId);

                Logger.Info("Created recording session: {RecordingId}", session.RecordingId);

                // The stored target has been consumed by this recording — the next session
                // starts from the tray's current selection again.
                WorkspaceTargetStore.Instance.MarkApplied(session.RecordingId);

                // The caller receives both the client and the session. The temp paths are already
                // set, and the stored workspace target has already been marked applied.
                return new RecordingSessionInitializationResult
                {
                    ApiService = apiService,
                    Session = session
                };
            }
            catch (Exception setupError)
            {
                // The server-side session may now exist; report the failure so it is not
                // stranded in `preparing`. Best effort, fire-and-forget.
                ReportSetupFailure(apiService, effectiveTeamId, response.RecordingId, setupError);
                // A bare throw rethrows the original exception with its stack trace, so the caller
                // sees the setup error itself and not the reporting.
                throw;
            }
        }

        /// <summary>
        /// Does nothing when either id is blank. Otherwise it builds "TypeName: redacted message",
        /// for example "IOException: disk full", and cuts it to 2000 characters. It sends the
        /// report on a thread-pool task that is never awaited, so the caller goes on to rethrow at
        /// once.
        /// </summary>
        private static void ReportSetupFailure(
            RecordingApiService apiService, string teamId, string recordingId, Exception error)
        {
            if (string.IsNullOrWhiteSpace(teamId) || string.IsNullOrWhiteSpace(recordingId))
            {
                return;
            }

            string message = error.GetType().Name + ": " + Logger.RedactSensitiveText(error.Message);
            if (message.Length > 2000)
            {
                message = message.Substring(0, 2000);
            }

            // The discarded task catches its own exceptions. A failed report only logs a warning
            // and never reaches the caller.
            _ = Task.Run(async () =>
            {
                try
                {
                    // "start" marks the phase in which the recording failed.
                    await apiService.ReportRecordingFailureV2Async(
                        teamId, recordingId, message, "start", null);
                }
                catch (Exception reportError)
                {
                    Logger.Warning("[FAILURE_REPORT] Report failed (non-critical): " + reportError.Message);
                }
            });
        }

        /// <summary>
        /// Audio, Events and Thumbnail always map to an object, which is empty when the source slot
        /// is null. Video, NormalizedEvents, SegmentsManifest and AiInferenceVideo stay null when
        /// absent. uploadUrls itself must be non-null.
        /// </summary>
        public RecordingApiService.UploadUrls ToApiUploadUrls(UploadUrls uploadUrls)
        {
            return new RecordingApiService.UploadUrls
            {
                Video = ToApiUploadUrl(uploadUrls.Video),
                Audio = ToRequiredApiUploadUrl(uploadUrls.Audio),
                Events = ToRequiredApiUploadUrl(uploadUrls.Events),
                NormalizedEvents = ToApiUploadUrl(uploadUrls.NormalizedEvents),
                SegmentsManifest = ToApiUploadUrl(uploadUrls.SegmentsManifest),
                Thumbnail = ToRequiredApiUploadUrl(uploadUrls.Thumbnail),
                AiInferenceVideo = ToApiUploadUrl(uploadUrls.AiInferenceVideo)
            };
        }

        /// <summary>
        /// The scale factor is clamped to 1.0–5.0, so 0.5 becomes 1.0 and 7.0 becomes 5.0, while
        /// width and height pass through unchanged. The anonymous type gives the lowercase keys,
        /// for example {"width":1920,"height":1080,"scaleFactor":1.5}.
        /// </summary>
        public string SerializeViewportDimensions(ViewportDimensions viewportDimensions)
        {
            double scaleFactor = Math.Clamp(viewportDimensions.ScaleFactor, 1.0, 5.0);

            return JsonSerializer.Serialize(new
            {
                width = viewportDimensions.Width,
                height = viewportDimensions.Height,
                scaleFactor
            });
        }

        /// <summary>
        /// Overwrites all four targets. A multipart entry that is missing or incomplete in the
        /// refresh becomes null, replacing any earlier value. The companion URLs are always rebuilt
        /// as a non-null object.
        /// </summary>
        public void ApplyRefreshedV2UploadTargets(RecordingSession session, RecordingApiService.V2RefreshUploadTargetsResponse response)
        {
            session.MainVideoMultipart = MapMultipart(response.MainVideo);
            session.AiInferenceVideoMultipart = MapMultipart(response.AiInferenceVideoMultipart);
            session.CameraVideoMultipart = MapMultipart(response.CameraVideoMultipart);
            session.V2CompanionUrls = MapV2CompanionUrls(response.UploadUrls);
        }

        /// <summary>
        /// Returns null unless the payload exists and has both an UploadId and an S3Key that are
        /// not blank. Only then is a session-side multipart record created.
        /// </summary>
        private static MainVideoMultipartInfo? MapMultipart(RecordingApiService.MainVideoMultipartPayload? payload)
        {
            if (payload == null)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(payload.UploadId) || string.IsNullOrWhiteSpace(payload.S3Key))
            {
                return null;
            }

            // A blank content type falls back to "video/mp4".
            return new MainVideoMultipartInfo
            {
                UploadId = payload.UploadId,
                S3Key = payload.S3Key,
                ContentType = string.IsNullOrWhiteSpace(payload.ContentType) ? "video/mp4" : payload.ContentType
            };
        }

        /// <summary>
        /// A missing payload or entry does not throw: each slot comes back as an object, empty if the
        /// response had none, as V2CompanionUploadUrls.IsValid reads every slot.
        /// </summary>
        private static V2CompanionUploadUrls MapV2CompanionUrls(RecordingApiService.V2CompanionUploadUrlsPayload payload)
        {
            return new V2CompanionUploadUrls
            {
                Audio = CloneRequiredUploadUrl(payload?.Audio),
                MicrophoneAudio = CloneRequiredUploadUrl(payload?.MicrophoneAudio),
                SystemAudio = CloneRequiredUploadUrl(payload?.SystemAudio),
                AiInferenceVideo = CloneRequiredUploadUrl(payload?.AiInferenceVideo),
                Events = CloneRequiredUploadUrl(payload?.Events),
                NormalizedEvents = CloneRequiredUploadUrl(payload?.NormalizedEvents),
                SegmentsManifest = CloneRequiredUploadUrl(payload?.SegmentsManifest),
                Thumbnail = CloneRequiredUploadUrl(payload?.Thumbnail)
            };
        }

        /// <summary>
        /// A null source becomes a new, empty UploadUrlInfo, never null.
        /// </summary>
        private static UploadUrlInfo CloneRequiredUploadUrl(RecordingApiService.UploadUrlInfo? source)
        {
            return CloneUploadUrl(source) ?? new UploadUrlInfo();
        }

        /// <summary>
        /// Copies the three fields from the API client's type into a new session-model object. A
        /// null source gives null.
        /// </summary>
        private static UploadUrlInfo? CloneUploadUrl(RecordingApiService.UploadUrlInfo? source)
        {
            if (source == null)
            {
                return null;
            }

            return new UploadUrlInfo
            {
                UploadUrl = source.UploadUrl,
                FilePath = source.FilePath,
                ExpiresAt = source.ExpiresAt
            };
        }

        /// <summary>
        /// The mirror of CloneRequiredUploadUrl for the API direction: a null source gives an empty
        /// API object.
        /// </summary>
        private static RecordingApiService.UploadUrlInfo ToRequiredApiUploadUrl(UploadUrlInfo source)
        {
            return ToApiUploadUrl(source) ?? new RecordingApiService.UploadUrlInfo();
        }

        /// <summary>
        /// Copies the same three fields back into a new API-client UploadUrlInfo. A null source
        /// gives null.
        /// </summary>
        private static RecordingApiService.UploadUrlInfo? ToApiUploadUrl(UploadUrlInfo? source)
        {
            if (source == null)
            {
                return null;
            }

            return new RecordingApiService.UploadUrlInfo
            {
                UploadUrl = source.UploadUrl,
                FilePath = source.FilePath,
                ExpiresAt = source.ExpiresAt
            };
        }
    }
}
