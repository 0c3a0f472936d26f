/*
 * Renders a sign-in style page shell using MudBlazor: a fixed light theme, the popover, dialog and
 * snackbar hosts, then the page Body centred in a full-height panel with a soft gradient. Sequence
 * numbers run through the nested fragments (0 to 15), giving each frame a fixed position for
 * render diffing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace GARRORA.Components.Layout;

public class AuthLayout : LayoutComponentBase
{
    /// <summary>
    /// Static, so one theme instance is shared by every render of this layout.
    /// </summary>
    internal static readonly MudTheme _authTheme = new()
    {
        PaletteLight = new PaletteLight
        {
            Primary = "#2563EB",
            Secondary = "#475569",
            AppbarBackground = "#1E293B",
            Background = "#F8FAFC",
            Surface = "#FFFFFF",
            LinesDefault = "#E2E8F0",
            Success = "#16A34A",
            Warning = "#D97706",
            Error = "#DC2626",
            Info = "#0284C7"
        },
        Typography = new Typography()
        {
            Default = new DefaultTypography()
            {
                FontFamily = ["Roboto", "Helvetica", "Arial", "sans-serif"]
            }
        }
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The MudBlazor providers come before the layout, so popovers, dialogs and snackbars
        // opened from Body have hosts to render into.
        builder.OpenComponent<MudThemeProvider>(0);
        builder.AddComponentParameter(1, "Theme", _authTheme);
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\n");
        builder.OpenComponent<MudPopoverProvider>(3);
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n");
        builder.OpenComponent<MudDialogProvider>(5);
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\n");
        builder.OpenComponent<MudSnackbarProvider>(7);
        builder.CloseComponent();
        builder.AddMarkupContent(8, "\n\n");
        builder.OpenComponent<MudLayout>(9);
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(layoutBuilder =>
        {
            layoutBuilder.OpenComponent<MudMainContent>(11);
            // The flex classes centre Body on both axes, and min-height 100vh stretches the panel
            // to the full viewport height.
            layoutBuilder.AddComponentParameter(12, "Class", "d-flex align-center justify-center pa-4");
            layoutBuilder.AddComponentParameter(13, "Style", "background: radial-gradient(circle at top right, #EEF2F6, #F8FAFC); min-height: 100vh;");
            layoutBuilder.AddAttribute(14, "ChildContent", (RenderFragment)(contentBuilder =>
            {
                // Body is the routed page content that this layout wraps.
                contentBuilder.AddContent(15, Body);
            }));
            layoutBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
