/*
 * Shows a popup that lets the user pick a new password and returns it as the popup's result, or an
 * empty string when the popup is closed without one. The constructor chooses a mobile or desktop
 * content view by platform and wires that view's events to the handlers here. While the user
 * types, a checklist of five rules is updated live; on submit the same rules are checked again,
 * along with the confirmation match and the old password. Dispose detaches every handler and must
 * run before each CloseAsync call.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Devices;
using ElleVex.Localization;
using ElleVex.Pages.ContentViews;
using ElleVex.Pages.ContentViews.Interfaces;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ElleVex.Pages.PopUps
{
    public partial class PasswordChanger : Popup<string>
    {
        #region Variables

        /// <summary>
        /// Kept only so EditPassword can refuse a new password that equals the current one.
        /// </summary>
        private readonly string OldPassword;
        /// <summary>
        /// Every handler works through this view's NewPass, ConfirmPass, Rules and ErrorMessages.
        /// The indices are fixed: Rules 0–4 are digit, lowercase, uppercase, length and special
        /// character. ErrorMessages 0 means mismatch, 1 means same as old, and 2 means empty or
        /// rule failure.
        /// </summary>
        private readonly IPasswordChanger CurrentView;

        #endregion

        #region Events

        public PasswordChanger(string OldPassword)
        {
            InitializeComponent();

            // Android gets the mobile layout, and every other platform gets the desktop one.
            if (DeviceInfo.Current.Platform == DevicePlatform.Android)
            {
                CurrentView = new MobilePasswordChanger();
            }
            else
            {
                CurrentView = new DesktopPasswordChanger();
            }

            // Each subscription here is paired with an unsubscription in Dispose, so any handler
            // added here must also be removed there.
            CurrentView.NewPassword += NewPassword;
            CurrentView.ConfirmPassword += ConfirmPassword;
            CurrentView.NewPasswordTextChanged += NewPasswordTextChanged;
            CurrentView.EditPassword += EditPassword;
            CurrentView.GeneratePassword += GeneratePassword;

            this.OldPassword = OldPassword;
            // The cast assumes every IPasswordChanger implementation is also a View.
            PlatformView.Add((View)CurrentView);
        }

        private void NewPassword(object sender, EventArgs e)
        {
            // Flips masking on the new-password field and swaps the button icon so it offers the
            // opposite action.
            if (CurrentView.NewPass.IsPassword)
            {
                ((ImageButton)sender).Source = "hide_pass.png";
                CurrentView.NewPass.IsPassword = false;
            }
            else
            {
                ((ImageButton)sender).Source = "show_pass.png";
                CurrentView.NewPass.IsPassword = true;
            }
        }

        private void ConfirmPassword(object sender, EventArgs e)
        {
            // Same toggle as NewPassword, applied to the confirmation field.
            if (CurrentView.ConfirmPass.IsPassword)
            {
                ((ImageButton)sender).Source = "hide_pass.png";
                CurrentView.ConfirmPass.IsPassword = false;
            }
            else
            {
                ((ImageButton)sender).Source = "show_pass.png";
                CurrentView.ConfirmPass.IsPassword = true;
            }
        }

        private void NewPasswordTextChanged(object sender, EventArgs e)
        {
            // Any edit makes earlier submit errors stale, so they are hidden before the checklist
            // is recomputed.
            CurrentView.ErrorMessages[0].IsVisible = false;
            CurrentView.ErrorMessages[1].IsVisible = false;
            CurrentView.ErrorMessages[2].IsVisible = false;

            string Password = ((Entry)sender).Text;

            // Each rule is evaluated on its own, so several can be met at once. For example,
            // "abc12345" checks digit, lowercase and length, but not uppercase or special.
            if (Password.Any(char.IsDigit))
            {
                CurrentView.Rules[0].IsChecked = true;
                CurrentView.Rules[0].Color = Color.FromArgb("#71B92F");
            }
            else
            {
                CurrentView.Rules[0].IsChecked = false;
                CurrentView.Rules[0].Color = Colors.Gray;
            }

            if (Password.Any(char.IsLower))
            {
                CurrentView.Rules[1].IsChecked = true;
                CurrentView.Rules[1].Color = Color.FromArgb("#71B92F");
            }
            else
            {
                CurrentView.Rules[1].IsChecked = false;
                CurrentView.Rules[1].Color = Colors.Gray;
            }

            if (Password.Any(char.IsUpper))
            {
                CurrentView.Rules[2].IsChecked = true;
                CurrentView.Rules[2].Color = Color.FromArgb("#71B92F");
            }
            else
            {
                CurrentView.Rules[2].IsChecked = false;
                CurrentView.Rules[2].Color = Colors.Gray;
            }

            if (Password.Length >= 8)
            {
                CurrentView.Rules[3].IsChecked = true;
                CurrentView.Rules[3].Color = Color.FromArgb("#71B92F");
            }
            else
            {
                CurrentView.Rules[3].IsChecked = false;
                CurrentView.Rules[3].Color = Colors.Gray;
            }

            // The character class is space plus ASCII punctuation, the same set as Special in
            // GeneratePassword.
            if (Regex.IsMatch(Password, @"[ !""#$%&'()*+,\-./:;<=>?@[\\\]^_`{|}~]"))
            {
                CurrentView.Rules[4].IsChecked = true;
                CurrentView.Rules[4].Color = Color.FromArgb("#71B92F");
            }
            else
            {
                CurrentView.Rules[4].IsChecked = false;
                CurrentView.Rules[4].Color = Colors.Gray;
            }
        }

        private void EditPassword(object sender, EventArgs e)
        {
            CurrentView.ErrorMessages[0].IsVisible = false;
            CurrentView.ErrorMessages[1].IsVisible = false;
            CurrentView.ErrorMessages[2].IsVisible = false;

            // A field that was never typed into has null text, so it is reported before any
            // comparison is made.
            if (CurrentView.NewPass.Text == null)
            {
                CurrentView.ErrorMessages[2].IsVisible = true;
                return;
            }

            // Checks run in a fixed order and stop at the first failure, so only one error message
            // is visible at a time.
            if (CurrentView.NewPass.Text != CurrentView.ConfirmPass.Text)
            {
                CurrentView.ErrorMessages[0].IsVisible = true;
                return;
            }

            if (CurrentView.NewPass.Text == OldPassword)
            {
                CurrentView.ErrorMessages[1].IsVisible = true;
                return;
            }

            // Repeats the five checklist rules, so a password only passes if every rule indicator
            // would be checked.
            if (!CurrentView.NewPass.Text.Any(char.IsDigit) ||
               !CurrentView.NewPass.Text.Any(char.IsLower) ||
               !CurrentView.NewPass.Text.Any(char.IsUpper) ||
               CurrentView.NewPass.Text.Length < 8 ||
               !Regex.IsMatch(CurrentView.NewPass.Text, @"[ !""#$%&'()*+,\-./:;<=>?@[\\\]^_`{|}~]"))
            {
                CurrentView.ErrorMessages[2].IsVisible = true;
                return;
            }

            // Handlers are detached first, then the popup closes with the accepted password as its
            // result.
            Dispose();
            CloseAsync(CurrentView.NewPass.Text);
        }

        private void GeneratePassword(object sender, EventArgs e)
        {
            // The upper bound is exclusive, so the length falls between 8 and 40.
            int Length = RandomNumberGenerator.GetInt32(8, 41);

            const string Lower = "abcdefghijklmnopqrstuvwxyz";
            const string Upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            const string Digits = "0123456789";
            const string Special = @" !""#$%&'()*+,-./:;<=>?@[\]^_`{|}~";

            const string All = Lower + Upper + Digits + Special;

            StringBuilder Builder = new();

            // Taking one character from each class guarantees the lowercase, uppercase, digit and
            // special rules. The minimum length of 8 covers the length rule.
            Builder.Append(Lower[RandomNumberGenerator.GetInt32(Lower.Length)]);
            Builder.Append(Upper[RandomNumberGenerator.GetInt32(Upper.Length)]);
            Builder.Append(Digits[RandomNumberGenerator.GetInt32(Digits.Length)]);
            Builder.Append(Special[RandomNumberGenerator.GetInt32(Special.Length)]);

            // The rest of the length is filled from all 95 characters (26 + 26 + 10 + 33).
            for (int Count = 4; Count < Length; Count++)
            {
                Builder.Append(All[RandomNumberGenerator.GetInt32(All.Length)]);
            }

            // Sorting by random keys shuffles the characters, so the four guaranteed ones do not
            // always lead in lowercase-uppercase-digit-special order.
            string Password = new(Builder.ToString().ToCharArray().OrderBy(x => RandomNumberGenerator.GetInt32(int.MaxValue)).ToArray());

            // Filling both fields makes the confirmation match straight away.
            CurrentView.NewPass.Text = Password;
            CurrentView.ConfirmPass.Text = Password;
        }

        private void Exit(object sender, EventArgs e)
        {
            Dispose();
            // Accepted passwords are at least 8 characters long, so an empty result always means
            // the user left without changing the password.
            CloseAsync(string.Empty);
        }

        /// <summary>
        /// Despite its name, this only unsubscribes from the view's events. It does not implement
        /// IDisposable.
        /// </summary>
        private void Dispose()
        {
            CurrentView.NewPassword -= NewPassword;
            CurrentView.ConfirmPassword -= ConfirmPassword;
            CurrentView.NewPasswordTextChanged -= NewPasswordTextChanged;
            CurrentView.EditPassword -= EditPassword;
            CurrentView.GeneratePassword -= GeneratePassword;
        }

        private void OnLoaded(object sender, EventArgs e)
        {
            // The new-password field gets initial focus only on WinUI.
            if (DeviceInfo.Current.Platform == DevicePlatform.WinUI)
            {
                CurrentView.NewPass.Focus();
            }
        }

        #endregion
    }
}
