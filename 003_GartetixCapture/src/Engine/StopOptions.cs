using System;
using Gartetix.Services.Recording;

namespace Gartetix.Capture.Engine;

/// <summary>
/// How the user asked to stop, and when.
/// </summary>
/// <param name="Control">
/// Which control was pressed. <see cref="StopControl.Bar"/> for the bar's stop button,
/// <see cref="StopControl.TrayMenu"/> for the tray menu, <see cref="StopControl.None"/>
/// for a generic stop.
/// </param>
/// <param name="ClickedAtTicks">
/// The <see cref="MonotonicClock.NowTicks"/> instant the control was pressed.
/// <c>0</c> means "unknown".
/// </param>
public sealed record StopOptions(StopControl Control = StopControl.None, long ClickedAtTicks = 0)
{
    /// <summary>A control's own press, stamped now.</summary>
    public static StopOptions ClickedOn(StopControl control)
        => new(control, MonotonicClock.NowTicks);

    /// <summary>Presses within <see cref="OwnClickWindow"/> that count as this control's own.
    /// One for the bar (none when the source already excludes its own clicks), two for the
    /// tray menu, zero for a generic stop.</summary>
    public int OwnClicks(bool sourceExcludesOwnClicks) => Control switch
    {
        StopControl.Bar => sourceExcludesOwnClicks ? 0 : 1,
        StopControl.TrayMenu => 2,
        _ => 0,
    };

    /// <summary>
    /// How far back a press may be while counting as this control's own click:
    /// 10 s for the tray menu, 1.5 s otherwise.
    /// </summary>
    public TimeSpan OwnClickWindow => Control switch
    {
        StopControl.TrayMenu => TimeSpan.FromSeconds(10),
        _ => TimeSpan.FromSeconds(1.5),
    };
}
