/*
 * Shows a popup that asks for a PIN twice and closes with that PIN as its string result, or with
 * an empty string from Exit. Confirm checks that the PIN is filled, is at least six characters
 * long and matches the confirmation. On the first failed check it shows a localized message and
 * leaves the popup open. Any text change hides that message again.
 */
using ElleVex.Localization;


namespace ElleVex.Pages.PopUps;

public partial class PinSetup : CommunityToolkit.Maui.Views.Popup<string>
{
    public PinSetup()
    {
        InitializeComponent();

        // On Android only, the PIN fields and the grid get fixed widths and the popup is placed at
        // the top.
        if (Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.Android)
        {
            pin.MinimumWidthRequest = 260;
            pin.MaximumWidthRequest = 260;
            confirm_pin.MinimumWidthRequest = 260;
            confirm_pin.MaximumWidthRequest = 260;
            MainGrid.WidthRequest = 350;

            this.VerticalOptions = LayoutOptions.Start;
        }
    }

    private void Exit(object sender, EventArgs e)
    {
        this.CloseAsync(string.Empty);
    }

    private void ShowPin(object sender, EventArgs e)
    {
        // While the field is masked, a click unmasks it and swaps the icon to hide_pass.png. The
        // sender is cast to ImageButton without a check.
        if (this.pin.IsPassword)
        {
            ((ImageButton)sender).Source = "hide_pass.png";
            this.pin.IsPassword = false;
        }
        else
        {
            ((ImageButton)sender).Source = "show_pass.png";
            this.pin.IsPassword = true;
        }
    }
    private void ShowConfirmPin(object sender, EventArgs e)
    {
        if (this.confirm_pin.IsPassword)
        {
            ((ImageButton)sender).Source = "hide_pass.png";
            this.confirm_pin.IsPassword = false;
        }
        else
        {
            ((ImageButton)sender).Source = "show_pass.png";
            this.confirm_pin.IsPassword = true;
        }
    }

    private void Confirm(object sender, EventArgs e)
    {
        var rm = LocalizationResourceManager.Instance.GetResourceManager();
        var culture = LocalizationResourceManager.Instance.GetCurrentCulture();

        // The checks run in this order, so an empty PIN reports ErrorMessage3 and not the length
        // error. Each missing resource falls back to the same literal.
        if (string.IsNullOrEmpty(pin.Text))
        {
            ErrorMessage.Text = rm.GetString("PinSetup_ErrorMessage3", culture) ?? "Pass_not_filled";
            ErrorMessage.IsVisible = true;
            return;
        }

        // Only the length is checked, not the kind of character. For example, "12345" fails and
        // "123456" passes.
        if (pin.Text.Length < 6)
        {
            ErrorMessage.Text = rm.GetString("PinSetup_ErrorMessage1", culture) ?? "Pass_not_filled";
            ErrorMessage.IsVisible = true;
            return;
        }

        if (pin.Text != confirm_pin.Text)
        {
            ErrorMessage.Text = rm.GetString("PinSetup_ErrorMessage2", culture) ?? "Pass_not_filled";
            ErrorMessage.IsVisible = true;
            return;
        }

        // A PIN that passes can never be empty, so an empty result can only come from Exit.
        this.CloseAsync(pin.Text);
    }
    private void MoveNext(object sender, EventArgs e)
    {
        // Moves focus from the first field to the confirmation field.
        confirm_pin.Focus();
    }

    private void TextChanged(object? sender, TextChangedEventArgs e)
    {
        if(ErrorMessage.IsVisible) 
            ErrorMessage.IsVisible = false;
    }
}
