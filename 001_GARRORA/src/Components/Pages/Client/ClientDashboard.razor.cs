/*
 * Renders the client portal dashboard page through a hand-written render tree rather than Razor
 * markup. OnInitialized reads the signed-in organization context once, or sends unauthenticated
 * visitors to the login page. The render methods then build a page title, a header with plan chips
 * and an upload button, a row of four KPI cards, a compliance filings table and a retainer contact
 * panel. Only the organization name, the managed/self-service flag, the financial year code and
 * the plan name come from the context. Every other figure and row is a fixed literal.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using GARRORA.Components.Common;
using GARRORA.Services.Organizations;

namespace GARRORA.Components.Pages.Client;

/// <summary>
/// Makes the component a routable page at this path. The nested attribute below makes it render in
/// interactive server mode, so its click handlers run on the server.
/// </summary>
[Route("/client/dashboard")]
[ClientDashboard.InteractiveServerRenderModeAttribute]
public class ClientDashboard : ComponentBase
{
    /// <summary>
    /// SVG path markup passed as a MudBlazor icon string. It is used only by the managed-retainer
    /// chip in the header actions.
    /// </summary>
    private const string ShieldIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4z\"/>";
    /// <summary>
    /// Shared by the compliance and contact panels so both take their border colour from the
    /// theme's default line-colour CSS variable.
    /// </summary>
    private const string PanelStyle = "border-color: var(--mud-palette-lines-default);";

    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;

    /// <summary>
    /// Stays null until OnInitialized assigns it, and stays null for unauthenticated visitors.
    /// Every read therefore goes through ?. with a ?? fallback.
    /// </summary>
    private ActiveUserContext? _context;

    /// <summary>
    /// A null context counts as not managed. Without a context the page shows the self-service
    /// texts and the subscribed-plan chip.
    /// </summary>
    private bool IsManagedClient => _context?.IsManagedClient ?? false;

    /// <summary>
    /// Runs once, before the first render. The context is captured here and never re-read, so later
    /// changes to OrgContext.CurrentContext do not reach this page.
    /// </summary>
    protected override void OnInitialized()
    {
        if (!OrgContext.IsAuthenticated)
        {
            // After redirecting, the method returns without setting _context. Any render that
            // still happens uses the fallback texts.
            Nav.NavigateTo("/login");
            return;
        }
        _context = OrgContext.CurrentContext;
    }

    /// <summary>
    /// Opens no dialog. It posts an info snackbar and then navigates to the documents page, so the
    /// snackbar is queued before the route changes.
    /// </summary>
    private void UploadDocumentDialog()
    {
        Snackbar.Add("Opening Document Upload Vault...", Severity.Info);
        Nav.NavigateTo("/client/documents");
    }

    /// <summary>
    /// Each fragment uses its own block of sequence numbers so the diff can match frames across
    /// renders. The header actions use 10–35, the KPI cards 40–90, the compliance panel 98–155 and
    /// the contact panel 161–230. The outer builder resumes after each block, for example jumping
    /// from 9 to 36. New frames need numbers outside these blocks.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Client Portal | GARRORA")));
        builder.CloseComponent();
        // Whitespace text between top-level siblings, kept as its own frame so the output spacing
        // is preserved.
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenComponent<PageHeader>(4);
        // Falls back to a generic workspace title when there is no context or no organization
        // name.
        builder.AddComponentParameter(5, "Title", _context?.OrganizationName ?? "Client Workspace");
        builder.AddComponentParameter(6, "Subtitle", IsManagedClient
            ? "Managed Client Workspace • Supervised by CA Partner Firm"
            : "Corporate SaaS Portal • Self-Service Compliance");
        builder.AddComponentParameter(7, "Icon", "<path d=\"M0 0h24v24H0zm10 5h4v2h-4zm0 0h4v2h-4z\" fill=\"none\"/><path d=\"M10 16v-1H3.01L3 19c0 1.11.89 2 2 2h14c1.11 0 2-.89 2-2v-4h-7v1h-4zm10-9h-4.01V5l-2-2h-4l-2 2v2H4c-1.1 0-2 .9-2 2v3c0 1.11.89 2 2 2h6v-2h4v2h6c1.1 0 2-.9 2-2V9c0-1.1-.9-2-2-2zm-6 0h-4V5h4v2z\"/>");
        // Uses the same fallback year label as the "Active FY" KPI card, so header and card agree
        // when the context is missing.
        builder.AddComponentParameter(8, "BadgeText", _context?.FinancialYearCode ?? "FY 2025-26");
        // The method group becomes a RenderFragment that the PageHeader invokes with its own
        // builder. Its frames therefore live in that child's tree, not this one.
        builder.AddAttribute(9, "ActionContent", (RenderFragment)RenderHeaderActions);
        builder.CloseComponent();
        builder.AddMarkupContent(36, "\n\n");

        builder.OpenComponent<MudGrid>(37);
        builder.AddComponentParameter(38, "Class", "mb-6");
        builder.AddAttribute(39, "ChildContent", (RenderFragment)RenderKpiCards);
        builder.CloseComponent();
        builder.AddMarkupContent(91, "\n\n");

        builder.OpenComponent<MudGrid>(92);
        // Two items that sum to a full 12-column row at md (8 + 4). Below md, both are 12 wide and
        // stack vertically.
        builder.AddAttribute(93, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(94);
            grid.AddComponentParameter(95, "xs", 12);
            grid.AddComponentParameter(96, "md", 8);
            grid.AddAttribute(97, "ChildContent", (RenderFragment)RenderComplianceOverview);
            grid.CloseComponent();
            grid.AddMarkupContent(156, "\n\n    ");
            grid.OpenComponent<MudItem>(157);
            grid.AddComponentParameter(158, "xs", 12);
            grid.AddComponentParameter(159, "md", 4);
            grid.AddAttribute(160, "ChildContent", (RenderFragment)RenderRetainerContact);
            grid.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The managed and self-service chips use separate sequence ranges (10–17 and 18–27). A flip of
    /// IsManagedClient is therefore seen as a different frame rather than an edit of the same chip.
    /// The upload button is emitted after either chip.
    /// </summary>
    private void RenderHeaderActions(RenderTreeBuilder builder)
    {
        if (IsManagedClient)
        {
            builder.OpenComponent<MudChip<string>>(10);
            builder.AddComponentParameter(11, "Color", (Color?)Color.Info);
            builder.AddComponentParameter(12, "Variant", (Variant?)Variant.Filled);
            builder.AddComponentParameter(13, "Size", (Size?)Size.Small);
            builder.AddComponentParameter(14, "Icon", ShieldIcon);
            builder.AddComponentParameter(15, "Class", "font-weight-bold");
            builder.AddAttribute(16, "ChildContent", (RenderFragment)(chip =>
                chip.AddMarkupContent(17, "\n                MANAGED RETAINER\n            ")));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudChip<string>>(18);
            builder.AddComponentParameter(19, "Color", (Color?)Color.Success);
            builder.AddComponentParameter(20, "Variant", (Variant?)Variant.Filled);
            builder.AddComponentParameter(21, "Size", (Size?)Size.Small);
            builder.AddComponentParameter(22, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 17.27 18.18 21l-1.64-7.03L22 9.24l-7.19-.61L12 2 9.19 8.63 2 9.24l5.46 4.73L5.82 21z\"/>");
            builder.AddComponentParameter(23, "Class", "font-weight-bold");
            builder.AddAttribute(24, "ChildContent", (RenderFragment)(chip =>
            {
                chip.AddMarkupContent(25, "\n                SUBSCRIBED PLAN (");
                // The plan name is added with AddContent, so it is encoded as text between the two
                // markup fragments. Its fallback is "Standard".
                chip.AddContent(26, _context?.SubscriptionPlanName ?? "Standard");
                chip.AddMarkupContent(27, ")\n            ");
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudButton>(28);
        builder.AddComponentParameter(29, "Variant", Variant.Outlined);
        builder.AddComponentParameter(30, "Color", Color.Primary);
        builder.AddComponentParameter(31, "Size", Size.Small);
        builder.AddComponentParameter(32, "StartIcon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M14 2H6c-1.1 0-1.99.9-1.99 2L4 20c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8l-6-6zm4 18H6V4h7v5h5v11zM8 15.01l1.41 1.41L11 14.84V19h2v-4.16l1.59 1.59L16 15.01 12.01 11z\"/>");
        // Passing this as the receiver makes the component re-render after UploadDocumentDialog
        // runs.
        builder.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, UploadDocumentDialog));
        builder.AddAttribute(34, "ChildContent", (RenderFragment)(button =>
            button.AddMarkupContent(35, "\n            Upload Documents\n        ")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Only the first two cards read the context. The pending-approvals count, the compliance
    /// percentage and both of their subtexts are fixed literals.
    /// </summary>
    private void RenderKpiCards(RenderTreeBuilder builder)
    {
        RenderKpiCard(builder, "Client Status",
            IsManagedClient ? "Managed" : "Independent",
            IsManagedClient ? "CA Managed Client" : "Direct SaaS Client",
            "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4zm-2 16l-4-4 1.41-1.41L10 14.17l6.59-6.59L18 9l-8 8z\"/>",
            Color.Primary, "#EFF6FF");
        // Each card reuses sequence numbers 40–51 inside RenderKpiCard, like a loop body. The
        // separators between them take 52, 65 and 78 so they stay distinct from the cards' frames.
        builder.AddMarkupContent(52, "\n\n    ");

        RenderKpiCard(builder, "Active FY",
            _context?.FinancialYearCode ?? "FY 2025-26",
            "Assessment Year 2026-27",
            "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 3h-1V1h-2v2H7V1H5v2H4c-1.1 0-2 .9-2 2v16c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm0 18H4V8h16v13z\"/>",
            Color.Info, "#F0F9FF");
        builder.AddMarkupContent(65, "\n\n    ");

        RenderKpiCard(builder, "Pending Approvals",
            "2",
            "Invoices & Challan Sign-offs",
            "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 3h-4.18C14.4 1.84 13.3 1 12 1c-1.3 0-2.4.84-2.82 2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-7 0c.55 0 1 .45 1 1s-.45 1-1 1-1-.45-1-1 .45-1 1-1zm-2 14l-4-4 1.41-1.41L10 14.17l6.59-6.59L18 9l-8 8z\"/>",
            Color.Warning, "#FFFBEB");
        builder.AddMarkupContent(78, "\n\n    ");

        RenderKpiCard(builder, "Compliance Health",
            "100%",
            "All Returns Filed on Schedule",
            "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>",
            Color.Success, "#F0FDF4");
    }

    /// <summary>
    /// Static because it uses only its arguments. Item widths of xs 12, sm 6 and md 3 give one card
    /// per row on the smallest screens, two at sm (6 + 6 = 12) and four at md and up (4 × 3 = 12).
    /// </summary>
    private static void RenderKpiCard(RenderTreeBuilder builder, string title, string value, string subtext,
        string icon, Color iconColor, string iconBackgroundColor)
    {
        builder.OpenComponent<MudItem>(40);
        builder.AddComponentParameter(41, "xs", 12);
        builder.AddComponentParameter(42, "sm", 6);
        builder.AddComponentParameter(43, "md", 3);
        // The lambda captures the method parameters, so each card's fragment keeps its own values
        // after RenderKpiCard returns.
        builder.AddAttribute(44, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<KpiCard>(45);
            item.AddComponentParameter(46, "Title", title);
            item.AddComponentParameter(47, "Value", value);
            item.AddComponentParameter(48, "Subtext", subtext);
            item.AddComponentParameter(49, "Icon", icon);
            item.AddComponentParameter(50, "IconColor", iconColor);
            item.AddComponentParameter(51, "IconBackgroundColor", iconBackgroundColor);
            item.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds a paper panel with a title row, a link button to the reports page and a dense
    /// hoverable table. The table holds three fixed filing rows.
    /// </summary>
    private void RenderComplianceOverview(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(98);
        builder.AddComponentParameter(99, "Elevation", 1);
        builder.AddComponentParameter(100, "Class", "pa-6 rounded-lg border");
        builder.AddComponentParameter(101, "Style", PanelStyle);
        builder.AddAttribute(102, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenElement(103, "div");
            paper.AddAttribute(104, "class", "d-flex justify-space-between align-center mb-4");
            paper.OpenComponent<MudText>(105);
            paper.AddComponentParameter(106, "Typo", Typo.h6);
            paper.AddComponentParameter(107, "Class", "font-weight-bold");
            paper.AddAttribute(108, "ChildContent", (RenderFragment)(text => text.AddContent(109, "Compliance Status Overview")));
            paper.CloseComponent();
            paper.AddMarkupContent(110, "\n                ");
            paper.OpenComponent<MudButton>(111);
            paper.AddComponentParameter(112, "Variant", Variant.Text);
            paper.AddComponentParameter(113, "Color", Color.Primary);
            paper.AddComponentParameter(114, "Size", Size.Small);
            paper.AddComponentParameter(115, "EndIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 4l-1.41 1.41L16.17 11H4v2h12.17l-5.58 5.59L12 20l8-8z\"/>");
            // Setting Href makes MudButton render as a link, so navigation happens through the
            // browser rather than through a click callback.
            paper.AddComponentParameter(116, "Href", "/client/reports");
            paper.AddAttribute(117, "ChildContent", (RenderFragment)(button =>
                button.AddMarkupContent(118, "\n                    View Full Scorecard\n                ")));
            paper.CloseComponent();
            paper.CloseElement();
            paper.AddMarkupContent(119, "\n\n            ");

            paper.OpenComponent<MudSimpleTable>(120);
            paper.AddComponentParameter(121, "Dense", true);
            paper.AddComponentParameter(122, "Hover", true);
            paper.AddComponentParameter(123, "Class", "mt-2");
            paper.AddAttribute(124, "ChildContent", (RenderFragment)(table =>
            {
                // The whole header row is emitted as one static markup block because none of its
                // cells change between renders.
                table.AddMarkupContent(125, "<thead><tr><th>Compliance Act</th>\n                        <th>Period</th>\n                        <th>Filing Due Date</th>\n                        <th>Status</th>\n                        <th>Acknowledgement</th></tr></thead>\n                ");
                table.OpenElement(126, "tbody");
                // The three rows are fixed literals. Each row's frames use the same sequence
                // numbers 127–135 inside RenderFilingRow, and the separators between rows use 136
                // and 146.
                RenderFilingRow(table, "GSTR-3B", "Monthly Summary Return", "Sep 2025", "20 Oct 2025", "ARN-AA270925001928");
                table.AddMarkupContent(136, "\n                    ");
                RenderFilingRow(table, "GSTR-1", "Outward Supplies", "Sep 2025", "11 Oct 2025", "ARN-AA270925000841");
                table.AddMarkupContent(146, "\n                    ");
                RenderFilingRow(table, "TDS Payment (Challan 281)", "Section 194C / 194J", "Sep 2025", "07 Oct 2025", "CIN-0028109250091");
                table.CloseElement();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits one table row. Name, description, period, due date and acknowledgement go into markup
    /// strings, while the status cell is a StatusBadge component. Every row gets the status "FILED"
    /// whatever the arguments are.
    /// </summary>
    private static void RenderFilingRow(RenderTreeBuilder builder, string name, string description,
        string period, string dueDate, string acknowledgement)
    {
        builder.OpenElement(127, "tr");
        builder.AddMarkupContent(128, $"<td><div class=\"d-flex flex-column\"><span class=\"font-weight-bold\">{name}</span>\n                                <span class=\"text-muted\" style=\"font-size: 11px;\">{description}</span></div></td>\n                        ");
        builder.AddMarkupContent(129, $"<td>{period}</td>\n                        ");
        builder.AddMarkupContent(130, $"<td>{dueDate}</td>\n                        ");
        builder.OpenElement(131, "td");
        builder.OpenComponent<StatusBadge>(132);
        builder.AddComponentParameter(133, "Status", "FILED");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(134, "\n                        ");
        builder.AddMarkupContent(135, $"<td><code style=\"font-size: 11px;\">{acknowledgement}</code></td>");
        builder.CloseElement();
    }

    /// <summary>
    /// The firm name, partner line, email and phone shown here are literals in this method, not
    /// values read from _context. The panel ends with a full-width link button to the messages
    /// page.
    /// </summary>
    private void RenderRetainerContact(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(161);
        builder.AddComponentParameter(162, "Elevation", 1);
        builder.AddComponentParameter(163, "Class", "pa-6 rounded-lg border mb-6");
        builder.AddComponentParameter(164, "Style", PanelStyle);
        builder.AddAttribute(165, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudText>(166);
            paper.AddComponentParameter(167, "Typo", Typo.subtitle1);
            paper.AddComponentParameter(168, "Class", "font-weight-bold mb-3");
            paper.AddAttribute(169, "ChildContent", (RenderFragment)(text => text.AddContent(170, "Retainer Firm Contact")));
            paper.CloseComponent();
            paper.AddMarkupContent(171, "\n            \n            ");

            paper.OpenElement(172, "div");
            paper.AddAttribute(173, "class", "d-flex align-center gap-3 mb-4");
            paper.OpenComponent<MudAvatar>(174);
            paper.AddComponentParameter(175, "Color", Color.Primary);
            paper.AddComponentParameter(176, "Size", Size.Medium);
            paper.AddAttribute(177, "ChildContent", (RenderFragment)(avatar => avatar.AddContent(178, "CA")));
            paper.CloseComponent();
            paper.AddMarkupContent(179, "\n                ");
            paper.OpenElement(180, "div");
            paper.OpenComponent<MudText>(181);
            paper.AddComponentParameter(182, "Typo", Typo.body2);
            paper.AddComponentParameter(183, "Class", "font-weight-bold");
            paper.AddAttribute(184, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(185, "Verma & Co.")));
            paper.CloseComponent();
            paper.AddMarkupContent(186, "\n                    ");
            paper.OpenComponent<MudText>(187);
            paper.AddComponentParameter(188, "Typo", Typo.caption);
            paper.AddComponentParameter(189, "Color", Color.Secondary);
            paper.AddAttribute(190, "ChildContent", (RenderFragment)(text => text.AddContent(191, "Lead Partner: CA Anil Verma")));
            paper.CloseComponent();
            paper.CloseElement();
            paper.CloseElement();
            paper.AddMarkupContent(192, "\n\n            ");

            paper.OpenComponent<MudDivider>(193);
            paper.AddComponentParameter(194, "Class", "my-3");
            paper.CloseComponent();
            paper.AddMarkupContent(195, "\n\n            ");

            paper.OpenElement(196, "div");
            paper.AddAttribute(197, "class", "d-flex flex-column gap-2");
            // Both contact lines go through RenderContactLine and share its sequence numbers
            // 198–208. The separator between them uses 209 and the closing separator uses 221.
            RenderContactLine(paper, "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V6c0-1.1-.9-2-2-2zm0 4l-8 5-8-5V6l8 5 8-5v2z\"/>",
                "partner@vermaca.example");
            paper.AddMarkupContent(209, "\n                ");
            RenderContactLine(paper, "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6.62 10.79c1.44 2.83 3.76 5.14 6.59 6.59l2.2-2.2c.27-.27.67-.36 1.02-.24 1.12.37 2.33.57 3.57.57.55 0 1 .45 1 1V20c0 .55-.45 1-1 1-9.39 0-17-7.61-17-17 0-.55.45-1 1-1h3.5c.55 0 1 .45 1 1 0 1.25.2 2.45.57 3.57.11.35.03.74-.25 1.02l-2.2 2.2z\"/>",
                "+91 90000 00000");
            paper.CloseElement();
            paper.AddMarkupContent(221, "\n\n            ");

            paper.OpenComponent<MudButton>(222);
            paper.AddComponentParameter(223, "Variant", Variant.Outlined);
            paper.AddComponentParameter(224, "Color", Color.Primary);
            paper.AddComponentParameter(225, "FullWidth", true);
            paper.AddComponentParameter(226, "Class", "mt-4");
            paper.AddComponentParameter(227, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 2H4c-1.1 0-1.99.9-1.99 2L2 22l4-4h14c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zM6 9h12v2H6V9zm8 5H6v-2h8v2zm4-6H6V6h12v2z\"/>");
            paper.AddComponentParameter(228, "Href", "/messages");
            paper.AddAttribute(229, "ChildContent", (RenderFragment)(button =>
                button.AddMarkupContent(230, "\n                Message CA Firm\n            ")));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out an icon and a caption side by side. The caption text goes in with AddContent, so it
    /// is rendered as encoded text rather than markup.
    /// </summary>
    private static void RenderContactLine(RenderTreeBuilder builder, string icon, string text)
    {
        builder.OpenElement(198, "div");
        builder.AddAttribute(199, "class", "d-flex align-center gap-2");
        builder.OpenComponent<MudIcon>(200);
        builder.AddComponentParameter(201, "Icon", icon);
        builder.AddComponentParameter(202, "Size", Size.Small);
        builder.AddComponentParameter(203, "Color", Color.Secondary);
        builder.CloseComponent();
        builder.AddMarkupContent(204, "\n                    ");
        builder.OpenComponent<MudText>(205);
        builder.AddComponentParameter(206, "Typo", Typo.caption);
        builder.AddAttribute(207, "ChildContent", (RenderFragment)(line => line.AddContent(208, text)));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Derives from RenderModeAttribute so the attribute on the class selects interactive server
    /// rendering. Without it, the upload button's OnClick callback would not run.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
