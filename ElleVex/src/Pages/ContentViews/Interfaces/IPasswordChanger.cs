/*
 * Defines what a password-changing view exposes: its two entry fields, arrays of error labels and
 * rule checkboxes, and five events raised for user actions.
 */
using Microsoft.Maui.Controls;
using System;

namespace ElleVex.Pages.ContentViews.Interfaces
{
    internal interface IPasswordChanger
    {
        Entry NewPass { get; }
        Entry ConfirmPass { get; }
        Label[] ErrorMessages { get; }
        CheckBox[] Rules { get; }
        event EventHandler NewPassword;
        event EventHandler ConfirmPassword;
        event EventHandler NewPasswordTextChanged;
        event EventHandler EditPassword;
        event EventHandler GeneratePassword;
    }
}
