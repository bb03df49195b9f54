/*
 * Carries one sampled frame's timestamp, average luma and JPEG bytes, which default to an empty
 * array.
 */
using System;

namespace Gartetix.Services.Recording.Diagnostics;

	public sealed class VideoFrameProbe
	{
		public int TimestampMs { get; init; }
		public double AverageLuma { get; init; }
		public byte[] JpegData { get; init; } = Array.Empty<byte>();
	}
