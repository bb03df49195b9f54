namespace Gartetix.Capture.Engine;

using System;
using System.Threading;

/// <summary>
/// One shared point between the live camera preview and the recording's camera tap, so both
/// receive the SAME frames from a single capture session.
///
/// <para>
/// The hub NEVER opens its own session - it only rides the one an attached tap already has open.
/// A tap detaching while another subscriber still listens is the normal case, not an error.
/// </para>
/// </summary>
public sealed class CameraPreviewHub
{
    /// <summary>Serialises attach, detach, the wanted flag and a frame's JUDGMENT - nothing else.</summary>
    private readonly object _sync = new();
    /// <summary>
    /// At most one tap at a time. Attach overwrites any previous tap without detaching it, so that
    /// older tap's later Publish and Detach calls fail the reference checks and are ignored.
    /// </summary>
    private ICameraPreviewTap? _tap;
    private bool _wanted;
    /// <summary>
    /// Changed only through Interlocked, outside _sync, so reads go through Interlocked.Read as
    /// well.
    /// </summary>
    private long _frames;

    /// <summary>
    /// Whether anything currently wants frames. Setting it while a tap is attached pushes straight
    /// through to that tap.
    /// </summary>
    public bool Wanted
    {
        get { lock (_sync) { return _wanted; } }
        set
        {
            ICameraPreviewTap? tap;
            lock (_sync)
            {
                // An unchanged value returns before the tap is touched, so SetEnabled is only
                // called on a real change.
                if (_wanted == value)
                {
                    return;
                }

                _wanted = value;
                tap = _tap;
            }

            // The new value goes to the tap read under the lock. Calling it after release keeps a
            // slow SetEnabled from blocking Publish and Attach.
            tap?.SetEnabled(value);
        }
    }

    /// <summary>
    /// Whether a tap is attached right now - i.e. whether a session is open to deliver frames.
    /// </summary>
    public bool IsAttached
    {
        get { lock (_sync) { return _tap != null; } }
    }

    /// <summary>
    /// How many frames have been handed to subscribers so far.
    /// </summary>
    public long FramesDelivered => Interlocked.Read(ref _frames);

    /// <summary>Every frame published while it is wanted.</summary>
    public event EventHandler<CameraFrame>? Frame;

    /// <summary>Raised when a tap attaches or detaches.</summary>
    public event EventHandler? AttachedChanged;

    /// <summary>Adopts a freshly opened session and raises <see cref="AttachedChanged"/>.</summary>
    public void Attach(ICameraPreviewTap tap)
    {
        bool wanted;
        lock (_sync)
        {
            _tap = tap;
            wanted = _wanted;
        }

        // Push the current demand into the new session outside the lock, so a slow SetEnabled
        // cannot stall frame delivery.
        tap.SetEnabled(wanted);
        this.AttachedChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Releases a session, iff it is the one attached - a guard, so a stale tap cannot tear down
    /// the session that replaced it.
    /// </summary>
    public void Detach(ICameraPreviewTap tap)
    {
        lock (_sync)
        {
            if (this._tap != tap)
            {
                return;
            }

            this._tap = null;
        }

        this.AttachedChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Called from the tap's own thread. Drops the frame when it comes from a tap that is not
    /// attached or when nobody wants frames; otherwise counts it and raises <see cref="Frame"/>
    /// on the calling thread.
    /// </summary>
    public void Publish(ICameraPreviewTap tap, CameraFrame frame)
    {
        lock (_sync)
        {
            // Only the check is locked and handlers run after release. A frame judged before a
            // concurrent Detach or Wanted = false can still be raised after that call returns.
            if (this._tap != tap || !this._wanted)
            {
                return;
            }
        }

        // Counts every frame that passed the check, even when no handler is subscribed.
        Interlocked.Increment(ref this._frames);
        this.Frame?.Invoke(this, frame);
    }
}
