namespace Gartetix.Capture.Pipeline;

/// <summary>
/// The fixed array keeps this unmanaged so it can sit in native memory, and it holds at most 16
/// elements.
/// </summary>
internal unsafe struct AiBranchState
{
    public int Drop;
    public int Count;
    public fixed long Elements[16];
}

/// <summary>The cursor state the streaming thread writes and the apply callback reads, kept apart because they're not under one lock.</summary>
internal unsafe struct CursorState
{
    public int X, Y;
    public long PtsNs;

    /// <summary>Frames that arrived with metadata at all, drawn or not, so a wiring miss can tell no data from data
    /// that was always off screen.</summary>
    public long Metas, Drawn;

    /// <summary>Metadata points map to buffer pixels by exactly one of these, and only when metadata is negotiated,
    /// which it never is over the ext-image-copy-capture source. The factories fall back to 1 so a fixture frame is drawn 1:1.</summary>
    public double Scale;
    public nint Overlay;
    public int OriginX, OriginY;
}

/// <summary>
/// HasCrop is an int rather than a bool so the struct stays blittable alongside the other native
/// states.
/// </summary>
internal unsafe struct FrameProbeState
{
    public long Frames;

    /// <summary>What produced the current size, so a change of source can be told apart from a change within one.</summary>
    public int HasCrop;
    public int X, Y, Width, Height;
}

internal unsafe struct ValveState
{
    public long ShiftNs;
    public long FirstPtsNs;
}
