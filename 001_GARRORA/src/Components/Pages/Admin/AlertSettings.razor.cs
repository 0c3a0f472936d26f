/*
 * Builds an admin page, written entirely as C# render-tree code, for editing outbound-alert
 * gateway settings and notification templates and for sending test messages. On initialization,
 * LoadAllAsync loads the gateway settings object and the template list from two injected services
 * into fields. Gateway and template inputs write straight into those in-memory objects through
 * setter lambdas, and nothing reaches the services until a Save button is pressed. BuildRenderTree
 * shows a spinner while loading, then KPI cards and three tabs whose content comes from private
 * render methods built from small fragment helpers. The test tab calls the injected SMS, WhatsApp
 * and email senders with the entered recipient and message, and reports the outcome in a snackbar
 * and an inline alert.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using GARRORA.Data.Entities;
using GARRORA.Services.Alerts;
using GARRORA.Services.Organizations;
using GARRORA.Components.Common;

namespace GARRORA.Components.Pages.Admin;

[Route("/admin/alerts")]
[AlertSettings.InteractiveServerRenderMode]
public class AlertSettings : ComponentBase
{
    /// <summary>
    /// Supplied by dependency injection. The default! initializer only silences nullable warnings,
    /// because the framework assigns these properties before OnInitializedAsync runs.
    /// </summary>
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;
    [Inject] private ISmsSender SmsSender { get; set; } = default!;
    [Inject] private IWhatsAppSender WhatsAppSender { get; set; } = default!;
    [Inject] private IEmailSender EmailSender { get; set; } = default!;
    [Inject] private IGatewayConfigService GatewayConfig { get; set; } = default!;
    [Inject] private IAlertService AlertService { get; set; } = default!;

    /// <summary>
    /// Starts true because the first render happens while the awaited load in OnInitializedAsync is
    /// still pending, so that render shows the spinner rather than empty cards.
    /// </summary>
    private bool _isLoading = true;
    /// <summary>
    /// Both start as empty objects, so rendering never meets null. If a load throws, the values
    /// these fields already held stay in place.
    /// </summary>
    private List<NotificationTemplate> _templates = new();
    private GatewaySettings _gateways = new();

    // Test send states
    private string _testPhone = "+91 90000 00001";
    private string _testEmail = "partner@firm.example";
    private string _testMessage = "Hello from GARRORA! This is a real-time gateway test dispatch.";
    /// <summary>
    /// Shared by all three test methods and passed as Disabled to all three test buttons, so every
    /// test button is greyed out while any send is in flight.
    /// </summary>
    private bool _isTesting = false;
    /// <summary>
    /// Null hides the inline result alert. _testSeverity picks the alert's color and only matters
    /// while _testResult holds text.
    /// </summary>
    private string? _testResult = null;
    private Severity _testSeverity = Severity.Info;

    /// <summary>
    /// Blazor renders once when this await first yields, and again when it completes, which is why
    /// _isLoading starts true.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadAllAsync();
    }

    /// <summary>
    /// Fetches gateway settings first and templates second. If the first call throws, the template
    /// call is skipped, the catch shows a snackbar, and both fields keep their previous values. The
    /// finally always clears _isLoading, so the page leaves the spinner even on failure. It runs at
    /// startup, from the Refresh button and after a template save.
    /// </summary>
    private async Task LoadAllAsync()
    {
        // On a Refresh, this swaps the whole page body back to the spinner until the finally block
        // clears it.
        _isLoading = true;
        try
        {
            _gateways = await GatewayConfig.GetSettingsAsync();
            _templates = await AlertService.GetAlertDefinitionsAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading configuration: {ex.Message}", Severity.Error);
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// Sends the entire _gateways object, which every gateway input has been mutating in place.
    /// Values in provider branches that are currently hidden are therefore sent too. On an
    /// exception, only a snackbar is shown and the in-memory edits are kept.
    /// </summary>
    private async Task SaveGatewaySettingsAsync()
    {
        try
        {
            await GatewayConfig.SaveSettingsAsync(_gateways);
            Snackbar.Add("Gateway settings saved successfully! Active routes updated.", Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed to save gateway settings: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Null while the editor is closed. EditTemplate stores the row's object itself, not a copy, so
    /// the editor's setters change the same object the table row displays.
    /// </summary>
    private NotificationTemplate? _selectedTemplate;

    private void EditTemplate(NotificationTemplate template)
    {
        _selectedTemplate = template;
    }

    /// <summary>
    /// Passes only Id, TitleTemplate and BodyTemplate to the service. On success it closes the
    /// editor and reloads everything, so the table shows the stored values. On failure the
    /// selection stays set, which keeps the editor open with the typed text for another attempt.
    /// </summary>
    private async Task SaveTemplateAsync()
    {
        // Stops a save that arrives after Close or Cancel has already cleared the selection.
        if (_selectedTemplate == null) return;
        try
        {
            await AlertService.UpdateTemplateAsync(_selectedTemplate.Id, _selectedTemplate.TitleTemplate, _selectedTemplate.BodyTemplate);
            // The snackbar text reads TemplateCode here, before the following line clears the
            // selection.
            Snackbar.Add($"Template '{_selectedTemplate.TemplateCode}' updated successfully!", Severity.Success);
            _selectedTemplate = null;
            await LoadAllAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Save failed: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Opens the pairing dialog with the bridge URL currently in the form, whether or not it has
    /// been saved. A fixed example URL is used when the field is null, empty or whitespace. The
    /// returned dialog reference is not inspected, so closing the dialog changes nothing on this
    /// page.
    /// </summary>
    private async Task OpenBaileysQrModal()
    {
        var parameters = new DialogParameters<BaileysQrPairingDialog>
        {
            { x => x.ServerUrl, string.IsNullOrWhiteSpace(_gateways.BaileysApiUrl) ? "https://whatsapp.gateway.example" : _gateways.BaileysApiUrl }
        };

        var options = new DialogOptions
        {
            CloseButton = true,
            MaxWidth = MaxWidth.Small,
            FullWidth = true
        };

        await DialogService.ShowAsync<BaileysQrPairingDialog>("WhatsApp Multi-Device Pairing", parameters, options);
    }

    /// <summary>
    /// Sends the fixed code "TEST_DISPATCH" with Title and Body parameters to the entered phone
    /// number. A true result produces a success text naming the WhatsApp provider selected in the
    /// form; false produces a warning. Both go to a snackbar and to the inline alert. An exception
    /// produces an error text that appears only in the inline alert, with no snackbar.
    /// </summary>
    private async Task TestWhatsAppAsync()
    {
        // Clearing the previous result first hides the old alert while the new send is pending.
        // _isTesting disables the buttons until the finally block resets it.
        _isTesting = true;
        _testResult = null;
        try
        {
            var ok = await WhatsAppSender.SendWhatsAppAsync(_testPhone, "TEST_DISPATCH", new Dictionary<string, string> {
                { "Title", "GARRORA WhatsApp Test" },
                { "Body", _testMessage }
            });
            _testResult = ok ? $"WhatsApp dispatch initiated for {_testPhone} via {_gateways.WhatsAppProvider}!" : "WhatsApp dispatch returned failure. Check logs.";
            _testSeverity = ok ? Severity.Success : Severity.Warning;
            Snackbar.Add(_testResult, _testSeverity);
        }
        catch (Exception ex)
        {
            _testResult = $"WhatsApp test failed: {ex.Message}";
            _testSeverity = Severity.Error;
        }
        finally { _isTesting = false; }
    }

    /// <summary>
    /// Follows the same flow as the WhatsApp test, but sends the entered address a fixed subject
    /// with the test message as the body. A false result yields a warning pointing at the SMTP
    /// settings, and exceptions go only to the inline alert.
    /// </summary>
    private async Task TestEmailAsync()
    {
        _isTesting = true;
        _testResult = null;
        try
        {
            var ok = await EmailSender.SendEmailAsync(_testEmail, "GARRORA Gateway Test Dispatch", _testMessage);
            _testResult = ok ? $"Email successfully dispatched to {_testEmail} via {_gateways.EmailProvider}!" : "Email dispatch failed. Verify SMTP server / credentials.";
            _testSeverity = ok ? Severity.Success : Severity.Warning;
            Snackbar.Add(_testResult, _testSeverity);
        }
        catch (Exception ex)
        {
            _testResult = $"Email test failed: {ex.Message}";
            _testSeverity = Severity.Error;
        }
        finally { _isTesting = false; }
    }

    /// <summary>
    /// Follows the same flow as the other two tests, sending to the entered phone number through
    /// the SMS sender. The result text names the SMS provider currently selected in the form.
    /// </summary>
    private async Task TestSmsAsync()
    {
        _isTesting = true;
        _testResult = null;
        try
        {
            // The text is prefixed so that the recipient can tell a test SMS apart. With the
            // default message the text starts with "GARRORA Test: Hello from GARRORA!".
            var ok = await SmsSender.SendSmsAsync(_testPhone, $"GARRORA Test: {_testMessage}");
            _testResult = ok ? $"SMS successfully triggered to {_testPhone} via {_gateways.SmsProvider}!" : "SMS dispatch returned failure. Check SMS auth key.";
            _testSeverity = ok ? Severity.Success : Severity.Warning;
            Snackbar.Add(_testResult, _testSeverity);
        }
        catch (Exception ex)
        {
            _testResult = $"SMS test failed: {ex.Message}";
            _testSeverity = Severity.Error;
        }
        finally { _isTesting = false; }
    }

    /// <summary>
    /// PageTitle and PageHeader are emitted before the loading check, so the header and its Refresh
    /// button stay visible while the spinner shows. Each nested RenderFragment used below starts
    /// its own sequence numbering at zero, independent of these numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", TextContent("Multi-Channel Alert & Notification Gateway | GARRORA"));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(2);
        builder.AddComponentParameter(3, "Title", "Multi-Channel Alert & Notification Gateway");
        builder.AddComponentParameter(4, "Subtitle", "Configure Baileys WhatsApp bot, Meta Direct API, MSG91, SMTP Email, SMS routes, and dynamic compliance templates.");
        builder.AddComponentParameter(5, "Icon", Icons.Material.Filled.NotificationsActive);
        builder.AddComponentParameter(6, "BadgeText", "SYSTEM ADMIN");
        // An EventCallback created with this as receiver makes the component re-render when
        // LoadAllAsync first yields, which shows the spinner, and again when it completes.
        builder.AddAttribute(7, "ActionContent", ActionButton("Refresh", Variant.Outlined, Color.Secondary,
            EventCallback.Factory.Create<MouseEventArgs>(this, LoadAllAsync), Icons.Material.Filled.Refresh, Size.Small));
        builder.CloseComponent();

        // While loading, only the header and spinner render. The early return skips the KPI cards
        // and tabs, so none of them are built against a half-loaded state.
        if (_isLoading)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "d-flex flex-column align-center justify-center pa-12");
            builder.OpenComponent<MudProgressCircular>(10);
            builder.AddComponentParameter(11, "Color", Color.Primary);
            builder.AddComponentParameter(12, "Indeterminate", true);
            builder.AddComponentParameter(13, "Size", Size.Large);
            builder.AddComponentParameter(14, "Class", "mb-4");
            builder.CloseComponent();
            builder.OpenComponent<MudText>(15);
            builder.AddComponentParameter(16, "Typo", Typo.body2);
            builder.AddComponentParameter(17, "Color", Color.Secondary);
            builder.AddAttribute(18, "ChildContent", TextContent("Loading notification engine & gateway configurations..."));
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        builder.OpenComponent<MudGrid>(19);
        builder.AddComponentParameter(20, "Class", "mb-6");
        // Casting the method group to RenderFragment lets the grid invoke RenderKpiCards as its
        // child content when the grid itself renders.
        builder.AddAttribute(21, "ChildContent", (RenderFragment)RenderKpiCards);
        builder.CloseComponent();

        builder.OpenComponent<MudTabs>(22);
        builder.AddComponentParameter(23, "Elevation", 1);
        builder.AddComponentParameter(24, "Rounded", true);
        builder.AddComponentParameter(25, "ApplyEffectsToContainer", true);
        builder.AddComponentParameter(26, "Color", Color.Surface);
        builder.AddComponentParameter(27, "Class", "mb-6");
        builder.AddAttribute(28, "ChildContent", (RenderFragment)RenderTabs);
        builder.CloseComponent();
    }

    /// <summary>
    /// Four cards use xs 12, sm 6 and md 3. That gives one card per row on the smallest screens,
    /// two per row from the sm breakpoint and four from md. Subtexts depend on the provider codes:
    /// for example, provider "SMTP" with SmtpHost smtp.example.org and SmtpPort 587 shows
    /// smtp.example.org:587.
    /// </summary>
    private void RenderKpiCards(RenderTreeBuilder builder)
    {
        builder.AddContent(0, GridItem(12, 6, KpiContent("WhatsApp Route", _gateways.WhatsAppProvider,
            _gateways.WhatsAppProvider == "BAILEYS" ? "Baileys Self-Hosted Bot" : "API Provider",
            Icons.Custom.Brands.WhatsApp, Color.Success, "#F0FDF4"), md: 3));

        builder.AddContent(1, GridItem(12, 6, KpiContent("Email Gateway", _gateways.EmailProvider,
            _gateways.EmailProvider == "SMTP" ? $"{_gateways.SmtpHost}:{_gateways.SmtpPort}" : "API Provider",
            Icons.Material.Filled.Email, Color.Primary, "#EFF6FF"), md: 3));

        builder.AddContent(2, GridItem(12, 6, KpiContent("SMS Gateway", _gateways.SmsProvider,
            _gateways.SmsProvider == "MSG91" ? "Sender: " + _gateways.Msg91SenderId : "Configured",
            Icons.Material.Filled.Sms, Color.Warning, "#FFFBEB"), md: 3));

        // The number shown is the size of the loaded list as returned by the service; no filtering
        // happens here.
        builder.AddContent(3, GridItem(12, 6, KpiContent("Dispatch Engine",
            _gateways.AutoBackgroundDispatch ? "Auto Silent" : "Manual Prompt",
            $"{_templates.Count} Active Templates",
            Icons.Material.Filled.Bolt, Color.Info, "#F0F9FF"), md: 3));
    }

    private void RenderTabs(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTabPanel>(0);
        builder.AddComponentParameter(1, "Text", "Gateway Integrations");
        builder.AddComponentParameter(2, "Icon", Icons.Material.Filled.SettingsInputAntenna);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderGatewayTab);
        builder.CloseComponent();

        builder.OpenComponent<MudTabPanel>(4);
        builder.AddComponentParameter(5, "Text", "Message Templates");
        builder.AddComponentParameter(6, "Icon", Icons.Material.Filled.FormatListBulleted);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)RenderTemplatesTab);
        builder.CloseComponent();

        builder.OpenComponent<MudTabPanel>(8);
        builder.AddComponentParameter(9, "Text", "Test Dispatch Center");
        builder.AddComponentParameter(10, "Icon", Icons.Material.Filled.Sensors);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)RenderTestTab);
        builder.CloseComponent();
    }

    /// <summary>
    /// Stacks the four gateway cards and one save button. CardContent receives a null style for the
    /// dispatch-mode card, so that card keeps MudCard's default colors.
    /// </summary>
    private void RenderGatewayTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pa-4 d-flex flex-column gap-6");

        builder.AddContent(2, CardContent("border-color: #BBF7D0; background-color: #F0FDF4;", RenderWhatsAppCard));
        builder.AddContent(3, CardContent("border-color: #BFDBFE; background-color: #EFF6FF;", RenderEmailCard));
        builder.AddContent(4, CardContent("border-color: #FED7AA; background-color: #FFFBEB;", RenderSmsCard));
        builder.AddContent(5, CardContent(null, RenderDispatchModeCard));

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "d-flex justify-end mt-2");
        // One save button covers every gateway card. SaveGatewaySettingsAsync sends all fields,
        // including those of provider branches that are not currently shown.
        builder.AddContent(8, ActionButton("Save All Gateway Configurations", Variant.Filled, Color.Primary,
            EventCallback.Factory.Create<MouseEventArgs>(this, SaveGatewaySettingsAsync), Icons.Material.Filled.Save,
            Size.Large, "rounded-lg font-weight-bold py-3 px-6"));
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderWhatsAppCard(RenderTreeBuilder builder)
    {
        builder.AddContent(0, CardHeading(Icons.Custom.Brands.WhatsApp, Color.Success, "#14532D", "WhatsApp Business & Automation Gateway"));
        builder.AddContent(1, CaptionContent("Send compliance advisories, payment links, and due date reminders directly to clients on WhatsApp."));
        builder.AddContent(2, FieldGrid(RenderWhatsAppFields));
    }

    /// <summary>
    /// After the select's setter runs, the component re-renders and the branches below pick the
    /// provider-specific inputs by exact string comparison. A code outside the three tested ones,
    /// such as "DESKTOP_INTENT", gets only the select and the checkbox.
    /// </summary>
    private void RenderWhatsAppFields(RenderTreeBuilder builder)
    {
        builder.AddContent(0, GridItem(12, 6, SelectField("Active WhatsApp Driver / Provider", _gateways.WhatsAppProvider, v => _gateways.WhatsAppProvider = v,
            ("BAILEYS", "🟢 Baileys Multi-Device Bot API (Self-Hosted / Free)"),
            ("MSG91", "🔵 MSG91 WhatsApp Outbound Cloud API"),
            ("META_DIRECT", "🟣 Meta Direct Cloud API (Facebook Graph)"),
            ("DESKTOP_INTENT", "🟠 WhatsApp Desktop / Web App Intent (Zero Setup)"))));

        builder.AddContent(1, GridItem(12, 6, CheckBoxField("Allow 1-Click WhatsApp Desktop App Fallback (wa.me)", Color.Success,
            _gateways.EnableDesktopFallback, v => _gateways.EnableDesktopFallback = v), "d-flex align-center"));

        // The three branches use disjoint sequence numbers (2 to 6, 7 to 9, 10 to 12). The differ
        // therefore treats each branch's fields as distinct frames, rather than reusing one
        // provider's input component for another provider's value.
        if (_gateways.WhatsAppProvider == "BAILEYS")
        {
            builder.AddContent(2, GridItem(12, null, b =>
            {
                b.OpenComponent<MudAlert>(0);
                b.AddComponentParameter(1, "Severity", Severity.Info);
                b.AddComponentParameter(2, "Dense", true);
                b.AddComponentParameter(3, "Class", "rounded-lg");
                // AddMarkupContent inserts the string as raw HTML, which is what makes the strong
                // tag render as bold text here. The string is a fixed literal.
                b.AddAttribute(4, "ChildContent", (RenderFragment)(c => c.AddMarkupContent(0,
                    "<strong>Baileys Gateway:</strong> Connects to your self-hosted WhatsApp Web API bridge on Node.js/VPS. No Meta per-conversation fees required!")));
                b.CloseComponent();
            }));
            builder.AddContent(3, GridItem(12, 6, TextField("Baileys HTTP API Endpoint URL", _gateways.BaileysApiUrl, v => _gateways.BaileysApiUrl = v,
                placeholder: "https://whatsapp.gateway.example/api/send")));
            builder.AddContent(4, GridItem(12, 3, TextField("Session ID / Instance Name", _gateways.BaileysSessionName, v => _gateways.BaileysSessionName = v,
                placeholder: "garrora-bot")));
            builder.AddContent(5, GridItem(12, 3, TextField("API Auth Token (Optional)", _gateways.BaileysApiKey, v => _gateways.BaileysApiKey = v,
                inputType: InputType.Password)));
            // The button opens the pairing dialog using whatever endpoint URL is in the field
            // above right now.
            builder.AddContent(6, GridItem(12, null, ActionButton("Scan WhatsApp QR Code & Pair Device", Variant.Filled, Color.Success,
                EventCallback.Factory.Create<MouseEventArgs>(this, OpenBaileysQrModal), Icons.Custom.Brands.WhatsApp, Size.Small), "d-flex justify-end pt-1"));
        }
        else if (_gateways.WhatsAppProvider == "MSG91")
        {
            builder.AddContent(7, GridItem(12, 4, TextField("MSG91 Auth Key", _gateways.Msg91WhatsAppAuthKey, v => _gateways.Msg91WhatsAppAuthKey = v,
                inputType: InputType.Password)));
            builder.AddContent(8, GridItem(12, 4, TextField("Integrated Virtual Number", _gateways.Msg91IntegratedNumber, v => _gateways.Msg91IntegratedNumber = v,
                placeholder: "919876543210")));
            builder.AddContent(9, GridItem(12, 4, TextField("Approved Template Name", _gateways.Msg91WhatsAppTemplateId, v => _gateways.Msg91WhatsAppTemplateId = v,
                placeholder: "compliance_alert")));
        }
        else if (_gateways.WhatsAppProvider == "META_DIRECT")
        {
            builder.AddContent(10, GridItem(12, 5, TextField("System User Access Token", _gateways.MetaAccessToken, v => _gateways.MetaAccessToken = v,
                inputType: InputType.Password)));
            builder.AddContent(11, GridItem(12, 4, TextField("Phone Number ID", _gateways.MetaPhoneNumberId, v => _gateways.MetaPhoneNumberId = v)));
            builder.AddContent(12, GridItem(12, 3, TextField("WABA Account ID", _gateways.MetaWabaId, v => _gateways.MetaWabaId = v)));
        }
    }

    private void RenderEmailCard(RenderTreeBuilder builder)
    {
        builder.AddContent(0, CardHeading(Icons.Material.Filled.Email, Color.Primary, "#1E3A8A", "Email Gateway Configuration (Custom SMTP & SendGrid)"));
        builder.AddContent(1, CaptionContent("Dispatch itemized tax summaries, filing acknowledgments, and invoices to corporate clients."));
        builder.AddContent(2, FieldGrid(RenderEmailFields));
    }

    /// <summary>
    /// The provider select and the two sender fields always show. Code "SMTP" adds host, port, SSL,
    /// username and password fields, "SENDGRID" adds only a key field, and "MOCK" adds nothing.
    /// </summary>
    private void RenderEmailFields(RenderTreeBuilder builder)
    {
        builder.AddContent(0, GridItem(12, 4, SelectField("Email Delivery Engine", _gateways.EmailProvider, v => _gateways.EmailProvider = v,
            ("SMTP", "Standard Custom SMTP Server"),
            ("SENDGRID", "SendGrid Web API"),
            ("MOCK", "Local Development Mock (Log Output)"))));

        builder.AddContent(1, GridItem(12, 4, TextField("Sender Display Name", _gateways.FromDisplayName, v => _gateways.FromDisplayName = v,
            placeholder: "Example & Associates CA")));

        builder.AddContent(2, GridItem(12, 4, TextField("From Email Address", _gateways.FromEmail, v => _gateways.FromEmail = v,
            placeholder: "notifications@firm.example")));

        if (_gateways.EmailProvider == "SMTP")
        {
            builder.AddContent(3, GridItem(12, 5, TextField("SMTP Host Server", _gateways.SmtpHost, v => _gateways.SmtpHost = v,
                placeholder: "smtp.office365.com / smtp.gmail.com")));
            // The port uses MudNumericField<int> directly because the TextField helper only binds
            // strings. The int callback writes SmtpPort and triggers a re-render through this
            // receiver.
            builder.AddContent(4, GridItem(12, 2, b =>
            {
                b.OpenComponent<MudNumericField<int>>(0);
                b.AddComponentParameter(1, "Label", "Port");
                b.AddComponentParameter(2, "Variant", Variant.Outlined);
                b.AddComponentParameter(3, "Margin", Margin.Dense);
                b.AddComponentParameter(4, "Value", _gateways.SmtpPort);
                b.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<int>(this, (int v) => _gateways.SmtpPort = v));
                b.CloseComponent();
            }));
            builder.AddContent(5, GridItem(12, 2, CheckBoxField("Enable SSL/TLS", Color.Primary,
                _gateways.SmtpEnableSsl, v => _gateways.SmtpEnableSsl = v), "d-flex align-center"));
            builder.AddContent(6, GridItem(12, 3, TextField("SMTP Auth Username", _gateways.SmtpUsername, v => _gateways.SmtpUsername = v)));
            builder.AddContent(7, GridItem(12, 4, TextField("SMTP Password / App Password", _gateways.SmtpPassword, v => _gateways.SmtpPassword = v,
                inputType: InputType.Password)));
        }
        else if (_gateways.EmailProvider == "SENDGRID")
        {
            builder.AddContent(8, GridItem(12, 8, TextField("SendGrid API Key (SG.xxxx)", _gateways.SendGridApiKey, v => _gateways.SendGridApiKey = v,
                inputType: InputType.Password)));
        }
    }

    private void RenderSmsCard(RenderTreeBuilder builder)
    {
        builder.AddContent(0, CardHeading(Icons.Material.Filled.Sms, Color.Warning, "#7C2D12", "SMS Gateway Configuration"));
        builder.AddContent(1, FieldGrid(RenderSmsFields));
    }

    /// <summary>
    /// Only two of the four SMS routes get extra fields. "CUSTOM_HTTP" and "MOCK" show just the
    /// route select.
    /// </summary>
    private void RenderSmsFields(RenderTreeBuilder builder)
    {
        builder.AddContent(0, GridItem(12, 4, SelectField("SMS Route", _gateways.SmsProvider, v => _gateways.SmsProvider = v,
            ("MSG91", "MSG91 Flow (DLT Verified India)"),
            ("TWILIO", "Twilio Global SMS"),
            ("CUSTOM_HTTP", "Custom HTTP Webhook / GET Endpoint"),
            ("MOCK", "Development Mock"))));

        if (_gateways.SmsProvider == "MSG91")
        {
            builder.AddContent(1, GridItem(12, 3, TextField("MSG91 AuthKey", _gateways.Msg91SmsAuthKey, v => _gateways.Msg91SmsAuthKey = v,
                inputType: InputType.Password)));
            // The maxLength of 6 is passed to the text field as its MaxLength, so typing stops at
            // six characters, matching the label.
            builder.AddContent(2, GridItem(12, 2, TextField("Sender ID (6-char)", _gateways.Msg91SenderId, v => _gateways.Msg91SenderId = v,
                placeholder: "GARRORA", maxLength: 6)));
            builder.AddContent(3, GridItem(12, 3, TextField("DLT Flow Template ID", _gateways.Msg91FlowId, v => _gateways.Msg91FlowId = v)));
        }
        else if (_gateways.SmsProvider == "TWILIO")
        {
            builder.AddContent(4, GridItem(12, 4, TextField("Account SID", _gateways.TwilioAccountSid, v => _gateways.TwilioAccountSid = v)));
            builder.AddContent(5, GridItem(12, 4, TextField("Auth Token", _gateways.TwilioAuthToken, v => _gateways.TwilioAuthToken = v,
                inputType: InputType.Password)));
        }
    }

    /// <summary>
    /// Binds one bool to two radios: true selects the automatic option and false selects the
    /// confirmation option. The change also updates the Dispatch Engine KPI text on the next
    /// render, since that card reads the same property.
    /// </summary>
    private void RenderDispatchModeCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.subtitle1);
        builder.AddComponentParameter(2, "Class", "font-weight-bold mb-2");
        builder.AddAttribute(3, "ChildContent", TextContent("Automated Background Dispatch vs Confirmation Modal"));
        builder.CloseComponent();

        builder.OpenComponent<MudRadioGroup<bool>>(4);
        builder.AddComponentParameter(5, "Value", _gateways.AutoBackgroundDispatch);
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool v) => _gateways.AutoBackgroundDispatch = v));
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(radios =>
        {
            radios.OpenComponent<MudRadio<bool>>(0);
            radios.AddComponentParameter(1, "Value", true);
            radios.AddComponentParameter(2, "Color", Color.Success);
            radios.AddAttribute(3, "ChildContent", (RenderFragment)(c => c.AddMarkupContent(0,
                "<span class=\"font-weight-bold\">Automatic Background Dispatch</span>" +
                "<small class=\"d-block text-secondary\">Fires notification immediately in background upon statutory milestones, due dates, and job assignments.</small>")));
            radios.CloseComponent();

            radios.OpenComponent<MudRadio<bool>>(4);
            radios.AddComponentParameter(5, "Value", false);
            radios.AddComponentParameter(6, "Color", Color.Primary);
            radios.AddComponentParameter(7, "Class", "mt-2");
            radios.AddAttribute(8, "ChildContent", (RenderFragment)(c => c.AddMarkupContent(0,
                "<span class=\"font-weight-bold\">Require Review &amp; Manual Send Confirmation Modal</span>" +
                "<small class=\"d-block text-secondary\">Prompts staff with a popup preview modal allowing channel toggles before messages leave the platform.</small>")));
            radios.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders a heading, the template table, and, only while a template is selected, the editor
    /// panel below the table.
    /// </summary>
    private void RenderTemplatesTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pa-4");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex justify-space-between align-center mb-4");
        builder.OpenElement(4, "div");
        builder.OpenComponent<MudText>(5);
        builder.AddComponentParameter(6, "Typo", Typo.h6);
        builder.AddComponentParameter(7, "Class", "font-weight-bold");
        builder.AddAttribute(8, "ChildContent", TextContent("Dynamic Notification Templates"));
        builder.CloseComponent();
        builder.OpenComponent<MudText>(9);
        builder.AddComponentParameter(10, "Typo", Typo.caption);
        builder.AddComponentParameter(11, "Color", Color.Secondary);
        // The token list is fixed display text. Nothing on this page checks that the templates use
        // these tokens.
        builder.AddAttribute(12, "ChildContent", TextContent("Supports token placeholders: {{ClientName}}, {{ComplianceName}}, {{DueDate}}, {{Period}}, {{Amount}}"));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<MudTable<NotificationTemplate>>(13);
        // Items receives the _templates list itself. The table hands each element to TemplateRow,
        // so a reload replaces the rows.
        builder.AddComponentParameter(14, "Items", _templates);
        builder.AddComponentParameter(15, "Hover", true);
        builder.AddComponentParameter(16, "Dense", true);
        builder.AddComponentParameter(17, "Elevation", 0);
        builder.AddAttribute(18, "HeaderContent", (RenderFragment)RenderTemplateHeader);
        // The cast selects RenderFragment<NotificationTemplate>, so the table builds each row's
        // fragment from that row's template.
        builder.AddAttribute(19, "RowTemplate", (RenderFragment<NotificationTemplate>)TemplateRow);
        builder.CloseComponent();

        // The editor stays open until Close, Cancel or a successful save sets the selection back
        // to null.
        if (_selectedTemplate != null)
        {
            builder.OpenComponent<MudPaper>(20);
            builder.AddComponentParameter(21, "Elevation", 2);
            builder.AddComponentParameter(22, "Class", "pa-6 rounded-lg border mt-4");
            builder.AddComponentParameter(23, "Style", "border-color: #2563EB;");
            builder.AddAttribute(24, "ChildContent", (RenderFragment)RenderTemplateEditor);
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private void RenderTemplateHeader(RenderTreeBuilder builder)
    {
        builder.AddContent(0, HeaderCell("Code"));
        builder.AddContent(1, HeaderCell("Category"));
        builder.AddContent(2, HeaderCell("Subject / Title Template"));
        builder.AddContent(3, HeaderCell("Body Content Template"));
        builder.AddContent(4, HeaderCell("Action", "text-align: right;"));
    }

    /// <summary>
    /// The returned fragment closes over the row's template, so each row's Edit button selects that
    /// exact object. The body cell is clamped to two visible lines at 420px by WebKit line-clamp
    /// CSS, while the full text stays in the DOM.
    /// </summary>
    private RenderFragment TemplateRow(NotificationTemplate template) => builder =>
    {
        builder.AddContent(0, Cell("Code", b =>
        {
            b.OpenComponent<MudChip<string>>(0);
            b.AddComponentParameter(1, "Size", Size.Small);
            b.AddComponentParameter(2, "Color", Color.Primary);
            b.AddComponentParameter(3, "Variant", Variant.Outlined);
            b.AddComponentParameter(4, "Class", "font-weight-bold");
            b.AddAttribute(5, "ChildContent", (RenderFragment)(c => c.AddContent(0, template.TemplateCode)));
            b.CloseComponent();
        }));

        builder.AddContent(1, Cell("Category", b =>
        {
            b.OpenComponent<MudChip<string>>(0);
            b.AddComponentParameter(1, "Size", Size.Small);
            b.AddComponentParameter(2, "Variant", Variant.Filled);
            b.AddComponentParameter(3, "Color", Color.Default);
            b.AddAttribute(4, "ChildContent", (RenderFragment)(c => c.AddContent(0, template.Category)));
            b.CloseComponent();
        }));

        builder.AddContent(2, Cell("Subject", b =>
        {
            b.OpenElement(0, "span");
            b.AddAttribute(1, "class", "font-weight-bold");
            b.AddContent(2, template.TitleTemplate);
            b.CloseElement();
        }));

        builder.AddContent(3, Cell("Body", b =>
        {
            b.OpenComponent<MudText>(0);
            b.AddComponentParameter(1, "Typo", Typo.caption);
            b.AddComponentParameter(2, "Style", "max-width: 420px; display: -webkit-box; -webkit-line-clamp: 2; -webkit-box-orient: vertical; overflow: hidden;");
            b.AddAttribute(3, "ChildContent", (RenderFragment)(c => c.AddContent(0, template.BodyTemplate)));
            b.CloseComponent();
        }));

        // Edit only sets the selection. The re-render that follows the callback makes
        // RenderTemplatesTab show the editor below the table.
        builder.AddContent(4, Cell("Action", ActionButton("Edit", Variant.Text, Color.Primary,
            EventCallback.Factory.Create<MouseEventArgs>(this, () => EditTemplate(template)), Icons.Material.Filled.Edit, Size.Small),
            "text-align: right;"));
    };

    /// <summary>
    /// Only invoked while _selectedTemplate is non-null, because RenderTemplatesTab guards it,
    /// hence the null-forgiving operators below. Title and body inputs write straight into the
    /// selected object, the same one shown in the table.
    /// </summary>
    private void RenderTemplateEditor(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex justify-space-between align-center mb-4");
        builder.OpenComponent<MudText>(2);
        builder.AddComponentParameter(3, "Typo", Typo.h6);
        builder.AddComponentParameter(4, "Class", "font-weight-bold");
        builder.AddComponentParameter(5, "Color", Color.Primary);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(c =>
        {
            c.AddContent(0, "Edit Template: ");
            c.AddContent(1, _selectedTemplate?.TemplateCode);
        }));
        builder.CloseComponent();
        builder.OpenComponent<MudIconButton>(7);
        builder.AddComponentParameter(8, "Icon", Icons.Material.Filled.Close);
        builder.AddComponentParameter(9, "Size", Size.Small);
        // Close and Cancel both only clear the selection without a service call. Text typed so far
        // stays on the object in _templates until the next reload replaces the list.
        builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _selectedTemplate = null; }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<MudGrid>(11);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(grid =>
        {
            grid.AddContent(0, GridItem(12, null, TextField("Title / Subject Template", _selectedTemplate!.TitleTemplate,
                v => _selectedTemplate!.TitleTemplate = v)));
            // Passing lines: 4 makes the body field a multi-line text area; TextField only passes
            // Lines to the component when the value is above one.
            grid.AddContent(1, GridItem(12, null, TextField("Message Body Template", _selectedTemplate!.BodyTemplate,
                v => _selectedTemplate!.BodyTemplate = v, lines: 4)));
            grid.AddContent(2, GridItem(12, null, b =>
            {
                b.AddContent(0, ActionButton("Cancel", Variant.Outlined, Color.Secondary,
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => { _selectedTemplate = null; })));
                b.AddContent(1, ActionButton("Save Changes", Variant.Filled, Color.Primary,
                    EventCallback.Factory.Create<MouseEventArgs>(this, SaveTemplateAsync), Icons.Material.Filled.Save));
            }, "d-flex justify-end gap-2"));
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Test inputs bind to the _test fields, not to _gateways, so they are never saved. All three
    /// buttons read the shared _isTesting flag for Disabled.
    /// </summary>
    private void RenderTestTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pa-4 d-flex flex-column gap-4");
        builder.AddAttribute(2, "style", "max-width: 720px;");

        builder.OpenComponent<MudText>(3);
        builder.AddComponentParameter(4, "Typo", Typo.subtitle1);
        builder.AddComponentParameter(5, "Class", "font-weight-bold");
        builder.AddAttribute(6, "ChildContent", TextContent("Live Gateway Verification Tool"));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(7);
        builder.AddComponentParameter(8, "Typo", Typo.caption);
        builder.AddComponentParameter(9, "Color", Color.Secondary);
        builder.AddAttribute(10, "ChildContent", TextContent("Verify end-to-end connectivity with your Baileys WhatsApp bot, SMTP server, and SMS gateway."));
        builder.CloseComponent();

        builder.AddContent(11, TextField("Test Recipient Mobile (with Country Code)", _testPhone, v => _testPhone = v, placeholder: "+91 98000 00000"));
        builder.AddContent(12, TextField("Test Recipient Email", _testEmail, v => _testEmail = v, placeholder: "partner@firm.example"));
        builder.AddContent(13, TextField("Test Message Payload", _testMessage, v => _testMessage = v, lines: 2));

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "d-flex gap-3");
        builder.AddContent(16, ActionButton("Test WhatsApp", Variant.Filled, Color.Success,
            EventCallback.Factory.Create<MouseEventArgs>(this, TestWhatsAppAsync), Icons.Custom.Brands.WhatsApp, disabled: _isTesting));
        builder.AddContent(17, ActionButton("Test Email", Variant.Filled, Color.Primary,
            EventCallback.Factory.Create<MouseEventArgs>(this, TestEmailAsync), Icons.Material.Filled.Email, disabled: _isTesting));
        builder.AddContent(18, ActionButton("Test SMS", Variant.Filled, Color.Warning,
            EventCallback.Factory.Create<MouseEventArgs>(this, TestSmsAsync), Icons.Material.Filled.Sms, disabled: _isTesting));
        builder.CloseElement();

        // IsNullOrEmpty keeps the alert hidden before the first test and while a test runs,
        // because each test first sets _testResult to null.
        if (!string.IsNullOrEmpty(_testResult))
        {
            builder.OpenComponent<MudAlert>(19);
            builder.AddComponentParameter(20, "Severity", _testSeverity);
            builder.AddComponentParameter(21, "Class", "rounded-lg mt-2");
            builder.AddAttribute(22, "ChildContent", TextContent(_testResult));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Wraps a string as a fragment for ChildContent parameters. AddContent renders it as text, so
    /// markup characters in it are encoded rather than parsed as HTML.
    /// </summary>
    private static RenderFragment TextContent(string text) => builder => builder.AddContent(0, text);

    private static RenderFragment CaptionContent(string text) => builder =>
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.caption);
        builder.AddComponentParameter(2, "Color", Color.Secondary);
        builder.AddComponentParameter(3, "Class", "d-block mb-4");
        builder.AddAttribute(4, "ChildContent", TextContent(text));
        builder.CloseComponent();
    };

    /// <summary>
    /// Style is added only when given, so MudCard keeps its default style otherwise. The fixed
    /// sequence numbers stay the same whether or not that frame is present.
    /// </summary>
    private static RenderFragment CardContent(string? style, RenderFragment content) => builder =>
    {
        builder.OpenComponent<MudCard>(0);
        builder.AddComponentParameter(1, "Outlined", true);
        builder.AddComponentParameter(2, "Class", "pa-4 rounded-xl border");
        if (style != null) builder.AddComponentParameter(3, "Style", style);
        builder.AddAttribute(4, "ChildContent", content);
        builder.CloseComponent();
    };

    private static RenderFragment CardHeading(string icon, Color iconColor, string textColor, string title) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-center gap-2 mb-2");
        builder.OpenComponent<MudIcon>(2);
        builder.AddComponentParameter(3, "Icon", icon);
        builder.AddComponentParameter(4, "Color", iconColor);
        builder.AddComponentParameter(5, "Size", Size.Medium);
        builder.CloseComponent();
        builder.OpenComponent<MudText>(6);
        builder.AddComponentParameter(7, "Typo", Typo.subtitle1);
        builder.AddComponentParameter(8, "Class", "font-weight-bold");
        builder.AddComponentParameter(9, "Style", $"color: {textColor};");
        builder.AddAttribute(10, "ChildContent", TextContent(title));
        builder.CloseComponent();
        builder.CloseElement();
    };

    private static RenderFragment FieldGrid(RenderFragment content) => builder =>
    {
        builder.OpenComponent<MudGrid>(0);
        builder.AddComponentParameter(1, "Spacing", 2);
        builder.AddAttribute(2, "ChildContent", content);
        builder.CloseComponent();
    };

    /// <summary>
    /// sm and md are nullable so callers can skip those breakpoints. GridItem(12, null, ...) gives
    /// a full-width item at every size, while (12, 6, md: 3) yields the KPI layout. Class is added
    /// only when cssClass is non-null.
    /// </summary>
    private static RenderFragment GridItem(int xs, int? sm, RenderFragment content, string? cssClass = null, int? md = null) => builder =>
    {
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", xs);
        if (sm.HasValue) builder.AddComponentParameter(2, "sm", sm.Value);
        if (md.HasValue) builder.AddComponentParameter(3, "md", md.Value);
        if (cssClass != null) builder.AddComponentParameter(4, "Class", cssClass);
        builder.AddAttribute(5, "ChildContent", content);
        builder.CloseComponent();
    };

    private static RenderFragment KpiContent(string title, string value, string subtext, string icon, Color iconColor, string iconBackground) => builder =>
    {
        builder.OpenComponent<KpiCard>(0);
        builder.AddComponentParameter(1, "Title", title);
        builder.AddComponentParameter(2, "Value", value);
        builder.AddComponentParameter(3, "Subtext", subtext);
        builder.AddComponentParameter(4, "Icon", icon);
        builder.AddComponentParameter(5, "IconColor", iconColor);
        builder.AddComponentParameter(6, "IconBackgroundColor", iconBackground);
        builder.CloseComponent();
    };

    /// <summary>
    /// Disabled is always passed, defaulting to false, so a button that was disabled becomes
    /// clickable again on the render after _isTesting flips back.
    /// </summary>
    private static RenderFragment ActionButton(string text, Variant variant, Color color, EventCallback<MouseEventArgs> onClick,
        string? startIcon = null, Size? size = null, string? cssClass = null, bool disabled = false) => builder =>
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", variant);
        builder.AddComponentParameter(2, "Color", color);
        if (startIcon != null) builder.AddComponentParameter(3, "StartIcon", startIcon);
        if (size.HasValue) builder.AddComponentParameter(4, "Size", size.Value);
        builder.AddComponentParameter(5, "OnClick", onClick);
        if (cssClass != null) builder.AddComponentParameter(6, "Class", cssClass);
        builder.AddComponentParameter(7, "Disabled", disabled);
        builder.AddAttribute(8, "ChildContent", TextContent(text));
        builder.CloseComponent();
    };

    /// <summary>
    /// An instance method rather than static, because EventCallback.Factory.Create takes this as
    /// the receiver, and that makes the page re-render after the setter runs. Placeholder,
    /// InputType, Lines and MaxLength are added only when they differ from the defaults.
    /// </summary>
    private RenderFragment TextField(string label, string? value, Action<string> setter,
        string? placeholder = null, InputType inputType = InputType.Text, int lines = 1, int? maxLength = null) => builder =>
    {
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddComponentParameter(1, "Label", label);
        if (placeholder != null) builder.AddComponentParameter(2, "Placeholder", placeholder);
        builder.AddComponentParameter(3, "Variant", Variant.Outlined);
        builder.AddComponentParameter(4, "Margin", Margin.Dense);
        if (inputType != InputType.Text) builder.AddComponentParameter(5, "InputType", inputType);
        if (lines > 1) builder.AddComponentParameter(6, "Lines", lines);
        if (maxLength.HasValue) builder.AddComponentParameter(7, "MaxLength", maxLength.Value);
        builder.AddComponentParameter(8, "Value", value);
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, setter));
        builder.CloseComponent();
    };

    /// <summary>
    /// Each option becomes a MudSelectItem whose Value is the code and whose text is the label.
    /// Every item in the loop reuses sequence 0, which Blazor accepts for frames emitted by a loop.
    /// Picking an item calls the setter with the code, not the label.
    /// </summary>
    private RenderFragment SelectField(string label, string? value, Action<string> setter, params (string Value, string Text)[] options) => builder =>
    {
        builder.OpenComponent<MudSelect<string>>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        builder.AddComponentParameter(3, "Margin", Margin.Dense);
        builder.AddComponentParameter(4, "Value", value);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, setter));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(items =>
        {
            foreach (var option in options)
            {
                items.OpenComponent<MudSelectItem<string>>(0);
                items.AddComponentParameter(1, "Value", option.Value);
                items.AddAttribute(2, "ChildContent", TextContent(option.Text));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Also an instance method, so the bool setter is tied to this component and its change causes
    /// a re-render.
    /// </summary>
    private RenderFragment CheckBoxField(string label, Color color, bool value, Action<bool> setter) => builder =>
    {
        builder.OpenComponent<MudCheckBox<bool>>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "Color", color);
        builder.AddComponentParameter(3, "Dense", true);
        builder.AddComponentParameter(4, "Value", value);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<bool>(this, setter));
        builder.CloseComponent();
    };

    /// <summary>
    /// The optional style, such as right alignment for the Action column, is added only when given.
    /// </summary>
    private static RenderFragment HeaderCell(string text, string? style = null) => builder =>
    {
        builder.OpenComponent<MudTh>(0);
        if (style != null) builder.AddComponentParameter(1, "Style", style);
        builder.AddAttribute(2, "ChildContent", TextContent(text));
        builder.CloseComponent();
    };

    /// <summary>
    /// DataLabel gives the column name that MudTable displays beside the cell when rows are stacked
    /// on narrow screens.
    /// </summary>
    private static RenderFragment Cell(string dataLabel, RenderFragment content, string? style = null) => builder =>
    {
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "DataLabel", dataLabel);
        if (style != null) builder.AddComponentParameter(2, "Style", style);
        builder.AddAttribute(3, "ChildContent", content);
        builder.CloseComponent();
    };

    /// <summary>
    /// Nested here so the page can select interactive server rendering through a
    /// RenderModeAttribute. Mode returns the framework's RenderMode.InteractiveServer instance.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
