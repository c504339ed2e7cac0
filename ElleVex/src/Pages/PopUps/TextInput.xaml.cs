/*
 * Popup that asks for a text value and returns it as its result. Title and label arrive as
 * resource keys and are resolved for the current culture, falling back to the key. Confirm closes
 * with the entered text, or on empty input shows a red placeholder warning that the next keystroke
 * clears.
 */
using System.Resources;
using CommunityToolkit.Maui.Views;
using ElleVex.Pages.ContentViews.Interfaces;
using ElleVex.Localization;

namespace ElleVex.Pages.PopUps;

public partial class TextInput : Popup<string>
{
    private ResourceManager rm;

    public TextInput(string title, string label)
    {
        InitializeComponent();

        // Kept in a field so Confirm can reuse it for the warning text.
        rm = new ResourceManager("ElleVex.Localization.Resources.Resource", typeof(MauiProgram).Assembly);
        var culture = LocalizationResourceManager.Instance.GetCurrentCulture();
        lblTitle.Text = rm.GetString(title, culture) ?? title;
        lbl.Text = rm.GetString(label, culture) ?? label;
    }
    /// <summary>
    /// Closes without passing the entered text, unlike Confirm.
    /// </summary>
    private void Cancel(object sender, EventArgs e) => CloseAsync();
    private void Confirm(object sender, EventArgs e)
    {
        // Null or empty input is rejected, but whitespace-only text is accepted.
        if (string.IsNullOrEmpty(txtBox.Text))
        {
            var culture = LocalizationResourceManager.Instance.GetCurrentCulture();
            txtBox.Placeholder = rm.GetString("Pass_not_filled", culture) ?? "Pass_not_filled"; // Локализованное сообщение
            txtBox.PlaceholderColor = Microsoft.Maui.Graphics.Colors.Red;
        }
        else
        {
            txtBox.Unfocus();
            this.CloseAsync(txtBox.Text);
        }
    }

    private void TextChanged(object sender, TextChangedEventArgs e)
    {
        // A red placeholder colour marks the warning as shown, so only the first change after it
        // resets the placeholder.
        if (txtBox.PlaceholderColor == Microsoft.Maui.Graphics.Colors.Red)
        {
            txtBox.Placeholder = string.Empty;
            txtBox.PlaceholderColor = Microsoft.Maui.Graphics.Colors.Black;
        }
    }

    /// <summary>
    /// Focuses the entry once the popup has loaded so typing can start at once.
    /// </summary>
    void OnLoaded(object sender, EventArgs e) => txtBox.Focus();
}
