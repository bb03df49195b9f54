using System.Net.Http;
using Gartetix.Core.Platform;
using Gartetix.Utilities;

namespace Gartetix.Services.API;

/// <summary>
/// Immutable context passed to the API services.
/// </summary>
public sealed record ApiContext(
    ServerEnvironment Server,
    IPlatformInfo Platform,
    string LanguageTag,
    HttpClient? ApiHttpClient = null,
    HttpClient? UploadHttpClient = null)
{
    /// <summary>
    /// Server-side language code for the Accept-Language header.
    /// </summary>
    public string LanguageServerCode => AppLanguage.ServerCodeFor(LanguageTag);
}
