using System;
using System.Windows.Markup;
using Clink.Services.Localization;

#nullable enable
namespace Clink.UI;

/// <summary>A localized string for XAML, looked up by its catalog key.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension : MarkupExtension
{
    /// <summary>
    /// Empty by default, so a markup use without a key still calls L.T with an empty key.
    /// </summary>
    public string Key { get; set; } = "";

    /// <summary>
    /// The parameterless constructor lets XAML set Key as a property; the other one takes it
    /// positionally.
    /// </summary>
    public TExtension() { }

    public TExtension(string key) { Key = key; }

    /// <summary>
    /// Looked up once when the XAML loads; a later language change does not update the value on its
    /// own.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => L.T(Key);
}
