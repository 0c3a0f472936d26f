/*
 * Renders the platform admin reporting page in code rather than markup: a role-gated page with a
 * header, a row of KPI cards drawn from a telemetry report, and a table of exportable report
 * definitions. On first initialization and on each Refresh click, ReloadTelemetryAsync fills the
 * _telemetry and _catalog fields from the report service, and BuildRenderTree reads those fields
 * on every render. Each catalog row's Export CSV button calls TriggerCatalogExportAsync, which
 * asks the service for CSV bytes and hands them to the browser as a download through JS interop.
 * Failures in either path are reported through the snackbar rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Microsoft.JSInterop;
using GARRORA.Components.Common;
using GARRORA.Services.Reporting;
using GARRORA.Services.Organizations;
using GARRORA.DTOs;

namespace GARRORA.Components.Pages.Admin
{
    /// <summary>
    /// The route is open to any caller; the PLATFORM_ADMIN check happens inside BuildRenderTree, so
    /// an unauthorized user still reaches the page but sees only an error alert.
    /// </summary>
    [Route("/admin/reports")]
    public class AdminReportsPage : ComponentBase
    {
        /// <summary>
        /// These constants are raw inner SVG markup, passed as strings to the Icon and StartIcon
        /// parameters of the header, KPI cards and buttons.
        /// </summary>
        private const string HeaderIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 3H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zM9 17H7v-5h2v5zm4 0h-2v-3h2v3zm0-5h-2v-2h2v2zm4 5h-2V7h2v10z\"/>";
        private const string RefreshIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";
        private const string TenantsIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M17,11V3H7v4H3v14h8v-4h2v4h8V11H17z M7,19H5v-2h2V19z M7,15H5v-2h2V15z M7,11H5V9h2V11z M11,15H9v-2h2V15z M11,11H9V9h2 V11z M11,7H9V5h2V7z M15,15h-2v-2h2V15z M15,11h-2V9h2V11z M15,7h-2V5h2V7z M19,19h-2v-2h2V19z M19,15h-2v-2h2V15z\"/></g>";
        private const string UsersIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16 11c1.66 0 2.99-1.34 2.99-3S17.66 5 16 5c-1.66 0-3 1.34-3 3s1.34 3 3 3zm-8 0c1.66 0 2.99-1.34 2.99-3S9.66 5 8 5C6.34 5 5 6.34 5 8s1.34 3 3 3zm0 2c-2.33 0-7 1.17-7 3.5V19h14v-2.5c0-2.33-4.67-3.5-7-3.5zm8 0c-.29 0-.62.02-.97.05 1.16.84 1.97 1.97 1.97 3.45V19h6v-2.5c0-2.33-4.67-3.5-7-3.5z\"/>";
        private const string RevenueIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 14V6c0-1.1-.9-2-2-2H3c-1.1 0-2 .9-2 2v8c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2zm-9-1c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm13-6v11c0 1.1-.9 2-2 2H4v-2h17V7h2z\"/>";
        private const string AuditIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4z\"/>";
        private const string DownloadIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M5,20h14v-2H5V20z M19,9h-4V3H9v6H5l7,7L19,9z\"/></g>";

        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        [Inject] private NavigationManager Nav { get; set; } = default!;
        [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
        [Inject] private IReportService ReportService { get; set; } = default!;

        /// <summary>
        /// Only feeds the Refresh button's Disabled parameter, so a second reload cannot be started
        /// from the button while one is running.
        /// </summary>
        private bool _isLoading = false;
        /// <summary>
        /// Stays null until the telemetry call first succeeds; while null the whole KPI grid is
        /// left out of the render.
        /// </summary>
        private PlatformTelemetryReportDto? _telemetry;
        /// <summary>
        /// Starts empty so the table renders with zero rows before loading finishes; a reload
        /// replaces the list instead of mutating it.
        /// </summary>
        private List<ReportCatalogItemDto> _catalog = new();

        /// <summary>
        /// Sequence numbers are local to each builder or fragment, so every nested lambda and
        /// helper restarts its own numbering.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
                title.AddContent(2, "Platform Analytics & Reporting Command Center | GARRORA Admin")));
            builder.CloseComponent();

            if (!OrgContext.HasRole("PLATFORM_ADMIN"))
            {
                builder.OpenComponent<MudAlert>(3);
                builder.AddAttribute(4, "Severity", Severity.Error);
                builder.AddAttribute(5, "Class", "my-8");
                builder.AddAttribute(6, "ChildContent", (RenderFragment)(alert =>
                    alert.AddContent(7, "Access Denied. Platform Administrator privileges are strictly required to view Platform Analytics.")));
                builder.CloseComponent();
                // Returning here skips the header, the KPI grid and the catalog table, so none of
                // the loaded data is rendered for a non-admin.
                return;
            }

            builder.OpenComponent<PageHeader>(8);
            builder.AddAttribute(9, "Title", "Platform Analytics & Centralized Reporting");
            builder.AddAttribute(10, "Subtitle", "Platform-wide tenant adoption, revenue billing totals, audit logs, and authorized system report definitions.");
            builder.AddAttribute(11, "Icon", HeaderIcon);
            builder.AddAttribute(12, "BadgeText", "ENTERPRISE TELEMETRY");
            builder.AddAttribute(13, "ActionContent", (RenderFragment)RenderRefreshButton);
            builder.CloseComponent();

            // Copied to a local so the grid lambda sees the non-null value checked here rather
            // than rereading the field.
            var telemetry = _telemetry;
            if (telemetry != null)
            {
                builder.OpenComponent<MudGrid>(14);
                builder.AddAttribute(15, "Spacing", 3);
                builder.AddAttribute(16, "Class", "mb-6");
                builder.AddAttribute(17, "ChildContent", (RenderFragment)(grid =>
                {
                    RenderKpiItem(grid, "Active Tenants", telemetry.ActiveOrganizations.ToString(),
                        $"{telemetry.TotalOrganizations} Total Registered", TenantsIcon, Color.Primary);
                    RenderKpiItem(grid, "System Users", telemetry.ActiveUsers.ToString(),
                        $"{telemetry.TotalUsers} Registered Accounts", UsersIcon, Color.Info);
                    // N0 rounds to whole rupees with group separators under the current culture,
                    // e.g. 1234567.8 becomes "1,234,568" in an English culture.
                    RenderKpiItem(grid, "Collected Revenue", $"₹{telemetry.TotalSystemRevenueInr:N0}",
                        $"{telemetry.TotalActiveSubscriptions} Paid Subscriptions", RevenueIcon, Color.Success);
                    RenderKpiItem(grid, "Audit & Telemetry", telemetry.TotalAuditEventsLogged.ToString(),
                        $"{telemetry.TotalSecurityEventsLogged} Security Events", AuditIcon, Color.Warning);
                }));
                builder.CloseComponent();
            }

            builder.OpenComponent<MudCard>(18);
            builder.AddAttribute(19, "Elevation", 1);
            builder.AddAttribute(20, "Class", "rounded-lg border border-solid mb-6");
            builder.AddAttribute(21, "Style", "border-color: #E2E8F0;");
            builder.AddAttribute(22, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<MudCardHeader>(23);
                card.AddAttribute(24, "CardHeaderContent", (RenderFragment)RenderCatalogHeading);
                card.CloseComponent();

                card.OpenComponent<MudTable<ReportCatalogItemDto>>(25);
                // The table receives the current list reference; after a reload assigns a new
                // list, the next render passes that new list.
                card.AddAttribute(26, "Items", _catalog);
                card.AddAttribute(27, "Hover", true);
                card.AddAttribute(28, "Dense", true);
                card.AddAttribute(29, "Striped", true);
                card.AddAttribute(30, "HeaderContent", (RenderFragment)RenderCatalogColumns);
                // MudTable calls RenderCatalogRow once per item to get that row's fragment.
                card.AddAttribute(31, "RowTemplate", (RenderFragment<ReportCatalogItemDto>)RenderCatalogRow);
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void RenderRefreshButton(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudButton>(0);
            builder.AddAttribute(1, "Variant", Variant.Outlined);
            builder.AddAttribute(2, "Color", Color.Secondary);
            builder.AddAttribute(3, "StartIcon", RefreshIcon);
            // Binding the callback to this component makes Blazor re-render it once
            // ReloadTelemetryAsync finishes, which is how the new data and the re-enabled button
            // appear.
            builder.AddAttribute(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadTelemetryAsync));
            builder.AddAttribute(5, "Disabled", _isLoading);
            builder.AddAttribute(6, "Size", Size.Small);
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(label => label.AddContent(8, "Refresh Telemetry")));
            builder.CloseComponent();
        }

        /// <summary>
        /// Wraps one KpiCard in a grid item sized 12, 6 and 3 of 12 columns, giving one card per
        /// row on extra-small screens, two on small and four from medium up.
        /// </summary>
        private static void RenderKpiItem(RenderTreeBuilder builder, string title, string value, string subtext, string icon, Color iconColor)
        {
            builder.OpenComponent<MudItem>(0);
            builder.AddAttribute(1, "xs", 12);
            builder.AddAttribute(2, "sm", 6);
            builder.AddAttribute(3, "md", 3);
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<KpiCard>(5);
                item.AddAttribute(6, "Title", title);
                item.AddAttribute(7, "Value", value);
                item.AddAttribute(8, "Subtext", subtext);
                item.AddAttribute(9, "Icon", icon);
                item.AddAttribute(10, "IconColor", iconColor);
                item.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private static void RenderCatalogHeading(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex justify-space-between align-center");
            builder.OpenElement(2, "div");

            builder.OpenComponent<MudText>(3);
            builder.AddAttribute(4, "Typo", Typo.subtitle1);
            builder.AddAttribute(5, "Class", "font-weight-bold");
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(text => text.AddContent(7, "Controlled System Report Catalog")));
            builder.CloseComponent();

            builder.OpenComponent<MudText>(8);
            builder.AddAttribute(9, "Typo", Typo.caption);
            builder.AddAttribute(10, "Color", Color.Secondary);
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(text =>
                text.AddContent(12, "Authorized statutory and commercial reports accessible across tenant roles.")));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The seven headers must stay in the same order as the seven cells RenderCatalogRow emits,
        /// or columns and values misalign.
        /// </summary>
        private static void RenderCatalogColumns(RenderTreeBuilder builder)
        {
            RenderHeaderCell(builder, "Sl No.", "width: 50px;");
            RenderHeaderCell(builder, "Report Code");
            RenderHeaderCell(builder, "Report Title & Description");
            RenderHeaderCell(builder, "Category");
            RenderHeaderCell(builder, "Required Permission");
            RenderHeaderCell(builder, "Scope");
            RenderHeaderCell(builder, "Action", "text-align: right;");
        }

        /// <summary>
        /// Style is added only when supplied; otherwise the MudTh keeps its default styling.
        /// </summary>
        private static void RenderHeaderCell(RenderTreeBuilder builder, string text, string? style = null)
        {
            builder.OpenComponent<MudTh>(0);
            if (style != null)
            {
                builder.AddAttribute(1, "Style", style);
            }
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(cell => cell.AddContent(3, text)));
            builder.CloseComponent();
        }

        private RenderFragment RenderCatalogRow(ReportCatalogItemDto item) => row =>
        {
            // The serial number is the item's 1-based position found by IndexOf, so each row scans
            // the list; if two items compare equal, both show the first match's number.
            RenderCell(row, "Sl No.", cell => cell.AddContent(0, _catalog.IndexOf(item) + 1));
            RenderCell(row, "Code", cell => RenderChip(cell, item.ReportCode, Color.Primary, Variant.Filled, "font-weight-bold"));
            RenderCell(row, "Title", cell =>
            {
                cell.OpenComponent<MudText>(0);
                cell.AddAttribute(1, "Typo", Typo.body2);
                cell.AddAttribute(2, "Class", "font-weight-bold");
                cell.AddAttribute(3, "ChildContent", (RenderFragment)(text => text.AddContent(4, item.ReportName)));
                cell.CloseComponent();

                cell.OpenComponent<MudText>(5);
                cell.AddAttribute(6, "Typo", Typo.caption);
                cell.AddAttribute(7, "Color", Color.Secondary);
                cell.AddAttribute(8, "ChildContent", (RenderFragment)(text => text.AddContent(9, item.Description)));
                cell.CloseComponent();
            });
            RenderCell(row, "Category", cell => RenderChip(cell, item.Category, Color.Info, Variant.Outlined));
            RenderCell(row, "Permission", cell =>
            {
                cell.OpenElement(0, "code");
                cell.AddContent(1, item.RequiredPermission);
                cell.CloseElement();
            });
            // Every row shows the same fixed "Standard Query" scope, whatever the item holds.
            RenderCell(row, "Scope", cell => RenderChip(cell, "Standard Query", Color.Success, Variant.Text));
            RenderCell(row, "Action", cell =>
            {
                cell.OpenComponent<MudButton>(0);
                cell.AddAttribute(1, "Variant", Variant.Outlined);
                cell.AddAttribute(2, "Color", Color.Primary);
                cell.AddAttribute(3, "Size", Size.Small);
                cell.AddAttribute(4, "StartIcon", DownloadIcon);
                // The lambda captures this row's item, so each button exports its own report code.
                cell.AddAttribute(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TriggerCatalogExportAsync(item.ReportCode)));
                cell.AddAttribute(6, "ChildContent", (RenderFragment)(label => label.AddContent(7, "Export CSV")));
                cell.CloseComponent();
            }, "text-align: right;");
        };

        /// <summary>
        /// DataLabel gives each cell the column name MudTable shows beside the value when it stacks
        /// rows on narrow screens.
        /// </summary>
        private static void RenderCell(RenderTreeBuilder builder, string dataLabel, RenderFragment content, string? style = null)
        {
            builder.OpenComponent<MudTd>(0);
            builder.AddAttribute(1, "DataLabel", dataLabel);
            if (style != null)
            {
                builder.AddAttribute(2, "Style", style);
            }
            builder.AddAttribute(3, "ChildContent", content);
            builder.CloseComponent();
        }

        /// <summary>
        /// Optional cssClass is applied only when given; the code column uses it for bold text.
        /// </summary>
        private static void RenderChip(RenderTreeBuilder builder, string text, Color color, Variant variant, string? cssClass = null)
        {
            builder.OpenComponent<MudChip<string>>(0);
            builder.AddAttribute(1, "Size", Size.Small);
            builder.AddAttribute(2, "Color", color);
            builder.AddAttribute(3, "Variant", variant);
            if (cssClass != null)
            {
                builder.AddAttribute(4, "Class", cssClass);
            }
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(chip => chip.AddContent(6, text)));
            builder.CloseComponent();
        }

        /// <summary>
        /// The first render can happen before this await completes, so the page first appears with
        /// no KPIs and an empty table.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await ReloadTelemetryAsync();
        }

        /// <summary>
        /// Runs both at initialization and from the Refresh button.
        /// </summary>
        private async Task ReloadTelemetryAsync()
        {
            _isLoading = true;
            try
            {
                // Telemetry is fetched before the catalog; if the first call throws, the catalog
                // call is skipped and _catalog keeps its previous contents.
                _telemetry = await ReportService.GetPlatformTelemetryReportAsync();
                _catalog = await ReportService.GetReportCatalogAsync();
            }
            catch (Exception ex)
            {
                // Errors are shown as a snackbar instead of propagating, so the page stays up with
                // whatever data it held before.
                Snackbar.Add($"Error loading platform telemetry: {ex.Message}", Severity.Error);
            }
            finally
            {
                // Reset in finally so the Refresh button is enabled again even after a failure.
                _isLoading = false;
            }
        }

        /// <summary>
        /// Exports one catalog report as a CSV file that the browser downloads, using the
        /// organization chosen below.
        /// </summary>
        private async Task TriggerCatalogExportAsync(string reportCode)
        {
            try
            {
                // A platform admin exports platform-wide, and so does a call with no organization
                // context: Guid.Empty is passed in place of an organization.
                var orgId = OrgContext.HasRole("PLATFORM_ADMIN") ? Guid.Empty : OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
                // The format is always "CSV", matching the data URI type and file extension used
                // below.
                var request = new RequestReportExportDto(reportCode, "CSV");
                var csvBytes = await ReportService.GenerateReportCsvExportAsync(orgId, request);
                var bytes = csvBytes;
                // The bytes are base64-encoded so they can be embedded directly in a data: URI.
                var base64 = Convert.ToBase64String(bytes);
                // The name is the lowercased report code plus the current UTC date as yyyyMMdd,
                // e.g. code "ABC" gives "abc_export_" followed by eight digits and ".csv".
                // Serializing it to JSON yields a double-quoted string literal that can be placed
                // directly into the script text.
                var fileName = JsonSerializer.Serialize($"{reportCode.ToLower()}_export_{DateTime.UtcNow:yyyyMMdd}.csv");
                // The script creates an anchor pointing at the CSV data URI, sets its download
                // name and clicks it, which makes the browser save the file.
                await JS.InvokeVoidAsync("eval", $"let a = document.createElement('a'); a.href = 'data:text/csv;base64,{base64}'; a.download = {fileName}; a.click();");
                Snackbar.Add($"Report {reportCode} exported successfully.", Severity.Success);
            }
            catch (Exception ex)
            {
                // Any failure in generation, encoding or the interop call ends here with a
                // snackbar message; no file is downloaded.
                Snackbar.Add($"Failed to export report: {ex.Message}", Severity.Error);
            }
        }
    }
}
