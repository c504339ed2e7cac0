// Stand-in for CommunityToolkit.Maui (not served here): the popup types the app's popups derive from.
using Microsoft.Maui.Controls;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]

namespace CommunityToolkit.Maui.Views;

/// <summary>A view shown above a page; ShowPopupAsync waits until CloseAsync is called.</summary>
public class Popup : ContentView
{
    internal TaskCompletionSource<object?>? Closing { get; set; }

    public Task CloseAsync(CancellationToken token = default) => CloseCore(null);

    internal Task CloseCore(object? result)
    {
        Closing?.TrySetResult(result);
        return Task.CompletedTask;
    }
}

/// <summary>A popup that closes with a result of type <typeparamref name="T"/>.</summary>
public class Popup<T> : Popup
{
    public Task CloseAsync(T result, CancellationToken token = default) => CloseCore(result);
}
