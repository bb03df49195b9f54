using Gartetix.Localization;

namespace Gartetix.Tests.Localization;

public class LocTests
{
    [Fact]
    public void Texts_come_from_the_English_resources_and_an_unknown_key_falls_back_to_itself()
    {
        Assert.Equal("OK", S.Common_OK);
        Assert.Equal("1 second", S.Settings_Recording_CountdownSeconds(1));
        Assert.Equal("5 seconds", Loc.Plural(S.Keys.Settings_Recording_CountdownSeconds, 5));
        Assert.Equal("Countdown, 3 seconds", S.Countdown_SpokenSeconds(3, 3));
        Assert.Equal("No.Such.Key", Loc.Get("No.Such.Key"));
        Assert.Equal("No.Such.Plural", Loc.Plural("No.Such.Plural", 2));
    }

    [Fact]
    public void Every_key_has_a_text()
    {
        var keys = typeof(S.Keys).GetFields().Select(f => (string)f.GetValue(null)!);
        // A counted key has its forms as "key#one" / "key#other" instead of a plain text.
        Assert.All(keys, key => Assert.True(Loc.Get(key) != key || Loc.Get(key + "#other") != key + "#other", key));
    }
}
