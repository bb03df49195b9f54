using System.Net.NetworkInformation;

namespace Gartetix.Features.Setup;

/// <summary>
/// Whether any network is up, as Windows reports it: sign-in, workspaces, updates and problem
/// reports say "offline" up front instead of failing after a timeout.
/// </summary>
public static class NetworkStatus
{
    public static bool IsOnline => NetworkInterface.GetIsNetworkAvailable();

    private static EventHandler? _changed;
    private static bool _hooked;

    /// <summary>Raised off the UI thread when a network comes or goes.</summary>
    public static event EventHandler? Changed
    {
        add
        {
            // Hooked once, on first use, so nothing listens to the system until a window asks.
            if (!_hooked)
            {
                _hooked = true;
                NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
            }

            _changed += value;
        }
        remove => _changed -= value;
    }

    private static void OnAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) =>
        _changed?.Invoke(null, EventArgs.Empty);
}
