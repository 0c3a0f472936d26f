/*
 * SignInAsync checks that both fields are filled, calls AuthService.LoginAsync with the trimmed
 * email and the password as typed, stores the returned context and navigates home.
 * SendResetLinkAsync asks the service for a reset token and, only when one comes back, e-mails a
 * link built on the app's base URI. Both methods clear the earlier messages first and hold IsBusy
 * for the length of the call. Pressing Enter in the password field starts sign-in unless a call is
 * already running.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using GARRORA.Services.Alerts;
using GARRORA.Services.Authentication;
using GARRORA.Services.Organizations;

namespace GARRORA.Components.Pages.Auth;

/// <summary>
/// Signs a user in with email and password and stores the returned context; also e-mails a
/// password-reset link. The methods are public so a test can drive them.
/// </summary>
public partial class Login : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IAuthService AuthService { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private IEmailSender EmailSender { get; set; } = default!;

    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string? ErrorMessage { get; private set; }
    public string? InfoMessage { get; private set; }
    public bool IsBusy { get; private set; }

    public async Task SignInAsync()
    {
        ErrorMessage = null;
        InfoMessage = null;
        // The password is only tested for emptiness, never trimmed. The email is trimmed at the
        // call, not in the bound property.
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "Enter your email and password.";
            return;
        }

        IsBusy = true;
        try
        {
            var (success, message, context) = await AuthService.LoginAsync(Email.Trim(), Password);
            // Both conditions are checked, so a success flag without a context still counts as
            // failure.
            if (!success || context is null)
            {
                // Uses the service's message when it gives one, and otherwise a generic text.
                ErrorMessage = string.IsNullOrEmpty(message) ? "Sign-in failed." : message;
                return;
            }

            // The context is stored before navigation, so the home page can read the roles when it
            // routes the user.
            OrgContext.SetContext(context);
            Snackbar.Add($"Welcome, {context.FullName}.", Severity.Success);
            // Home sends each role on to its landing page.
            Nav.NavigateTo("/");
        }
        catch (Exception ex)
        {
            ErrorMessage = "Sign-in failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task SendResetLinkAsync()
    {
        ErrorMessage = null;
        InfoMessage = null;
        if (string.IsNullOrWhiteSpace(Email))
        {
            ErrorMessage = "Enter your email to receive a password reset link.";
            return;
        }

        IsBusy = true;
        try
        {
            var email = Email.Trim();
            var (success, message, token) = await AuthService.GeneratePasswordResetTokenAsync(email);
            if (!success)
            {
                // The service's message is shown unchanged when token generation fails.
                ErrorMessage = message;
                return;
            }

            // A null token means the address is unknown; the same message is shown so that
            // registered addresses cannot be discovered.
            if (token is not null)
            {
                var link = $"{Nav.BaseUri}reset-password?email={Uri.EscapeDataString(email)}&token={Uri.EscapeDataString(token)}";
                var body = $"<p>A password reset was requested for your GARRORA account.</p>" +
                           $"<p><a href=\"{link}\">Reset your password</a> (valid for 2 hours).</p>" +
                           $"<p>If you did not ask for this, ignore this email.</p>";
                // A false return from the sender shows an error and skips the info message.
                if (!await EmailSender.SendEmailAsync(email, "GARRORA password reset", body))
                {
                    ErrorMessage = "The reset email could not be sent. Please try again later.";
                    return;
                }
            }

            // The service's message is shown both when a mail went out and when the address was
            // unknown.
            InfoMessage = message;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Password reset failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task OnPasswordKeyUp(KeyboardEventArgs e)
    {
        // Ignores Enter while a call is running, so one key press cannot start a second sign-in.
        if (e.Key == "Enter" && !IsBusy) await SignInAsync();
    }
}
