/*
 * Lets XAML show a localized string: the positional markup argument fills Name through the
 * one-argument constructor, and ProvideValue returns Loc.Get(Name).
 */
using System;
using System.Windows.Markup;

namespace Gartetix.Localization;

/// <summary>XAML usage: <c>Text="{loc:Str Full_Condition_Name}"</c>.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class StrExtension : MarkupExtension
{
    [ConstructorArgument("name")]
    public string Name { get; set; } = string.Empty;

    public StrExtension() { }

    public StrExtension(string name) => Name = name;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return Loc.Get(Name);
    }
}
