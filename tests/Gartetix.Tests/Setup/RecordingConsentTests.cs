using Gartetix.Features.Setup;
using Gartetix.Utilities;

namespace Gartetix.Tests.Setup;

/// Setup's agreement step: given before sign-in, it goes to the account that signs in (as
/// Shell.SignInSucceeded hands it on) and to the server, which gives it back on another machine.
public class RecordingConsentTests(BackendStandIn backend) : IClassFixture<BackendStandIn>
{
    [Fact]
    public async Task An_agreement_given_signed_out_is_kept_for_the_account_and_read_back_from_the_server()
    {
        var auth = backend.NewAuth();
        var here = new RecordingConsentStore(auth);
        here.Agree();
        Assert.False(here.HasAgreedCurrentAccount);

        var callback = await backend.SignInPageAsync("c");
        await auth.SignInAsync(callback["token"]!, callback["user_id"]!, callback["refresh_token"], callback["email"]);
        Assert.False(here.HasAgreedCurrentAccount);
        here.AdoptAgreements(auth.UserId);
        Assert.True(here.HasAgreedCurrentAccount);

        // Another machine: nothing kept here, so only the server's copy can set it.
        File.Delete(Path.Combine(Configuration.GetAppDataFolderPath(), "recording-consent.json"));
        var elsewhere = new RecordingConsentStore(auth);
        Assert.False(elsewhere.HasAgreedCurrentAccount);
        for (var i = 0; i < 50 && !elsewhere.HasAgreedCurrentAccount; i++)
        {
            elsewhere.RefreshFromServer();
            await Task.Delay(100);
        }
        Assert.True(elsewhere.HasAgreedCurrentAccount);
    }
}
