/*
 * Settings page code-behind that keeps the language picker and the localization culture in sync.
 * On appearing, it maps the current culture name to a picker index and shows the logs section only
 * on Android. Picking a language maps the item text back to a culture code, switches culture if it
 * differs, and notifies the injected service.
 */
using System.Globalization;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using ElleVex.Localization;
using LanleRex.Services.Interfaces;

namespace ElleVex.Pages;

/// <summary>
/// Manages the settings page UI and interactions.
/// </summary>
public partial class Settings : ContentPage
{
    private readonly ILogger logger;
    private readonly IR4bService r4bService;

    /// <summary>
    /// Initializes a new instance of the <see cref="Settings"/> class.
    /// </summary>
    /// <param name="logger">Logging service.</param>
    /// <param name="r4bService">R4b service.</param>
    public Settings(ILogger logger, IR4bService r4bService)
    {
        InitializeComponent();
        this.logger = logger;
        this.r4bService = r4bService;
    }

    /// <inheritdoc/>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Index 0 covers every culture other than "ru" and "en", matching the default code in
        // ChangeLanguage.
        LanguagePicker.SelectedIndex = LocalizationResourceManager.Instance.GetCurrentCulture().Name switch
        {
            "ru" => 1,
            "en" => 2,
            _ => 0
        };

        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            LogsSection.IsVisible = true;
        }
    }

    /// <summary>
    /// Changes the language.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void ChangeLanguage(object sender, EventArgs e)
    {
        // Any other item text, including a null selection, keeps this default code.
        var code = "md";
        switch (((Picker)sender).SelectedItem as string)
        {
            case "Русский":
                code = "ru";
                break;
            case "English":
                code = "en";
                break;
        }

        // The culture is set only when it changes, but the service is notified either way.
        if (LocalizationResourceManager.Instance.GetCurrentCulture().Name != code)
        {
            LocalizationResourceManager.Instance.SetCulture(new CultureInfo(code));
        }

        r4bService.ChangedCulture(code);
    }

    private async void SendLogs(object sender, EventArgs e)
    {
        // The boolean result alone chooses the toast; 14 is its text size.
        if (logger.SandLogsToEmail())
        {
            await Toast.Make("Logs was sent successfully", ToastDuration.Long, 14).Show();
        }
        else
        {
            await Toast.Make("An error occurs while log sending", ToastDuration.Long, 14).Show();
        }
    }
}
