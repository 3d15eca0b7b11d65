/*
 * Turns a XAML key into a one-way binding on the indexer of Loc.Instance, so the text shown is
 * whatever that indexer returns for the key.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace GallaVia.Localization;


[MarkupExtensionReturnType(typeof(object))]
public sealed class TExtension : MarkupExtension
{
    [ConstructorArgument("key")]
    public string Key { get; set; } = string.Empty;

    public TExtension() { }
    public TExtension(string key) { Key = key; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // The path "[key]" addresses the indexer with Key as its argument.
        var b = new Binding($"[{Key}]")
        {
            Source = Loc.Instance,
            Mode = BindingMode.OneWay
        };
        return b.ProvideValue(serviceProvider);
    }
}
