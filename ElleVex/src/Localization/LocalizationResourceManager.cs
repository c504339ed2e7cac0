/*
 * Provides one app-wide lookup of localized strings from an embedded resource set, resolved in a
 * culture that can be switched. Bindings read the indexer. SetCulture replaces the culture and
 * then raises a change for all properties, so every bound string is read again.
 */
using System.ComponentModel;
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;

namespace ElleVex.Localization
{
    public class LocalizationResourceManager : INotifyPropertyChanged
    {
        public static LocalizationResourceManager Instance { get; } = new();

        private readonly ResourceManager _resourceManager;

        private LocalizationResourceManager()
        {
            _resourceManager = new ResourceManager("ElleVex.Localization.Resources.Resource", typeof(MauiProgram).Assembly);
            _currentCulture = CultureInfo.CurrentUICulture;
        }

        /// <summary>
        /// A missing key returns the key in brackets, so "Help" gives "[Help]" and the gap shows on
        /// screen instead of failing.
        /// </summary>
        public string this[string key] =>
            _resourceManager.GetString(key, _currentCulture) ?? $"[{key}]";

        private CultureInfo _currentCulture;
        public void SetCulture(CultureInfo culture)
        {
            _currentCulture = culture;
            // A null property name tells listeners that every property changed, including the
            // indexer.
            OnPropertyChanged(null);
        }

        public CultureInfo GetCurrentCulture()
        {
            return _currentCulture;
        }

        public ResourceManager GetResourceManager()
        {
            return _resourceManager;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
