/*
 * Collects a new client's details in a MudBlazor dialog and requires only a non-blank legal name
 * before sending anything. On submit every field is packed into a CreateClientDto and passed to
 * IClientService.CreateClientAsync under ControllingOrgId. Success shows a snackbar and closes the
 * dialog with the returned id as Ok data. Failure keeps the dialog open and puts the message in
 * _errorMessage.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using GARRORA.DTOs;
using GARRORA.Services;

namespace GARRORA.Components.Common;

/// <summary>
/// Onboards a client under ControllingOrgId; closes with the new client's id.
/// </summary>
public partial class CreateClientDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Inject] private IClientService ClientService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    [Parameter] public Guid ControllingOrgId { get; set; }

    private string _legalName = "";
    private string? _tradeName, _panNumber, _gstin, _cinLlpin, _businessActivity, _industrySector;
    /// <summary>
    /// Organization type code that is sent when the user leaves the type unchanged.
    /// </summary>
    private string _orgTypeCode = "CORPORATE_CLIENT";
    private DateTime? _dateOfIncorporation;
    private decimal? _annualTurnoverInr;
    private bool _hasPfRegistration, _hasEsiRegistration, _hasTdsApplicability, _hasProfessionalTax;
    private string? _addressLine, _city, _state, _postalCode, _contactName, _contactEmail, _contactPhone;
    private bool _isSaving;
    private string? _errorMessage;

    private void Cancel() => MudDialog.Cancel();

    private async Task SubmitAsync()
    {
        // Checked before _isSaving is set, so a missing name never puts the form into its saving
        // state.
        if (string.IsNullOrWhiteSpace(_legalName))
        {
            _errorMessage = "Legal name is required.";
            return;
        }

        _isSaving = true;
        _errorMessage = null;
        try
        {
            // Only the legal name is trimmed. The optional strings go through as entered, and stay
            // null when their fields were never touched.
            var dto = new CreateClientDto(_legalName.Trim(), _tradeName, _panNumber, _gstin, _cinLlpin,
                _dateOfIncorporation, _orgTypeCode, _businessActivity, _industrySector, _annualTurnoverInr,
                _hasPfRegistration, _hasEsiRegistration, _hasTdsApplicability, _hasProfessionalTax,
                _addressLine, _city, _state, _postalCode, _contactName, _contactEmail, _contactPhone);
            var id = await ClientService.CreateClientAsync(ControllingOrgId, dto);
            Snackbar.Add($"Client '{dto.LegalName}' onboarded.", Severity.Success);
            // The id from the service is the dialog's result, so whoever opened the dialog
            // receives it from DialogResult.Data.
            MudDialog.Close(DialogResult.Ok(id));
        }
        catch (Exception ex)
        {
            // Prefers the inner exception's message when one exists, and otherwise uses the outer
            // message.
            _errorMessage = "Could not create the client: " + (ex.InnerException?.Message ?? ex.Message);
        }
        finally
        {
            // Cleared on both success and failure, so the form is usable again after an error.
            _isSaving = false;
        }
    }
}
