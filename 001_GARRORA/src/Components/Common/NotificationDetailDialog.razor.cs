/*
 * Renders a MudBlazor dialog that shows one notification in full, building the whole render tree
 * in C# rather than in Razor markup. BuildRenderTree hands three private builder methods to
 * MudDialog as its title, content and action slots, and each of them reads the Notification
 * parameter directly, so that parameter must be set before the first render. Read state drives the
 * header's avatar colour, icon and badge, and the creation time appears both as a local timestamp
 * and as a relative phrase from GetRelativeTime. Delivery chips take their colour from the
 * delivery status and their icon from GetChannelIcon. Both action buttons close the dialog through
 * the cascaded dialog instance, and the second one also navigates to the notification's URL.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using GARRORA.DTOs;

namespace GARRORA.Components.Common
{
    /// <summary>
    /// Plain ComponentBase with no lifecycle overrides, so every render reads the current parameter
    /// values straight into the tree.
    /// </summary>
    public class NotificationDetailDialog : ComponentBase
    {
        /// <summary>
        /// Inner SVG markup passed to MudIcon's Icon parameter; the header avatar picks ReadIcon or
        /// UnreadIcon by Notification.IsRead, while the other two constants serve the timestamp row
        /// and the navigation button.
        /// </summary>
        private const string ReadIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 22c1.1 0 2-.9 2-2h-4c0 1.1.9 2 2 2zm6-6v-5c0-3.07-1.63-5.64-4.5-6.32V4c0-.83-.67-1.5-1.5-1.5s-1.5.67-1.5 1.5v.68C7.64 5.36 6 7.92 6 11v5l-2 2v1h16v-1l-2-2zm-2 1H8v-6c0-2.48 1.51-4.5 4-4.5s4 2.02 4 4.5v6z\"/>";
        private const string UnreadIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7.58 4.08L6.15 2.65C3.75 4.48 2.17 7.3 2.03 10.5h2c.15-2.65 1.51-4.97 3.55-6.42zm12.39 6.42h2c-.15-3.2-1.73-6.02-4.12-7.85l-1.42 1.43c2.02 1.45 3.39 3.77 3.54 6.42zM18 11c0-3.07-1.64-5.64-4.5-6.32V4c0-.83-.67-1.5-1.5-1.5s-1.5.67-1.5 1.5v.68C7.63 5.36 6 7.92 6 11v5l-2 2v1h16v-1l-2-2v-5zm-6 11c.14 0 .27-.01.4-.04.65-.14 1.18-.58 1.44-1.18.1-.24.15-.5.15-.78h-4c.01 1.1.9 2 2.01 2z\"/>";
        private const string ClockIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M11.99 2C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z\"/><path d=\"M12.5 7H11v6l5.25 3.15.75-1.23-4.5-2.67z\"/>";
        private const string OpenInNewIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 19H5V5h7V3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2v-7h-2v7zM14 3v2h3.59l-9.83 9.83 1.41 1.41L19 6.41V10h2V3h-7z\"/>";

        /// <summary>
        /// Supplied as a cascading value by the MudBlazor dialog host; Close and NavigateToUrl both
        /// end the dialog through it.
        /// </summary>
        [CascadingParameter] public IMudDialogInstance MudDialog { get; set; } = default!;
        /// <summary>
        /// Used only by NavigateToUrl.
        /// </summary>
        [Inject] private NavigationManager Nav { get; set; } = default!;
        /// <summary>
        /// Every builder method dereferences this without a null check, so the code that opens the
        /// dialog has to pass it.
        /// </summary>
        [Parameter] public NotificationItemDto Notification { get; set; } = default!;

        /// <summary>
        /// Sequence numbers start at 0 in each builder and fragment; Blazor uses them to match
        /// frames between renders, so they stay fixed literals rather than computed values.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            // The method groups are cast to RenderFragment so MudDialog invokes each one with its
            // own builder when it renders that slot.
            builder.AddComponentParameter(1, "TitleContent", (RenderFragment)BuildTitle);
            builder.AddComponentParameter(2, "DialogContent", (RenderFragment)BuildContent);
            builder.AddComponentParameter(3, "DialogActions", (RenderFragment)BuildActions);
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds the header row: avatar and title block on the left, a status badge on the right,
        /// all inside one outer flex div closed at the end.
        /// </summary>
        private void BuildTitle(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex align-center justify-space-between w-100 pr-2");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "d-flex align-center gap-2");

            builder.OpenComponent<MudAvatar>(4);
            // Unread notifications get the primary colour, read ones the default colour.
            builder.AddComponentParameter(5, "Color", Notification.IsRead ? Color.Default : Color.Primary);
            builder.AddComponentParameter(6, "Size", Size.Medium);
            builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(avatar =>
            {
                avatar.OpenComponent<MudIcon>(0);
                avatar.AddComponentParameter(1, "Icon", Notification.IsRead ? ReadIcon : UnreadIcon);
                avatar.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenElement(8, "div");
            builder.OpenComponent<MudText>(9);
            builder.AddComponentParameter(10, "Typo", Typo.subtitle1);
            builder.AddComponentParameter(11, "Class", "font-weight-bold");
            builder.AddComponentParameter(12, "Style", "color: #0F172A; line-height: 1.2;");
            builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Notification Details")));
            builder.CloseComponent();

            builder.OpenComponent<MudText>(14);
            builder.AddComponentParameter(15, "Typo", Typo.caption);
            builder.AddComponentParameter(16, "Color", Color.Secondary);
            builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(0, "ID: ");
                // Only the first eight characters of the identifier's string form are shown,
                // followed by an ellipsis.
                text.AddContent(1, Notification.Id.ToString().Substring(0, 8));
                text.AddContent(2, "...");
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();

            // Exactly one badge is emitted, NEW for unread and READ for read; each branch keeps
            // its own sequence numbers so the two chips never share a frame position.
            if (!Notification.IsRead)
            {
                builder.OpenComponent<MudChip<string>>(18);
                builder.AddComponentParameter(19, "Size", (Size?)Size.Small);
                builder.AddComponentParameter(20, "Color", (Color?)Color.Error);
                builder.AddComponentParameter(21, "Variant", (Variant?)Variant.Filled);
                builder.AddComponentParameter(22, "Style", "font-size: 11px; height: 20px;");
                builder.AddComponentParameter(23, "ChildContent", (RenderFragment)(chip => chip.AddContent(0, "NEW")));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<MudChip<string>>(24);
                builder.AddComponentParameter(25, "Size", (Size?)Size.Small);
                builder.AddComponentParameter(26, "Color", (Color?)Color.Default);
                builder.AddComponentParameter(27, "Variant", (Variant?)Variant.Outlined);
                builder.AddComponentParameter(28, "Style", "font-size: 11px; height: 20px;");
                builder.AddComponentParameter(29, "ChildContent", (RenderFragment)(chip => chip.AddContent(0, "READ")));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Builds the body as a vertical stack: title and time card, message box, optional delivery
        /// chips, optional navigation hint.
        /// </summary>
        private void BuildContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex flex-column gap-4 py-2");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "pa-3 rounded-lg border");
            builder.AddAttribute(4, "style", "background-color: #F8FAFC; border-color: #E2E8F0;");

            builder.OpenComponent<MudText>(5);
            builder.AddComponentParameter(6, "Typo", Typo.h6);
            builder.AddComponentParameter(7, "Class", "font-weight-bold mb-1");
            builder.AddComponentParameter(8, "Style", "color: #1E293B; font-size: 16px;");
            // AddContent writes Title as text, so any HTML in it is encoded rather than
            // interpreted.
            builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(text => text.AddContent(0, Notification.Title)));
            builder.CloseComponent();

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "d-flex align-center gap-2 flex-wrap");

            builder.OpenComponent<MudIcon>(12);
            builder.AddComponentParameter(13, "Icon", ClockIcon);
            builder.AddComponentParameter(14, "Size", Size.Small);
            builder.AddComponentParameter(15, "Color", Color.Secondary);
            builder.AddComponentParameter(16, "Style", "font-size: 15px;");
            builder.CloseComponent();

            builder.OpenComponent<MudText>(17);
            builder.AddComponentParameter(18, "Typo", Typo.caption);
            builder.AddComponentParameter(19, "Class", "font-weight-medium");
            builder.AddComponentParameter(20, "Style", "color: #475569;");
            builder.AddComponentParameter(21, "ChildContent", (RenderFragment)(text =>
                text.AddContent(0, Notification.CreatedAt.ToLocalTime().ToString("dd MMM yyyy, hh:mm tt"))));
            builder.CloseComponent();

            // Fixed separator markup between the absolute time and the relative phrase.
            builder.AddMarkupContent(22, "<span style=\"color: #94A3B8;\">•</span>");

            builder.OpenComponent<MudText>(23);
            builder.AddComponentParameter(24, "Typo", Typo.caption);
            builder.AddComponentParameter(25, "Class", "font-weight-bold");
            builder.AddComponentParameter(26, "Style", "color: #2563EB;");
            // The relative phrase is computed against the current UTC clock at render time and
            // only refreshes when the component re-renders.
            builder.AddComponentParameter(27, "ChildContent", (RenderFragment)(text => text.AddContent(0, GetRelativeTime(Notification.CreatedAt))));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(28, "div");
            builder.OpenComponent<MudText>(29);
            builder.AddComponentParameter(30, "Typo", Typo.caption);
            builder.AddComponentParameter(31, "Color", Color.Secondary);
            builder.AddComponentParameter(32, "Class", "text-uppercase font-weight-bold mb-1 d-block");
            builder.AddComponentParameter(33, "Style", "letter-spacing: 0.5px;");
            builder.AddComponentParameter(34, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Message Content")));
            builder.CloseComponent();

            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "pa-3 rounded-lg border");
            builder.AddAttribute(37, "style", "background-color: #FFFFFF; border-color: #CBD5E1; min-height: 80px;");
            builder.OpenComponent<MudText>(38);
            builder.AddComponentParameter(39, "Typo", Typo.body2);
            // pre-wrap keeps line breaks and runs of spaces from Body, which is inserted as
            // encoded text.
            builder.AddComponentParameter(40, "Style", "color: #334155; white-space: pre-wrap; line-height: 1.6;");
            builder.AddComponentParameter(41, "ChildContent", (RenderFragment)(text => text.AddContent(0, Notification.Body)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // The whole section, heading included, is skipped when Deliveries is null or empty;
            // Any comes from the System.Linq import.
            if (Notification.Deliveries != null && Notification.Deliveries.Any())
            {
                builder.OpenElement(42, "div");
                builder.OpenComponent<MudText>(43);
                builder.AddComponentParameter(44, "Typo", Typo.caption);
                builder.AddComponentParameter(45, "Color", Color.Secondary);
                builder.AddComponentParameter(46, "Class", "text-uppercase font-weight-bold mb-1 d-block");
                builder.AddComponentParameter(47, "Style", "letter-spacing: 0.5px;");
                builder.AddComponentParameter(48, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Delivery Channels Status")));
                builder.CloseComponent();

                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "d-flex align-center gap-2 flex-wrap");
                foreach (var del in Notification.Deliveries)
                {
                    // The match is exact and case-sensitive: only DELIVERED and FAILED get the
                    // success or error colour, and any other value, lowercase spellings and null
                    // included, falls through to warning.
                    var statusColor = del.Status == "DELIVERED" ? Color.Success
                        : del.Status == "FAILED" ? Color.Error
                        : Color.Warning;

                    // Every chip reuses sequence 51, which is expected inside a loop because
                    // Blazor matches repeated frames by their order.
                    builder.OpenComponent<MudChip<string>>(51);
                    builder.AddComponentParameter(52, "Size", (Size?)Size.Small);
                    builder.AddComponentParameter(53, "Variant", (Variant?)Variant.Outlined);
                    builder.AddComponentParameter(54, "Color", (Color?)statusColor);
                    builder.AddComponentParameter(55, "Icon", GetChannelIcon(del.Channel));
                    builder.AddComponentParameter(56, "Style", "font-size: 11px;");
                    builder.AddComponentParameter(57, "ChildContent", (RenderFragment)(chip =>
                    {
                        // Chip text reads channel, colon, status, for example EMAIL: DELIVERED.
                        chip.AddContent(0, del.Channel);
                        chip.AddContent(1, ": ");
                        chip.AddContent(2, del.Status);
                    }));
                    builder.CloseComponent();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            // Same whitespace test as in BuildActions, so this hint appears exactly when the Open
            // Related Page button does.
            if (!string.IsNullOrWhiteSpace(Notification.NavigationUrl))
            {
                builder.OpenComponent<MudAlert>(58);
                builder.AddComponentParameter(59, "Severity", Severity.Info);
                builder.AddComponentParameter(60, "Dense", true);
                builder.AddComponentParameter(61, "Class", "rounded-lg");
                builder.AddComponentParameter(62, "ChildContent", (RenderFragment)(alert =>
                    alert.AddMarkupContent(0, "This notification is linked to a system resource or task. Click <strong>Open Related Page</strong> below to view it directly.")));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Close is always rendered; the navigation button is added only when NavigationUrl has
        /// non-whitespace content.
        /// </summary>
        private void BuildActions(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudButton>(0);
            builder.AddComponentParameter(1, "Variant", Variant.Outlined);
            builder.AddComponentParameter(2, "Color", Color.Secondary);
            builder.AddComponentParameter(3, "Size", Size.Small);
            // The callback is created with this component as receiver, so the click handler runs
            // against this component.
            builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(button => button.AddContent(0, "Close")));
            builder.CloseComponent();

            if (!string.IsNullOrWhiteSpace(Notification.NavigationUrl))
            {
                builder.OpenComponent<MudButton>(6);
                builder.AddComponentParameter(7, "Variant", Variant.Filled);
                builder.AddComponentParameter(8, "Color", Color.Primary);
                builder.AddComponentParameter(9, "Size", Size.Small);
                builder.AddComponentParameter(10, "StartIcon", OpenInNewIcon);
                builder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToUrl));
                builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(button => button.AddContent(0, "Open Related Page")));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Returns Ok(true), the same result NavigateToUrl returns, so code awaiting the dialog
        /// cannot tell which button closed it.
        /// </summary>
        private void Close() => MudDialog.Close(DialogResult.Ok(true));

        private void NavigateToUrl()
        {
            // The dialog is dismissed before navigation starts; the URL is tested again here
            // because the handler runs separately from the render that decided to show the button.
            MudDialog.Close(DialogResult.Ok(true));
            if (!string.IsNullOrWhiteSpace(Notification.NavigationUrl))
            {
                Nav.NavigateTo(Notification.NavigationUrl);
            }
        }

        /// <summary>
        /// Maps a channel name to SVG icon markup for the delivery chips, ignoring case through
        /// ToUpperInvariant; EMAIL, SMS and WHATSAPP each have their own path, and any other name
        /// gets the fallback path.
        /// </summary>
        private static string GetChannelIcon(string channel)
        {
            return channel.ToUpperInvariant() switch
            {
                "EMAIL" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V6c0-1.1-.9-2-2-2zm0 4l-8 5-8-5V6l8 5 8-5v2z\"/>",
                "SMS" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 2H4c-1.1 0-1.99.9-1.99 2L2 22l4-4h14c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zM9 11H7V9h2v2zm4 0h-2V9h2v2zm4 0h-2V9h2v2z\"/>",
                "WHATSAPP" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 2H4c-1.1 0-1.99.9-1.99 2L2 22l4-4h14c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zM6 9h12v2H6V9zm8 5H6v-2h8v2zm4-6H6V6h12v2z\"/>",
                _ => "<path d=\"M12 22c1.1 0 2-.9 2-2h-4c0 1.1.89 2 2 2zm6-6v-5c0-3.07-1.64-5.64-4.5-6.32V4c0-.83-.67-1.5-1.5-1.5s-1.5.67-1.5 1.5v.68C7.63 5.36 6 7.92 6 11v5l-2 2v1h16v-1l-2-2z\"/>"
            };
        }

        /// <summary>
        /// Turns a timestamp into a coarse phrase by subtracting it from the current UTC time, so
        /// dt is treated as UTC. The checks run in order: under 60 seconds, under 60 minutes, under
        /// 24 hours, under 2 days, under 7 days, otherwise a local date.
        /// </summary>
        private static string GetRelativeTime(DateTime dt)
        {
            var diff = DateTime.UtcNow - dt;
            // A timestamp later than now gives a negative difference and also lands here.
            if (diff.TotalSeconds < 60) return "Just now";
            // Minutes are truncated: 90 seconds is 1.5 minutes, so m is 1 and the text is 1 min
            // ago; 150 seconds gives 2 mins ago.
            if (diff.TotalMinutes < 60) { var m = (int)diff.TotalMinutes; return $"{m} min{(m > 1 ? "s" : "")} ago"; }
            // Hours are truncated too: 125 minutes is about 2.08 hours, giving 2 hours ago.
            if (diff.TotalHours < 24) { var h = (int)diff.TotalHours; return $"{h} hour{(h > 1 ? "s" : "")} ago"; }
            // Anything from 24 up to 48 hours, for example 30 hours, reads Yesterday.
            if (diff.TotalDays < 2) return "Yesterday";
            // Days are truncated: 3.9 days gives 3 days ago, and the smallest count that can reach
            // this line is 2.
            if (diff.TotalDays < 7) return $"{(int)diff.TotalDays} days ago";
            // From seven days on, only the local calendar date is shown, without the time.
            return dt.ToLocalTime().ToString("dd MMM yyyy");
        }
    }
}
