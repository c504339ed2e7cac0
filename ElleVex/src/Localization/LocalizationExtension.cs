/*
 * Turns a key written in XAML into a one-way binding on the indexer of the shared localization
 * manager, so the bound text is read again whenever that manager signals a change.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using System;

namespace ElleVex.Localization
{
    [ContentProperty(nameof(Key))]
    public class LocalizationExtension : IMarkupExtension<BindingBase>
    {
        public string? Key { get; set; }

        public BindingBase? ProvideValue(IServiceProvider serviceProvider)
        {
            if (string.IsNullOrEmpty(Key))
                return null;

            // A key of "Save" gives the path "[Save]", which is read as Instance["Save"].
            return new Binding
            {
                Path = $"[{Key}]",
                Mode = BindingMode.OneWay,
                Source = LocalizationResourceManager.Instance
            };
        }

        object? IMarkupExtension.ProvideValue(IServiceProvider serviceProvider)
        {
            return ProvideValue(serviceProvider);
        }
    }
}
