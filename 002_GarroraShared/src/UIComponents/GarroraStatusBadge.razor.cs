/*
 * A Blazor component that draws a compliance status badge in code rather than markup.
 * BuildRenderTree renders one of two shapes: a MudChip when AsChip is true, or a span that holds a
 * MudIcon and a styled label. Each private helper maps Status, or Size for the font, to a colour,
 * icon, label, text colour or background style, with a fallback for values outside the four known
 * statuses. When CustomLabel is not null, it replaces the default label in both shapes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using Garrora.Shared.Common;

namespace Garrora.Shared.UIComponents;

public class GarroraStatusBadge : ComponentBase
{
    [Parameter]
    public ComplianceStatus Status { get; set; } = ComplianceStatus.Ongoing;

    [Parameter]
    public bool AsChip { get; set; } = true;

    [Parameter]
    public string? CustomLabel { get; set; }

    [Parameter]
    public Variant Variant { get; set; } = Variant.Filled;

    [Parameter]
    public MudBlazor.Size Size { get; set; } = MudBlazor.Size.Small;

    [Parameter]
    public string Class { get; set; } = string.Empty;

    /// <summary>
    /// Sequence numbers are fixed constants, 0 to 18, unique across both branches, so the renderer
    /// can match frames between renders. Keep them unique and stable when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (AsChip)
        {
            builder.OpenComponent<MudChip<string>>(0);
            // The chip receives Color, Variant and Size cast to nullable types, while the icon
            // branch below passes the same values uncast.
            builder.AddComponentParameter(1, "Color", (Color?)GetMudColor());
            builder.AddComponentParameter(2, "Variant", (Variant?)Variant);
            builder.AddComponentParameter(3, "Size", (MudBlazor.Size?)Size);
            builder.AddComponentParameter(4, "Icon", GetIcon());
            builder.AddComponentParameter(5, "Class", Class);
            // ChildContent is given as a RenderFragment that writes the label text, which the chip
            // renders as its inner content.
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(7, CustomLabel ?? GetDefaultLabel());
            }));
            builder.CloseComponent();
            // Returning here stops the span branch below from rendering as well.
            return;
        }

        builder.OpenElement(8, "span");
        // Class is appended after the fixed flex classes; with the default empty Class, only the
        // fixed classes apply.
        builder.AddAttribute(9, "class", "d-inline-flex align-center gap-1 " + Class);
        builder.AddAttribute(10, "style", GetInlineStyle());

        builder.OpenComponent<MudIcon>(11);
        builder.AddComponentParameter(12, "Icon", GetIcon());
        builder.AddComponentParameter(13, "Color", GetMudColor());
        builder.AddComponentParameter(14, "Size", Size);
        builder.CloseComponent();

        // Puts whitespace markup between the icon and the label text.
        builder.AddMarkupContent(15, "\n        ");

        builder.OpenElement(16, "span");
        // Font size follows Size and text colour follows Status, e.g. Size.Large with Overdue
        // gives "font-size: 1rem; color: #d32f2f;".
        builder.AddAttribute(17, "style", "font-weight: 600; font-size: " + GetFontSize() + "; color: " + GetTextColor() + ";");
        builder.AddContent(18, CustomLabel ?? GetDefaultLabel());
        builder.CloseElement();

        builder.CloseElement();
    }

    private Color GetMudColor()
    {
        return Status switch
        {
            ComplianceStatus.Ok => Color.Success,
            ComplianceStatus.Overdue => Color.Error,
            ComplianceStatus.Ongoing => Color.Warning,
            ComplianceStatus.NotRelevant => Color.Default,
            _ => Color.Default
        };
    }

    private string GetIcon()
    {
        return Status switch
        {
            ComplianceStatus.Ok => Icons.Material.Filled.CheckCircle,
            ComplianceStatus.Overdue => Icons.Material.Filled.Error,
            ComplianceStatus.Ongoing => Icons.Material.Filled.HourglassTop,
            ComplianceStatus.NotRelevant => Icons.Material.Filled.Block,
            _ => Icons.Material.Filled.HelpOutline
        };
    }

    private string GetDefaultLabel()
    {
        return Status switch
        {
            ComplianceStatus.Ok => "OK / Compliant",
            ComplianceStatus.Overdue => "OVERDUE",
            ComplianceStatus.Ongoing => "Ongoing / Due Soon",
            ComplianceStatus.NotRelevant => "Not Relevant",
            _ => "Unknown"
        };
    }

    private string GetTextColor()
    {
        return Status switch
        {
            ComplianceStatus.Ok => "#2e7d32",
            ComplianceStatus.Overdue => "#d32f2f",
            ComplianceStatus.Ongoing => "#ed6c02",
            ComplianceStatus.NotRelevant => "#757575",
            _ => "#000000"
        };
    }

    private string GetFontSize()
    {
        return Size switch
        {
            MudBlazor.Size.Small => "0.75rem",
            MudBlazor.Size.Medium => "0.875rem",
            MudBlazor.Size.Large => "1rem",
            _ => "0.75rem"
        };
    }

    /// <summary>
    /// The background uses the same status's text colour at 10% opacity, e.g. Ok pairs #2e7d32 with
    /// rgba(46, 125, 50, 0.1). Unknown statuses get an empty inline style.
    /// </summary>
    private string GetInlineStyle()
    {
        return Status switch
        {
            ComplianceStatus.Ok => "padding: 2px 8px; border-radius: 12px; background-color: rgba(46, 125, 50, 0.1);",
            ComplianceStatus.Overdue => "padding: 2px 8px; border-radius: 12px; background-color: rgba(211, 47, 47, 0.1);",
            ComplianceStatus.Ongoing => "padding: 2px 8px; border-radius: 12px; background-color: rgba(237, 108, 2, 0.1);",
            ComplianceStatus.NotRelevant => "padding: 2px 8px; border-radius: 12px; background-color: rgba(117, 117, 117, 0.1);",
            _ => ""
        };
    }
}
