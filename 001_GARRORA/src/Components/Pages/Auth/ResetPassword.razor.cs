/*
 * Backs a password reset page. Query-string email and token seed the form fields on
 * initialization. The submit handler checks the form and the password rules, calls the auth
 * service, and then sets either an error message or a success flag for the markup to show.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using GARRORA.Services.Authentication;

namespace GARRORA.Components.Pages.Auth
{
    public partial class ResetPassword : ComponentBase
    {
        [Inject] private MudBlazor.ISnackbar Snackbar { get; set; } = default!;
        [Inject] private NavigationManager Nav { get; set; } = default!;
        [Inject] private IAuthService AuthService { get; set; } = default!;

        [SupplyParameterFromQuery]
        public string? Email { get; set; }

        [SupplyParameterFromQuery]
        public string? Token { get; set; }

        private string _email = "";
        private string _token = "";
        private string _newPassword = "";
        private string _confirmPassword = "";
        private MudBlazor.MudForm? _form;

        private bool _isValid;
        private bool _isResetting = false;
        private bool _isResetSuccess = false;
        private string? _errorMessage;

        protected override void OnInitialized()
        {
            // Blank or whitespace query values leave the fields at their empty defaults.
            if (!string.IsNullOrWhiteSpace(Email)) _email = Email;
            if (!string.IsNullOrWhiteSpace(Token)) _token = Token;
        }

        private async Task HandleResetAsync()
        {
            // This relies on _form having been bound by the markup, and validation has to finish
            // before IsValid is read.
            await _form!.Validate();
            if (!_form.IsValid) return;

            // For example, "abc12" (5 characters) is rejected, while "abc123" passes.
            if (_newPassword.Length < 6)
            {
                _errorMessage = "Password must be at least 6 characters long.";
                return;
            }

            if (_newPassword != _confirmPassword)
            {
                _errorMessage = "Passwords do not match.";
                return;
            }

            // The finally block clears this flag on success, on failure and on an exception.
            _isResetting = true;
            _errorMessage = null;

            try
            {
                var (success, message) = await AuthService.ResetPasswordAsync(_email, _token, _newPassword);

                if (!success)
                {
                    // The service's own message is shown, and _isResetSuccess stays false.
                    _errorMessage = message;
                    return;
                }

                _isResetSuccess = true;
                Snackbar.Add("Password updated successfully!", Severity.Success);
            }
            catch (Exception ex)
            {
                // Exceptions become a page error instead of propagating.
                _errorMessage = "Reset failed: " + ex.Message;
            }
            finally
            {
                _isResetting = false;
            }
        }
    }
}
