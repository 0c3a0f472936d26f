/*
 * Shows a MudBlazor dialog before exit that offers to back up the local database to the default
 * backup directory. The user can cancel, which cancels the dialog, or choose to exit with or
 * without a backup; both exit choices close the dialog with an ExitBackupResult holding whether
 * the backup path ran and the checkbox state. While a backup runs, _isProcessing disables every
 * button and swaps the checkbox for a spinner and status text. After a successful backup, a sync
 * is tried when OrganizationId is non-empty, and any error it throws is ignored; the outcome is
 * reported only through snackbars.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using GARRORA.Services.Backup;
using GARRORA.Services.Sync;

namespace GARRORA.Components.Common
{
    public class ExitBackupDialog : ComponentBase
    {
        private const string BackupRestoreIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M21.5,14.98c-0.02,0-0.03,0-0.05,0.01C21.2,13.3,19.76,12,18,12c-1.4,0-2.6,0.83-3.16,2.02C13.26,14.1,12,15.4,12,17 c0,1.66,1.34,3,3,3l6.5-0.02c1.38,0,2.5-1.12,2.5-2.5S22.88,14.98,21.5,14.98z M10,4.26v2.09C7.67,7.18,6,9.39,6,12 c0,1.77,0.78,3.34,2,4.44V14h2v6H4v-2h2.73C5.06,16.54,4,14.4,4,12C4,8.27,6.55,5.15,10,4.26z M20,6h-2.73 c1.43,1.26,2.41,3.01,2.66,5l-2.02,0C17.68,9.64,16.98,8.45,16,7.56V10h-2V4h6V6z\"/></g></g>";
        private const string CloseIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>";
        private const string SaveIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm-5 16c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm3-10H5V5h10v4z\"/>";

        /// <summary>
        /// This is supplied only when the component is hosted as a MudBlazor dialog; Cancel,
        /// ProceedWithoutBackup and BackupAndProceedAsync all dereference it.
        /// </summary>
        [CascadingParameter] public IMudDialogInstance MudDialog { get; set; } = default!;

        [Parameter] public Guid OrganizationId { get; set; }
        /// <summary>
        /// This only seeds the checkbox. The dialog does not store the preference itself; it hands
        /// the final checkbox value back in the result.
        /// </summary>
        [Parameter] public bool InitialSilentAutoBackup { get; set; }

        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        [Inject] private ISyncService SyncService { get; set; } = default!;
        [Inject] private IBackupService BackupService { get; set; } = default!;

        /// <summary>
        /// Resolved once in OnInitialized and used both for display and as the backup target, so
        /// the path shown is the path written to.
        /// </summary>
        private string _backupDir = string.Empty;
        private bool _silentAutoBackupFuture = false;
        /// <summary>
        /// Drives the disabled state of all three buttons and the close icon, and switches the
        /// content between the checkbox and the progress spinner.
        /// </summary>
        private bool _isProcessing = false;
        /// <summary>
        /// The initializer is overwritten in BackupAndProceedAsync before the spinner first
        /// renders, so only the later status strings are ever shown.
        /// </summary>
        private string _statusMessage = "Creating compressed backup...";

        /// <summary>
        /// OnInitialized runs once per instance, so later changes to InitialSilentAutoBackup do not
        /// overwrite what the user has ticked.
        /// </summary>
        protected override void OnInitialized()
        {
            _backupDir = BackupService.GetDefaultBackupDirectory();
            _silentAutoBackupFuture = InitialSilentAutoBackup;
        }

        /// <summary>
        /// The three slots are passed as method-group render fragments, which are invoked again on
        /// every render, so they always read the current _isProcessing and _statusMessage.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddAttribute(1, "TitleContent", (RenderFragment)BuildTitle);
            builder.AddAttribute(2, "DialogContent", (RenderFragment)BuildContent);
            builder.AddAttribute(3, "DialogActions", (RenderFragment)BuildActions);
            builder.CloseComponent();
        }

        private void BuildTitle(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex align-center justify-space-between w-100");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "d-flex align-center gap-2");
            builder.OpenComponent<MudIcon>(4);
            builder.AddComponentParameter(5, "Icon", BackupRestoreIcon);
            builder.AddComponentParameter(6, "Color", Color.Primary);
            builder.AddComponentParameter(7, "Size", Size.Medium);
            builder.CloseComponent();
            builder.OpenComponent<MudText>(8);
            builder.AddComponentParameter(9, "Typo", Typo.h6);
            builder.AddComponentParameter(10, "Class", "font-weight-bold");
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(textBuilder =>
            {
                textBuilder.AddContent(12, "Database Backup & Exit");
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenComponent<MudIconButton>(13);
            builder.AddComponentParameter(14, "Icon", CloseIcon);
            builder.AddComponentParameter(15, "Size", Size.Small);
            // The close icon routes to the same Cancel as the Cancel button, so closing from the
            // title bar returns no ExitBackupResult.
            builder.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddComponentParameter(17, "aria-label", "Close");
            // The close icon is disabled during processing so the dialog cannot be dismissed in
            // the middle of a backup.
            builder.AddComponentParameter(18, "Disabled", _isProcessing);
            builder.CloseComponent();

            builder.CloseElement();
        }

        private void BuildContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex flex-column gap-3 py-2");

            builder.OpenComponent<MudAlert>(2);
            builder.AddComponentParameter(3, "Severity", Severity.Info);
            builder.AddComponentParameter(4, "Dense", true);
            builder.AddComponentParameter(5, "Class", "rounded-lg");
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(alertBuilder =>
            {
                alertBuilder.AddContent(7, "Your data is stored in the fast local database. Would you like to create a backup before closing?");
            }));
            builder.CloseComponent();

            // Backup location panel
            builder.OpenComponent<MudPaper>(8);
            builder.AddComponentParameter(9, "Elevation", 0);
            builder.AddComponentParameter(10, "Class", "pa-3 rounded-lg border");
            builder.AddComponentParameter(11, "Style", "background-color: #F8FAFC; border-color: #E2E8F0;");
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(paperBuilder =>
            {
                paperBuilder.OpenElement(13, "div");
                paperBuilder.AddAttribute(14, "class", "d-flex align-center justify-space-between mb-1");
                paperBuilder.OpenComponent<MudText>(15);
                paperBuilder.AddComponentParameter(16, "Typo", Typo.caption);
                paperBuilder.AddComponentParameter(17, "Class", "font-weight-bold");
                paperBuilder.AddComponentParameter(18, "Style", "color: #475569;");
                paperBuilder.AddAttribute(19, "ChildContent", (RenderFragment)(labelBuilder =>
                {
                    labelBuilder.AddContent(20, "Backup Location:");
                }));
                paperBuilder.CloseComponent();
                paperBuilder.OpenComponent<MudChip<string>>(21);
                paperBuilder.AddComponentParameter(22, "Size", (Size?)Size.Small);
                paperBuilder.AddComponentParameter(23, "Variant", (Variant?)Variant.Text);
                paperBuilder.AddComponentParameter(24, "Color", (Color?)Color.Primary);
                paperBuilder.AddAttribute(25, "ChildContent", (RenderFragment)(chipBuilder =>
                {
                    chipBuilder.AddContent(26, "Local Disk");
                }));
                paperBuilder.CloseComponent();
                paperBuilder.CloseElement();

                paperBuilder.OpenComponent<MudText>(27);
                paperBuilder.AddComponentParameter(28, "Typo", Typo.body2);
                paperBuilder.AddComponentParameter(29, "Class", "font-monospace");
                paperBuilder.AddComponentParameter(30, "Style", "font-size: 12px; word-break: break-all; color: #1E293B;");
                paperBuilder.AddAttribute(31, "ChildContent", (RenderFragment)(dirBuilder =>
                {
                    // The path is shown in a monospace font with break-all wrapping, so a long
                    // directory wraps inside the panel instead of widening the dialog.
                    dirBuilder.AddContent(32, _backupDir);
                }));
                paperBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            // While processing, the checkbox is removed. The silent-mode value returned is
            // therefore whatever was ticked before Backup & Exit was clicked.
            if (_isProcessing)
            {
                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "d-flex flex-column align-center justify-center pa-4");
                builder.OpenComponent<MudProgressCircular>(35);
                builder.AddComponentParameter(36, "Color", Color.Primary);
                builder.AddComponentParameter(37, "Indeterminate", true);
                builder.AddComponentParameter(38, "Size", Size.Medium);
                builder.AddComponentParameter(39, "Class", "mb-2");
                builder.CloseComponent();
                builder.OpenComponent<MudText>(40);
                builder.AddComponentParameter(41, "Typo", Typo.body2);
                builder.AddComponentParameter(42, "Color", Color.Secondary);
                builder.AddAttribute(43, "ChildContent", (RenderFragment)(statusBuilder =>
                {
                    statusBuilder.AddContent(44, _statusMessage);
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<MudCheckBox<bool>>(45);
                builder.AddComponentParameter(46, "Label", "Auto-backup silently in future (Don't prompt again)");
                builder.AddComponentParameter(47, "Color", Color.Primary);
                builder.AddComponentParameter(48, "Dense", true);
                builder.AddComponentParameter(49, "Class", "mt-1");
                builder.AddComponentParameter(50, "Value", _silentAutoBackupFuture);
                // Only the field is updated here; because the callback is created with this as its
                // receiver, the component rerenders afterwards and the checkbox reflects the new
                // value.
                builder.AddComponentParameter(51, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool value) =>
                {
                    _silentAutoBackupFuture = value;
                }));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// All three buttons share the _isProcessing disable, so once a backup starts no second
        /// outcome can be triggered from the dialog.
        /// </summary>
        private void BuildActions(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudButton>(0);
            builder.AddComponentParameter(1, "Variant", Variant.Text);
            builder.AddComponentParameter(2, "Color", Color.Secondary);
            builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddComponentParameter(4, "Disabled", _isProcessing);
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(textBuilder =>
            {
                textBuilder.AddContent(6, "Cancel");
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(7);
            builder.AddComponentParameter(8, "Variant", Variant.Outlined);
            builder.AddComponentParameter(9, "Color", Color.Error);
            builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ProceedWithoutBackup));
            builder.AddComponentParameter(11, "Disabled", _isProcessing);
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(textBuilder =>
            {
                textBuilder.AddContent(13, "Exit Without Backup");
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(14);
            builder.AddComponentParameter(15, "Variant", Variant.Filled);
            builder.AddComponentParameter(16, "Color", Color.Primary);
            builder.AddComponentParameter(17, "StartIcon", SaveIcon);
            builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, BackupAndProceedAsync));
            builder.AddComponentParameter(19, "Disabled", _isProcessing);
            builder.AddComponentParameter(20, "Class", "font-weight-bold");
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(textBuilder =>
            {
                textBuilder.AddContent(22, "Backup & Exit");
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// A cancelled dialog carries no ExitBackupResult, so the caller gets neither the backup
        /// flag nor the checkbox state.
        /// </summary>
        private void Cancel()
        {
            MudDialog.Cancel();
        }

        private void ProceedWithoutBackup()
        {
            // The first argument is false because no backup was attempted; the second still passes
            // on the checkbox choice.
            MudDialog.Close(DialogResult.Ok(new ExitBackupResult(false, _silentAutoBackupFuture)));
        }

        /// <summary>
        /// The backup runs first; the sync is tried only when the backup reports Success. Success,
        /// a failed result and a thrown exception each end in a different snackbar, and all three
        /// fall through to the same Ok close.
        /// </summary>
        private async Task BackupAndProceedAsync()
        {
            _isProcessing = true;
            _statusMessage = "Generating local database snapshot...";
            // Queues a render so the spinner, status text and disabled buttons appear while
            // CreateBackupAsync is awaited.
            StateHasChanged();

            try
            {
                var result = await BackupService.CreateBackupAsync(_backupDir, true);
                if (result.Success)
                {
                    _statusMessage = "Syncing changes to cloud if connected...";
                    // The status is updated and rendered again before the sync await, so the user
                    // sees the step change while the sync runs.
                    StateHasChanged();

                    // Attempt to sync, ignore if cloud is offline
                    if (OrganizationId != Guid.Empty)
                    {
                        // Any exception from the sync is swallowed, so a sync failure still ends
                        // in the success snackbar for the backup.
                        try
                        {
                            await SyncService.TriggerSyncAsync(OrganizationId, null);
                        }
                        catch
                        {
                            // Ignore offline errors
                        }
                    }

                    Snackbar.Add("Backup generated successfully!", Severity.Success);
                }
                else
                {
                    // A backup that returns without Success is reported as a warning using the
                    // service's own message, and the dialog still closes.
                    Snackbar.Add("Backup warning: " + result.Message, Severity.Warning);
                }
            }
            catch (Exception ex)
            {
                // An exception from the backup is shown with its message instead of propagating,
                // so the dialog always reaches the close below.
                Snackbar.Add("Backup error: " + ex.Message, Severity.Error);
            }
            finally
            {
                // The flag is cleared on every path. No render is requested after it because the
                // dialog closes on the next statement.
                _isProcessing = false;
            }

            // PerformedBackup is true here after success, warning or exception alike, so it means
            // the backup was attempted. The snackbar is the only signal of whether it succeeded.
            MudDialog.Close(DialogResult.Ok(new ExitBackupResult(true, _silentAutoBackupFuture)));
        }

        /// <summary>
        /// Result returned through DialogResult.Ok by both exit paths; SilentModeSaved is the
        /// checkbox value at the time the dialog closed.
        /// </summary>
        public record ExitBackupResult(bool PerformedBackup, bool SilentModeSaved);
    }
}
