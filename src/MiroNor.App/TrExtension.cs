/*
 * Returns a one-way binding to the Loc.I indexer for the key, so the text stays linked to Loc.I
 * instead of being read once; a non-empty Prefix is prepended through StringFormat.
 */
using System.Windows.Data;
using System.Windows.Markup;
using MiroNor.App.Services;

namespace MiroNor.App;

/// <summary>Markup extension binding to a localized string by key, with an optional prefix.</summary>
public class TrExtension : MarkupExtension
{
    [ConstructorArgument("key")]
    public string Key { get; set; } = "";

    public string Prefix { get; set; } = "";

    public TrExtension() { }

    public TrExtension(string key) => Key = key;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var binding = new Binding("[" + Key + "]") { Source = Loc.I, Mode = BindingMode.OneWay };
        if (!string.IsNullOrEmpty(Prefix))
            binding.StringFormat = Prefix + "{0}";
        return binding.ProvideValue(serviceProvider);
    }
}
