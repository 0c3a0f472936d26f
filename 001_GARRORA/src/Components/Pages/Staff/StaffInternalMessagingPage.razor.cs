/*
 * Backs a staff messaging page. It loads the active folder's messages and the unread count first,
 * then a staff list that supplies compose recipients. Changing folder, sending and deleting each
 * reload the list through LoadEmailsAsync. Opening an unread message marks it read on the server
 * and updates the local copy and counter without a reload. OpenComposeModal and ReplyToEmail fill
 * the compose fields that SendEmailAsync later reads. Organization and user ids come from the
 * organization context and fall back to Guid.Empty when there is no context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services.Staff;
using GARRORA.Services.Organizations;
using GARRORA.Services.Chat;

namespace GARRORA.Components.Pages.Staff
{
    [Authorize]
    [Route("/staff/messages")]
    public partial class StaffInternalMessagingPage : ComponentBase
    {
        [Inject] private NavigationManager Nav { get; set; } = null!;
        [Inject] private ISnackbar Snackbar { get; set; } = null!;
        [Inject] private IStaffService StaffService { get; set; } = null!;
        [Inject] private IOrganizationContextService OrgContext { get; set; } = null!;
        [Inject] private IInternalMessagingService MessagingService { get; set; } = null!;

        /// <summary>
        /// Folder name passed straight to the messaging service; DeleteEmailAsync uses "TRASH" as
        /// another such name.
        /// </summary>
        private string _activeFolder = "INBOX";
        private List<InternalEmail> _emails = new();
        private bool _isLoading = true;
        private string _searchTerm = "";
        private InternalEmail? _selectedEmail;
        /// <summary>
        /// Fetched with only organization and user, so it does not depend on the active folder.
        /// </summary>
        private int _unreadCount = 0;

        private bool _showComposeModal = false;
        private Guid? _composeRecipientUserId;
        private string _composeSubject = "";
        private string _composeBody = "";
        private List<StaffMemberDto> _staffList = new();

        protected override async Task OnInitializedAsync()
        {
            // Messages load before staff, and LoadStaffListAsync swallows its own errors, so a
            // staff lookup failure still leaves the messages shown.
            await LoadEmailsAsync();
            await LoadStaffListAsync();
        }

        private async Task OnFolderChanged(string folder)
        {
            _activeFolder = folder;
            // The selection is cleared because the old message may not belong to the new folder.
            _selectedEmail = null;
            await LoadEmailsAsync();
        }

        private async Task LoadEmailsAsync()
        {
            _isLoading = true;
            try
            {
                var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
                var userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;

                // Only page 1 with 20 items is requested, so FilteredEmails searches just these.
                _emails = await MessagingService.GetEmailsByFolderAsync(orgId, userId, _activeFolder, 1, 20);
                _unreadCount = await MessagingService.GetUnreadEmailCountAsync(orgId, userId);
            }
            catch (Exception ex)
            {
                Snackbar.Add($"Error loading emails: {ex.Message}", Severity.Error);
            }
            finally
            {
                _isLoading = false;
            }
        }

        private async Task LoadStaffListAsync()
        {
            try
            {
                var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
                var currentUserId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
                var result = await StaffService.GetStaffMembersAsync(orgId, new StaffListFilterDto(Page: 1, PageSize: 100));
                // Only the first 100 staff are read, and the current user is dropped so the
                // recipient list never offers themselves.
                _staffList = result.Items.Where(s => s.UserId != currentUserId).ToList();
            }
            catch { }
        }

        /// <summary>
        /// Matches case-insensitively on subject or sender name, and a null field counts as no
        /// match. For example, "bud" matches the subject "Budget review".
        /// </summary>
        private IEnumerable<InternalEmail> FilteredEmails =>
            string.IsNullOrWhiteSpace(_searchTerm)
                ? _emails
                : _emails.Where(e => (e.Subject?.Contains(_searchTerm, StringComparison.OrdinalIgnoreCase) ?? false) 
                                  || (e.SenderUser?.FullName?.Contains(_searchTerm, StringComparison.OrdinalIgnoreCase) ?? false));

        private async Task OpenEmailDetails(InternalEmail email)
        {
            _selectedEmail = email;
            if (!email.IsRead)
            {
                var userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
                await MessagingService.MarkEmailAsReadAsync(email.Id, userId);
                // The local object and counter are updated in place so the list reflects the read
                // state without another service call.
                email.IsRead = true;
                // Math.Max keeps the counter from dropping below zero when it is already 0.
                _unreadCount = Math.Max(0, _unreadCount - 1);
            }
        }

        private void OpenComposeModal()
        {
            _composeSubject = "";
            _composeBody = "";
            // Defaults to the first staff member with a real id, or null when there is none, in
            // which case SendEmailAsync returns early.
            _composeRecipientUserId = _staffList.FirstOrDefault(s => s.UserId != Guid.Empty)?.UserId;
            _showComposeModal = true;
        }

        private void ReplyToEmail(InternalEmail email)
        {
            _composeRecipientUserId = email.SenderUserId;
            // The prefix check is case-sensitive: "Budget" becomes "Re: Budget", "Re: Budget"
            // stays as is.
            _composeSubject = email.Subject.StartsWith("Re: ") ? email.Subject : "Re: " + email.Subject;
            // This reverses the send encoding. <br/> is turned back into newlines before decoding,
            // so an escaped "&lt;br/&gt;" the sender typed stays as literal text.
            _composeBody = $"\n\n--- On {email.SentAt:g}, {email.SenderUser?.FullName ?? "Colleague"} wrote ---\n{WebUtility.HtmlDecode((email.BodyHtml ?? "").Replace("<br/>", "\n"))}";
            // Clearing the selection closes the detail view while the compose modal is open.
            _selectedEmail = null;
            _showComposeModal = true;
        }

        private async Task SendEmailAsync()
        {
            // With no recipient chosen, the method returns without sending or showing any message.
            if (!_composeRecipientUserId.HasValue || _composeRecipientUserId.Value == Guid.Empty) return;

            try
            {
                var orgId = OrgContext.CurrentContext?.OrganizationId ?? Guid.Empty;
                var userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;

                // The body is HTML-encoded before newlines become <br/> tags, so the tags survive
                // while typed markup is escaped. For example, "a<b" then a newline then "c" is
                // stored as "a&lt;b<br/>c".
                await MessagingService.SendInternalEmailAsync(orgId, userId, new List<Guid> { _composeRecipientUserId.Value }, null, _composeSubject, WebUtility.HtmlEncode(_composeBody).Replace("\n", "<br/>"));

                // The modal closes only after a successful send; on failure it stays open with the
                // typed text intact.
                _showComposeModal = false;
                Snackbar.Add("Internal memo dispatched successfully!", Severity.Success);
                await LoadEmailsAsync();
            }
            catch (Exception ex)
            {
                Snackbar.Add($"Dispatch failed: {ex.Message}", Severity.Error);
            }
        }

        private async Task DeleteEmailAsync(Guid emailId)
        {
            try
            {
                var userId = OrgContext.CurrentContext?.UserId ?? Guid.Empty;
                // Deletion moves the message into the TRASH folder rather than removing it, then
                // reloads the current folder.
                await MessagingService.MoveEmailToFolderAsync(emailId, userId, "TRASH");
                _selectedEmail = null;
                Snackbar.Add("Message moved to trash.", Severity.Info);
                await LoadEmailsAsync();
            }
            catch (Exception ex)
            {
                Snackbar.Add($"Delete failed: {ex.Message}", Severity.Error);
            }
        }
    }
}
