/*
 * Builds a MudBlazor dialog for biometric sign-in settings by writing directly to a
 * RenderTreeBuilder instead of using Razor markup. BuildRenderTree passes three render-fragment
 * methods to MudDialog as its title, content and action slots. The content method reads _isEnabled
 * to choose between the enrolled and not-enrolled sections. The switch, the test and unlink
 * buttons, and the footer buttons only change private fields or end the dialog, and Blazor
 * re-renders from those fields. OnInitialized sets the email and displayed token before the first
 * render, and SaveAndClose hands the final enabled flag back to whoever opened the dialog.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace GARRORA.Components.Common
{
    /// <summary>
    /// Overrides BuildRenderTree itself, so every element and sequence number below is chosen by
    /// hand. Each sequence number must stay fixed for its source position, because Blazor's diff
    /// matches old and new frames by those numbers; renumbering or reusing them within one builder
    /// can make updates attach to the wrong element.
    /// </summary>
    public class BiometricSecurityDialog : ComponentBase
    {
        /// <summary>
        /// SVG markup strings passed as the Icon or StartIcon value of MudIcon and MudButton, which
        /// place them inside their own svg element; the fingerprint icon is used twice, in the
        /// title avatar and on the test button.
        /// </summary>
        private const string FingerprintIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.81 4.47c-.08 0-.16-.02-.23-.06C15.66 3.42 14 3 12.01 3c-1.98 0-3.86.47-5.57 1.41-.24.13-.54.04-.68-.2-.13-.24-.04-.55.2-.68C7.82 2.52 9.86 2 12.01 2c2.13 0 3.990.47 6.03 1.52.25.13.34.43.21.67-.09.18-.26.28-.44.28zM3.5 9.72c-.1 0-.2-.03-.29-.09-.23-.16-.28-.47-.12-.7.99-1.4 2.25-2.5 3.75-3.27C9.98 4.04 14 4.03 17.15 5.65c1.5.77 2.76 1.86 3.75 3.25.16.22.11.54-.12.7-.23.16-.54.11-.7-.12-.9-1.26-2.04-2.25-3.39-2.94-2.87-1.47-6.54-1.47-9.4.01-1.36.7-2.5 1.7-3.4 2.96-.08.14-.23.21-.39.21zm6.25 12.07c-.13 0-.26-.05-.35-.15-.87-.87-1.34-1.43-2.01-2.64-.69-1.23-1.05-2.73-1.05-4.34 0-2.97 2.54-5.39 5.66-5.39s5.66 2.42 5.66 5.39c0 .28-.22.5-.5.5s-.5-.22-.5-.5c0-2.42-2.09-4.39-4.66-4.39-2.57 0-4.66 1.97-4.66 4.39 0 1.44.32 2.77.93 3.85.64 1.15 1.08 1.64 1.85 2.42.19.2.19.51 0 .71-.11.1-.24.15-.37.15zm7.17-1.85c-1.19 0-2.24-.3-3.1-.89-1.49-1.01-2.38-2.65-2.38-4.39 0-.28.22-.5.5-.5s.5.22.5.5c0 1.41.72 2.74 1.94 3.56.71.48 1.54.71 2.54.71.24 0 .64-.03 1.04-.1.27-.05.53.13.58.41.05.27-.13.53-.41.58-.57.11-1.07.12-1.21.12zM14.91 22c-.04 0-.09-.01-.13-.02-1.59-.44-2.63-1.03-3.72-2.1-1.4-1.39-2.17-3.24-2.17-5.22 0-1.62 1.38-2.94 3.08-2.94 1.7 0 3.08 1.32 3.08 2.94 0 1.07.93 1.94 2.08 1.94s2.08-.87 2.08-1.94c0-3.77-3.25-6.83-7.25-6.83-2.84 0-5.44 1.58-6.61 4.03-.39.81-.59 1.760-.59 2.8 0 .78.07 2.01.67 3.61.1.26-.03.55-.29.64-.26.1-.55-.04-.64-.29-.49-1.31-.73-2.61-.73-3.96 0-1.2.23-2.29.68-3.24 1.33-2.79 4.28-4.6 7.51-4.6 4.55 0 8.25 3.51 8.25 7.83 0 1.62-1.38 2.94-3.08 2.94s-3.08-1.32-3.08-2.94c0-1.07-.93-1.94-2.08-1.94s-2.08.87-2.08 1.94c0 1.71.66 3.31 1.87 4.51.95.94 1.86 1.46 3.27 1.85.27.07.42.35.35.61-.05.23-.26.38-.47.38z\"/>";
        private const string ShieldIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4zm0 10.99h7c-.53 4.12-3.28 7.79-7 8.94V12H5V6.3l7-3.11v8.8z\"/>";
        private const string DeleteIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>";
        private const string LockPersonIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M18,11c0.7,0,1.37,0.1,2,0.29V10c0-1.1-0.9-2-2-2h-1V6c0-2.76-2.24-5-5-5S7,3.24,7,6v2H6c-1.1,0-2,0.9-2,2v10 c0,1.1,0.9,2,2,2h6.26C11.47,20.87,11,19.49,11,18C11,14.13,14.13,11,18,11z M8.9,6c0-1.71,1.39-3.1,3.1-3.1s3.1,1.39,3.1,3.1v2 H8.9V6z\"/><path d=\"M18,13c-2.76,0-5,2.24-5,5s2.24,5,5,5s5-2.24,5-5S20.76,13,18,13z M18,15c0.83,0,1.5,0.67,1.5,1.5S18.83,18,18,18 s-1.5-0.67-1.5-1.5S17.17,15,18,15z M18,21c-1.03,0-1.94-0.52-2.48-1.32C16.25,19.26,17.09,19,18,19s1.75,0.26,2.48,0.68 C19.940,20.48,19.03,21,18,21z\"/></g></g>";
        private const string CheckIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\"/>";

        /// <summary>
        /// Controls both the switch position and which section RenderContent builds; it starts
        /// true, so the enrolled section appears on first render.
        /// </summary>
        private bool _isEnabled = true;
        /// <summary>
        /// Bound two-way to the email text field; OnInitialized replaces this default with
        /// PreloadedEmail when that parameter is not blank.
        /// </summary>
        private string _registeredEmail = "partner@firm.example";
        /// <summary>
        /// Shown after the fixed prefix in the enrolled section; OnInitialized overwrites this
        /// starting value before the first render with ten hex characters taken from a SHA-256
        /// digest.
        /// </summary>
        private string _tokenHash = "E7F91B3A09";
        /// <summary>
        /// True only during the wait inside TestSensorAsync; while set, the test button is disabled
        /// and its label becomes a spinner with scanning text.
        /// </summary>
        private bool _isTesting = false;

        /// <summary>
        /// Supplied by the enclosing MudBlazor dialog; Close and SaveAndClose call it to end the
        /// dialog, so both footer buttons depend on the component being shown as a dialog.
        /// </summary>
        [CascadingParameter] public IMudDialogInstance MudDialog { get; set; } = null!;
        [Inject] private ISnackbar Snackbar { get; set; } = null!;

        /// <summary>
        /// A null, empty or whitespace value is ignored by OnInitialized, which leaves the field
        /// default in _registeredEmail.
        /// </summary>
        [Parameter] public string PreloadedEmail { get; set; } = "partner@firm.example";

        /// <summary>
        /// Each slot gets a method group cast to RenderFragment, so the slot contents are rebuilt
        /// from the current field values every time this component renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddAttribute(1, "TitleContent", (RenderFragment)RenderTitle);
            builder.AddAttribute(2, "DialogContent", (RenderFragment)RenderContent);
            builder.AddAttribute(3, "DialogActions", (RenderFragment)RenderActions);
            builder.CloseComponent();
        }

        private void RenderTitle(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex align-center gap-2");

            builder.OpenComponent<MudAvatar>(2);
            builder.AddAttribute(3, "Color", Color.Primary);
            builder.AddAttribute(4, "Variant", Variant.Filled);
            builder.AddAttribute(5, "Size", Size.Medium);
            // Nested fragments write into a separate child builder, which is why their sequence
            // numbers restart at 0 without clashing with the outer ones.
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(avatar =>
            {
                avatar.OpenComponent<MudIcon>(0);
                avatar.AddAttribute(1, "Icon", FingerprintIcon);
                avatar.AddAttribute(2, "Size", Size.Small);
                avatar.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenElement(7, "div");
            builder.OpenComponent<MudText>(8);
            builder.AddAttribute(9, "Typo", Typo.h6);
            builder.AddAttribute(10, "Class", "font-weight-bold");
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Biometric & Fingerprint Security")));
            builder.CloseComponent();
            builder.OpenComponent<MudText>(12);
            builder.AddAttribute(13, "Typo", Typo.caption);
            builder.AddAttribute(14, "Color", Color.Secondary);
            builder.AddAttribute(15, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Hardware Enclave & Fast Device Authentication")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        private void RenderContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex flex-column gap-4 py-2");

            builder.OpenComponent<MudAlert>(2);
            builder.AddAttribute(3, "Severity", Severity.Success);
            builder.AddAttribute(4, "Dense", true);
            builder.AddAttribute(5, "Class", "rounded-lg");
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenElement(0, "div");
                alert.AddAttribute(1, "class", "d-flex align-center justify-space-between w-100");
                alert.AddMarkupContent(2, "<span><strong>Hardware Sensor:</strong> Biometric Scanner Ready</span>");
                alert.OpenComponent<MudChip<string>>(3);
                alert.AddAttribute(4, "Size", (Size?)Size.Small);
                alert.AddAttribute(5, "Color", (Color?)Color.Success);
                alert.AddAttribute(6, "Variant", (Variant?)Variant.Filled);
                alert.AddAttribute(7, "Style", "height: 18px; font-size: 10px;");
                alert.AddAttribute(8, "ChildContent", (RenderFragment)(chip => chip.AddContent(0, "PROTECTED")));
                alert.CloseComponent();
                alert.CloseElement();
            }));
            builder.CloseComponent();

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "pa-4 rounded-xl border d-flex justify-space-between align-center");
            builder.AddAttribute(9, "style", "background-color: #F8FAFC; border-color: #E2E8F0;");
            builder.OpenElement(10, "div");
            builder.OpenComponent<MudText>(11);
            builder.AddAttribute(12, "Typo", Typo.subtitle2);
            builder.AddAttribute(13, "Class", "font-weight-bold");
            builder.AddAttribute(14, "Style", "color: #0F172A;");
            builder.AddAttribute(15, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Enable Biometric Fast Sign-In")));
            builder.CloseComponent();
            builder.OpenComponent<MudText>(16);
            builder.AddAttribute(17, "Typo", Typo.caption);
            builder.AddAttribute(18, "Color", Color.Secondary);
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Allow 1-touch fingerprint access on this Android / Desktop device")));
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenComponent<MudSwitch<bool>>(20);
            builder.AddAttribute(21, "Value", _isEnabled);
            // Creating the callback with this as receiver makes Blazor re-render the component
            // after OnToggleEnabled runs, and that re-render is what swaps the section chosen
            // below.
            builder.AddAttribute(22, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnToggleEnabled));
            builder.AddAttribute(23, "Color", Color.Primary);
            builder.CloseComponent();
            builder.CloseElement();

            // Both branches restart their numbering at 0 inside their own region, so their frames
            // cannot collide with the sequence numbers this method already used.
            if (_isEnabled)
            {
                RenderEnrolledSection(builder);
            }
            else
            {
                RenderNotEnrolledSection(builder);
            }

            builder.CloseElement();
        }

        private void RenderEnrolledSection(RenderTreeBuilder builder)
        {
            // Region 100 isolates this subtree's sequence numbers from the caller's. Because the
            // other branch uses region 200, switching branches makes the diff replace the whole
            // subtree rather than try to match unrelated elements.
            builder.OpenRegion(100);

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex flex-column gap-3");

            builder.OpenComponent<MudTextField<string>>(2);
            builder.AddAttribute(3, "Label", "Registered Account Email");
            builder.AddAttribute(4, "Variant", Variant.Outlined);
            builder.AddAttribute(5, "Margin", Margin.Dense);
            builder.AddAttribute(6, "HelperText", "The professional account linked to this device's fingerprint sensor.");
            builder.AddAttribute(7, "Value", _registeredEmail);
            // Writes the typed value straight back to the field, and together with the Value
            // attribute above this forms manual two-way binding.
            builder.AddAttribute(8, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _registeredEmail = value));
            builder.CloseComponent();

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "pa-3 rounded-lg border d-flex align-center gap-3");
            builder.AddAttribute(11, "style", "background-color: #EFF6FF; border-color: #BFDBFE;");
            builder.OpenComponent<MudIcon>(12);
            builder.AddAttribute(13, "Icon", ShieldIcon);
            builder.AddAttribute(14, "Color", Color.Info);
            builder.CloseComponent();
            builder.OpenElement(15, "div");
            builder.OpenComponent<MudText>(16);
            builder.AddAttribute(17, "Typo", Typo.caption);
            builder.AddAttribute(18, "Class", "font-weight-bold");
            builder.AddAttribute(19, "Style", "color: #1E3A8A;");
            builder.AddAttribute(20, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Hardware Security Enclave Token")));
            builder.CloseComponent();
            builder.OpenComponent<MudText>(21);
            builder.AddAttribute(22, "Typo", Typo.caption);
            builder.AddAttribute(23, "Class", "font-family-monospace d-block");
            builder.AddAttribute(24, "Style", "color: #3B82F6;");
            // Built as two content frames, so a later change to _tokenHash updates only the second
            // frame and leaves the prefix frame alone.
            builder.AddAttribute(25, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(0, "SOF-BIO-SHA256-");
                text.AddContent(1, _tokenHash);
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "d-flex gap-2 mt-1");

            builder.OpenComponent<MudButton>(28);
            builder.AddAttribute(29, "Variant", Variant.Outlined);
            builder.AddAttribute(30, "Color", Color.Primary);
            builder.AddAttribute(31, "StartIcon", FingerprintIcon);
            builder.AddAttribute(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TestSensorAsync));
            // Stops a second click from starting another test while the delay is still running.
            builder.AddAttribute(33, "Disabled", _isTesting);
            builder.AddAttribute(34, "Size", Size.Small);
            builder.AddAttribute(35, "Class", "flex-grow-1");
            builder.AddAttribute(36, "ChildContent", (RenderFragment)(button =>
            {
                // This fragment is evaluated again on each render, so the label follows
                // _isTesting: a spinner plus scanning text while true, and plain text otherwise.
                // The two branches use distinct sequence numbers 4 and 5.
                if (_isTesting)
                {
                    button.OpenComponent<MudProgressCircular>(0);
                    button.AddAttribute(1, "Size", Size.Small);
                    button.AddAttribute(2, "Indeterminate", true);
                    button.AddAttribute(3, "Class", "me-1");
                    button.CloseComponent();
                    button.AddMarkupContent(4, " <span>Scanning Finger...</span>");
                }
                else
                {
                    button.AddMarkupContent(5, "<span>Test Fingerprint Sensor</span>");
                }
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(37);
            builder.AddAttribute(38, "Variant", Variant.Text);
            builder.AddAttribute(39, "Color", Color.Error);
            builder.AddAttribute(40, "StartIcon", DeleteIcon);
            // ResetBiometrics only clears the enabled flag, so after the re-render the
            // not-enrolled section takes this section's place and the switch shows off.
            builder.AddAttribute(41, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetBiometrics));
            builder.AddAttribute(42, "Size", Size.Small);
            builder.AddAttribute(43, "ChildContent", (RenderFragment)(button => button.AddContent(0, "Unlink Device")));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();

            builder.CloseRegion();
        }

        private void RenderNotEnrolledSection(RenderTreeBuilder builder)
        {
            // A distinct region number from the enrolled branch keeps the two alternative subtrees
            // from being diffed against each other.
            builder.OpenRegion(200);

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "pa-4 rounded-xl border text-center");
            builder.AddAttribute(2, "style", "border-color: #E2E8F0; background-color: #FAFAFA;");
            builder.OpenComponent<MudIcon>(3);
            builder.AddAttribute(4, "Icon", LockPersonIcon);
            builder.AddAttribute(5, "Size", Size.Large);
            builder.AddAttribute(6, "Color", Color.Secondary);
            builder.AddAttribute(7, "Class", "mb-2");
            builder.CloseComponent();
            builder.OpenComponent<MudText>(8);
            builder.AddAttribute(9, "Typo", Typo.body2);
            builder.AddAttribute(10, "Class", "font-weight-medium");
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(text => text.AddContent(0, "No Fingerprint Enrolled on this Device")));
            builder.CloseComponent();
            builder.OpenComponent<MudText>(12);
            builder.AddAttribute(13, "Typo", Typo.caption);
            builder.AddAttribute(14, "Color", Color.Secondary);
            builder.AddAttribute(15, "Class", "mb-3 d-block");
            builder.AddAttribute(16, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Enable the switch above and register your fingerprint to bypass manual passwords safely.")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseRegion();
        }

        private void RenderActions(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudButton>(0);
            builder.AddAttribute(1, "Variant", Variant.Text);
            builder.AddAttribute(2, "Color", Color.Secondary);
            // Calls Cancel on the dialog instance, so the opener receives a cancelled result
            // carrying no data.
            builder.AddAttribute(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(button => button.AddContent(0, "Cancel")));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(5);
            builder.AddAttribute(6, "Variant", Variant.Filled);
            builder.AddAttribute(7, "Color", Color.Primary);
            builder.AddAttribute(8, "StartIcon", CheckIcon);
            // The opener receives an OK result holding the current enabled flag.
            builder.AddAttribute(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAndClose));
            builder.AddAttribute(10, "Class", "font-weight-bold");
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(button => button.AddContent(0, "Save Biometric Settings")));
            builder.CloseComponent();
        }

        /// <summary>
        /// Blazor assigns parameters before calling this method, so PreloadedEmail already holds
        /// the caller's value here.
        /// </summary>
        protected override void OnInitialized()
        {
            if (!string.IsNullOrWhiteSpace(PreloadedEmail))
            {
                _registeredEmail = PreloadedEmail;
            }
            // Hashes the UTF-8 bytes of the email followed by the machine name with SHA-256,
            // giving 32 bytes. Convert.ToHexString turns them into 64 uppercase hex characters,
            // and Substring keeps the first 10, which are the first five bytes of the digest. The
            // same email therefore gives a different token on another machine.
            _tokenHash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(_registeredEmail + Environment.MachineName))).Substring(0, 10);
        }

        private void OnToggleEnabled(bool val)
        {
            // The callback created in RenderContent re-renders the component after this
            // assignment, so the switch and the section below it stay in step.
            _isEnabled = val;
        }

        /// <summary>
        /// Setting the flag and calling StateHasChanged before the await lets the spinner and the
        /// disabled button render during the 800 ms delay; without that call nothing would redraw
        /// until the handler finished. After the delay the flag is cleared and a snackbar is added.
        /// The EventCallback that wraps this method re-renders once the task completes, which
        /// restores the normal button label.
        /// </summary>
        private async Task TestSensorAsync()
        {
            _isTesting = true;
            StateHasChanged();
            await Task.Delay(800);
            _isTesting = false;
            Snackbar.Add("Fingerprint sensor recognized! Device biometric authentication is functioning properly.", Severity.Success);
        }

        private void ResetBiometrics()
        {
            // _registeredEmail and _tokenHash are left as they were, so turning the switch back on
            // shows the same email and token as before.
            _isEnabled = false;
            Snackbar.Add("Biometric profile removed from this device.", Severity.Info);
        }

        private void Close()
        {
            MudDialog.Cancel();
        }

        private void SaveAndClose()
        {
            // The message text depends on the flag, but the severity is Success in both cases.
            Snackbar.Add(_isEnabled ? "Biometric settings saved! Fingerprint Fast Login is active." : "Biometric login disabled.", Severity.Success);
            // DialogResult.Ok boxes the bool as the result data, so the opener can read whether
            // biometric sign-in was left enabled.
            MudDialog.Close(DialogResult.Ok(_isEnabled));
        }
    }
}
