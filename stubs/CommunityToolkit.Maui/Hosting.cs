// Stand-in for CommunityToolkit.Maui (not served here): the builder call and the keyboard helper.
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        /// <summary>Nothing to register: the stand-in's popups and toasts need no services.</summary>
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Core.Platform
{
    using Microsoft.Maui;

    public static class KeyboardExtensions
    {
        /// <summary>There is no soft keyboard without a device: unfocusing the field is all there is to do.</summary>
        public static Task<bool> HideKeyboardAsync(this ITextInput textInput, CancellationToken token = default)
        {
            if (textInput is Microsoft.Maui.Controls.VisualElement element)
                element.Unfocus();
            return Task.FromResult(true);
        }
    }
}
