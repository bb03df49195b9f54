/*
 * Keeps per-recording counters of recovery events in static concurrent dictionaries keyed by
 * recording id, and turns them into a summary log line and, at most once per recording, a warning
 * with device details. Increment methods create a zeroed counter set on first use and bump fields
 * atomically. GetSnapshot copies the counters into an immutable record, which both logging methods
 * read. Reset replaces a recording's counters and clears its logged-once flag, so a later
 * fingerprint call for the same id can log again.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Gartetix.Utilities;

namespace Gartetix.Services.Recording.Diagnostics;

public sealed record RecoveryMetricsSnapshot(
	int AiProbeRecoveries,
	int AiLastGoodReuses,
	int AiPlaceholderFrames,
	int AiRenderResizedAttempts,
	int AiRenderBatchFallbacks,
	int AiRenderSoftwareTranscodes,
	int SegmentSoftwareRetries,
	int SegmentStillRecoveries)
{
	/// <summary>
	/// True when any of the six AI counters is positive; the two segment counters do not count
	/// here.
	/// </summary>
	public bool AiRecoveryUsed =>
		AiProbeRecoveries > 0 ||
		AiLastGoodReuses > 0 ||
		AiPlaceholderFrames > 0 ||
		AiRenderResizedAttempts > 0 ||
		AiRenderBatchFallbacks > 0 ||
		AiRenderSoftwareTranscodes > 0;

	/// <summary>
	/// For example, SegmentStillRecoveries = 1 with all AI counters at 0 gives true here but false
	/// for AiRecoveryUsed, and that is enough to trigger the fingerprint log.
	/// </summary>
	public bool AnyRecoveryUsed =>
		AiRecoveryUsed ||
		SegmentSoftwareRetries > 0 ||
		SegmentStillRecoveries > 0;
}

/// <summary>
/// These are plain fields rather than properties because Interlocked.Increment needs them by ref.
/// </summary>
internal sealed class RecoveryMetricsState
{
	public int AiProbeRecoveries;
	public int AiLastGoodReuses;
	public int AiPlaceholderFrames;
	public int AiRenderResizedAttempts;
	public int AiRenderBatchFallbacks;
	public int AiRenderSoftwareTranscodes;
	public int SegmentSoftwareRetries;
	public int SegmentStillRecoveries;
}

public static class RecordingRecoveryMetrics
{
	private static readonly ConcurrentDictionary<string, RecoveryMetricsState> _metrics = new();
	/// <summary>
	/// Only key presence matters; the bool value is never read.
	/// </summary>
	private static readonly ConcurrentDictionary<string, bool> _deviceFingerprintLogged = new();

	private static RecoveryMetricsState GetOrCreate(string recordingId)
	{
		// The factory can run more than once under contention, but GetOrAdd stores and returns a
		// single instance per id.
		return _metrics.GetOrAdd(recordingId, _ => new RecoveryMetricsState());
	}

	public static void Reset(string recordingId)
	{
		// This assigns a new object instead of zeroing fields, so an increment that already
		// fetched the old object updates that object and not the new one.
		_metrics[recordingId] = new RecoveryMetricsState();
		_deviceFingerprintLogged.TryRemove(recordingId, out _);
	}

	/// <summary>
	/// Each Increment method follows this pattern: get or create the recording's state, then
	/// atomically add one to a single field.
	/// </summary>
	public static void IncrementAiProbeRecoveries(string recordingId) =>
		Interlocked.Increment(ref GetOrCreate(recordingId).AiProbeRecoveries);

	public static void IncrementAiLastGoodReuses(string recordingId) =>
		Interlocked.Increment(ref GetOrCreate(recordingId).AiLastGoodReuses);

	public static void IncrementAiPlaceholderFrames(string recordingId) =>
		Interlocked.Increment(ref GetOrCreate(recordingId).AiPlaceholderFrames);

	public static void IncrementAiRenderResizedAttempts(string recordingId) =>
		Interlocked.Increment(ref GetOrCreate(recordingId).AiRenderResizedAttempts);

	public static void IncrementAiRenderBatchFallbacks(string recordingId) =>
		Interlocked.Increment(ref GetOrCreate(recordingId).AiRenderBatchFallbacks);

	public static void IncrementAiRenderSoftwareTranscodes(string recordingId) =>
		Interlocked.Increment(ref GetOrCreate(recordingId).AiRenderSoftwareTranscodes);

	public static void IncrementSegmentSoftwareRetries(string recordingId) =>
		Interlocked.Increment(ref GetOrCreate(recordingId).SegmentSoftwareRetries);

	public static void IncrementSegmentStillRecoveries(string recordingId) =>
		Interlocked.Increment(ref GetOrCreate(recordingId).SegmentStillRecoveries);

	public static RecoveryMetricsSnapshot GetSnapshot(string recordingId)
	{
		// An unknown id returns all zeros without adding an entry, so AnyRecoveryUsed is false for
		// it.
		if (!_metrics.TryGetValue(recordingId, out var metrics))
			return new RecoveryMetricsSnapshot(0, 0, 0, 0, 0, 0, 0, 0);

		// Fields are read one by one without a lock, so concurrent increments can make the copy
		// mix earlier and later values.
		return new RecoveryMetricsSnapshot(
			metrics.AiProbeRecoveries,
			metrics.AiLastGoodReuses,
			metrics.AiPlaceholderFrames,
			metrics.AiRenderResizedAttempts,
			metrics.AiRenderBatchFallbacks,
			metrics.AiRenderSoftwareTranscodes,
			metrics.SegmentSoftwareRetries,
			metrics.SegmentStillRecoveries);
	}

	public static void LogSummary(string recordingId)
	{
		var snapshot = GetSnapshot(recordingId);
		Logger.Info(
			"Recovery summary for recording {RecordingId}: ai_probe_recoveries={AiProbeRecoveries}, ai_last_good_reuses={AiLastGoodReuses}, ai_placeholder_frames={AiPlaceholderFrames}, ai_render_resized_attempts={AiRenderResizedAttempts}, ai_render_batch_fallbacks={AiRenderBatchFallbacks}, ai_render_software_transcodes={AiRenderSoftwareTranscodes}, segment_software_retries={SegmentSoftwareRetries}, segment_still_recoveries={SegmentStillRecoveries}, ai_recovery_used={AiRecoveryUsed}",
			recordingId,
			snapshot.AiProbeRecoveries,
			snapshot.AiLastGoodReuses,
			snapshot.AiPlaceholderFrames,
			snapshot.AiRenderResizedAttempts,
			snapshot.AiRenderBatchFallbacks,
			snapshot.AiRenderSoftwareTranscodes,
			snapshot.SegmentSoftwareRetries,
			snapshot.SegmentStillRecoveries,
			snapshot.AiRecoveryUsed);
	}

	public static async Task LogDeviceFingerprintIfRecoveryAsync(
		string recordingId,
		string? viewportDimensionsJson,
		string mainVideoPath,
		string? aiVideoPath,
		CancellationToken ct = default)
	{
		var snapshot = GetSnapshot(recordingId);
		// This check comes before the once-flag, so a call made before any recovery does not use
		// up the single fingerprint log.
		if (!snapshot.AnyRecoveryUsed)
			return;

		// Only the first caller per id since the last Reset gets past this point. The flag is set
		// before probing, so a later failure or cancellation still counts as logged.
		if (!_deviceFingerprintLogged.TryAdd(recordingId, true))
			return;

		string gpuInfo = "unknown";
		try
		{
			// Only adapter index 0 is described. Any exception, including a missing adapter,
			// becomes "unavailable (message)".
			using var factory = new SharpDX.DXGI.Factory1();
			using var adapter = factory.GetAdapter1(0);
			var desc = adapter.Description1;
			gpuInfo = $"{desc.Description.Trim()} (vendor=0x{desc.VendorId:X4}, device=0x{desc.DeviceId:X4})";
		}
		catch (Exception ex)
		{
			gpuInfo = $"unavailable ({ex.Message})";
		}

		var mainVideoInfo = await BuildVideoInfoAsync(mainVideoPath, ct);
		// A null or whitespace path gives "none", which is distinct from "missing" for a path that
		// does not exist.
		var aiVideoInfo = string.IsNullOrWhiteSpace(aiVideoPath)
			? "none"
			: await BuildVideoInfoAsync(aiVideoPath!, ct);

		Logger.Warning(
			"Recovery fingerprint for recording {RecordingId}: os={OS}, process_arch={Arch}, viewport={Viewport}, gpu={Gpu}, main_video={MainVideo}, ai_video={AiVideo}, ai_recovery_used={AiRecoveryUsed}",
			recordingId,
			Environment.OSVersion,
			RuntimeInformation.ProcessArchitecture,
			viewportDimensionsJson ?? "null",
			gpuInfo,
			mainVideoInfo,
			aiVideoInfo,
			snapshot.AiRecoveryUsed);
	}

	/// <summary>
	/// Every exception is caught, including the cancellation thrown below, so callers always get a
	/// string back and never an exception.
	/// </summary>
	private static async Task<string> BuildVideoInfoAsync(string path, CancellationToken ct)
	{
		try
		{
			if (!File.Exists(path))
				return "missing";

			var fileInfo = new FileInfo(path);
			var storageFile = await global::Windows.Storage.StorageFile.GetFileFromPathAsync(path);
			var videoProps = await storageFile.Properties.GetVideoPropertiesAsync();
			ct.ThrowIfCancellationRequested();

			// Math.Round rounds half to even, so 2.5 ms gives 2 and 1500.6 ms gives 1501.
			return $"{videoProps.Width}x{videoProps.Height}, duration_ms={(int)Math.Round(videoProps.Duration.TotalMilliseconds)}, size_bytes={fileInfo.Length}";
		}
		catch (Exception ex)
		{
			return $"unavailable ({ex.Message})";
		}
	}
}
