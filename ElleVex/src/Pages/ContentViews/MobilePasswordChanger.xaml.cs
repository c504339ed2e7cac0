/*
 * Code-behind for a password-change view that holds no validation logic: each private handler
 * passes its sender and arguments on to a matching public event, and the entries, error labels and
 * rule checkboxes are exposed through IPasswordChanger so a subscriber can check and update them.
 */
using ElleVex.Pages.ContentViews.Interfaces;

namespace ElleVex.Pages.ContentViews;


public partial class MobilePasswordChanger : ContentView, IPasswordChanger
{
    public MobilePasswordChanger()
    {
        InitializeComponent();
    }

    public event EventHandler? NewPassword;
    public event EventHandler? ConfirmPassword;
    public event EventHandler? NewPasswordTextChanged;
    public event EventHandler? EditPassword;
    public event EventHandler? GeneratePassword;

    private void ShowNewPassword(object sender, EventArgs e)
    {
        NewPassword?.Invoke(sender, e);
    }

    public Entry NewPass => newPass;
    public Entry ConfirmPass => confirmPass;
    /// <summary>
    /// Builds a new array on every read, so each caller gets its own array holding the same three
    /// Label instances.
    /// </summary>
    public Label[] ErrorMessages => new Label[] { newPass_errorMessage, newPass_errorMessage2, newPass_errorMessage3 };
    public CheckBox[] Rules => new CheckBox[] {
        Rule1,
        Rule2,
        Rule3,
        Rule4,
        Rule5
    };

    private void ShowConfirmPassword(object sender, EventArgs e)
    {
        ConfirmPassword?.Invoke(sender, e);
    }

    private void NewPasswordChanged(object sender, EventArgs e)
    {
        NewPasswordTextChanged?.Invoke(sender, e);
    }

    private void GenerateingPassword(object sender, EventArgs e)
    {
        GeneratePassword?.Invoke(sender, e);
    }

    private void EditingPassword(object sender, EventArgs e)
    {
        EditPassword?.Invoke(sender, e);
    }

    /// <summary>
    /// Moves keyboard focus to the confirmation entry and raises no event.
    /// </summary>
    void MoveNext(object sender, EventArgs e)
    {
        confirmPass.Focus();
    }
}
