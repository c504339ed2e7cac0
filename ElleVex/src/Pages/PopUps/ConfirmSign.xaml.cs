/*
 * Asks for a password in the certPass entry and returns it as the popup's string result.
 * Confirming with an empty entry does not close the popup; it turns the placeholder red, and the
 * next text change sets it back to white. Cancel closes without passing any text.
 */
using CommunityToolkit.Maui.Views;
using ElleVex.Localization;
using System;

namespace ElleVex.Pages.PopUps;

public partial class ConfirmSign : Popup<string>
{

    public ConfirmSign()
    {
        InitializeComponent();
        // On Android, the entry is fixed at 280 wide and the popup is placed at the top of the
        // screen.
        if (DeviceInfo.Current.Platform.Equals(DevicePlatform.Android))
        {
            certPass.MinimumWidthRequest = 280;
            certPass.MaximumWidthRequest = 280;
            VerticalOptions = LayoutOptions.Start;
        }

    }

    private void Confirm(object sender, EventArgs e)
    {
        // Null or empty text keeps the popup open and only marks the field.
        if (string.IsNullOrEmpty(certPass.Text))
        {
            certPass.PlaceholderColor = Colors.Red;
        }
        else
        {
            CloseAsync(certPass.Text);
        }
    }
    private void Cancel(object sender, EventArgs e)
    {
        // No result is passed here, unlike Confirm.
        CloseAsync();
    }

    private void certPass_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (certPass.PlaceholderColor == Colors.Red)
        {
            certPass.PlaceholderColor = Colors.White;
        }
    }

    private void ShowConfirmPassword(object sender, EventArgs e)
    {
        // Each tap flips the entry's masking and shows the button image that matches the new
        // state.
        if (certPass.IsPassword)
        {
            ((ImageButton)sender).Source = "hide_pass.png";
            certPass.IsPassword = false;
        }
        else
        {
            ((ImageButton)sender).Source = "show_pass.png";
            certPass.IsPassword = true;
        }
    }
}
