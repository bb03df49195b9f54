namespace Gartetix.Core.Platform;

/// <summary>What the backend is told about this install: headers, sign-in URL, recording metadata.</summary>
public interface IPlatformInfo
{
    string UserAgent { get; }
    string DeviceName { get; }

    /// <summary>"windows": the sign-in page and the problem report name the platform with it.</summary>
    string Platform { get; }

    string OperatingSystem { get; }
    int BuildNumber { get; }
    string AppVersion { get; }
}

/// <summary>Where the tokens of the signed-in account are kept, protected for this user.</summary>
public interface ISecretStore
{
    bool IsAvailable { get; }
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);
    Task SetAsync(string key, string value);
    Task DeleteAsync(string key);
}

/// <summary>Opens a web page in the user's browser.</summary>
public interface IUrlLauncher
{
    Task<bool> OpenAsync(Uri uri);
}

/// <summary>The UI thread, for services that raise changes the windows draw.</summary>
public interface IUiDispatcher
{
    void Post(Action action);
}
