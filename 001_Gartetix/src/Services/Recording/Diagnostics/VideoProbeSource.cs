/*
 * Bundles a video path with its editing clip and composition, plus a clamped duration and size.
 */
using System;
using Windows.Media.Editing;

namespace Gartetix.Services.Recording.Diagnostics;

	public sealed class VideoProbeSource : IDisposable
	{
		public VideoProbeSource(string path, MediaClip clip, MediaComposition composition, int durationMs, int width, int height)
		{
			Path = path;
			Clip = clip;
			Composition = composition;
			// Clamps to at least 1 ms and 2 pixels per side, so a 0x0 input becomes 2x2.
			DurationMs = Math.Max(1, durationMs);
			Width = Math.Max(2, width);
			Height = Math.Max(2, height);
		}

		public string Path { get; }
		public MediaClip Clip { get; }
		public MediaComposition Composition { get; }
		public int DurationMs { get; }
		public int Width { get; }
		public int Height { get; }

		public void Dispose()
		{
		}
	}
