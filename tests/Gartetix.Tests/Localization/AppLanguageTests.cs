using System.Globalization;
using Gartetix.Core.Platform;
using Gartetix.Services.API;
using Gartetix.Utilities;

namespace Gartetix.Tests.Localization;

public class AppLanguageTests
{
    /// The system's language when the app ships it, else a shipped form of the same language, else
    /// English; the server hears it in its own code (Accept-Language, the sign-in page).
    [Theory]
    [InlineData("de-AT", "de", "de")]
    [InlineData("pt-PT", "pt-BR", "pt_BR")]
    [InlineData("zh-TW", "zh-Hant", "zh_TW")]
    [InlineData("zh-CN", "zh-Hans", "zh_CN")]
    [InlineData("ru-RU", "en", "en")]
    public void The_app_takes_the_system_language_it_ships_and_tells_the_server(string system, string shown, string sent)
    {
        var tag = AppLanguage.Resolve(CultureInfo.GetCultureInfo(system), AppLanguage.ShippedLanguages);

        Assert.Equal(shown, tag);
        Assert.Equal(sent, new ApiContext(ServerEnvironment.Custom("127.0.0.1:9")!, new WindowsPlatformInfo(), tag).LanguageServerCode);
    }
}
