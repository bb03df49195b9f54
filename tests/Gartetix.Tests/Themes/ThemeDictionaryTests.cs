using System.Resources;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Gartetix.Themes;

namespace Gartetix.Tests.Themes;

/// Every window is drawn from the resources ThemeManager loads, and a missing key throws (Ui.Find)
/// or draws nothing; WPF cannot run here, so the dictionaries are read as XML against the keys the
/// code names.
public class ThemeDictionaryTests
{
    static readonly string Src = Path.Combine(RepoRoot(), "001_Gartetix", "src");
    static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

    /// The kinds of resource key; other Gartetix.* strings in the code (pipe names, notification
    /// ids, the strings' base name) are not looked up as resources.
    static readonly Regex KeyLiteral = new(
        "\"(Gartetix\\.(?:Brush|Color|Font|Size|Text|Button|Hud|Switch|Divider|TextBox|ContextMenu|MenuItem|ScrollBar|Template|Motion|Duration)\\.?[A-Za-z0-9_.]*)\"");

    [Fact]
    public void Every_key_the_code_names_is_defined_in_each_theme()
    {
        var code = Directory.EnumerateFiles(Src, "*.cs", SearchOption.AllDirectories)
            .Select(File.ReadAllText).ToList();
        var named = code.SelectMany(c => KeyLiteral.Matches(c).Select(m => m.Groups[1].Value))
            .Concat(typeof(TokenKeys).GetFields().Select(f => (string)f.GetValue(null)!))
            .ToHashSet();
        // Keys the code writes into the application's resources itself (the motion values).
        var setInCode = code.SelectMany(c => Regex.Matches(c, "\\[\"(Gartetix\\.[A-Za-z0-9_.]+)\"\\]\\s*=").Select(m => m.Groups[1].Value));
        named.ExceptWith(setInCode);

        var controls = Keys("Controls.xaml");
        foreach (var (tokens, hud) in new[] { ("Tokens.Light.xaml", "Hud.Light.xaml"), ("Tokens.Dark.xaml", "Hud.T1.xaml") })
        {
            var loaded = controls.Concat(Keys(tokens)).Concat(Keys(hud)).ToHashSet();
            Assert.Empty(named.Except(loaded).Order());
        }
    }

    [Fact]
    public void The_dark_dictionaries_define_what_the_light_ones_do_and_controls_does_not_shadow_them()
    {
        Assert.Equal(Keys("Tokens.Light.xaml").Order(), Keys("Tokens.Dark.xaml").Order());
        Assert.Equal(Keys("Hud.Light.xaml").Order(), Keys("Hud.T1.xaml").Order());
        // Controls.xaml is merged after the colours, so a colour key there would win over every theme.
        Assert.Empty(Keys("Controls.xaml").Intersect(Keys("Tokens.Light.xaml").Concat(Keys("Hud.Light.xaml"))));
    }

    [Fact]
    public void Each_control_that_asks_for_its_own_style_has_a_templated_one()
    {
        var controls = Directory.EnumerateFiles(Src, "*.cs", SearchOption.AllDirectories)
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), "DefaultStyleKeyProperty\\.OverrideMetadata\\(typeof\\((\\w+)\\)").Select(m => m.Groups[1].Value))
            .ToList();
        // The implicit styles: no key, a template, and the control's type as the target.
        var styled = XDocument.Load(Path.Combine(Src, "Themes", "Controls.xaml")).Root!.Elements()
            .Where(e => e.Name.LocalName == "Style" && e.Attribute(X + "Key") is null
                        && e.Descendants().Any(d => d.Name.LocalName == "ControlTemplate"))
            .Select(e => ((string)e.Attribute("TargetType")!).Split(':').Last())
            .ToHashSet();
        Assert.NotEmpty(controls);
        Assert.Empty(controls.Except(styled));
    }

    [Fact]
    public void Each_dictionary_ThemeManager_loads_is_compiled_where_its_pack_uri_points()
    {
        var loads = Regex.Matches(File.ReadAllText(Path.Combine(Src, "Themes", "ThemeManager.cs")), "Load\\(\"([^\"]+\\.xaml)\"\\)")
            .Select(m => m.Groups[1].Value).Distinct().ToList();
        Assert.Equal(5, loads.Count);

        using var stream = typeof(TokenKeys).Assembly.GetManifestResourceStream("Gartetix.g.resources")!;
        using var reader = new ResourceReader(stream);
        var compiled = new HashSet<string>();
        foreach (System.Collections.DictionaryEntry entry in reader) compiled.Add((string)entry.Key);
        // /Gartetix;component/Themes/X.xaml is looked up as the resource "themes/x.baml".
        foreach (var file in loads)
            Assert.Contains("themes/" + Path.ChangeExtension(file, ".baml").ToLowerInvariant(), compiled);
    }

    /// The keys at the top level of a dictionary: the ones lookups from anywhere can find.
    static HashSet<string> Keys(string file) =>
        XDocument.Load(Path.Combine(Src, "Themes", file)).Root!.Elements()
            .Select(e => (string?)e.Attribute(X + "Key")).OfType<string>().ToHashSet();

    static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !Directory.Exists(Path.Combine(dir.FullName, "001_Gartetix"))) dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("The repository root was not found.");
    }
}
