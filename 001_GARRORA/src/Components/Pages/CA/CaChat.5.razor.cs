using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services;

namespace GARRORA.Components.Pages.CA;

public partial class CaChat
{
    /// <summary>
    /// Two-way bound to the dialog's Visible, so dismissing it resets this flag.
    /// </summary>
    private bool _showAttachVaultModal;
    private bool _showEditModal;
    /// <summary>
    /// Starts empty rather than null, so the dialog's Any() check shows the "no documents" text
    /// until documents are loaded.
    /// </summary>
    private List<DocumentItemDto> _availableVaultDocs = new();
    private string? _editContent;

    public record ChatParticipantDto(Guid UserId, string FullName, string Email, string RoleOrOrg, string Category);
}
