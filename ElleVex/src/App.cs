using ElleVex.Pages;
using ElleVex.Pages.ContentViews;

namespace ElleVex;

public class App : Application
{
    // The tray icon lives as long as the application (it stays empty on other platforms than the desktop).
    private readonly TrayIconView trayIcon;

    public App(LoginPage loginPage)
    {
        MainPage = new NavigationPage(loginPage);
        trayIcon = new TrayIconView();
    }
}
