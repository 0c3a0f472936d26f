/*
 * Renders a platform-admin page at /admin/users that lists users in a server-paged MudTable and
 * lets the admin unlock, activate or deactivate accounts. The markup is built by hand in
 * BuildRenderTree, and small static helpers emit the repeated components. Filter values live in
 * fields that the select and search callbacks write. ServerReload reads those fields, together
 * with the table's paging and sorting state, to build an AdminUserFilterDto for
 * IPlatformAdminService. Every reload goes through the captured _table reference, so the row
 * actions and the Refresh button only re-query once the table has rendered and the reference has
 * been captured.
 */
using MudBlazor;
using GARRORA.Components.Common;
using GARRORA.DTOs;
using GARRORA.Services.Admin;
using GARRORA.Services.Organizations;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace GARRORA.Components.Pages.Admin;

[Route("/admin/users")]
public class AdminUsersPage : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private IPlatformAdminService AdminService { get; set; } = default!;

    /// <summary>
    /// Inline SVG markup for the header, the Refresh button and the empty-state component; none of
    /// it is parsed here.
    /// </summary>
    private const string UsersIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16 11c1.66 0 2.99-1.34 2.99-3S17.66 5 16 5c-1.66 0-3 1.34-3 3s1.34 3 3 3zm-8 0c1.66 0 2.99-1.34 2.99-3S9.66 5 8 5C6.34 5 5 6.34 5 8s1.34 3 3 3zm0 2c-2.33 0-7 1.17-7 3.5V19h14v-2.5c0-2.33-4.67-3.5-7-3.5zm8 0c-.29 0-.62.02-.97.05 1.16.84 1.97 1.97 1.97 3.45V19h6v-2.5c0-2.33-4.67-3.5-7-3.5z\"/>";
    private const string RefreshIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";
    private const string NoUsersIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><g><path d=\"M8.65,5.82C9.36,4.72,10.6,4,12,4c2.21,0,4,1.79,4,4c0,1.4-0.72,2.64-1.82,3.35L8.65,5.82z M20,17.17 c-0.02-1.1-0.63-2.11-1.61-2.62c-0.54-0.28-1.13-0.54-1.77-0.76L20,17.17z M21.19,21.19L2.81,2.81L1.39,4.22l8.89,8.89 c-1.81,0.23-3.39,0.79-4.67,1.45C4.61,15.07,4,16.1,4,17.22V20h13.17l2.61,2.61L21.19,21.19z\"/></g>";

    /// <summary>
    /// Set by the reference capture in RenderUsersCard after the first render. Until then it is
    /// null, so ReloadDataAsync does nothing and CalculateSerialNo returns 0.
    /// </summary>
    private MudTable<AdminUserListItemDto>? _table;
    
    // Filter states
    private string _searchQuery = "";
    /// <summary>
    /// Starts as "" so the select shows the "All Roles" item, whose value is also "". ResetFilters
    /// restores this same value.
    /// </summary>
    private string? _selectedRole = "";
    private bool? _selectedActive; // null = All, true = Active, false = Inactive

    /// <summary>
    /// Holds the TotalCount from the last successful ServerReload and is shown in the toolbar. A
    /// failed load leaves the previous value in place, even though the table itself shows no rows.
    /// </summary>
    private int _totalCount = 0;
    /// <summary>
    /// Passed to the table's Loading parameter. ServerReload sets it for the length of the service
    /// call and clears it in finally, so an exception cannot leave it stuck at true.
    /// </summary>
    private bool _isLoading = false;

    /// <summary>
    /// Sequence numbers for the top-level siblings are spaced out (0, 2, 10, 20, 30), so each
    /// render helper can use its own small range without clashing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", Text("User Administration & Access Governance | GARRORA Admin"));
        builder.CloseComponent();

        // This role check runs on every render. Without the role, only the page title and an error
        // alert are emitted, so the table and its ServerReload calls are never created.
        if (!OrgContext.HasRole("PLATFORM_ADMIN"))
        {
            builder.OpenComponent<MudAlert>(2);
            builder.AddComponentParameter(3, "Severity", Severity.Error);
            builder.AddComponentParameter(4, "Class", "my-8");
            builder.AddComponentParameter(5, "ChildContent", Text("Access Denied. Platform Administrator privileges are strictly required."));
            builder.CloseComponent();
            return;
        }

        RenderHeader(builder);
        RenderFilterBar(builder);
        RenderUsersCard(builder);
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageHeader>(10);
        builder.AddComponentParameter(11, "Title", "Platform User Administration");
        builder.AddComponentParameter(12, "Subtitle", "Supervise user identities, cross-tenant memberships, role assignments, lockouts, and credential security.");
        builder.AddComponentParameter(13, "Icon", UsersIcon);
        builder.AddComponentParameter(14, "BadgeText", "IDENTITY GOVERNANCE");
        builder.AddComponentParameter(15, "ActionContent", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(0);
            actions.AddComponentParameter(1, "Variant", Variant.Outlined);
            actions.AddComponentParameter(2, "Color", Color.Secondary);
            actions.AddComponentParameter(3, "StartIcon", RefreshIcon);
            // Receiving the callback with this as target re-renders the page after ReloadDataAsync
            // finishes.
            actions.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadDataAsync));
            actions.AddComponentParameter(5, "Size", Size.Small);
            actions.AddComponentParameter(6, "ChildContent", Text("Refresh"));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderFilterBar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FilterBar>(20);
        builder.AddComponentParameter(21, "SearchPlaceholder", "Search full name, email, or phone...");
        builder.AddComponentParameter(22, "ShowReset", true);
        builder.AddComponentParameter(23, "OnReset", EventCallback.Factory.Create(this, ResetFilters));
        builder.AddComponentParameter(24, "SearchTerm", _searchQuery);
        // This callback only stores the term and does not start a reload. ServerReload picks the
        // term up on its next run, for example on a filter change, Refresh, paging or sorting.
        builder.AddComponentParameter(25, "SearchTermChanged", EventCallback.Factory.Create<string>(this, value => _searchQuery = value));
        builder.AddComponentParameter(26, "FilterContent", (RenderFragment)(filters =>
        {
            filters.OpenComponent<MudSelect<string>>(0);
            filters.AddComponentParameter(1, "Label", "Role Filter");
            filters.AddComponentParameter(2, "Variant", Variant.Outlined);
            filters.AddComponentParameter(3, "Margin", Margin.Dense);
            filters.AddComponentParameter(4, "Dense", true);
            filters.AddComponentParameter(5, "Class", "ml-2");
            // Changing the selection triggers a reload, while ValueChanged below stores the value.
            // ServerReload reads _selectedRole, so the query uses the new role only once that
            // field holds it.
            filters.AddComponentParameter(6, "SelectedValuesChanged", EventCallback.Factory.Create<IEnumerable<string>>(this, _ => ReloadDataAsync()));
            filters.AddComponentParameter(7, "Value", _selectedRole);
            filters.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _selectedRole = value));
            filters.AddComponentParameter(9, "ChildContent", (RenderFragment)(items =>
            {
                // The empty string stands for "all roles". ServerReload turns empty or whitespace
                // into a null RoleCode, so no role filter is sent.
                AddSelectItem(items, 0, "", "All Roles");
                // These codes are sent unchanged as RoleCode, so they must match the values the
                // admin service filters on.
                AddSelectItem(items, 10, "PLATFORM_ADMIN", "Platform Admin");
                AddSelectItem(items, 20, "CA_PARTNER", "Managing CA Partner");
                AddSelectItem(items, 30, "CA_STAFF", "CA Audit Staff");
                AddSelectItem(items, 40, "CLIENT_ADMIN", "Client Admin");
            }));
            filters.CloseComponent();

            filters.OpenComponent<MudSelect<bool?>>(20);
            filters.AddComponentParameter(21, "Label", "Status");
            filters.AddComponentParameter(22, "Variant", Variant.Outlined);
            filters.AddComponentParameter(23, "Margin", Margin.Dense);
            filters.AddComponentParameter(24, "Dense", true);
            filters.AddComponentParameter(25, "Class", "ml-2");
            // Works like the role select: the status value goes to IsActive as null (no filter),
            // true or false.
            filters.AddComponentParameter(26, "SelectedValuesChanged", EventCallback.Factory.Create<IEnumerable<bool?>>(this, _ => ReloadDataAsync()));
            filters.AddComponentParameter(27, "Value", _selectedActive);
            filters.AddComponentParameter(28, "ValueChanged", EventCallback.Factory.Create<bool?>(this, value => _selectedActive = value));
            filters.AddComponentParameter(29, "ChildContent", (RenderFragment)(items =>
            {
                // The null value must be typed as bool? so the generic MudSelectItem<bool?>
                // matches the select's value type.
                AddSelectItem<bool?>(items, 0, null, "All Accounts");
                AddSelectItem<bool?>(items, 10, true, "Active");
                AddSelectItem<bool?>(items, 20, false, "Deactivated");
            }));
            filters.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderUsersCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudCard>(30);
        builder.AddComponentParameter(31, "Elevation", 1);
        builder.AddComponentParameter(32, "Class", "rounded-lg border border-solid");
        builder.AddComponentParameter(33, "Style", "border-color: #E2E8F0;");
        builder.AddComponentParameter(34, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudTable<AdminUserListItemDto>>(0);
            // MudTable calls this delegate for the first load, for every page or sort change, and
            // for each ReloadServerData call.
            card.AddComponentParameter(1, "ServerData", new Func<TableState, CancellationToken, Task<TableData<AdminUserListItemDto>>>(ServerReload));
            card.AddComponentParameter(2, "Dense", true);
            card.AddComponentParameter(3, "Hover", true);
            card.AddComponentParameter(4, "Striped", true);
            card.AddComponentParameter(5, "Loading", _isLoading);
            card.AddComponentParameter(6, "ToolBarContent", (RenderFragment)RenderToolBar);
            card.AddComponentParameter(7, "HeaderContent", (RenderFragment)RenderHeaderRow);
            // RowTemplate is a RenderFragment<T>, so each user becomes a fragment that draws that
            // user's row through RenderUserRow.
            card.AddComponentParameter(8, "RowTemplate", (RenderFragment<AdminUserListItemDto>)(user => row => RenderUserRow(row, user)));
            card.AddComponentParameter(9, "NoRecordsContent", (RenderFragment)(empty =>
            {
                empty.OpenComponent<EmptyState>(0);
                empty.AddComponentParameter(1, "Icon", NoUsersIcon);
                empty.AddComponentParameter(2, "Title", "No users found");
                empty.AddComponentParameter(3, "Message", "No users match your current filter parameters.");
                empty.CloseComponent();
            }));
            card.AddComponentParameter(10, "PagerContent", (RenderFragment)(pager =>
            {
                pager.OpenComponent<MudTablePager>(0);
                // These page sizes reach ServerReload as state.PageSize, and CalculateSerialNo
                // reads the chosen size back as RowsPerPage.
                pager.AddComponentParameter(1, "PageSizeOptions", new[] { 10, 25, 50 });
                pager.AddComponentParameter(2, "InfoFormat", "{first_item}-{last_item} of {all_items}");
                pager.CloseComponent();
            }));
            // The capture runs after render, which makes _table available to ReloadDataAsync and
            // CalculateSerialNo only from then on.
            card.AddComponentReferenceCapture(11, reference => _table = (MudTable<AdminUserListItemDto>)reference);
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderToolBar(RenderTreeBuilder toolbar)
    {
        toolbar.OpenComponent<MudText>(0);
        toolbar.AddComponentParameter(1, "Typo", Typo.subtitle1);
        toolbar.AddComponentParameter(2, "Class", "font-weight-bold");
        toolbar.AddComponentParameter(3, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(0, "Total Registered Users: ");
            text.OpenElement(1, "span");
            text.AddAttribute(2, "style", "color: #2563EB;");
            // Reads _totalCount whenever the toolbar renders. The value shown is the total from
            // the most recent successful load, not a count of the rows on screen.
            text.AddContent(3, _totalCount);
            text.CloseElement();
        }));
        toolbar.CloseComponent();

        toolbar.OpenComponent<MudSpacer>(4);
        toolbar.CloseComponent();
    }

    /// <summary>
    /// Only FullName, Email and CreatedAt can be sorted. Their labels come back to ServerReload as
    /// state.SortLabel and are sent on as SortBy.
    /// </summary>
    private static void RenderHeaderRow(RenderTreeBuilder header)
    {
        AddHeaderCell(header, 0, "width: 50px;", Text("Sl No."));
        AddHeaderCell(header, 10, null, SortLabel("FullName", "Full Name"));
        AddHeaderCell(header, 20, null, SortLabel("Email", "Email & Contact"));
        AddHeaderCell(header, 30, null, Text("Primary Tenant"));
        AddHeaderCell(header, 40, null, Text("Assigned Roles"));
        AddHeaderCell(header, 50, null, Text("Account State"));
        AddHeaderCell(header, 60, null, SortLabel("CreatedAt", "Registered Date"));
        AddHeaderCell(header, 70, "text-align: right;", Text("Action"));
    }

    private void RenderUserRow(RenderTreeBuilder row, AdminUserListItemDto user)
    {
        // The serial number is worked out per row from the table's current page and the row's
        // position. See CalculateSerialNo.
        AddCell(row, 0, "Sl No.", null, cell =>
            AddText(cell, 0, Typo.body2, "font-weight-bold", "color: #64748B;", CalculateSerialNo(user).ToString()));

        AddCell(row, 10, "Name", null, cell =>
        {
            cell.OpenElement(0, "div");
            cell.AddAttribute(1, "class", "d-flex align-center gap-2");
            cell.OpenComponent<MudAvatar>(2);
            cell.AddComponentParameter(3, "Size", Size.Small);
            cell.AddComponentParameter(4, "Color", Color.Primary);
            // The avatar shows up to the first two characters, upper-cased: "maria" gives "MA",
            // and a one-letter name "j" gives "J".
            cell.AddComponentParameter(5, "ChildContent", Text(user.FullName.Substring(0, Math.Min(2, user.FullName.Length)).ToUpperInvariant()));
            cell.CloseComponent();
            AddText(cell, 10, Typo.body2, "font-weight-bold", "color: #0F172A;", user.FullName);
            cell.CloseElement();
        });

        AddCell(row, 20, "Email", null, cell =>
        {
            cell.OpenElement(0, "div");
            cell.AddAttribute(1, "class", "d-flex flex-column");
            AddText(cell, 10, Typo.body2, null, null, user.Email);
            // A null phone number is shown as "No phone" instead of an empty caption.
            AddText(cell, 20, Typo.caption, null, "color: #64748B;", user.PhoneNumber ?? "No phone");
            cell.CloseElement();
        });

        AddCell(row, 30, "Primary Org", null, cell =>
        {
            cell.OpenElement(0, "div");
            cell.AddAttribute(1, "class", "d-flex flex-column");
            AddText(cell, 10, Typo.body2, "font-weight-bold", null, user.PrimaryOrgName);
            AddText(cell, 20, Typo.caption, null, "color: #64748B;", $"{user.MembershipCount} memberships");
            cell.CloseElement();
        });

        AddCell(row, 40, "Roles", null, cell =>
        {
            cell.OpenElement(0, "div");
            cell.AddAttribute(1, "class", "d-flex flex-wrap gap-1");
            foreach (var role in user.Roles)
            {
                // Role codes are shown with underscores turned into spaces, so "CLIENT_ADMIN"
                // becomes "CLIENT ADMIN". The same sequence 10 in the loop is fine because it
                // marks a single source position.
                AddChip(cell, 10, Color.Primary, Variant.Outlined, role.Replace("_", " "), "pa-1", "font-size: 11px;");
            }
            cell.CloseElement();
        });

        AddCell(row, 50, "State", null, cell =>
        {
            // Lockout takes precedence over the active flag: a locked-out active user shows only
            // "LOCKED OUT". Each branch has its own sequence number, so a change of state replaces
            // the chip rather than updating it.
            if (user.IsLockedOut)
            {
                AddChip(cell, 0, Color.Error, Variant.Filled, "LOCKED OUT", null, null);
            }
            else if (user.IsActive)
            {
                AddChip(cell, 10, Color.Success, Variant.Filled, "ACTIVE", null, null);
            }
            else
            {
                AddChip(cell, 20, Color.Default, Variant.Filled, "INACTIVE", null, null);
            }
        });

        AddCell(row, 60, "Created", null, cell =>
            AddText(cell, 0, Typo.caption, null, "color: #64748B;", user.CreatedAt.ToString("dd MMM yyyy")));

        AddCell(row, 70, "Action", "text-align: right;", cell =>
        {
            cell.OpenElement(0, "div");
            cell.AddAttribute(1, "class", "d-flex justify-end gap-1");
            // Unlock is added in addition to, not instead of, the status button. A locked-out user
            // therefore gets both Unlock and either Deactivate or Activate.
            if (user.IsLockedOut)
            {
                AddButton(cell, 10, Variant.Filled, Color.Warning, () => UnlockAccountAsync(user.Id), "Unlock");
            }
            if (user.IsActive)
            {
                AddButton(cell, 20, Variant.Outlined, Color.Error, () => ToggleStatusAsync(user.Id, false), "Deactivate");
            }
            else
            {
                AddButton(cell, 30, Variant.Outlined, Color.Success, () => ToggleStatusAsync(user.Id, true), "Activate");
            }
            cell.CloseElement();
        });
    }

    /// <summary>
    /// Wraps plain text in a RenderFragment so it can be passed as a ChildContent parameter.
    /// </summary>
    private static RenderFragment Text(string text) => builder => builder.AddContent(0, text);

    private static RenderFragment SortLabel(string sortLabel, string text) => builder =>
    {
        builder.OpenComponent<MudTableSortLabel<AdminUserListItemDto>>(0);
        builder.AddComponentParameter(1, "SortLabel", sortLabel);
        builder.AddComponentParameter(2, "ChildContent", Text(text));
        builder.CloseComponent();
    };

    /// <summary>
    /// Uses sequence, +1 and +2, so callers space items 10 apart to keep the ranges from
    /// overlapping.
    /// </summary>
    private static void AddSelectItem<T>(RenderTreeBuilder builder, int sequence, T value, string text)
    {
        builder.OpenComponent<MudSelectItem<T>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Value", value);
        builder.AddComponentParameter(sequence + 2, "ChildContent", Text(text));
        builder.CloseComponent();
    }

    private static void AddHeaderCell(RenderTreeBuilder builder, int sequence, string? style, RenderFragment content)
    {
        builder.OpenComponent<MudTh>(sequence);
        // The content keeps sequence + 2 whether or not Style is added, so both forms of the cell
        // diff consistently against each other.
        if (style != null)
        {
            builder.AddComponentParameter(sequence + 1, "Style", style);
        }
        builder.AddComponentParameter(sequence + 2, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses offsets +1 to +3. Optional Style is skipped without shifting the ChildContent sequence.
    /// </summary>
    private static void AddCell(RenderTreeBuilder builder, int sequence, string dataLabel, string? style, RenderFragment content)
    {
        builder.OpenComponent<MudTd>(sequence);
        builder.AddComponentParameter(sequence + 1, "DataLabel", dataLabel);
        if (style != null)
        {
            builder.AddComponentParameter(sequence + 2, "Style", style);
        }
        builder.AddComponentParameter(sequence + 3, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses offsets +1 to +4, which fit inside the gaps of 10 that callers leave between texts. A
    /// null text simply renders nothing inside the MudText.
    /// </summary>
    private static void AddText(RenderTreeBuilder builder, int sequence, Typo typo, string? cssClass, string? style, string? text)
    {
        builder.OpenComponent<MudText>(sequence);
        builder.AddComponentParameter(sequence + 1, "Typo", typo);
        if (cssClass != null)
        {
            builder.AddComponentParameter(sequence + 2, "Class", cssClass);
        }
        if (style != null)
        {
            builder.AddComponentParameter(sequence + 3, "Style", style);
        }
        builder.AddComponentParameter(sequence + 4, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
    }

    private static void AddChip(RenderTreeBuilder builder, int sequence, Color color, Variant variant, string text, string? cssClass, string? style)
    {
        builder.OpenComponent<MudChip<string>>(sequence);
        // MudChip takes nullable Size, Variant and Color parameters, so the values are cast to the
        // nullable types for the component parameters to match.
        builder.AddComponentParameter(sequence + 1, "Size", (Size?)Size.Small);
        builder.AddComponentParameter(sequence + 2, "Variant", (Variant?)variant);
        builder.AddComponentParameter(sequence + 3, "Color", (Color?)color);
        if (cssClass != null)
        {
            builder.AddComponentParameter(sequence + 4, "Class", cssClass);
        }
        if (style != null)
        {
            builder.AddComponentParameter(sequence + 5, "Style", style);
        }
        builder.AddComponentParameter(sequence + 6, "ChildContent", Text(text));
        builder.CloseComponent();
    }

    /// <summary>
    /// Not static because the EventCallback needs this as its receiver, so the page re-renders
    /// after the click handler completes.
    /// </summary>
    private void AddButton(RenderTreeBuilder builder, int sequence, Variant variant, Color color, Func<Task> onClick, string text)
    {
        builder.OpenComponent<MudButton>(sequence);
        builder.AddComponentParameter(sequence + 1, "Variant", variant);
        builder.AddComponentParameter(sequence + 2, "Color", color);
        builder.AddComponentParameter(sequence + 3, "Size", Size.Small);
        builder.AddComponentParameter(sequence + 4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddComponentParameter(sequence + 5, "ChildContent", Text(text));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the query from the filter fields and the table state. For example, with Page 0,
    /// PageSize 25, no sort label and a role of "CA_STAFF", the filter has Page 1, PageSize 25,
    /// SortBy "FullName", SortDescending false, RoleCode "CA_STAFF". The token parameter is not
    /// passed to the service.
    /// </summary>
    private async Task<TableData<AdminUserListItemDto>> ServerReload(TableState state, CancellationToken token)
    {
        _isLoading = true;
        try
        {
            // Blank or whitespace-only values become null, so the service sees no filter rather
            // than an empty one.
            var searchTerm = string.IsNullOrWhiteSpace(_searchQuery) ? null : _searchQuery;
            var roleFilter = string.IsNullOrWhiteSpace(_selectedRole) ? null : _selectedRole;
            
            var filter = new AdminUserFilterDto(
                Search: searchTerm,
                OrganizationId: null,
                RoleCode: roleFilter,
                IsActive: _selectedActive,
                Page: state.Page + 1,
                PageSize: state.PageSize,
                SortBy: state.SortLabel ?? "FullName",
                SortDescending: state.SortDirection == SortDirection.Descending
            );

            var response = await AdminService.GetUsersPagedAsync(filter);
            
            _totalCount = response.TotalCount;
            
            return new TableData<AdminUserListItemDto>
            {
                Items = response.Items,
                TotalItems = response.TotalCount
            };
        }
        catch (Exception ex)
        {
            // On any failure the user sees the exception message, and the table gets an empty page
            // with zero total, which shows the "No users found" state.
            Snackbar.Add($"Error loading users: {ex.Message}", Severity.Error);
            return new TableData<AdminUserListItemDto> { Items = new List<AdminUserListItemDto>(), TotalItems = 0 };
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// Serial number = CurrentPage × RowsPerPage + position in the current rows + 1. With
    /// CurrentPage 1, RowsPerPage 10 and the user third in FilteredItems (index 2), this gives 10 +
    /// 2 + 1 = 13. If FilteredItems is null, the position counts as 0. If IndexOf does not find the
    /// item it returns -1, so the row shows the page offset alone.
    /// </summary>
    private int CalculateSerialNo(AdminUserListItemDto item)
    {
        if (_table == null) return 0;
        // The items are copied to a List each time so IndexOf can be used, which means every row
        // rebuilds this list.
        var items = _table.FilteredItems?.ToList();
        var indexInPage = items?.IndexOf(item) ?? 0;
        return (_table.CurrentPage * _table.RowsPerPage) + indexInPage + 1;
    }

    private async Task ReloadDataAsync()
    {
        // If the table has not rendered yet, the reload request is silently dropped.
        if (_table != null)
        {
            await _table.ReloadServerData();
        }
    }

    /// <summary>
    /// Clears all three filter fields to their "all" values first, so the reload that follows
    /// queries without filters.
    /// </summary>
    private async Task ResetFilters()
    {
        _searchQuery = "";
        _selectedRole = "";
        _selectedActive = null;
        await ReloadDataAsync();
    }

    /// <summary>
    /// The list is reloaded only when the service reports success. A false result gives no message
    /// and leaves the rows as they were.
    /// </summary>
    private async Task ToggleStatusAsync(Guid userId, bool isActive)
    {
        try
        {
            var success = await AdminService.ToggleUserStatusAsync(userId, isActive);
            if (success)
            {
                Snackbar.Add($"User marked as {(isActive ? "active" : "inactive")}.", Severity.Success);
                await ReloadDataAsync();
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error updating user: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Follows the same pattern as ToggleStatusAsync: a success message and reload only on true,
    /// and a message on exception.
    /// </summary>
    private async Task UnlockAccountAsync(Guid userId)
    {
        try
        {
            var success = await AdminService.UnlockUserAccountAsync(userId);
            if (success)
            {
                Snackbar.Add("User account unlocked successfully.", Severity.Success);
                await ReloadDataAsync();
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error unlocking user: {ex.Message}", Severity.Error);
        }
    }
}
