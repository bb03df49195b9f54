using Gartetix.Core.Models.Authentication;
using Gartetix.Services.SystemIntegration;

namespace Gartetix.Tests.Auth;

/// The browser sends the program its protocol link; only the sign-in this launch started may complete,
/// and a switch of account comes back as the other account.
public class SignInCallbackTests(BackendStandIn backend) : IClassFixture<BackendStandIn>
{
    [Fact]
    public async Task Only_the_callback_of_the_pending_sign_in_signs_in()
    {
        var auth = backend.NewAuth();
        await auth.InitiateSignInAsync();
        var pending = System.Web.HttpUtility.ParseQueryString(new Uri(auth.LastSignInUrl!).Query)["state"]!;
        var rejected = new List<SignInCallbackCheck>();
        auth.SignInCallbackRejected += (_, check) => rejected.Add(check);

        // A callback carrying another sign-in's state is refused, and the pending one still stands.
        Assert.False(URLSchemeHandler.CompleteSignIn(auth, await backend.SignInPageAsync("foreign"), () => { }));
        Assert.Equal([SignInCallbackCheck.StateMismatch], rejected);

        var signedIn = new TaskCompletionSource();
        Assert.True(URLSchemeHandler.CompleteSignIn(auth, await backend.SignInPageAsync(pending), signedIn.SetResult));
        await signedIn.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(auth.IsSignedIn);
        Assert.Equal("demo@localhost", auth.UserEmail);

        // The same link opened again is stale: nothing is pending any more.
        Assert.False(URLSchemeHandler.CompleteSignIn(auth, await backend.SignInPageAsync(pending), () => { }));
    }

    [Fact]
    public async Task Switching_account_signs_in_another_account()
    {
        var auth = await backend.SignedInAuthAsync();
        var first = auth.UserId;

        await auth.InitiateSignInAsync(switchAccount: true);
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var page = await http.GetAsync(auth.LastSignInUrl);
        var signedIn = new TaskCompletionSource();
        Assert.True(URLSchemeHandler.CompleteSignIn(auth, System.Web.HttpUtility.ParseQueryString(page.Headers.Location!.Query), signedIn.SetResult));
        await signedIn.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.NotEqual(first, auth.UserId);
        Assert.Equal("second@localhost", auth.UserEmail);
    }
}
