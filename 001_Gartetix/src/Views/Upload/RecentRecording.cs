/*
 * Holds one uploaded recording as an immutable record; its duration may be null.
 */
namespace Gartetix.Views.Upload;

public sealed record RecentRecording(
    string Id,
    string Title,
    int? DurationSeconds,
    string Url,
    DateTime UploadedAtUtc);
