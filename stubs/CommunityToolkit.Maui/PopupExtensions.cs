// Stand-in for CommunityToolkit.Maui (not served here): shows a popup as a modal page and hands back its result.
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;

namespace CommunityToolkit.Maui
{
    public class PopupOptions
    {
        public bool CanBeDismissedByTappingOutsideOfPopup { get; set; } = true;
    }

    public interface IPopupResult<out T>
    {
        T? Result { get; }
    }

    internal sealed class PopupResult<T>(T? result) : IPopupResult<T>
    {
        public T? Result { get; } = result;
    }
}

namespace CommunityToolkit.Maui.Extensions
{
    public static class PopupExtensions
    {
        /// <summary>
        /// The options argument is ignored in this stub. In the toolkit,
        /// CanBeDismissedByTappingOutsideOfPopup decides whether a tap outside closes the popup.
        /// </summary>
        public static async Task<IPopupResult<T>> ShowPopupAsync<T>(this Page page, Popup popup, PopupOptions? options = null, CancellationToken token = default)
        {
            var closing = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            popup.Closing = closing;
            using var registration = token.Register(() => closing.TrySetCanceled(token));

            var host = new ContentPage { Content = popup };
            await page.Navigation.PushModalAsync(host);
            try
            {
                var result = await closing.Task;
                return new PopupResult<T>(result is T typed ? typed : default);
            }
            finally
            {
                popup.Closing = null;
                await page.Navigation.PopModalAsync();
            }
        }
    }
}
