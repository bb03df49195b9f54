namespace Gartetix.Utilities;

/// <summary>
/// Maps the app's language tags to the server's locale codes. Tags without a special
/// server code are passed through unchanged.
/// </summary>
public static class AppLanguage
{
	public static string ServerCodeFor(string tag) =>
		tag switch
		{
			"pt-BR" => "pt_BR",
			"zh-Hans" => "zh_CN",
			"zh-Hant" => "zh_TW",
			_ => tag,
		};
}
