/*
 * Holds the view state of a chat page component and renders the buttons in its header. The fields
 * keep the full and filtered conversation lists, the open message list, the draft text with
 * pending attachments, and the inputs for starting a new conversation. RenderHeaderActions writes
 * two MudBlazor buttons into the render tree it is given. One button's click runs
 * LoadConversationsAsync and the other's runs OpenNewConversationModal, both on this same
 * instance.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using GARRORA.DTOs;

namespace GARRORA.Components.Pages.CA;

public partial class CaChat : ComponentBase, IDisposable
{
    /// <summary>
    /// Starts true, so the component begins in the loading state before any load has run.
    /// </summary>
    private bool _isLoadingConversations = true;
    
    /// <summary>
    /// Collection expressions start every list empty, never null.
    /// </summary>
    private List<ConversationListItemDto> _allConversations = [];
    /// <summary>
    /// Kept apart from _allConversations so a narrowed view can exist without losing the full list.
    /// </summary>
    private List<ConversationListItemDto> _filteredConversations = [];
    private List<MessageDto> _messagesList = [];
    private string _searchTerm = "";
    private string _contextFilter = "ALL";
    private string _composedMessage = "";
    private List<DocumentItemDto> _pendingAttachmentDocs = [];
    
    // New Conversation state
    private string _newConvTitle = "";
    private string _newConvContextType = "DIRECT_STAFF";
    private string _newConvMode = "DIRECT_STAFF";
    /// <summary>
    /// A set keeps each selected member id at most once; adding a Guid already present leaves it
    /// unchanged.
    /// </summary>
    private HashSet<Guid> _newConvSelectedMemberIds = [];
    /// <summary>
    /// Pairs each id with its display name in a tuple, not in a DTO.
    /// </summary>
    private List<(Guid Id, string Name)> _clientsList = [];
    private List<ChatParticipantDto> _staffList = [];
    private List<ChatParticipantDto> _clientUsersList = [];
    private List<ChatParticipantDto> _consultantsList = [];
    
    private List<DocumentItemDto> _availableVaultDocs = [];
    private string _editContent = "";
    
    /// <summary>
    /// Writes into the caller's builder rather than returning a fragment. The sequence numbers 9 to
    /// 27 are fixed literals that Blazor's diffing matches frames by, so they must stay constant
    /// and unique within this builder.
    /// </summary>
    private void RenderHeaderActions(RenderTreeBuilder __builder1)
    {
        {
            __builder1.OpenComponent<MudButton>(9);
            // TypeCheck only makes sure the value has the parameter's type. The value is boxed to
            // object for AddComponentParameter.
            __builder1.AddComponentParameter(10, "Variant", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Variant>(Variant.Outlined));
            __builder1.AddComponentParameter(11, "Color", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Color>(Color.Secondary));
            __builder1.AddComponentParameter(12, "StartIcon", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>"));
            __builder1.AddComponentParameter(13, "Size", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Size>(Size.Small));
            // Passing this as receiver makes Blazor re-render this component once the awaited Task
            // returns. The mouse arguments are not used.
            __builder1.AddComponentParameter(14, "OnClick", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new global::System.Func<global::System.Threading.Tasks.Task>(this.LoadConversationsAsync))));
            __builder1.AddComponentParameter(15, "Class", (object)"font-weight-medium");
            // The label is a RenderFragment with its own builder, so its sequence numbers belong
            // to that inner scope.
            __builder1.AddAttribute(16, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
                __builder2.AddMarkupContent(17, "\n                Refresh\n            ");
            }
            ));
            // Must close the button before the next sibling is written, or the tree nesting
            // breaks.
            __builder1.CloseComponent();
            // Whitespace markup between the two buttons keeps the spacing of inline content.
            __builder1.AddMarkupContent(18, "\n            ");
            __builder1.OpenComponent<MudButton>(19);
            __builder1.AddComponentParameter(20, "Variant", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Variant>(Variant.Filled));
            __builder1.AddComponentParameter(21, "Color", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Color>(Color.Primary));
            __builder1.AddComponentParameter(22, "StartIcon", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M21.99 4c0-1.1-.89-2-1.99-2H4c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h14l4 4-.01-18zM17 11h-4v4h-2v-4H7V9h4V5h2v4h4v2z\"/>"));
            __builder1.AddComponentParameter(23, "Size", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Size>(Size.Small));
            // Wraps a synchronous Action, so the re-render follows as soon as
            // OpenNewConversationModal returns.
            __builder1.AddComponentParameter(24, "OnClick", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new global::System.Action(OpenNewConversationModal))));
            __builder1.AddComponentParameter(25, "Class", (object)"font-weight-bold");
            __builder1.AddAttribute(26, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
                __builder2.AddMarkupContent(27, "\n                New Conversation\n            ");
            }
            ));
            // Closes the second button, which leaves the builder at the same depth it had on
            // entry.
            __builder1.CloseComponent();
        }
    }
}
