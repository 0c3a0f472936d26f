/*
 * Renders a centered placeholder block: an icon inside a grey circle, a bold title, a secondary
 * message, and optional caller-supplied action content. The whole tree is built by hand in
 * BuildRenderTree instead of Razor markup. The parameters only feed that rendering, and
 * Description is an alias that reads and writes Message.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace GARRORA.Components.Common
{
    public class EmptyState : ComponentBase
    {
        /// <summary>
        /// Main visual path data markup for the Material Design icon.
        /// </summary>
        [Parameter] public string Icon { get; set; } = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 6h-8l-2-2H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2zm0 12H4V8h16v10z\"/>";

        /// <summary>
        /// Title of the empty state.
        /// </summary>
        [Parameter] public string Title { get; set; } = "No records found";

        /// <summary>
        /// Helper text or instructions under the main title.
        /// </summary>
        [Parameter] public string Message { get; set; } = "There is no information to display here at the moment.";

        /// <summary>
        /// Synonym parameter for Message.
        /// </summary>
        [Parameter]
        public string Description
        {
            // Description has no storage of its own, so whichever of Description or Message is set
            // last decides the text shown.
            get => Message;
            // A null assigned through Description is stored as an empty string, so the message
            // paragraph still renders but is empty.
            set => Message = value ?? string.Empty;
        }

        /// <summary>
        /// Optional RenderFragment/Action slot below text (e.g. "Create Record" buttons).
        /// </summary>
        [Parameter] public RenderFragment ActionContent { get; set; } = default!;

        /// <summary>
        /// The sequence numbers are fixed literals so that Blazor's diff can pair frames between
        /// renders. When adding frames, give them new unique literals and never compute them.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex flex-column align-center justify-center pa-8 text-center my-6");

            // Icon inside a tinted circle
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "pa-4 rounded-circle mb-3");
            // The circle takes its tint from the MudBlazor theme variable, so it follows the
            // active palette.
            builder.AddAttribute(4, "style", "background-color: var(--mud-palette-background-grey);");
            builder.OpenComponent<MudIcon>(5);
            builder.AddComponentParameter(6, "Icon", Icon);
            builder.AddComponentParameter(7, "Color", Color.Secondary);
            builder.AddComponentParameter(8, "Size", Size.Large);
            builder.CloseComponent();
            builder.CloseElement();

            // Title
            builder.OpenComponent<MudText>(9);
            builder.AddComponentParameter(10, "Typo", Typo.h6);
            builder.AddComponentParameter(11, "Class", "font-weight-bold mb-1");
            // Title is not HTML-encoded by hand; AddContent emits it as text, so markup in it
            // shows literally.
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(titleBuilder =>
            {
                titleBuilder.AddContent(13, Title);
            }));
            builder.CloseComponent();

            // Message
            builder.OpenComponent<MudText>(14);
            builder.AddComponentParameter(15, "Typo", Typo.body2);
            builder.AddComponentParameter(16, "Color", Color.Secondary);
            builder.AddComponentParameter(17, "Class", "mb-4");
            builder.AddComponentParameter(18, "Style", "max-width: 400px;");
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(messageBuilder =>
            {
                messageBuilder.AddContent(20, Message);
            }));
            builder.CloseComponent();

            // With no ActionContent, no wrapper div is emitted. Skipping sequences 21 and 22 in
            // that case is fine because they stay tied to this branch.
            if (ActionContent != null)
            {
                builder.OpenElement(21, "div");
                builder.AddContent(22, ActionContent);
                builder.CloseElement();
            }

            // This closes the outer div opened at sequence 0; every Open call above must be
            // matched before this point.
            builder.CloseElement();
        }
    }
}
