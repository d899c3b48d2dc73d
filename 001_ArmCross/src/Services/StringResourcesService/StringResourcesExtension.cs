/*
 * Turns a key written in XAML into a one-way binding on the shared string service, so the shown
 * text follows whatever that service's indexer returns.
 */
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using System;

namespace ArmCross.Services.StringResourcesService
{
    /// <summary>
    /// {res:StringResources key}: привязка к App.StringResourcesService[key], обновляется при смене языка
    /// </summary>
    public class StringResourcesExtension : MarkupExtension
    {
        public StringResourcesExtension(string key)
        {
            Key = key;
        }

        public string Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // The path "[Title]" for key Title targets the indexer rather than a named property.
            return new Binding($"[{Key}]") { Source = App.StringResourcesService, Mode = BindingMode.OneWay };
        }
    }
}
