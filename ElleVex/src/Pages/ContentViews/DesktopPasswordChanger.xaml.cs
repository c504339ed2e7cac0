namespace ElleVex.Pages.ContentViews;

public partial class DesktopPasswordChanger : ContentView, Interfaces.IPasswordChanger
{
    public DesktopPasswordChanger()
	{
		InitializeComponent();
	}

    public Entry NewPass => newPass;

    public Entry ConfirmPass => confirmPass;

    public Label[] ErrorMessages => [
        newPass_errorMessage,
        newPass_errorMessage2,
        newPass_errorMessage3
    ];

    public CheckBox[] Rules => [
        Rule1,
        Rule2,
        Rule3,
        Rule4,
        Rule5
    ];

    // Public Events
    public event EventHandler? NewPassword;
    public event EventHandler? ConfirmPassword;
    public event EventHandler? NewPasswordTextChanged;
    public event EventHandler? EditPassword;
    public event EventHandler? GeneratePassword;

    // Private Event Handlers with Null-Conditional Invocation
    private void ShowNewPassword(object? sender, EventArgs e)
    {
        NewPassword?.Invoke(sender, e); // Safe invocation if NewPassword is not null
    }

    private void ShowConfirmPassword(object? sender, EventArgs e)
    {
        ConfirmPassword?.Invoke(sender, e); // Safe invocation if ConfirmPassword is not null
    }

    private void NewPasswordChanged(object? sender, EventArgs e)
    {
        NewPasswordTextChanged?.Invoke(sender, e); // Safe invocation if NewPasswordTextChanged is not null
    }

    private void GenerateingPassword(object? sender, EventArgs e)
    {
        GeneratePassword?.Invoke(sender, e); // Safe invocation if GeneratePassword is not null
    }

    private void EditingPassword(object? sender, EventArgs e)
    {
        EditPassword?.Invoke(sender, e); // Safe invocation if EditPassword is not null
    }

    private void MoveNext(object? sender, EventArgs e)
    {
        confirmPass.Focus();
    }
}
