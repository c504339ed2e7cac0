// Stand-in for H.NotifyIcon.Maui (not served here). The tray icon and the window's visibility belong to the
// platform; this plain stand-in records their state and writes it to the console.
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Maui.Controls;

[assembly: XmlnsDefinition("https://notifyicon.com/", "H.NotifyIcon")]

namespace H.NotifyIcon;

/// <summary>The tray icon: its image, tooltip and left-click command.</summary>
public class TaskbarIcon : View
{
    public static readonly BindableProperty IconSourceProperty =
        BindableProperty.Create(nameof(IconSource), typeof(ImageSource), typeof(TaskbarIcon));

    public static readonly BindableProperty ToolTipTextProperty =
        BindableProperty.Create(nameof(ToolTipText), typeof(string), typeof(TaskbarIcon),
            propertyChanged: (_, _, text) => Console.WriteLine($"[tray] icon \"{text}\""));

    public static readonly BindableProperty LeftClickCommandProperty =
        BindableProperty.Create(nameof(LeftClickCommand), typeof(ICommand), typeof(TaskbarIcon));

    public ImageSource? IconSource
    {
        get => (ImageSource?)GetValue(IconSourceProperty);
        set => SetValue(IconSourceProperty, value);
    }

    public string? ToolTipText
    {
        get => (string?)GetValue(ToolTipTextProperty);
        set => SetValue(ToolTipTextProperty, value);
    }

    public ICommand? LeftClickCommand
    {
        get => (ICommand?)GetValue(LeftClickCommandProperty);
        set => SetValue(LeftClickCommandProperty, value);
    }
}

/// <summary>Shows, hides and activates a window; the state is kept per window.</summary>
public static class WindowExtensions
{
    private static readonly ConditionalWeakTable<Window, StrongBox<bool>> Visible = new();

    public static bool IsShown(this Window window) => Visible.GetOrCreateValue(window).Value;

    public static void Show(this Window window, bool disableEfficiencyMode = true)
    {
        Visible.GetOrCreateValue(window).Value = true;
        Console.WriteLine("[window] shown");
    }

    public static void Hide(this Window window, bool enableEfficiencyMode = true)
    {
        Visible.GetOrCreateValue(window).Value = false;
        Console.WriteLine("[window] hidden");
    }

    public static void Activate(this Window window)
    {
        Console.WriteLine("[window] activated");
    }
}
