/*
 * Shows a MudBlazor dialog that pairs a Baileys-backed WhatsApp gateway by QR code, then lets the
 * user unlink the session or send a test message. The UI is built by hand in BuildRenderTree from
 * fragments, and it switches between a pairing view and a connected view based on _isConnected.
 * OnInitializedAsync runs one status/QR check and then starts a timer that repeats the check every
 * 3 seconds while the dialog is not connected. Every HTTP call goes to a base URL derived from
 * ServerUrl by GetCleanBaseUrl. The timer must be disposed, either by Close or by Dispose, to stop
 * polling.
 */
namespace GARRORA.Components.Common;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using System;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Linq;
/// <summary>
/// Implements IDisposable so the renderer disposes the polling timer when the dialog leaves the
/// render tree, even if Close was never clicked.
/// </summary>
public class BaileysQrPairingDialog : ComponentBase, IDisposable
{
    /// <summary>
    /// The icon constants are raw SVG path markup, passed as the Icon parameter of MudIcon and as
    /// the StartIcon of MudButton.
    /// </summary>
    private const string WhatsAppIcon = "<path d=\"M16.75 13.96c.25.13.41.2.46.3.06.11.04.61-.21 1.18-.2.56-1.24 1.1-1.7 1.12-.46.02-.47.36-2.96-.73-2.49-1.09-3.99-3.75-4.11-3.92-.12-.17-.96-1.38-.92-2.61.05-1.22.69-1.8.95-2.04.24-.26.51-.29.68-.26h.47c.15 0 .36-.06.55.45l.69 1.87c.06.13.1.28.01.44l-.27.41-.39.42c-.12.12-.26.25-.12.5.12.26.62 1.09 1.32 1.78.91.88 1.71 1.17 1.95 1.3.24.14.39.12.54-.04l.81-.94c.19-.25.35-.19.58-.11l1.67.88M12 2a10 10 0 0 1 10 10 10 10 0 0 1-10 10c-1.97 0-3.8-.57-5.35-1.55L2 22l1.55-4.65A9.969 9.969 0 0 1 2 12 10 10 0 0 1 12 2m0 2a8 8 0 0 0-8 8c0 1.72.54 3.31 1.46 4.61L4.5 19.5l2.89-.96A7.95 7.95 0 0 0 12 20a8 8 0 0 0 8-8 8 8 0 0 0-8-8z\"/>";
    private const string CheckCircleIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";
    private const string PhoneIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16 1H8C6.34 1 5 2.34 5 4v16c0 1.66 1.34 3 3 3h8c1.66 0 3-1.34 3-3V4c0-1.66-1.34-3-3-3zm-2 20h-4v-1h4v1zm3.25-3H6.75V4h10.5v14z\"/>";
    private const string LinkOffIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M17 7h-4v1.9h4c1.71 0 3.1 1.39 3.1 3.1 0 1.43-.98 2.63-2.31 2.98l1.46 1.46C20.88 15.61 22 13.95 22 12c0-2.76-2.24-5-5-5zm-1 4h-2.19l2 2H16zM2 4.27l3.11 3.11C3.29 8.12 2 9.91 2 12c0 2.76 2.24 5 5 5h4v-1.9H7c-1.71 0-3.1-1.39-3.1-3.1 0-1.59 1.21-2.9 2.76-3.07L8.73 11H8v2h2.73L13 15.27V17h1.73l4.01 4L20 19.74 3.27 3 2 4.27z\"/><path d=\"M0 24V0\" fill=\"none\"/>";
    private const string RefreshIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";

    /// <summary>
    /// Supplied by MudBlazor's dialog service when this component is shown as a dialog. It is
    /// nullable because outside a dialog nothing cascades it, and Close uses it only through a
    /// null-conditional call.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IHttpClientFactory HttpClientFactory { get; set; } = null!;

    /// <summary>
    /// This default is the same fallback that GetCleanBaseUrl uses when the parameter is blank. The
    /// value may also carry a send path, which GetCleanBaseUrl strips.
    /// </summary>
    [Parameter] public string ServerUrl { get; set; } = "https://whatsapp-gateway.example";

