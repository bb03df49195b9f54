using Gartetix.Core.Platform;
using Gartetix.Services.API;
using Gartetix.Utilities;

namespace Gartetix.Services.Authentication;

public partial class AuthService
{
    private static readonly Lazy<AuthService> Shared = new(Create);

    /// <summary>
    /// The app's one sign-in, for the configured server, with the saved session already loaded so
    /// the first launch decision (Setup or recorder) sees it. AppServices hands out the same object.
    /// </summary>
    public static AuthService Instance => Shared.Value;

    private static AuthService Create()
    {
        var context = new ApiContext(ServerEnvironment.Current, new WindowsPlatformInfo(), AppLanguage.Current);
        var auth = new AuthService(context, KeychainService.Instance, new ShellUrlLauncher());
        // The store answers synchronously (a local file), so this does not block on the network.
        auth.LoadAsync().GetAwaiter().GetResult();
        Logger.Info("[AUTH] Server {Server}, signed in: {SignedIn}", context.Server.WebAppUrl, auth.IsSignedIn);
        return auth;
    }
}
