// Stand-in for CommunityToolkit.Maui (not served here): a toast has no screen here, so it is written to the console.
namespace CommunityToolkit.Maui.Core
{
    public enum ToastDuration
    {
        Short,
        Long
    }
}

namespace CommunityToolkit.Maui.Alerts
{
    using CommunityToolkit.Maui.Core;

    public class Toast
    {
        private readonly string text;

        private Toast(string text) => this.text = text;

        public static Toast Make(string message, ToastDuration duration = ToastDuration.Short, double textSize = 14) =>
            new(message);

        public Task Show(CancellationToken token = default)
        {
            Console.WriteLine($"[toast] {text}");
            return Task.CompletedTask;
        }
    }
}
