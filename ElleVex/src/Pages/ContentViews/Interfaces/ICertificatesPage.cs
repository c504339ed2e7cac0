/*
 * Defines the contract for a certificates view: two events raised toward its owner, and methods
 * that push certificate data, progress state and error messages into it.
 */
using LanleRex.Database.Models;
using LanleRex.Enums;
using LanleRex;
using Microsoft.Maui.Controls;
using System;
using Microsoft.Maui;

namespace ElleVex.Pages.ContentViews.Interfaces
{
    internal interface ICertificatesPage
    {
        event EventHandler MoveToSettings;
        event EventHandler LogoutRequested;
        void UpdateData(Certificate updated_certificate);
        void ProgressStatus(bool state, bool withMessage = false);
        void ShowMessage(CertificateErrorMessageEnum type);
    }
}
