/*
 * Declares a Blazor page component reachable at two routes, keeping four boolean flags and an
 * optional timestamp as per-instance state.
 */
using MudBlazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using GARRORA.Components.Layout;
using GARRORA.Components.Layout.Settings;
using GARRORA.Data;
using Garrora.Infrastructure.Partition;
using GARRORA.Services.Backup;
using GARRORA.Services.EmailSt.Configuration;
using GARRORA.Services;
using Microsoft.AspNetCore.Components.Web;

namespace GARRORA.Components.Pages.Settings;

[Route("/settings")]
[Route("/settings/notifications")]
public partial class FirmSettingsPage : ComponentBase
{
    /// <summary>
    /// Like the flags below, this starts false for each new component instance.
    /// </summary>
    private bool _isSaving;
    /// <summary>
    /// Nullable, so it stays null until assigned.
    /// </summary>
    private DateTime? _lastSyncUtc;
    private bool _isBackingUp;
    private bool _isSyncing;
    private bool _isPurging;
}
