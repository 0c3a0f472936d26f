/*
 * Supplies part of the chat page that draws the header of the new-conversation modal by hand with
 * a RenderTreeBuilder and tracks whether that modal is shown. The header is an icon, a title and
 * subtitle, and a close button. Both the setter and the close button write the shared
 * _showNewConversationModal flag.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using GARRORA.Data;
using GARRORA.Services;
using System.Security.Claims;

namespace GARRORA.Components.Pages.CA;

public partial class CaChat : ComponentBase, IDisposable
{
    private void SetShowNewConversationModal(bool value)
    {
        _showNewConversationModal = value;
    }

    /// <summary>
    /// Sequence numbers stay fixed and in source order so the diffing between renders can match
    /// frames.
    /// </summary>
    private void BuildNewConversationHeader(RenderTreeBuilder builder)
    {
        // Outer flex row: the title group sits at the left, and justify-space-between pushes the
        // close button to the right edge.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-center justify-space-between w-100");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex align-center gap-2");

        builder.OpenComponent<MudIcon>(4);
        builder.AddComponentParameter(5, "Icon", Icons.Material.Filled.AddComment);
        builder.AddComponentParameter(6, "Color", Color.Primary);
        builder.CloseComponent();

        builder.OpenElement(7, "div");

        builder.OpenComponent<MudText>(8);
        builder.AddComponentParameter(9, "Typo", Typo.h6);
        builder.AddComponentParameter(10, "Class", "font-weight-bold");
        // Each ChildContent lambda gets its own builder, so its sequence numbers only need to be
        // unique within that fragment.
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(content => content.AddContent(12, "Start New Conversation")));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(13);
        builder.AddComponentParameter(14, "Typo", Typo.caption);
        builder.AddComponentParameter(15, "Color", Color.Secondary);
        builder.AddComponentParameter(16, "ChildContent", (RenderFragment)(content => content.AddContent(17, "Initiate 1-on-1 direct chat or collaboration channels")));
        builder.CloseComponent();

        // The first close ends the text column and the second ends the icon-and-text group; they
        // must mirror the opens in reverse order.
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<MudIconButton>(18);
        builder.AddComponentParameter(19, "Icon", Icons.Material.Filled.Close);
        builder.AddComponentParameter(20, "Size", Size.Small);
        // Passing this as receiver makes the component re-render after the click, so clearing the
        // flag hides the modal.
        builder.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showNewConversationModal = false));
        builder.AddComponentParameter(22, "aria-label", "Close");
        builder.CloseComponent();

        builder.CloseElement();
    }
}
