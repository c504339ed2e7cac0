/*
 * Tray icon view that builds its content and binds to itself only on Windows, so its markup can
 * use the commands generated from Open and Exit.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Controls;
using H.NotifyIcon;

namespace ElleVex.Pages.ContentViews;

public partial class TrayIconView : ContentView
{
    public TrayIconView()
    {
        if (DeviceInfo.Current.Platform == DevicePlatform.WinUI)
        {
            InitializeComponent();
            BindingContext = this;
        }
    }

    [RelayCommand]
    public void Open()
    {
        var application = Microsoft.Maui.Controls.Application.Current;
        if (application == null)
            return;
        // Acts on the first window only, making it visible before activating it.
        application.Windows[0].Show(true);
        application.Windows[0].Activate();
    }

    [RelayCommand]
    public void Exit()
    {
        Microsoft.Maui.Controls.Application.Current?.Quit();
    }
}
