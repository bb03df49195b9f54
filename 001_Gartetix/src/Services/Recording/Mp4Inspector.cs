using System.Buffers.Binary;
using System.Text;
using Gartetix.Utilities;

namespace Gartetix.Services.Recording;

/// <summary>What a look at an MP4's boxes tells: whether a player can open it, and how long it runs.</summary>
public sealed record Mp4Report(bool IsPlayable, long? DurationMs)
{
    public static Mp4Report Unreadable { get; } = new(false, null);
}

/// <summary>
/// Reads the top-level boxes of an MP4 (or M4A). A file plays when it has an ftyp and a whole moov;
/// a fragmented file (moov holds an mvex) also needs one whole moof+mdat pair, since its samples
/// live in the fragments. The duration is the mvhd's, or for a fragmented file the end of its last
/// whole fragment when that is later (its mvhd is written before any sample and says 0).
/// </summary>
public static class Mp4Inspector
{
    /// <summary>moov and moof are read whole; anything larger is not a file this app wrote.</summary>
    private const int MaxBoxRead = 64 * 1024 * 1024;

    public static bool IsPlayable(string path) => Inspect(path).IsPlayable;

    public static Mp4Report Inspect(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return Scan(stream).Report;
        }
        catch (Exception)
        {
            // Missing, locked or malformed: none of them plays.
            return Mp4Report.Unreadable;
        }
    }

    /// <summary>
    /// Makes a file that the recorder was writing when the app or the machine stopped as playable as
    /// it can be. The fragmented writer (video, AI video, camera) leaves whole fragments followed by
    /// a cut-off one: the file is cut back to the end of the last whole fragment, so players never
    /// meet a box that runs past the end. A plain writer (the microphone track) writes its moov only
    /// when it finishes, so a file without one cannot be rebuilt and is reported unplayable, untouched.
    /// </summary>
    public static Mp4Report RepairAfterCrash(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            Layout layout = Scan(stream);
            if (layout.Report.IsPlayable && layout.Fragmented && layout.PlayableEnd < stream.Length)
            {
                Logger.Info("[MP4] Cut {File} from {Length} to {End} bytes after a crash",
                    Path.GetFileName(path), stream.Length, layout.PlayableEnd);
                stream.SetLength(layout.PlayableEnd);
            }

            return layout.Report;
        }
        catch (Exception ex)
        {
            Logger.Warning("[MP4] Can't repair {File}: {Message}", Path.GetFileName(path), ex.Message);
            return Mp4Report.Unreadable;
        }
    }

    private sealed record Layout(Mp4Report Report, bool Fragmented, long PlayableEnd);

    private static Layout Scan(Stream stream)
    {
        long length = stream.Length;
        long position = 0;
        long playableEnd = 0;
        bool hasFtyp = false;
        byte[]? moov = null;
        byte[]? pendingMoof = null;
        var fragments = new List<byte[]>();
        var header = new byte[16];

        while (position + 8 <= length)
        {
            stream.Position = position;
            stream.ReadExactly(header, 0, 8);
            long size = BinaryPrimitives.ReadUInt32BigEndian(header);
            string type = Encoding.ASCII.GetString(header, 4, 4);
            int headerLength = 8;
            if (size == 1)
            {
                if (position + 16 > length)
                    break;
                stream.ReadExactly(header, 8, 8);
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(8));
                headerLength = 16;
            }
            else if (size == 0)
            {
                size = length - position;
            }

            // A box that runs past the end is where the writer was cut off; nothing after it counts.
            if (size < headerLength || size > length - position)
                break;

            switch (type)
            {
                case "ftyp":
                    hasFtyp = true;
                    break;
                case "moov":
                    moov = ReadBody(stream, size, headerLength);
                    break;
                case "moof":
                    pendingMoof = ReadBody(stream, size, headerLength);
                    break;
                case "mdat" when pendingMoof != null:
                    fragments.Add(pendingMoof);
                    pendingMoof = null;
                    break;
            }

            position += size;
            // A moof is worth keeping only once the mdat with its samples is whole too.
            if (pendingMoof == null)
                playableEnd = position;
        }

        if (!hasFtyp || moov == null)
            return new Layout(Mp4Report.Unreadable, false, playableEnd);

        bool fragmented = Child(moov, 0, moov.Length, "mvex") != null;
        bool playable = !fragmented || fragments.Count > 0;
        long durationMs = Math.Max(MovieDurationMs(moov), fragmented ? FragmentsDurationMs(moov, fragments) : 0);
        return new Layout(new Mp4Report(playable, durationMs > 0 ? durationMs : null), fragmented, playableEnd);
    }

    private static byte[]? ReadBody(Stream stream, long size, int headerLength)
    {
        if (size - headerLength > MaxBoxRead)
            return null;
        var body = new byte[size - headerLength];
        stream.ReadExactly(body);
        return body;
    }

    /// <summary>mvhd: version, flags, then times, timescale and duration (64-bit times in version 1).</summary>
    private static long MovieDurationMs(byte[] moov)
    {
        if (Child(moov, 0, moov.Length, "mvhd") is not { } mvhd)
            return 0;
        int start = mvhd.Start;
        bool v1 = moov[start] == 1;
        uint timescale = BinaryPrimitives.ReadUInt32BigEndian(moov.AsSpan(start + (v1 ? 20 : 12)));
        ulong duration = v1
            ? BinaryPrimitives.ReadUInt64BigEndian(moov.AsSpan(start + 24))
            : BinaryPrimitives.ReadUInt32BigEndian(moov.AsSpan(start + 16));
        // All ones means "unknown".
        bool unknown = v1 ? duration == ulong.MaxValue : duration == uint.MaxValue;
        return timescale == 0 || unknown ? 0 : (long)(duration * 1000 / timescale);
    }

    /// <summary>
    /// The end of the last whole fragment of the longest track: each fragment starts at its tfdt
    /// (or where the track's previous one ended) and lasts the sum of its trun sample durations.
    /// </summary>
    private static long FragmentsDurationMs(byte[] moov, List<byte[]> fragments)
    {
        var timescales = new Dictionary<uint, uint>();
        var defaultDurations = new Dictionary<uint, uint>();
        foreach (var (start, end) in Children(moov, 0, moov.Length, "trak"))
        {
            if (Child(moov, start, end, "tkhd") is not { } tkhd
                || Child(moov, start, end, "mdia") is not { } mdia
                || Child(moov, mdia.Start, mdia.End, "mdhd") is not { } mdhd)
                continue;
            uint trackId = BinaryPrimitives.ReadUInt32BigEndian(moov.AsSpan(tkhd.Start + (moov[tkhd.Start] == 1 ? 20 : 12)));
            timescales[trackId] = BinaryPrimitives.ReadUInt32BigEndian(moov.AsSpan(mdhd.Start + (moov[mdhd.Start] == 1 ? 20 : 12)));
        }

        if (Child(moov, 0, moov.Length, "mvex") is { } mvex)
        {
            foreach (var (trex, _) in Children(moov, mvex.Start, mvex.End, "trex"))
            {
                defaultDurations[BinaryPrimitives.ReadUInt32BigEndian(moov.AsSpan(trex + 4))] =
                    BinaryPrimitives.ReadUInt32BigEndian(moov.AsSpan(trex + 12));
            }
        }

        var trackEnds = new Dictionary<uint, ulong>();
        foreach (byte[] moof in fragments)
        {
            foreach (var (start, end) in Children(moof, 0, moof.Length, "traf"))
            {
                if (Child(moof, start, end, "tfhd") is not { Start: var tfhd })
                    continue;
                uint flags = BinaryPrimitives.ReadUInt32BigEndian(moof.AsSpan(tfhd)) & 0xFFFFFF;
                uint trackId = BinaryPrimitives.ReadUInt32BigEndian(moof.AsSpan(tfhd + 4));
                int offset = tfhd + 8 + ((flags & 0x01) != 0 ? 8 : 0) + ((flags & 0x02) != 0 ? 4 : 0);
                uint defaultDuration = (flags & 0x08) != 0
                    ? BinaryPrimitives.ReadUInt32BigEndian(moof.AsSpan(offset))
                    : defaultDurations.GetValueOrDefault(trackId);

                ulong fragmentStart = trackEnds.GetValueOrDefault(trackId);
                if (Child(moof, start, end, "tfdt") is { Start: var tfdt })
                {
                    fragmentStart = moof[tfdt] == 1
                        ? BinaryPrimitives.ReadUInt64BigEndian(moof.AsSpan(tfdt + 4))
                        : BinaryPrimitives.ReadUInt32BigEndian(moof.AsSpan(tfdt + 4));
                }

                ulong total = 0;
                foreach (var (trun, _) in Children(moof, start, end, "trun"))
                    total += RunDuration(moof, trun, defaultDuration);
                trackEnds[trackId] = fragmentStart + total;
            }
        }

        long longest = 0;
        foreach (var (trackId, endTime) in trackEnds)
        {
            if (timescales.GetValueOrDefault(trackId) is var timescale and > 0)
                longest = Math.Max(longest, (long)(endTime * 1000 / timescale));
        }

        return longest;
    }

    /// <summary>trun: each sample carries its own duration when flag 0x100 is set, else the default.</summary>
    private static ulong RunDuration(byte[] moof, int trun, uint defaultDuration)
    {
        uint flags = BinaryPrimitives.ReadUInt32BigEndian(moof.AsSpan(trun)) & 0xFFFFFF;
        uint count = BinaryPrimitives.ReadUInt32BigEndian(moof.AsSpan(trun + 4));
        if ((flags & 0x100) == 0)
            return (ulong)count * defaultDuration;

        int offset = trun + 8 + ((flags & 0x01) != 0 ? 4 : 0) + ((flags & 0x04) != 0 ? 4 : 0);
        int stride = 4 + ((flags & 0x200) != 0 ? 4 : 0) + ((flags & 0x400) != 0 ? 4 : 0) + ((flags & 0x800) != 0 ? 4 : 0);
        ulong total = 0;
        for (uint i = 0; i < count && offset + 4 <= moof.Length; i++, offset += stride)
            total += BinaryPrimitives.ReadUInt32BigEndian(moof.AsSpan(offset));
        return total;
    }

    private static (int Start, int End)? Child(byte[] buffer, int start, int end, string type)
    {
        foreach (var child in Children(buffer, start, end, type))
            return child;
        return null;
    }

    /// <summary>The bodies (after the 8-byte header) of the boxes of one type directly inside a box body.</summary>
    private static IEnumerable<(int Start, int End)> Children(byte[] buffer, int start, int end, string type)
    {
        int position = start;
        while (position + 8 <= end)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(position));
            if (size == 0)
                size = end - position;
            if (size < 8 || size > end - position)
                yield break;
            if (Encoding.ASCII.GetString(buffer, position + 4, 4) == type)
                yield return (position + 8, position + (int)size);
            position += (int)size;
        }
    }
}
