using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Gartetix.Core.Models.Events;
using Gartetix.Services.Storage;
using Gartetix.Utilities;

namespace Gartetix.Services.Recording.FileGeneration;

/// <summary>
/// Generates JSON file from tracked events during recording
/// </summary>
public static class EventsFileGenerator
{
    /// <summary>
    /// Generates events JSON file from captured events
    /// </summary>
    /// <param name="events">List of events to save</param>
    /// <param name="recordingId">Recording ID for temp file naming</param>
    /// <returns>Path to generated JSON file</returns>
    public static async Task<string> GenerateAsync(List<TrackedEventData> events, string recordingId)
    {
        // Serialization and file writing run on the thread pool, so the calling thread is not
        // blocked by the write.
        return await Task.Run(() =>
        {
            try
            {
                // Create temp file
                var tempPath = TempFileManager.Instance.CreateTempFile("events", "json", recordingId);

                // Handle null or empty events
                if (events == null || events.Count == 0)
                {
                    // A null or empty list still produces a file holding a valid empty JSON array,
                    // so a caller always gets a parseable path back.
                    File.WriteAllText(tempPath, "[]");
                    Logger.Debug($"[EVENTS_GEN] Empty events file created: {tempPath}");
                    return tempPath;
                }

                // Serialize to JSON
                var options = new JsonSerializerOptions
                {
                    WriteIndented = false,  // Compact for smaller files
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                };

                // With camelCase naming, property names are lowercased at the start, and
                // null-valued properties are left out of the output entirely.
                var json = JsonSerializer.Serialize(events, options);
                File.WriteAllText(tempPath, json);

                Logger.Debug($"[EVENTS_GEN] Events file created with {events.Count} events: {tempPath}");
                return tempPath;
            }
            catch (Exception ex)
            {
                // Logged here with the recording ID, then rethrown, so the caller's await sees the
                // original exception and its stack.
                Logger.Error(ex, $"[EVENTS_GEN] Failed to generate events file for recording {recordingId}");
                throw;
            }
        });
    }

    /// <summary>
    /// Generates events file with pretty formatting (for debugging)
    /// </summary>
    public static async Task<string> GenerateAsync(List<TrackedEventData> events, string recordingId, bool indented)
    {
        // Same output as the two-argument overload, except that indentation is chosen by the
        // caller.
        return await Task.Run(() =>
        {
            try
            {
                var tempPath = TempFileManager.Instance.CreateTempFile("events", "json", recordingId);

                // Handle null or empty events
                if (events == null || events.Count == 0)
                {
                    File.WriteAllText(tempPath, "[]");
                    Logger.Debug($"[EVENTS_GEN] Empty events file created: {tempPath}");
                    return tempPath;
                }

                // These are the same naming and null rules as the compact overload, so both modes
                // produce the same keys and differ only in whitespace.
                var options = new JsonSerializerOptions
                {
                    WriteIndented = indented,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                };

                var json = JsonSerializer.Serialize(events, options);
                File.WriteAllText(tempPath, json);

                var mode = indented ? "indented" : "compact";
                Logger.Debug($"[EVENTS_GEN] Events file created with {events.Count} events ({mode}): {tempPath}");
                return tempPath;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"[EVENTS_GEN] Failed to generate events file for recording {recordingId}");
                throw;
            }
        });
    }
}