    /// <summary>
    /// This flag selects the connected or pairing view in RenderContent. Only CheckStatusAndQrAsync
    /// sets it to true, and only DisconnectSessionAsync sets it back to false. While it is true,
    /// timer ticks skip the HTTP check.
    /// </summary>
    private bool _isConnected;
    private string? _connectedPhone;
    private string? _connectedName;
    /// <summary>
    /// This holds the gateway's qrImage string as received and is used directly as an img src. When
    /// it is null or blank, the pairing view shows a spinner in its place.
    /// </summary>
    private string? _qrImageDataUrl;
    
    /// <summary>
    /// This timer is created in OnInitializedAsync after the first check completes. It keeps firing
    /// while connected, but those ticks do nothing.
    /// </summary>
    private System.Threading.Timer? _pollTimer;
    /// <summary>
    /// This flag is true while a test send is in flight. It disables the dispatch button and
    /// changes its label.
    /// </summary>
    private bool _isSendingTest;
    private string _testPhone = "";
    private string _testMessage = "Hello from GARRORA WhatsApp Gateway!";

    /// <summary>
    /// MudDialog exposes its title, body and action slots as RenderFragment parameters, so each
    /// slot is filled by one of the Render* methods below. They are re-run on every render, which
    /// picks up field changes.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "TitleContent", new RenderFragment(RenderTitle));
        builder.AddComponentParameter(2, "DialogContent", new RenderFragment(RenderContent));
        builder.AddComponentParameter(3, "DialogActions", new RenderFragment(RenderActions));
        builder.CloseComponent();
    }

    /// <summary>
    /// AddContent HTML-encodes the string, so this is for plain text.
    /// </summary>
    private static RenderFragment TextFragment(string text) => b => b.AddContent(0, text);

    /// <summary>
    /// AddMarkupContent inserts the string as raw HTML, which the instructions text in
    /// RenderPairing needs for its entity and strong tags.
    /// </summary>
    private static RenderFragment MarkupFragment(string markup) => b => b.AddMarkupContent(0, markup);

    private void RenderTitle(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "d-flex align-center gap-2");
        b.OpenComponent<MudIcon>(2);
        b.AddComponentParameter(3, "Icon", WhatsAppIcon);
        b.AddComponentParameter(4, "Color", Color.Success);
        b.AddComponentParameter(5, "Size", Size.Medium);
        b.CloseComponent();
        b.OpenElement(6, "div");
        b.OpenComponent<MudText>(7);
        b.AddComponentParameter(8, "Typo", Typo.h6);
        b.AddComponentParameter(9, "Class", "font-weight-bold");
        b.AddComponentParameter(10, "ChildContent", TextFragment("WhatsApp Gateway QR Pairing"));
        b.CloseComponent();
        b.OpenComponent<MudText>(11);
        b.AddComponentParameter(12, "Typo", Typo.caption);
        b.AddComponentParameter(13, "Color", Color.Secondary);
        b.AddComponentParameter(14, "ChildContent", MarkupFragment("Baileys Multi-Device Engine (Desktop & Mobile)"));
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Both branches are wrapped in regions so that RenderConnected and RenderPairing can number
    /// their own frames from 0. Without the regions, their sequence numbers would collide with this
    /// method's own numbers. The distinct region numbers 2 and 3 let the diff treat a view switch
    /// as replacing one subtree with another.
    /// </summary>
    private void RenderContent(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "d-flex flex-column align-center text-center py-2");
        if (_isConnected)
        {
            b.OpenRegion(2);
            RenderConnected(b);
            b.CloseRegion();
        }
        else
        {
            b.OpenRegion(3);
            RenderPairing(b);
            b.CloseRegion();
        }
        b.OpenComponent<MudDivider>(4);
        b.AddComponentParameter(5, "Class", "my-3 w-100");
        b.CloseComponent();
        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "w-100 text-left px-2");
        b.OpenComponent<MudText>(8);
        b.AddComponentParameter(9, "Typo", Typo.caption);
        b.AddComponentParameter(10, "Color", Color.Secondary);
        b.AddComponentParameter(11, "Style", "font-size: 11px;");
        // The endpoint shown here is computed by GetCleanBaseUrl, so it is the same base that the
        // HTTP calls use, not the raw ServerUrl.
        b.AddComponentParameter(12, "ChildContent", (RenderFragment)(t =>
        {
            t.AddMarkupContent(0, "Server Endpoint: ");
            t.OpenElement(1, "code");
            t.AddContent(2, GetCleanBaseUrl());
            t.CloseElement();
        }));
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Sequence numbers inside the optional phone and name blocks stay fixed even when those blocks
    /// are skipped. This keeps the render diff stable when the user details appear or disappear.
    /// </summary>
    private void RenderConnected(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "pa-6 rounded-xl border w-100 mb-3");
        b.AddAttribute(2, "style", "background-color: #F0FDF4; border-color: #BBF7D0;");
        b.OpenComponent<MudIcon>(3);
        b.AddComponentParameter(4, "Icon", CheckCircleIcon);
        b.AddComponentParameter(5, "Color", Color.Success);
        b.AddComponentParameter(6, "Size", Size.Large);
        b.AddComponentParameter(7, "Class", "mb-2");
        b.CloseComponent();
        b.OpenComponent<MudText>(8);
        b.AddComponentParameter(9, "Typo", Typo.h6);
        b.AddComponentParameter(10, "Class", "font-weight-bold");
        b.AddComponentParameter(11, "Style", "color: #14532D;");
        b.AddComponentParameter(12, "ChildContent", TextFragment("WhatsApp Connected!"));
        b.CloseComponent();
        b.OpenComponent<MudText>(13);
        b.AddComponentParameter(14, "Typo", Typo.body2);
        b.AddComponentParameter(15, "Color", Color.Secondary);
        b.AddComponentParameter(16, "Class", "mb-3");
        b.AddComponentParameter(17, "ChildContent", MarkupFragment("Your device is successfully linked to the GARRORA Baileys bot instance."));
        b.CloseComponent();
        // The phone chip appears only when the status response supplied a phone number. A name
        // without a phone is never shown, because the name block is nested inside the phone block.
        if (!string.IsNullOrWhiteSpace(_connectedPhone))
        {
            b.OpenElement(18, "div");
            b.AddAttribute(19, "class", "d-inline-flex align-center gap-2 px-3 py-1.5 rounded-pill bg-white border");
            b.OpenComponent<MudIcon>(20);
            b.AddComponentParameter(21, "Icon", PhoneIcon);
            b.AddComponentParameter(22, "Size", Size.Small);
            b.AddComponentParameter(23, "Color", Color.Success);
            b.CloseComponent();
            b.OpenComponent<MudText>(24);
            b.AddComponentParameter(25, "Typo", Typo.caption);
            b.AddComponentParameter(26, "Class", "font-weight-bold");
            // The "+" is prepended here, so the gateway is expected to return the number without
            // it.
            b.AddComponentParameter(27, "ChildContent", TextFragment("+" + _connectedPhone));
            b.CloseComponent();
            if (!string.IsNullOrWhiteSpace(_connectedName))
            {
                b.OpenComponent<MudText>(28);
                b.AddComponentParameter(29, "Typo", Typo.caption);
                b.AddComponentParameter(30, "Color", Color.Secondary);
                b.AddComponentParameter(31, "ChildContent", TextFragment("(" + _connectedName + ")"));
                b.CloseComponent();
            }
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(32, "div");
        b.AddAttribute(33, "class", "d-flex gap-2 w-100 justify-center mb-4");
        b.OpenComponent<MudButton>(34);
        b.AddComponentParameter(35, "Variant", Variant.Outlined);
        b.AddComponentParameter(36, "Color", Color.Error);
        b.AddComponentParameter(37, "Size", Size.Small);
        // The callback is bound to this component, so the dialog re-renders when
        // DisconnectSessionAsync first yields and again when it completes.
        b.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DisconnectSessionAsync));
        b.AddComponentParameter(39, "StartIcon", LinkOffIcon);
        b.AddComponentParameter(40, "ChildContent", MarkupFragment("Disconnect / Unlink Session"));
        b.CloseComponent();
        b.CloseElement();

        b.OpenComponent<MudCard>(41);
        b.AddComponentParameter(42, "Outlined", true);
        b.AddComponentParameter(43, "Class", "pa-3 rounded-lg w-100 text-left");
        b.AddComponentParameter(44, "Style", "border-color: #E2E8F0;");
        b.AddComponentParameter(45, "ChildContent", new RenderFragment(RenderTestCard));
        b.CloseComponent();
    }

    /// <summary>
    /// This builds the body of the test card: a caption followed by a grid whose cells come from
    /// RenderTestGrid.
    /// </summary>
    private void RenderTestCard(RenderTreeBuilder c)
    {
        c.OpenComponent<MudText>(0);
        c.AddComponentParameter(1, "Typo", Typo.caption);
        c.AddComponentParameter(2, "Class", "font-weight-bold d-block mb-2");
        c.AddComponentParameter(3, "ChildContent", TextFragment("Send Instant Test Message"));
        c.CloseComponent();
        c.OpenComponent<MudGrid>(4);
        c.AddComponentParameter(5, "Spacing", 1);
        c.AddComponentParameter(6, "ChildContent", new RenderFragment(RenderTestGrid));
        c.CloseComponent();
    }

    /// <summary>
    /// On small screens and wider, the number field (sm 5) and message field (sm 7) share one
    /// 12-column row. On extra-small screens, each field takes a full row (xs 12).
    /// </summary>
    private void RenderTestGrid(RenderTreeBuilder g)
    {
        g.OpenComponent<MudItem>(0);
        g.AddComponentParameter(1, "xs", 12);
        g.AddComponentParameter(2, "sm", 5);
        // The setter lambda writes the typed text back into _testPhone, which SendTestMessageAsync
        // reads when the button is clicked.
        g.AddComponentParameter(3, "ChildContent", TextField("Mobile Number", "919800000000", _testPhone, v => _testPhone = v));
        g.CloseComponent();
        g.OpenComponent<MudItem>(4);
        g.AddComponentParameter(5, "xs", 12);
        g.AddComponentParameter(6, "sm", 7);
        g.AddComponentParameter(7, "ChildContent", TextField("Message", "Test alert...", _testMessage, v => _testMessage = v));
        g.CloseComponent();
        g.OpenComponent<MudItem>(8);
        g.AddComponentParameter(9, "xs", 12);
        g.AddComponentParameter(10, "Class", "d-flex justify-end pt-1");
        g.AddComponentParameter(11, "ChildContent", (RenderFragment)(i =>
        {
            i.OpenComponent<MudButton>(0);
            i.AddComponentParameter(1, "Variant", Variant.Filled);
            i.AddComponentParameter(2, "Color", Color.Success);
            i.AddComponentParameter(3, "Size", Size.Small);
            i.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SendTestMessageAsync));
            // This is read on every render, so the button is disabled from the first render after
            // SendTestMessageAsync sets the flag until the render after its finally block clears
            // it.
            i.AddComponentParameter(5, "Disabled", _isSendingTest);
            i.AddComponentParameter(6, "ChildContent", TextFragment(_isSendingTest ? "Sending..." : "Dispatch Test"));
            i.CloseComponent();
        }));
        g.CloseComponent();
    }

    /// <summary>
    /// This is a one-way Value plus a ValueChanged callback, the manual form of two-way binding.
    /// Because the callback is created with this as receiver, each change also re-renders this
    /// component, so the next render passes the updated value back in.
    /// </summary>
    private RenderFragment TextField(string label, string placeholder, string value, Action<string> setValue) => f =>
    {
        f.OpenComponent<MudTextField<string>>(0);
        f.AddComponentParameter(1, "Label", label);
        f.AddComponentParameter(2, "Placeholder", placeholder);
        f.AddComponentParameter(3, "Variant", Variant.Outlined);
        f.AddComponentParameter(4, "Margin", Margin.Dense);
        f.AddComponentParameter(5, "Value", value);
        f.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        f.CloseComponent();
    };

    /// <summary>
    /// This view is shown while not connected. It displays either the QR image or a spinner, plus
    /// instructions and a manual refresh button. It re-renders on each poll tick, because the timer
    /// calls StateHasChanged after every check.
    /// </summary>
    private void RenderPairing(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "pa-4 bg-white rounded-xl border mb-3 d-inline-block shadow-sm");
        b.AddAttribute(2, "style", "border-color: #E2E8F0;");
        // A blank or null QR value falls through to the spinner, so a cleared QR from
        // RefreshQrAsync shows "Generating" until a new image arrives.
        if (!string.IsNullOrWhiteSpace(_qrImageDataUrl))
        {
            b.OpenElement(3, "img");
            b.AddAttribute(4, "src", _qrImageDataUrl);
            b.AddAttribute(5, "alt", "Scan WhatsApp QR Code");
            b.AddAttribute(6, "style", "width: 240px; height: 240px;");
            b.AddAttribute(7, "class", "rounded");
            b.CloseElement();
        }
        else
        {
            b.OpenElement(8, "div");
            b.AddAttribute(9, "style", "width: 240px; height: 240px;");
            b.AddAttribute(10, "class", "d-flex flex-column align-center justify-center");
            b.OpenComponent<MudProgressCircular>(11);
            b.AddComponentParameter(12, "Color", Color.Success);
            b.AddComponentParameter(13, "Indeterminate", true);
            b.AddComponentParameter(14, "Class", "mb-3");
            b.CloseComponent();
            b.OpenComponent<MudText>(15);
            b.AddComponentParameter(16, "Typo", Typo.caption);
            b.AddComponentParameter(17, "Color", Color.Secondary);
            b.AddComponentParameter(18, "ChildContent", TextFragment("Generating WhatsApp QR..."));
            b.CloseComponent();
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenComponent<MudText>(19);
        b.AddComponentParameter(20, "Typo", Typo.body2);
        b.AddComponentParameter(21, "Class", "font-weight-bold text-dark mb-1");
        b.AddComponentParameter(22, "ChildContent", MarkupFragment("Scan with WhatsApp on your phone"));
        b.CloseComponent();
        b.OpenComponent<MudText>(23);
        b.AddComponentParameter(24, "Typo", Typo.caption);
        b.AddComponentParameter(25, "Color", Color.Secondary);
        b.AddComponentParameter(26, "Style", "max-width: 380px;");
        b.AddComponentParameter(27, "Class", "mb-3");
        b.AddComponentParameter(28, "ChildContent", MarkupFragment("Open WhatsApp &rarr; Tap <strong>Linked Devices</strong> &rarr; <strong>Link a Device</strong> &rarr; Point your camera at this QR code."));
        b.CloseComponent();

        b.OpenElement(29, "div");
        b.AddAttribute(30, "class", "d-flex align-center gap-2 justify-center");
        b.OpenComponent<MudButton>(31);
        b.AddComponentParameter(32, "Variant", Variant.Outlined);
        b.AddComponentParameter(33, "Color", Color.Secondary);
        b.AddComponentParameter(34, "Size", Size.Small);
        b.AddComponentParameter(35, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshQrAsync));
        b.AddComponentParameter(36, "StartIcon", RefreshIcon);
        b.AddComponentParameter(37, "ChildContent", MarkupFragment("Refresh QR Code"));
        b.CloseComponent();
        b.CloseElement();
    }

    /// <summary>
    /// Close disposes the timer before closing the dialog.
    /// </summary>
    private void RenderActions(RenderTreeBuilder b)
    {
        b.OpenComponent<MudButton>(0);
        b.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        b.AddComponentParameter(2, "Color", Color.Default);
        b.AddComponentParameter(3, "ChildContent", TextFragment("Close"));
        b.CloseComponent();
    }

    /// <summary>
    /// The first check is awaited before the timer exists, so the initial render after it already
    /// reflects the status or QR. The first timer tick comes 3000 ms later.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await CheckStatusAndQrAsync();
        
        // Polling timer every 3 seconds to fetch fresh QR or check connection
        _pollTimer = new System.Threading.Timer(async _ => 
        {
            // Timer callbacks run on a thread-pool thread. InvokeAsync moves the work onto the
            // component's dispatcher, so the fields change and StateHasChanged runs there rather
            // than from a background thread. Because the callback is async void, any exception
            // thrown here is not observed by the timer.
            await InvokeAsync(async () =>
            {
                // Once connected, ticks skip the check. After a disconnect resets the flag,
                // polling resumes on the same timer.
                if (!_isConnected)
                {
                    await CheckStatusAndQrAsync();
                    StateHasChanged();
                }
            });
        }, null, 3000, 3000);
    }

    /// <summary>
    /// Blank ServerUrl falls back to the default. A configured send URL is reduced to its host
    /// root. For example, "X/api/send" gives "X" and "X/api/whatsapp/send" gives "X", then any
    /// trailing slashes are removed. The suffix checks run before TrimEnd, so "X/api/send/" is left
    /// as "X/api/send".
    /// </summary>
    private string GetCleanBaseUrl()
    {
        string url = string.IsNullOrWhiteSpace(ServerUrl) ? "https://whatsapp-gateway.example" : ServerUrl.Trim();
        if (url.EndsWith("/api/send")) url = url.Substring(0, url.Length - "/api/send".Length);
        if (url.EndsWith("/api/whatsapp/send")) url = url.Substring(0, url.Length - "/api/whatsapp/send".Length);
        return url.TrimEnd('/');
    }

    /// <summary>
    /// The status check runs first and, when connected, returns without fetching a QR. Otherwise
    /// the gateway's QR endpoint is tried, and then a fixed local endpoint on port 3000. Every
    /// failure, including timeouts, non-object JSON and a non-boolean "connected" (GetBoolean
    /// throws), is swallowed by the outer catch, so the UI simply keeps its previous state.
    /// </summary>
    private async Task CheckStatusAndQrAsync()
    {
        try
        {
            string baseUri = GetCleanBaseUrl();
            var client = HttpClientFactory.CreateClient();
            // A fresh client comes from the factory on each call, so setting Timeout here affects
            // only this check. The 3-second limit matches the poll interval.
            client.Timeout = TimeSpan.FromSeconds(3);

            // Check Status
            var statusRes = await client.GetAsync($"{baseUri}/api/status");
            if (statusRes.IsSuccessStatusCode)
            {
                var statusData = await statusRes.Content.ReadFromJsonAsync<JsonElement>();
                // A missing, false or non-success status is not treated as an error. It just moves
                // on to the QR request. This method never sets _isConnected back to false.
                if (statusData.TryGetProperty("connected", out var conn) && conn.GetBoolean())
                {
                    _isConnected = true;
                    // Phone and name are overwritten only when present. A status without a user
                    // object keeps the values from an earlier response.
                    if (statusData.TryGetProperty("user", out var user) && user.ValueKind == JsonValueKind.Object)
                    {
                        if (user.TryGetProperty("phone", out var ph)) _connectedPhone = ph.GetString();
                        if (user.TryGetProperty("name", out var nm)) _connectedName = nm.GetString();
                    }
                    return;
                }
            }

            // Check QR
            var qrRes = await client.GetAsync($"{baseUri}/api/qr");
            if (qrRes.IsSuccessStatusCode)
            {
                var qrData = await qrRes.Content.ReadFromJsonAsync<JsonElement>();
                // The image is accepted only when qrImage is a JSON string. Any other shape leaves
                // _qrImageDataUrl unchanged and moves on to the local fallback.
                if (qrData.TryGetProperty("qrImage", out var img) && img.ValueKind == JsonValueKind.String)
                {
                    _qrImageDataUrl = img.GetString();
                    return;
                }
            }

            // Fallback to local dev device server when no QR was obtained
            if (!baseUri.Contains("3000"))
            {
                // The inner catch stops a failed local request from reaching the outer catch. The
                // effect is the same: the method ends silently.
                try
                {
                    var localRes = await client.GetAsync("http://localhost:3000/api/qr");
                    if (localRes.IsSuccessStatusCode)
                    {
                        var localQr = await localRes.Content.ReadFromJsonAsync<JsonElement>();
                        if (localQr.TryGetProperty("qrImage", out var img) && img.ValueKind == JsonValueKind.String)
                        {
                            _qrImageDataUrl = img.GetString();
                        }
                    }
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Clearing the QR first makes the pairing view show the spinner while the request is in
    /// flight. When called from the button, the event callback renders once at the first await and
    /// again at completion.
    /// </summary>
    private async Task RefreshQrAsync()
    {
        _qrImageDataUrl = null;
        await CheckStatusAndQrAsync();
    }

    /// <summary>
    /// The response status of the logout POST is not checked. The local session fields are cleared
    /// whenever the POST does not throw, and the QR is then re-fetched. Because _isConnected is now
    /// false, the poll timer also resumes checking.
    /// </summary>
    private async Task DisconnectSessionAsync()
    {
        try
        {
            string baseUri = GetCleanBaseUrl();
            var client = HttpClientFactory.CreateClient();
            client.Timeout = TimeSpan.FromSeconds(5);
            await client.PostAsync($"{baseUri}/api/logout", null);
            _isConnected = false;
            _connectedPhone = null;
            _connectedName = null;
            Snackbar.Add("Session logged out. Regenerating QR code...", Severity.Info);
            await RefreshQrAsync();
        }
        catch (Exception ex)
        {
            // Only a thrown exception (for example a timeout after 5 seconds or a connection
            // failure) reaches here. In that case the connected state is left unchanged.
            Snackbar.Add("Could not logout session: " + ex.Message, Severity.Warning);
        }
    }

    /// <summary>
    /// This validates that a number was entered, then posts {number, message} as JSON to the send
    /// endpoint on the cleaned base. It reports success, the gateway's error body, or the exception
    /// text through the snackbar.
    /// </summary>
    private async Task SendTestMessageAsync()
    {
        // A blank number returns before the busy flag is set, so the button is never disabled for
        // this case.
        if (string.IsNullOrWhiteSpace(_testPhone))
        {
            Snackbar.Add("Please enter mobile number.", Severity.Warning);
            return;
        }

        _isSendingTest = true;
        try
        {
            string baseUri = GetCleanBaseUrl();
            var client = HttpClientFactory.CreateClient();
            client.Timeout = TimeSpan.FromSeconds(8);
            var res = await client.PostAsJsonAsync($"{baseUri}/api/send", new { number = _testPhone, message = _testMessage });
            if (res.IsSuccessStatusCode)
            {
                Snackbar.Add($"Test WhatsApp message delivered to {_testPhone}!", Severity.Success);
            }
            else
            {
                // For a non-success response, the raw response body is shown as-is, whatever
                // format the gateway returns.
                var err = await res.Content.ReadAsStringAsync();
                Snackbar.Add("Gateway returned error: " + err, Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add("Dispatch failed: " + ex.Message, Severity.Error);
        }
        finally
        {
            // Being in finally, the flag is reset after success, a gateway error or an exception,
            // which re-enables the button on the next render.
            _isSendingTest = false;
        }
    }

    /// <summary>
    /// Disposing the timer first stops further ticks, but a tick already running may still finish
    /// its check after the dialog closes.
    /// </summary>
    private void Close()
    {
        _pollTimer?.Dispose();
        MudDialog?.Close();
    }

    /// <summary>
    /// This may run after Close has already disposed the timer. Timer.Dispose tolerates being
    /// called more than once.
    /// </summary>
    public void Dispose()
    {
        _pollTimer?.Dispose();
    }
}
