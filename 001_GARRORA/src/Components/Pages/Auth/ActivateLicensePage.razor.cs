/*
 * Renders a license activation page as a Blazor render tree built in code, and handles three flows
 * against the Entity Framework context: activating an existing key, starting a 30-day trial, and
 * swapping out a registered device when a key is full. OnInitializedAsync reads this machine's
 * hardware ID from the sync service and loads the active subscription plans shown in the plans
 * tab. Button clicks run the async handlers, which share the page fields: _isProcessing disables
 * buttons while work runs, _statusMessage and _statusSeverity drive the alert, and the
 * device-limit fields feed the replacement panel. A full key is held in _activeKeyForReplace, so
 * HandleRemoveAndReplaceDeviceAsync does nothing until HandleActivateKeyAsync has stored one.
 * Successful flows pause briefly and then replace the current history entry with the sign-in page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.Services.Organizations;
using GARRORA.Services.Billing;
using GARRORA.Services.Sync;

namespace GARRORA.Components.Pages.Auth;

/// <summary>
/// Places the page in the auth layout, maps it to /activate-license, and applies the nested
/// attribute declared at the bottom of the class to make it interactive on the server; the click
/// handlers and bound text fields need that to respond.
/// </summary>
[Microsoft.AspNetCore.Components.Layout(typeof(GARRORA.Components.Layout.AuthLayout))]
[Route("/activate-license")]
[ActivateLicensePage.InteractiveServerRenderMode]
public class ActivateLicensePage : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private ISyncService SyncService { get; set; } = default!;
    [Inject] private ISubscriptionBillingService BillingService { get; set; } = default!;
    /// <summary>
    /// The injected context is one instance for the component's life. Entities it loads stay
    /// tracked between clicks, and HandleRemoveAndReplaceDeviceAsync saves changes to
    /// _activeKeyForReplace through that tracking.
    /// </summary>
    [Inject] private GARRORA.Data.GarroraDbContext Db { get; set; } = default!;

    /// <summary>
    /// SVG markup strings passed as icon parameters to MudIcon, MudButton StartIcon, the tab panels
    /// and the key field adornment; MudBlazor renders them inside its own svg element.
    /// </summary>
    private const string HeaderKeyIcon = """<g><rect fill="none" height="24" width="24"/></g><g><path d="M21,10h-8.35C11.83,7.67,9.61,6,7,6c-3.31,0-6,2.69-6,6s2.69,6,6,6c2.61,0,4.83-1.67,5.65-4H13l2,2l2-2l2,2l4-4.04L21,10z M7,15c-1.65,0-3-1.35-3-3c0-1.65,1.35-3,3-3s3,1.35,3,3C10,13.65,8.65,15,7,15z"/></g>""";
    private const string WarningIcon = """<path d="M0 0h24v24H0z" fill="none"/><path d="M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z"/>""";
    private const string SwapIcon = """<path d="M0 0h24v24H0z" fill="none"/><path d="M6.99 11L3 15l3.99 4v-3H14v-2H6.99v-3zM21 9l-3.99-4v3H10v2h7.01v3L21 9z"/>""";
    private const string TabKeyIcon = """<path d="M0 0h24v24H0z" fill="none"/><path d="M12.65 10C11.83 7.67 9.61 6 7 6c-3.31 0-6 2.69-6 6s2.69 6 6 6c2.61 0 4.83-1.67 5.65-4H17v4h4v-4h2v-4H12.65zM7 14c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2z"/>""";
    private const string LockIcon = """<path d="M0 0h24v24H0z" fill="none"/><path d="M18 8h-1V6c0-2.76-2.24-5-5-5S7 3.24 7 6v2H6c-1.1 0-2 .9-2 2v10c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V10c0-1.1-.9-2-2-2zm-6 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zm3.1-9H8.9V6c0-1.71 1.39-3.1 3.1-3.1 1.71 0 3.1 1.39 3.1 3.1v2z"/>""";
    private const string TimerIcon = """<g><rect fill="none" height="24" width="24"/></g><g><g><rect height="2" width="6" x="9" y="1"/><path d="M19.03,7.39l1.42-1.42c-0.43-0.51-0.9-0.99-1.41-1.41l-1.42,1.42C16.07,4.74,14.12,4,12,4c-4.97,0-9,4.03-9,9 c0,4.97,4.02,9,9,9s9-4.03,9-9C21,10.88,20.26,8.93,19.03,7.39z M13,14h-2V8h2V14z"/></g></g>""";
    private const string StoreIcon = """<g><rect fill="none" height="24" width="24"/></g><g><g/><g><path d="M21.9,8.89l-1.05-4.37c-0.22-0.9-1-1.52-1.91-1.52H5.05C4.15,3,3.36,3.63,3.15,4.52L2.1,8.89 c-0.24,1.02-0.02,2.06,0.62,2.88C2.8,11.88,2.91,11.96,3,12.06V19c0,1.1,0.9,2,2,2h14c1.1,0,2-0.9,2-2v-6.94 c0.09-0.09,0.2-0.18,0.28-0.28C21.92,10.96,22.15,9.91,21.9,8.89z M18.91,4.99l1.05,4.37c0.1,0.42,0.01,0.84-0.25,1.17 C19.57,10.71,19.27,11,18.77,11c-0.61,0-1.14-0.49-1.21-1.14L16.98,5L18.91,4.99z M13,5h1.96l0.54,4.52 c0.05,0.39-0.07,0.78-0.33,1.07C14.95,10.85,14.63,11,14.22,11C13.55,11,13,10.41,13,9.69V5z M8.49,9.52L9.04,5H11v4.69 C11,10.41,10.45,11,9.71,11c-0.34,0-0.65-0.15-0.89-0.41C8.57,10.3,8.45,9.91,8.49,9.52z M4.04,9.36L5.05,5h1.97L6.44,9.86 C6.36,10.51,5.84,11,5.23,11c-0.49,0-0.8-0.29-0.93-0.47C4.03,10.21,3.94,9.78,4.04,9.36z M5,19v-6.03C5.08,12.98,5.15,13,5.23,13 c0.87,0,1.66-0.36,2.24-0.95c0.6,0.6,1.4,0.95,2.31,0.95c0.87,0,1.65-0.36,2.23-0.93c0.59,0.57,1.39,0.93,2.29,0.93 c0.84,0,1.64-0.35,2.24-0.95c0.58,0.59,1.37,0.95,2.24,0.95c0.08,0,0.15-0.02,0.23-0.03V19H5z"/></g></g>""";
    private const string BackIcon = """<path d="M0 0h24v24H0z" fill="none"/><path d="M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z"/>""";

    /// <summary>
    /// Set while a handler is working. The activate, trial and revoke buttons bind Disabled to it,
    /// and the activate button swaps its label for a spinner, so a second click cannot start
    /// another database pass mid-run.
    /// </summary>
    private bool _isProcessing;
    /// <summary>
    /// Text of the alert shown under the header; null or empty hides the alert. Handlers set it
    /// together with _statusSeverity so the colour matches the message.
    /// </summary>
    private string? _statusMessage;
    /// <summary>
    /// True only after a key was found with every device slot in use. The panel also needs
    /// _activeKeyForReplace, and Cancel Selection clears just this flag.
    /// </summary>
    private bool _deviceLimitReached;

    /// <summary>
    /// Filled in OnInitializedAsync. Used as DeviceId both to find this machine among a key's
    /// devices and when registering it.
    /// </summary>
    private string _hardwareId = "";
    /// <summary>
    /// Raw key text bound to the first tab's field. NormalizeKey reshapes it before the lookup, and
    /// the sample-key button overwrites it.
    /// </summary>
    private string _licenseKey = "";
    /// <summary>
    /// Prefilled values for the firm-name fields and the trial email; each text field writes edits
    /// back through its ValueChanged callback.
    /// </summary>
    private string _orgName = "Mehta Chartered Partners";
    private string _trialOrgName = "Demo Practice Firm";
    private string _trialEmail = "partner@firm.example";
    private Severity _statusSeverity = Severity.Info;
    /// <summary>
    /// Active plans ordered by annual price, loaded once on initialization. Stays an empty list if
    /// the query throws, which leaves the plans grid with no cards.
    /// </summary>
    private List<SubscriptionPlan> _dbPlans = new();
    /// <summary>
    /// Device cap shown in the limit panel; replaced by the computed limit when
    /// HandleActivateKeyAsync reaches the full-key case.
    /// </summary>
    private int _maxDevicesAllowed = 2;
    /// <summary>
    /// Copy of the full key's devices made with ToList, so the panel's loop walks a fixed list
    /// rather than the entity's navigation collection.
    /// </summary>
    private List<LicenseDevice> _registeredDevices = new();

    /// <summary>
    /// Sequence numbers given to the builder are constants per call site so Blazor's diff can match
    /// frames between renders; they must not be computed at runtime. Output is the page title plus
    /// a centered div holding a MudPaper card whose content RenderCardContent supplies.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // PageTitle sets the browser tab title from its child content.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Activate License | GARRORA Compliance Platform")));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "d-flex justify-center align-center min-vh-100 pa-4");
        builder.AddAttribute(6, "style", "min-height: 90vh;");
        builder.OpenComponent<MudPaper>(7);
        builder.AddComponentParameter(8, "Elevation", 4);
        builder.AddComponentParameter(9, "Class", "pa-6 pa-sm-8 rounded-xl border w-100");
        builder.AddComponentParameter(10, "Style", "max-width: 680px; border-color: #E2E8F0;");
        // The method group is cast to RenderFragment, so MudPaper calls RenderCardContent with its
        // own builder when it renders its child content.
        builder.AddAttribute(11, "ChildContent", (RenderFragment)RenderCardContent);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Emits the card's parts top to bottom: header, the status alert when a message is set, the
    /// device-limit panel when a key is full, the hardware ID strip, the three tabs, and the
    /// footer.
    /// </summary>
    private void RenderCardContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "text-center mb-6");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "d-inline-flex align-center justify-center pa-3 rounded-circle mb-3");
        builder.AddAttribute(16, "style", "background-color: #EFF6FF;");
        builder.OpenComponent<MudIcon>(17);
        builder.AddComponentParameter(18, "Icon", HeaderKeyIcon);
        builder.AddComponentParameter(19, "Color", Color.Primary);
        builder.AddComponentParameter(20, "Size", Size.Large);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<MudText>(22);
        builder.AddComponentParameter(23, "Typo", Typo.h5);
        builder.AddComponentParameter(24, "Class", "font-weight-bold");
        builder.AddComponentParameter(25, "Style", "color: #0F172A;");
        builder.AddAttribute(26, "ChildContent", (RenderFragment)(text => text.AddContent(27, "GARRORA License Activation")));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(29);
        builder.AddComponentParameter(30, "Typo", Typo.body2);
        builder.AddComponentParameter(31, "Color", Color.Secondary);
        builder.AddComponentParameter(32, "Class", "mt-1");
        builder.AddAttribute(33, "ChildContent", (RenderFragment)(text => text.AddContent(34, "Register your license key, start a free evaluation trial, or renew your subscription.")));
        builder.CloseComponent();
        builder.CloseElement();

        // The alert exists only while a message is set. Because handlers change message and
        // severity together, each render shows a matching pair.
        if (!string.IsNullOrEmpty(_statusMessage))
        {
            builder.OpenComponent<MudAlert>(35);
            builder.AddComponentParameter(36, "Severity", _statusSeverity);
            builder.AddComponentParameter(37, "Dense", true);
            builder.AddComponentParameter(38, "Class", "mb-4 rounded-lg");
            // The lambda reads _statusMessage when the alert renders its content, so it always
            // shows the value current at that render.
            builder.AddAttribute(39, "ChildContent", (RenderFragment)(alert => alert.AddContent(40, _statusMessage)));
            builder.CloseComponent();
        }

        // Both conditions are required. Cancel Selection resets only the flag, so the panel hides
        // while the stored key remains set.
        if (_deviceLimitReached && _activeKeyForReplace != null)
        {
            builder.OpenComponent<MudPaper>(41);
            builder.AddComponentParameter(42, "Elevation", 3);
            builder.AddComponentParameter(43, "Class", "pa-4 pa-sm-5 mb-5 rounded-xl border border-warning");
            builder.AddComponentParameter(44, "Style", "background-color: #FFFBEB;");
            builder.AddAttribute(45, "ChildContent", (RenderFragment)RenderDeviceLimitPanel);
            builder.CloseComponent();
        }

        // Shows the machine ID that activation compares against each registered DeviceId; the chip
        // beside it is fixed text.
        builder.OpenElement(130, "div");
        builder.AddAttribute(131, "class", "pa-3 rounded-lg mb-4 d-flex justify-space-between align-center");
        builder.AddAttribute(132, "style", "background-color: #F8FAFC; border: 1px solid #E2E8F0;");
        builder.OpenElement(133, "div");
        builder.OpenComponent<MudText>(134);
        builder.AddComponentParameter(135, "Typo", Typo.caption);
        builder.AddComponentParameter(136, "Color", Color.Secondary);
        builder.AddComponentParameter(137, "Class", "text-uppercase font-weight-bold");
        builder.AddAttribute(138, "ChildContent", (RenderFragment)(text => text.AddContent(139, "Device Hardware Fingerprint (Machine ID)")));
        builder.CloseComponent();
        builder.OpenComponent<MudText>(141);
        builder.AddComponentParameter(142, "Typo", Typo.body2);
        builder.AddComponentParameter(143, "Class", "font-family-monospace font-weight-bold");
        builder.AddComponentParameter(144, "Style", "color: #1E293B;");
        builder.AddAttribute(145, "ChildContent", (RenderFragment)(text => text.AddContent(146, _hardwareId)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenComponent<MudChip<string>>(148);
        builder.AddComponentParameter(149, "Size", Size.Small);
        builder.AddComponentParameter(150, "Color", Color.Success);
        builder.AddComponentParameter(151, "Variant", Variant.Outlined);
        builder.AddAttribute(152, "ChildContent", (RenderFragment)(chip => chip.AddContent(153, "Node Verified")));
        builder.CloseComponent();
        builder.CloseElement();

        // Tab contents come from RenderTabs. All three tabs share the single status alert above
        // them.
        builder.OpenComponent<MudTabs>(155);
        builder.AddComponentParameter(156, "Elevation", 0);
        builder.AddComponentParameter(157, "Rounded", true);
        builder.AddComponentParameter(158, "ApplyEffectsToContainer", true);
        builder.AddComponentParameter(159, "Color", Color.Surface);
        builder.AddComponentParameter(160, "Class", "mb-4");
        builder.AddAttribute(161, "ChildContent", (RenderFragment)RenderTabs);
        builder.CloseComponent();

        builder.OpenComponent<MudDivider>(354);
        builder.AddComponentParameter(355, "Class", "my-4");
        builder.CloseComponent();

        builder.OpenElement(357, "div");
        builder.AddAttribute(358, "class", "d-flex justify-space-between align-center");
        // The back button navigates by Href to /login without running any handler, so it works
        // even while _isProcessing is set.
        builder.OpenComponent<MudButton>(359);
        builder.AddComponentParameter(360, "Variant", Variant.Text);
        builder.AddComponentParameter(361, "Color", Color.Secondary);
        builder.AddComponentParameter(362, "Href", "/login");
        builder.AddComponentParameter(363, "StartIcon", BackIcon);
        builder.AddAttribute(364, "ChildContent", (RenderFragment)(button => button.AddContent(365, "Back to Sign In")));
        builder.CloseComponent();
        builder.OpenComponent<MudText>(367);
        builder.AddComponentParameter(368, "Typo", Typo.caption);
        builder.AddComponentParameter(369, "Color", Color.Secondary);
        builder.AddAttribute(370, "ChildContent", (RenderFragment)(text => text.AddContent(371, "GARRORA Compliance Engine v10.0.1")));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Lists each device of the full key with a Revoke &amp; Replace button. Every value comes from
    /// fields set in the full-key branch of HandleActivateKeyAsync.
    /// </summary>
    private void RenderDeviceLimitPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "d-flex align-center gap-2 mb-2 text-warning");
        builder.OpenComponent<MudIcon>(48);
        builder.AddComponentParameter(49, "Icon", WarningIcon);
        builder.AddComponentParameter(50, "Color", Color.Warning);
        builder.CloseComponent();
        builder.OpenComponent<MudText>(52);
        builder.AddComponentParameter(53, "Typo", Typo.subtitle1);
        builder.AddComponentParameter(54, "Class", "font-weight-bold");
        builder.AddComponentParameter(55, "Style", "color: #92400E;");
        builder.AddAttribute(56, "ChildContent", (RenderFragment)(text =>
        {
            // With two stored devices and a limit of 2, the heading reads "Device Limit Reached (2
            // / 2 Devices)".
            text.AddContent(57, "Device Limit Reached (");
            text.AddContent(58, _registeredDevices.Count);
            text.AddContent(59, " / ");
            text.AddContent(60, _maxDevicesAllowed);
            text.AddContent(61, " Devices)");
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<MudText>(63);
        builder.AddComponentParameter(64, "Typo", Typo.body2);
        builder.AddComponentParameter(65, "Class", "mb-3");
        builder.AddComponentParameter(66, "Style", "color: #78350F;");
        builder.AddAttribute(67, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(68, "Your license for ");
            text.OpenElement(69, "strong");
            // Falls back to a fixed label when the key's Plan navigation is null.
            text.AddContent(70, _activeKeyForReplace?.Plan?.PlanName ?? "GARRORA");
            text.CloseElement();
            text.AddContent(71, " allows a maximum of ");
            text.OpenElement(72, "strong");
            text.AddContent(73, _maxDevicesAllowed);
            text.AddContent(74, " devices");
            text.CloseElement();
            text.AddContent(75, " (minimum 1 Android + 1 Desktop). To activate this current device, select an existing device below to ");
            // AddMarkupContent inserts the string as HTML rather than escaped text, so the strong
            // tag renders as bold.
            text.AddMarkupContent(76, "<strong>revoke and replace</strong>:");
        }));
        builder.CloseComponent();

        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "d-flex flex-column gap-2 mb-3");
        // Each iteration reuses the same sequence numbers; the diff pairs rows by their position
        // in _registeredDevices.
        foreach (var dev in _registeredDevices)
        {
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "pa-3 rounded-lg d-flex justify-space-between align-center border");
            builder.AddAttribute(82, "style", "background-color: #FFFFFF; border-color: #FDE68A;");
            builder.OpenElement(83, "div");
            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "d-flex align-center gap-2");
            builder.OpenComponent<MudText>(86);
            builder.AddComponentParameter(87, "Typo", Typo.subtitle2);
            builder.AddComponentParameter(88, "Class", "font-weight-bold");
            builder.AddComponentParameter(89, "Style", "color: #1E293B;");
            // A null, empty or whitespace DeviceName is shown as a generic label.
            builder.AddAttribute(90, "ChildContent", (RenderFragment)(text => text.AddContent(91, string.IsNullOrWhiteSpace(dev.DeviceName) ? "Registered Device" : dev.DeviceName)));
            builder.CloseComponent();
            builder.OpenComponent<MudChip<string>>(93);
            builder.AddComponentParameter(94, "Size", Size.Small);
            // Only the exact uppercase value ANDROID gets the success colour. Any other platform
            // string, including WINDOWS as this page writes it, gets primary.
            builder.AddComponentParameter(95, "Color", dev.Platform == "ANDROID" ? Color.Success : Color.Primary);
            builder.AddComponentParameter(96, "Variant", Variant.Filled);
            builder.AddComponentParameter(97, "Style", "height: 18px; font-size: 10px;");
            builder.AddAttribute(98, "ChildContent", (RenderFragment)(chip => chip.AddContent(99, dev.Platform)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenComponent<MudText>(101);
            builder.AddComponentParameter(102, "Typo", Typo.caption);
            builder.AddComponentParameter(103, "Color", Color.Secondary);
            builder.AddAttribute(104, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(105, "ID: ");
                text.AddContent(106, dev.DeviceId);
                text.AddContent(107, " • Registered: ");
                // Formats RegisteredAt with a 12-hour clock and AM/PM. This page stores
                // DateTime.UtcNow there and formats it without conversion.
                text.AddContent(108, dev.RegisteredAt.ToString("dd MMM yyyy, hh:mm tt"));
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenComponent<MudButton>(110);
            builder.AddComponentParameter(111, "Variant", Variant.Filled);
            builder.AddComponentParameter(112, "Color", Color.Error);
            builder.AddComponentParameter(113, "Size", Size.Small);
            builder.AddComponentParameter(114, "StartIcon", SwapIcon);
            // The lambda captures the loop's dev, which C# makes a new variable on each iteration,
            // so each button passes its own device's row Id.
            builder.AddComponentParameter(115, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleRemoveAndReplaceDeviceAsync(dev.Id)));
            builder.AddComponentParameter(116, "Disabled", _isProcessing);
            builder.AddComponentParameter(117, "Class", "rounded-lg font-weight-bold");
            builder.AddAttribute(118, "ChildContent", (RenderFragment)(button => button.AddContent(119, "Revoke & Replace")));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(121, "div");
        builder.AddAttribute(122, "class", "d-flex justify-end");
        builder.OpenComponent<MudButton>(123);
        builder.AddComponentParameter(124, "Variant", Variant.Text);
        builder.AddComponentParameter(125, "Color", Color.Secondary);
        builder.AddComponentParameter(126, "Size", Size.Small);
        // Only hides the panel. _activeKeyForReplace and _registeredDevices keep their values
        // until the next activation attempt overwrites them.
        builder.AddComponentParameter(127, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _deviceLimitReached = false; }));
        builder.AddAttribute(128, "ChildContent", (RenderFragment)(button => button.AddContent(129, "Cancel Selection")));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Adds the three tab panels in a fixed order: key activation, trial, and plans. Each panel
    /// renders its body through a separate method.
    /// </summary>
    private void RenderTabs(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTabPanel>(162);
        builder.AddComponentParameter(163, "Text", "Activate License Key");
        builder.AddComponentParameter(164, "Icon", TabKeyIcon);
        builder.AddAttribute(165, "ChildContent", (RenderFragment)RenderActivateTab);
        builder.CloseComponent();

        builder.OpenComponent<MudTabPanel>(203);
        builder.AddComponentParameter(204, "Text", "30-Day Free Trial");
        builder.AddComponentParameter(205, "Icon", TimerIcon);
        builder.AddAttribute(206, "ChildContent", (RenderFragment)RenderTrialTab);
        builder.CloseComponent();

        builder.OpenComponent<MudTabPanel>(242);
        builder.AddComponentParameter(243, "Text", "Plans & Dealer Wholesale");
        builder.AddComponentParameter(244, "Icon", StoreIcon);
        builder.AddAttribute(245, "ChildContent", (RenderFragment)RenderPlansTab);
        builder.CloseComponent();
    }

    /// <summary>
    /// Key field, firm-name field and the activate button, stacked in one column.
    /// </summary>
    private void RenderActivateTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(166, "div");
        builder.AddAttribute(167, "class", "py-3 d-flex flex-column gap-3");

        builder.OpenComponent<MudTextField<string>>(168);
        builder.AddComponentParameter(169, "Label", "License Product Key");
        builder.AddComponentParameter(170, "Placeholder", "SOF-XXXX-XXXX-XXXX");
        builder.AddComponentParameter(171, "Variant", Variant.Outlined);
        builder.AddComponentParameter(172, "Margin", Margin.Dense);
        builder.AddComponentParameter(173, "Adornment", Adornment.Start);
        builder.AddComponentParameter(174, "AdornmentIcon", LockIcon);
        builder.AddComponentParameter(175, "HelperText", "Provided by your authorized GARRORA dealer or online purchase invoice.");
        // Value plus ValueChanged makes a two-way binding. Typed text lands in _licenseKey, and a
        // later render pushes the field's current value back in, as happens after the sample-key
        // button.
        builder.AddComponentParameter(176, "Value", _licenseKey);
        builder.AddComponentParameter(177, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _licenseKey = value; }));
        builder.CloseComponent();

        builder.OpenComponent<MudTextField<string>>(179);
        builder.AddComponentParameter(180, "Label", "Practice Firm / Corporate Name");
        builder.AddComponentParameter(181, "Placeholder", "e.g. Mehta Chartered Partners");
        builder.AddComponentParameter(182, "Variant", Variant.Outlined);
        builder.AddComponentParameter(183, "Margin", Margin.Dense);
        builder.AddComponentParameter(184, "Value", _orgName);
        builder.AddComponentParameter(185, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _orgName = value; }));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(187);
        builder.AddComponentParameter(188, "Variant", Variant.Filled);
        builder.AddComponentParameter(189, "Color", Color.Primary);
        builder.AddComponentParameter(190, "Size", Size.Large);
        // The lambda returns the handler's task, so the EventCallback awaits it and re-renders
        // both when it first yields and when it finishes.
        builder.AddComponentParameter(191, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleActivateKeyAsync()));
        builder.AddComponentParameter(192, "Disabled", _isProcessing);
        builder.AddComponentParameter(193, "Class", "font-weight-bold py-3 rounded-lg mt-2");
        builder.AddAttribute(194, "ChildContent", (RenderFragment)(button =>
        {
            // While processing, the button shows a spinner and the validating text. The return
            // keeps the normal label from being added as well.
            if (_isProcessing)
            {
                button.OpenComponent<MudProgressCircular>(195);
                button.AddComponentParameter(196, "Size", Size.Small);
                button.AddComponentParameter(197, "Indeterminate", true);
                button.AddComponentParameter(198, "Class", "ms-n1");
                button.CloseComponent();
                button.AddMarkupContent(200, "<span class=\"ms-2\">Validating License Key...</span>");
                return;
            }
            button.AddMarkupContent(201, "<span>Activate Software License</span>");
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Info alert, firm-name and email fields, and the button that starts the trial.
    /// </summary>
    private void RenderTrialTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(207, "div");
        builder.AddAttribute(208, "class", "py-3 d-flex flex-column gap-3");

        builder.OpenComponent<MudAlert>(209);
        builder.AddComponentParameter(210, "Severity", Severity.Info);
        builder.AddComponentParameter(211, "Dense", true);
        builder.AddComponentParameter(212, "Class", "rounded-lg");
        builder.AddAttribute(213, "ChildContent", (RenderFragment)(alert => alert.AddContent(214, "Experience all GARRORA Professional features for 30 days. No credit card required. Includes local on-device database and regulatory filing templates.")));
        builder.CloseComponent();

        builder.OpenComponent<MudTextField<string>>(216);
        builder.AddComponentParameter(217, "Label", "Your Firm / Practice Legal Name");
        builder.AddComponentParameter(218, "Placeholder", "e.g. Northwind Consulting");
        builder.AddComponentParameter(219, "Variant", Variant.Outlined);
        builder.AddComponentParameter(220, "Margin", Margin.Dense);
        builder.AddComponentParameter(221, "Value", _trialOrgName);
        builder.AddComponentParameter(222, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _trialOrgName = value; }));
        builder.CloseComponent();

        builder.OpenComponent<MudTextField<string>>(224);
        builder.AddComponentParameter(225, "Label", "Professional Email Address");
        builder.AddComponentParameter(226, "Placeholder", "partner@northwind-consulting.example");
        builder.AddComponentParameter(227, "Variant", Variant.Outlined);
        builder.AddComponentParameter(228, "Margin", Margin.Dense);
        builder.AddComponentParameter(229, "Value", _trialEmail);
        builder.AddComponentParameter(230, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _trialEmail = value; }));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(232);
        builder.AddComponentParameter(233, "Variant", Variant.Filled);
        builder.AddComponentParameter(234, "Color", Color.Success);
        builder.AddComponentParameter(235, "Size", Size.Large);
        // Starts HandleStartTrialAsync; the Disabled binding on the next parameter blocks repeat
        // clicks while it runs.
        builder.AddComponentParameter(236, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleStartTrialAsync()));
        builder.AddComponentParameter(237, "Disabled", _isProcessing);
        builder.AddComponentParameter(238, "Class", "font-weight-bold py-3 rounded-lg mt-2");
        builder.AddAttribute(239, "ChildContent", (RenderFragment)(button => button.AddContent(240, "Start Instant 30-Day Evaluation")));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Lays out one card per plan in a MudGrid. With xs 12 and sm 6 on a 12-column grid, cards
    /// stack singly on extra-small screens and sit two to a row from small screens up.
    /// </summary>
    private void RenderPlansTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(246, "div");
        builder.AddAttribute(247, "class", "py-3");

        builder.OpenComponent<MudText>(248);
        builder.AddComponentParameter(249, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(250, "Class", "font-weight-bold mb-2");
        builder.AddAttribute(251, "ChildContent", (RenderFragment)(text => text.AddContent(252, "Available Subscription Plans (Retail & Wholesale)")));
        builder.CloseComponent();

        builder.OpenComponent<MudGrid>(254);
        builder.AddComponentParameter(255, "Spacing", 2);
        builder.AddAttribute(256, "ChildContent", (RenderFragment)(grid =>
        {
            foreach (var plan in _dbPlans)
            {
                grid.OpenComponent<MudItem>(257);
                grid.AddComponentParameter(258, "xs", 12);
                grid.AddComponentParameter(259, "sm", 6);
                grid.AddAttribute(260, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudCard>(261);
                    item.AddComponentParameter(262, "Outlined", true);
                    item.AddComponentParameter(263, "Class", "pa-3 rounded-lg h-100 d-flex flex-column justify-space-between");
                    item.AddComponentParameter(264, "Style", "border-color: #E2E8F0;");
                    // plan is the foreach variable, a new variable on each iteration, so each
                    // card's fragment renders its own plan even though it runs after the loop has
                    // finished.
                    item.AddAttribute(265, "ChildContent", (RenderFragment)(card => RenderPlanCard(card, plan)));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders one plan: name and code, an optional offer chip, prices, device count, an optional
    /// WhatsApp chip, and the sample-key button.
    /// </summary>
    private void RenderPlanCard(RenderTreeBuilder builder, SubscriptionPlan plan)
    {
        builder.OpenElement(266, "div");

        builder.OpenElement(267, "div");
        builder.AddAttribute(268, "class", "d-flex justify-space-between align-center mb-1");
        builder.OpenComponent<MudText>(269);
        builder.AddComponentParameter(270, "Typo", Typo.subtitle1);
        builder.AddComponentParameter(271, "Class", "font-weight-bold");
        builder.AddAttribute(272, "ChildContent", (RenderFragment)(text => text.AddContent(273, plan.PlanName)));
        builder.CloseComponent();
        builder.OpenComponent<MudChip<string>>(275);
        builder.AddComponentParameter(276, "Size", Size.Small);
        builder.AddComponentParameter(277, "Color", Color.Primary);
        builder.AddComponentParameter(278, "Variant", Variant.Outlined);
        builder.AddAttribute(279, "ChildContent", (RenderFragment)(chip => chip.AddContent(280, plan.PlanCode)));
        builder.CloseComponent();
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(plan.OfferTag))
        {
            builder.OpenElement(281, "div");
            builder.AddAttribute(282, "class", "mb-2");
            builder.OpenComponent<MudChip<string>>(283);
            builder.AddComponentParameter(284, "Size", Size.Small);
            builder.AddComponentParameter(285, "Color", Color.Secondary);
            builder.AddComponentParameter(286, "Variant", Variant.Filled);
            builder.AddComponentParameter(287, "Style", "font-size: 10px; font-weight: 700;");
            builder.AddAttribute(288, "ChildContent", (RenderFragment)(chip =>
            {
                chip.AddContent(289, "🎉 ");
                chip.AddContent(290, plan.OfferTag);
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(291, "div");
        builder.AddAttribute(292, "class", "mb-2");
        builder.OpenComponent<MudText>(293);
        builder.AddComponentParameter(294, "Typo", Typo.caption);
        builder.AddComponentParameter(295, "Color", Color.Secondary);
        builder.AddAttribute(296, "ChildContent", (RenderFragment)(text => text.AddContent(297, "Customer Selling Price:")));
        builder.CloseComponent();
        builder.OpenElement(299, "div");
        builder.AddAttribute(300, "class", "d-flex align-baseline gap-2");
        // The list price is shown struck through only when it exceeds the selling price. With MRP
        // 12000 and price 9999, the card shows a struck-through ₹12,000 before ₹9,999.
        if (plan.MrpAnnualPriceInr > plan.AnnualPriceInr)
        {
            builder.OpenElement(301, "span");
            builder.AddAttribute(302, "style", "text-decoration: line-through; color: #94A3B8; font-size: 12px;");
            builder.AddContent(303, "₹");
            // N0 rounds to no decimals and groups digits by the current culture, so 12000 becomes
            // "12,000" under an English culture.
            builder.AddContent(304, plan.MrpAnnualPriceInr.ToString("N0"));
            builder.CloseElement();
        }
        builder.OpenComponent<MudText>(305);
        builder.AddComponentParameter(306, "Typo", Typo.h6);
        builder.AddComponentParameter(307, "Class", "font-weight-bold");
        builder.AddComponentParameter(308, "Style", "color: #0F172A;");
        builder.AddAttribute(309, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(310, "₹");
            text.AddContent(311, plan.AnnualPriceInr.ToString("N0"));
            text.AddContent(312, " ");
            text.AddMarkupContent(313, "<span style=\"font-size: 11px; font-weight: normal;\">/year</span>");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(315, "div");
        builder.AddAttribute(316, "class", "pa-2 rounded mb-2");
        builder.AddAttribute(317, "style", "background-color: #F0FDF4; border: 1px solid #DCFCE7;");
        builder.OpenComponent<MudText>(318);
        builder.AddComponentParameter(319, "Typo", Typo.caption);
        builder.AddComponentParameter(320, "Color", Color.Success);
        builder.AddComponentParameter(321, "Class", "font-weight-bold d-block");
        builder.AddAttribute(322, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(323, "Wholesale Dealer: ₹");
            text.AddContent(324, plan.DealerAnnualPriceInr.ToString("N0"));
            text.AddContent(325, "/yr");
        }));
        builder.CloseComponent();
        builder.OpenComponent<MudText>(327);
        builder.AddComponentParameter(328, "Typo", Typo.caption);
        builder.AddComponentParameter(329, "Style", "color: #166534; font-size: 11px;");
        builder.AddAttribute(330, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(331, "Devices: ");
            text.OpenElement(332, "strong");
            // Shows at least 2 whatever the plan holds: a plan MaxDevices of 1 displays 2, and 5
            // displays 5.
            text.AddContent(333, plan.MaxDevices >= 2 ? plan.MaxDevices : 2);
            text.AddContent(334, " Allowed");
            text.CloseElement();
            text.AddContent(335, " (Min 1 Android + 1 Desktop)");
        }));
        builder.CloseComponent();
        // The WhatsApp chip appears only for plans with HasWhatsappApi set.
        if (plan.HasWhatsappApi)
        {
            builder.OpenElement(336, "div");
            builder.AddAttribute(337, "class", "mt-1");
            builder.OpenComponent<MudChip<string>>(338);
            builder.AddComponentParameter(339, "Size", Size.Small);
            builder.AddComponentParameter(340, "Color", Color.Success);
            builder.AddComponentParameter(341, "Variant", Variant.Outlined);
            builder.AddComponentParameter(342, "Style", "height: 16px; font-size: 9px;");
            builder.AddAttribute(343, "ChildContent", (RenderFragment)(chip => chip.AddContent(344, "WhatsApp Gateway Included")));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenComponent<MudButton>(346);
        builder.AddComponentParameter(347, "Variant", Variant.Outlined);
        builder.AddComponentParameter(348, "Color", Color.Primary);
        builder.AddComponentParameter(349, "Size", Size.Small);
        // Uses the plan only for its name in the snackbar message; the key itself comes from a new
        // GUID.
        builder.AddComponentParameter(350, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PreloadKeyForDbPlan(plan)));
        builder.AddAttribute(351, "ChildContent", (RenderFragment)(button => button.AddContent(352, "Generate 16-Char Sample Key")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Reads the hardware ID before the try, so it is set even when the plan query fails. The empty
    /// catch leaves _dbPlans as its initial empty list.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _hardwareId = SyncService.GetDeviceHardwareId();
        try
        {
            // Only active plans are loaded, cheapest annual price first, so the grid lists them in
            // ascending price.
            _dbPlans = await Db.SubscriptionPlans
                .Where(p => p.IsActive)
                .OrderBy(p => p.AnnualPriceInr)
                .ToListAsync();
        }
        catch { }
    }

    /// <summary>
    /// Fills the key field with a random key in the 4-4-4-4 shape and reports it in a snackbar. The
    /// click's re-render then pushes the new value into the bound text field.
    /// </summary>
    private void PreloadKeyForDbPlan(SubscriptionPlan plan)
    {
        // GUID format N gives 32 hex digits without hyphens. After upper-casing, the first 16 are
        // split into four groups, so A1B2C3D4E5F60718... becomes A1B2-C3D4-E5F6-0718.
        var uuid = Guid.NewGuid().ToString("N").ToUpperInvariant();
        _licenseKey = $"{uuid.Substring(0, 4)}-{uuid.Substring(4, 4)}-{uuid.Substring(8, 4)}-{uuid.Substring(12, 4)}";
        Snackbar.Add($"Sample 16-char key generated for {plan.PlanName}: {_licenseKey}", Severity.Info);
    }

    /// <summary>
    /// Keeps only letters and digits and upper-cases them. If exactly 16 remain, they are regrouped
    /// as four blocks joined by hyphens, so "abcd efgh.ijkl-mnop" becomes "ABCD-EFGH-IJKL-MNOP".
    /// </summary>
    private string NormalizeKey(string input)
    {
        var cleanAlpha = new string(input.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (cleanAlpha.Length == 16)
        {
            return $"{cleanAlpha.Substring(0, 4)}-{cleanAlpha.Substring(4, 4)}-{cleanAlpha.Substring(8, 4)}-{cleanAlpha.Substring(12, 4)}";
        }
        // Any other length returns the original trimmed and upper-cased, separators included, so
        // "sof-1234 " becomes "SOF-1234".
        return input.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Looks up the normalized key with its plan and devices. Then it refreshes this machine if
    /// already bound, registers it if a slot is free, or opens the replacement panel when the key
    /// is full.
    /// </summary>
    private async Task HandleActivateKeyAsync()
    {
        // Rejects blank input before the processing flag is set and before any database work; the
        // callback's re-render then shows the warning.
        if (string.IsNullOrWhiteSpace(_licenseKey))
        {
            _statusMessage = "Please enter a valid 16-character license product key.";
            _statusSeverity = Severity.Warning;
            return;
        }

        // Sets the flag and clears the alert and any panel left from a previous attempt before the
        // first await, so the render at that await shows only the spinner.
        _isProcessing = true;
        _statusMessage = null;
        _deviceLimitReached = false;

        try
        {
            // The delay yields before the lookup, so Blazor renders the disabled button and
            // spinner before the database call.
            await Task.Delay(600);
            var cleanKey = NormalizeKey(_licenseKey);

            // Plan and devices are loaded eagerly so the branches below can read the plan and
            // count and search devices in memory. KeyCode must equal the normalized text exactly,
            // so stored keys must be in the same shape.
            var activeKey = await Db.LicenseKeys
                .Include(k => k.Plan)
                .Include(k => k.RegisteredDevices)
                .FirstOrDefaultAsync(k => k.KeyCode == cleanKey);

            // Only license keys that have been provisioned in the DB can be activated.
            if (activeKey == null)
            {
                _statusMessage = "This license key was not recognised. Please check the key provided by your dealer or purchase invoice.";
                _statusSeverity = Severity.Error;
                return;
            }

            // The key's own MaxDevices is used when it is 2 or more; otherwise the plan's value,
            // or 2 when the plan is null. For example, key 0 with plan 3 gives 3, and key 1 with
            // no plan gives 2.
            int maxDevices = activeKey.MaxDevices >= 2 ? activeKey.MaxDevices : (activeKey.Plan?.MaxDevices ?? 2);

            // Check if this exact machine is already registered under this key
            var existingDevice = activeKey.RegisteredDevices.FirstOrDefault(d => d.DeviceId == _hardwareId);
            
            // A match on DeviceId means this machine already holds a slot, so no new device row is
            // added.
            if (existingDevice != null)
            {
                // ALREADY REGISTERED ON THIS DEVICE -> REFRESH
                existingDevice.LastSyncAt = DateTime.UtcNow;
                // Every successful activation sets the key active and restarts a one-year validity
                // period from the current UTC time.
                activeKey.Status = "ACTIVE";
                activeKey.ActivatedAt = DateTime.UtcNow;
                activeKey.ExpiresAt = DateTime.UtcNow.AddYears(1);
                // Saves the device's new LastSyncAt and the key's fields, both tracked since the
                // query above.
                await Db.SaveChangesAsync();

                _statusMessage = $"License successfully active for {activeKey.Plan?.PlanName ?? "GARRORA"}! Device refreshed.";
                _statusSeverity = Severity.Success;
                Snackbar.Add("Device license active! Redirecting to sign in...", Severity.Success);
                // The pause lets the alert and snackbar show before leaving. replace: true swaps
                // out the history entry, so Back does not return here.
                await Task.Delay(1200);
                Nav.NavigateTo("/login", replace: true);
            }
            else if (activeKey.RegisteredDevices.Count < maxDevices)
            {
                // SLOT AVAILABLE -> REGISTER CURRENT DEVICE AUTOMATICALLY
                var newDevice = new LicenseDevice
                {
                    Id = Guid.NewGuid(),
                    LicenseKeyId = activeKey.Id,
                    DeviceId = _hardwareId,
                    DeviceName = Environment.MachineName ?? (OperatingSystem.IsAndroid() ? "Android Mobile" : "Windows Desktop"),
                    Platform = OperatingSystem.IsAndroid() ? "ANDROID" : "WINDOWS",
                    OperatingSystem = Environment.OSVersion.ToString(),
                    RegisteredAt = DateTime.UtcNow,
                    LastSyncAt = DateTime.UtcNow
                };

                // The new row links to the key through LicenseKeyId set directly, and is written
                // together with the key's updates by the single SaveChangesAsync below.
                await Db.LicenseDevices.AddAsync(newDevice);
                activeKey.Status = "ACTIVE";
                activeKey.ActivatedAt = DateTime.UtcNow;
                activeKey.ExpiresAt = DateTime.UtcNow.AddYears(1);
                await Db.SaveChangesAsync();

                // ExpiresAt is formatted as day, abbreviated month and four-digit year in the
                // success text.
                _statusMessage = $"License activated successfully for {activeKey.Plan?.PlanName ?? "GARRORA"} ({activeKey.RegisteredDevices.Count + 1}/{maxDevices} devices registered)! Validity until {activeKey.ExpiresAt:dd MMM yyyy}.";
                _statusSeverity = Severity.Success;
                Snackbar.Add("Software license activated for this device! Redirecting...", Severity.Success);
                await Task.Delay(1500);
                Nav.NavigateTo("/login", replace: true);
            }
            else
            {
                // MAX DEVICES REACHED -> SHOW DEVICE MANAGEMENT UI
                _deviceLimitReached = true;
                // Stores the limit, the tracked key and a device list copy, which together make
                // the panel render on the re-render after this handler.
                _maxDevicesAllowed = maxDevices;
                _activeKeyForReplace = activeKey;
                _registeredDevices = activeKey.RegisteredDevices.ToList();
                _statusMessage = $"Maximum device limit ({_registeredDevices.Count}/{maxDevices}) reached for this license key. Please select an old device below to revoke and replace with this machine.";
                _statusSeverity = Severity.Warning;
            }
        }
        catch (Exception ex)
        {
            // Any exception from the lookup, the save or the delays ends here, with its message
            // shown in the error alert.
            _statusMessage = $"Activation failed: {ex.Message}";
            _statusSeverity = Severity.Error;
        }
        finally
        {
            // Also runs on the not-recognised return inside the try, so buttons are re-enabled on
            // every path past the blank check.
            _isProcessing = false;
        }
    }

    /// <summary>
    /// Set only by the full-key branch of HandleActivateKeyAsync. It stays tracked by Db, which
    /// lets the replace handler change it and save.
    /// </summary>
    private LicenseKey? _activeKeyForReplace;

    /// <summary>
    /// Deletes the chosen device row, binds this machine to the stored key, renews the key, and
    /// saves everything in one SaveChangesAsync call.
    /// </summary>
    private async Task HandleRemoveAndReplaceDeviceAsync(Guid oldDeviceId)
    {
        // Without a stored full key there is nothing to bind to, so the click does nothing.
        if (_activeKeyForReplace == null) return;

        // The limit warning is left in place while this runs; only success or failure replaces it.
        _isProcessing = true;
        try 
        {
            // Looks up by the row's Id, not by the hardware DeviceId. If the row is already gone,
            // the removal is skipped and the new device is still added.
            var oldDevice = await Db.LicenseDevices.FirstOrDefaultAsync(d => d.Id == oldDeviceId);
            if (oldDevice != null)
            {
                // Remove only marks the row for deletion; nothing reaches the database until
                // SaveChangesAsync below.
                Db.LicenseDevices.Remove(oldDevice);
            }

            // Builds this machine's device row the same way the free-slot branch does, linked to
            // the stored key's Id.
            var newDevice = new LicenseDevice
            {
                Id = Guid.NewGuid(),
                LicenseKeyId = _activeKeyForReplace.Id,
                DeviceId = _hardwareId,
                DeviceName = Environment.MachineName ?? (OperatingSystem.IsAndroid() ? "Android Mobile" : "Windows Desktop"),
                Platform = OperatingSystem.IsAndroid() ? "ANDROID" : "WINDOWS",
                OperatingSystem = Environment.OSVersion.ToString(),
                RegisteredAt = DateTime.UtcNow,
                LastSyncAt = DateTime.UtcNow
            };

            await Db.LicenseDevices.AddAsync(newDevice);
            // The stored key is changed in place, and because the context tracks it these values
            // are written by the coming save.
            _activeKeyForReplace.Status = "ACTIVE";
            _activeKeyForReplace.ActivatedAt = DateTime.UtcNow;
            _activeKeyForReplace.ExpiresAt = DateTime.UtcNow.AddYears(1);

            // The deletion, the insert and the key update are sent in this one SaveChanges call.
            await Db.SaveChangesAsync();
            
            // Hides the panel only after the save has succeeded.
            _deviceLimitReached = false;
            _statusMessage = $"Device revoked and current machine ({_hardwareId}) successfully bound! License activated.";
            _statusSeverity = Severity.Success;
            Snackbar.Add("Device replaced & license activated! Redirecting to sign in...", Severity.Success);
            await Task.Delay(1500);
            // Leaves for sign-in and drops this page from the history.
            Nav.NavigateTo("/login", replace: true);
        }
        catch (Exception ex)
        {
            // On failure _deviceLimitReached is still true, so the panel stays visible and another
            // device can be picked.
            _statusMessage = $"Replacement failed: {ex.Message}";
            _statusSeverity = Severity.Error;
        }
        finally
        {
            // Re-enables the buttons whatever the outcome.
            _isProcessing = false;
        }
    }

    /// <summary>
    /// Creates a 30-day key on the chosen plan and binds this machine to it, then goes to sign-in.
    /// </summary>
    private async Task HandleStartTrialAsync()
    {
        _isProcessing = true;
        _statusMessage = null;

        try
        {
            // Yields once so the disabled buttons render before the database work.
            await Task.Delay(500);

            // Initialize 30-Day Evaluation Trial in the local on-device database
            // The trial is of the Professional plan; any active plan only when there is none.
            var trialPlan = await Db.SubscriptionPlans
                .OrderByDescending(p => p.PlanCode == "PROFESSIONAL")
                .FirstOrDefaultAsync(p => p.PlanCode == "PROFESSIONAL" || p.IsActive);

            // OrderByDescending on the equality puts true before false, so a PROFESSIONAL plan is
            // taken first even if it is inactive, and otherwise the first active plan the query
            // returns. When neither exists the block is skipped and execution continues to the
            // snackbar and navigation.
            if (trialPlan != null)
            {
                // Generate a random, unique 16-character trial license key
                var uuid = Guid.NewGuid().ToString("N").ToUpperInvariant();
                // The trial key uses the same 4-4-4-4 GUID shape, a fixed limit of 2 devices, and
                // a 30-day expiry starting now.
                var trialKey = new LicenseKey
                {
                    Id = Guid.NewGuid(),
                    KeyCode = $"{uuid.Substring(0, 4)}-{uuid.Substring(4, 4)}-{uuid.Substring(8, 4)}-{uuid.Substring(12, 4)}",
                    PlanId = trialPlan.Id,
                    Status = "ACTIVE",
                    MaxDevices = 2,
                    ActivatedAt = DateTime.UtcNow,
                    ExpiresAt = DateTime.UtcNow.AddDays(30),
                    CreatedAt = DateTime.UtcNow
                };

                // Both Ids are generated here, so the device can reference trialKey.Id before
                // anything is saved.
                await Db.LicenseKeys.AddAsync(trialKey);

                // Binds the trial key to this machine using the current hardware ID, so this
                // machine takes one of the two slots.
                var trialDevice = new LicenseDevice
                {
                    Id = Guid.NewGuid(),
                    LicenseKeyId = trialKey.Id,
                    DeviceId = _hardwareId,
                    DeviceName = Environment.MachineName ?? (OperatingSystem.IsAndroid() ? "Android Mobile" : "Windows Desktop"),
                    Platform = OperatingSystem.IsAndroid() ? "ANDROID" : "WINDOWS",
                    OperatingSystem = Environment.OSVersion.ToString(),
                    RegisteredAt = DateTime.UtcNow,
                    LastSyncAt = DateTime.UtcNow
                };

                await Db.LicenseDevices.AddAsync(trialDevice);
                // One save inserts the key and its first device together.
                await Db.SaveChangesAsync();
            }

            // Shows the success snackbar, pauses so it can be read, then replaces the history
            // entry with sign-in.
            Snackbar.Add("30-Day Evaluation Trial initialized for this device! Welcome to GARRORA.", Severity.Success);
            await Task.Delay(1200);

            Nav.NavigateTo("/login", replace: true);
        }
        catch (Exception ex)
        {
            // The exception message goes into the alert, and the page stays on the trial tab.
            _statusMessage = $"Failed to start trial: {ex.Message}";
            _statusSeverity = Severity.Error;
        }
        finally
        {
            // Re-enables the buttons whatever the outcome.
            _isProcessing = false;
        }
    }

    /// <summary>
    /// Subclassing RenderModeAttribute lets the class-level attribute choose a render mode; the
    /// framework reads Mode from it, and here that is always InteractiveServer.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
