using Gartetix.Core.Models.Recording;
using Gartetix.Services.API;

namespace Gartetix.Services.Recording;

/// <summary>
/// Opens the server recording and maps its upload targets; <see cref="RecordingSessionService"/>
/// is the one implementation.
/// </summary>
public interface IRecordingSessionService
{
    Task<RecordingSessionInitializationResult> CreateSessionAsync(
        string teamId, string recordingType, string recordingTypeDetails, nint windowHandle);

    string SerializeViewportDimensions(ViewportDimensions viewportDimensions);

    void ApplyRefreshedV2UploadTargets(RecordingSession session, RecordingApiService.V2RefreshUploadTargetsResponse response);
}
