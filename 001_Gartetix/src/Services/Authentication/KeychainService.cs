using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Gartetix.Core.Platform;
using Gartetix.Utilities;

namespace Gartetix.Services.Authentication;

/// <summary>
/// The Windows secret store: each value protected with DPAPI for the current Windows user and kept
/// in <c>credentials.json</c> in the app data folder, so only this user on this machine can read it.
/// </summary>
public sealed class KeychainService : ISecretStore
{
    public static KeychainService Instance { get; } = new();

    /// <summary>Binds the protected values to this app, so another program of the user's cannot unprotect them as-is.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Gartetix credentials");

    private readonly object _sync = new();

    private static string FilePath => Path.Combine(Configuration.GetAppDataFolderPath(), "credentials.json");

    private KeychainService() { }

    public bool IsAvailable => OperatingSystem.IsWindows();

    public Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            return Task.FromResult(Read().TryGetValue(key, out var stored) ? Unprotect(stored) : null);
        }
    }

    public Task SetAsync(string key, string value)
    {
        lock (_sync)
        {
            var entries = Read();
            entries[key] = Convert.ToBase64String(
                ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser));
            Write(entries);
        }
        return Task.CompletedTask;
    }

    public Task DeleteAsync(string key)
    {
        lock (_sync)
        {
            var entries = Read();
            if (entries.Remove(key)) Write(entries);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Values protected for another Windows account or machine (a copied or restored profile) can
    /// never be read here: they are dropped once at start, so the app asks for a fresh sign-in
    /// instead of failing on them every launch.
    /// </summary>
    public void MigrateCredentialsIfNeeded()
    {
        if (!IsAvailable) return;
        lock (_sync)
        {
            var entries = Read();
            var unreadable = entries.Where(e => Unprotect(e.Value) is null).Select(e => e.Key).ToList();
            if (unreadable.Count == 0) return;
            foreach (var key in unreadable) entries.Remove(key);
            Write(entries);
            Logger.Warning("[KEYCHAIN] Dropped {Count} saved credentials this Windows account cannot read", unreadable.Count);
        }
    }

    private static string? Unprotect(string stored)
    {
        try
        {
            return Encoding.UTF8.GetString(
                ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }

    private static Dictionary<string, string> Read()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    private static void Write(Dictionary<string, string> entries)
    {
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(entries));
        File.Move(temp, FilePath, overwrite: true);
    }
}
