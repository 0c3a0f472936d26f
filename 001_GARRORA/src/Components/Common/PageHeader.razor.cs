/*
 * Builds a page header directly in the render tree. An outer flex container holds a left column
 * and, when supplied, an actions slot on the right. The left column has a row with an optional
 * icon, a bold title and an optional outlined badge chip, with an optional subtitle below that
 * row. An optional string that is null or empty leaves its element out entirely.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace GARRORA.Components.Common;

public class PageHeader : ComponentBase
{
    /// <summary>
    /// Title is editor-required but defaults to empty, so leaving it out renders an empty heading
    /// rather than failing.
    /// </summary>
    [Parameter, EditorRequired] public string Title { get; set; } = string.Empty;
    [Parameter] public string? Subtitle { get; set; }
    [Parameter] public string? Icon { get; set; }
    [Parameter] public Color IconColor { get; set; } = Color.Primary;
    [Parameter] public string? BadgeText { get; set; }
    [Parameter] public Color BadgeColor { get; set; } = Color.Info;
    [Parameter] public RenderFragment? ActionContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // On narrow screens the header stacks vertically; from the sm breakpoint up it becomes a
        // row with both sides spread apart and vertically centered.
        builder.AddAttribute(1, "class", "d-flex flex-column flex-sm-row justify-space-between align-start align-sm-center gap-4 mb-6 pb-4 border-b");

        builder.OpenElement(2, "div");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "d-flex align-center gap-2 mb-1");

        // Sequence numbers are fixed per call site, so render diffing still matches frames when
        // these conditional blocks are skipped.
        if (!string.IsNullOrEmpty(Icon))
        {
            builder.OpenComponent<MudIcon>(5);
            builder.AddComponentParameter(6, "Icon", Icon);
            builder.AddComponentParameter(7, "Color", IconColor);
            builder.AddComponentParameter(8, "Size", Size.Medium);
            builder.CloseComponent();
        }

        builder.OpenComponent<MudText>(9);
        builder.AddComponentParameter(10, "Typo", Typo.h5);
        builder.AddComponentParameter(11, "Class", "font-weight-bold");
        builder.AddComponentParameter(12, "Color", Color.Dark);
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(content => content.AddContent(14, Title)));
        builder.CloseComponent();

        if (!string.IsNullOrEmpty(BadgeText))
        {
            builder.OpenComponent<MudChip<string>>(15);
            builder.AddComponentParameter(16, "Color", (Color?)BadgeColor);
            builder.AddComponentParameter(17, "Size", (Size?)Size.Small);
            builder.AddComponentParameter(18, "Variant", (Variant?)Variant.Outlined);
            builder.AddComponentParameter(19, "Class", "ml-2 font-weight-medium");
            builder.AddAttribute(20, "ChildContent", (RenderFragment)(content => content.AddContent(21, BadgeText)));
            builder.CloseComponent();
        }

        // Closing the icon/title/badge row here places the subtitle beneath it, inside the same
        // left column.
        builder.CloseElement();

        if (!string.IsNullOrEmpty(Subtitle))
        {
            builder.OpenComponent<MudText>(22);
            builder.AddComponentParameter(23, "Typo", Typo.body2);
            builder.AddComponentParameter(24, "Color", Color.Secondary);
            builder.AddAttribute(25, "ChildContent", (RenderFragment)(content => content.AddContent(26, Subtitle)));
            builder.CloseComponent();
        }

        builder.CloseElement();

        if (ActionContent != null)
        {
            builder.OpenElement(27, "div");
            // When the header is stacked, w-100 stretches this slot to full width with
            // right-aligned actions; from sm up, w-sm-auto shrinks it to its content.
            builder.AddAttribute(28, "class", "d-flex align-center gap-2 flex-wrap w-100 w-sm-auto justify-end");
            builder.AddContent(29, ActionContent);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
