using System.Text.Json;
using System.Text.Json.Serialization;
using Gartetix.Services.API;
using Gartetix.Services.Authentication;
using Gartetix.Utilities;

namespace Gartetix.Features.Setup;

/// <summary>
/// Whether the signed-in account has agreed to how Gartetix records (Setup's agreement step). An
/// agreement given before sign-in waits here until <see cref="AdoptAgreements"/> gives it to the
/// account that signs in; the server keeps each account's agreement, so a known user on a new
/// machine gets it back (<see cref="RefreshFromServer"/>).
/// </summary>
public sealed class RecordingConsentStore
{
    /// <summary>The version of the agreement Setup shows; an account that agreed to an older one agrees again.</summary>
    public const int CurrentVersion = 1;

    private static readonly Lazy<RecordingConsentStore> Instance = new(() => new RecordingConsentStore(AuthService.Instance));
    public static RecordingConsentStore Shared => Instance.Value;

    private readonly AuthService _auth;
    private readonly ConsentApi _api;
    private readonly object _sync = new();

    internal RecordingConsentStore(AuthService auth)
    {
        _auth = auth;
        _api = new ConsentApi(auth);
    }

    /// <summary>Raised when the current agreement changes; Setup re-checks its step.</summary>
    public event EventHandler? Changed;

    private static string FilePath => Path.Combine(Configuration.GetAppDataFolderPath(), "recording-consent.json");

    public bool HasAgreedCurrentAccount =>
        _auth.UserId is { } userId && Load().Accounts.TryGetValue(userId, out var version) && version >= CurrentVersion;

    /// <summary>The agreement step: kept for the signed-in account (and sent to the server), or held until sign-in.</summary>
    public void Agree()
    {
        if (_auth.UserId is { } userId) Record(userId, send: true);
        else Update(state => state.PendingVersion = CurrentVersion);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Gives an agreement made while signed out to the account that just signed in.</summary>
    public void AdoptAgreements(string? userId)
    {
        if (string.IsNullOrEmpty(userId) || Load().PendingVersion < CurrentVersion) return;
        Update(state => state.PendingVersion = 0);
        Record(userId, send: true);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Asks the server whether this account agreed already; a failure keeps what is known here.</summary>
    public void RefreshFromServer()
    {
        if (_auth.UserId is not { } userId) return;
        _ = Task.Run(async () =>
        {
            try
            {
                var version = await _api.GetVersionAsync(userId).ConfigureAwait(false);
                if (version < CurrentVersion || HasAgreedCurrentAccount) return;
                Record(userId, send: false);
                Logger.Info("[CONSENT] The server has this account's agreement");
                Changed?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Logger.Warning("[CONSENT] Could not read the agreement from the server: {Message}", ex.Message);
            }
        });
    }

    private void Record(string userId, bool send)
    {
        Update(state => state.Accounts[userId] = CurrentVersion);
        if (!send) return;
        _ = Task.Run(async () =>
        {
            try { await _api.SendAsync(userId, CurrentVersion).ConfigureAwait(false); }
            catch (Exception ex) { Logger.Warning("[CONSENT] Could not send the agreement: {Message}", ex.Message); }
        });
    }

    private State Load()
    {
        lock (_sync)
        {
            try
            {
                return File.Exists(FilePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(FilePath)) ?? new() : new();
            }
            catch (JsonException)
            {
                return new();
            }
        }
    }

    private void Update(Action<State> change)
    {
        lock (_sync)
        {
            var state = Load();
            change(state);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(state));
        }
    }

    private sealed class State
    {
        public int PendingVersion { get; set; }
        public Dictionary<string, int> Accounts { get; set; } = new();
    }

    /// <summary><c>app/user/{id}/recording-consent</c>: the version this account agreed to.</summary>
    private sealed class ConsentApi(AuthService auth) : ApiClient(auth)
    {
        public async Task<int> GetVersionAsync(string userId) =>
            (await GetAsync<Reply>($"app/user/{Uri.EscapeDataString(userId)}/recording-consent").ConfigureAwait(false))
            .Data?.Version ?? 0;

        public Task SendAsync(string userId, int version) =>
            PostAsync($"app/user/{Uri.EscapeDataString(userId)}/recording-consent", new Body { Version = version });

        private sealed class Body
        {
            [JsonPropertyName("version")] public int Version { get; set; }
        }

        private sealed class Reply
        {
            [JsonPropertyName("data")] public Body? Data { get; set; }
        }
    }
}
