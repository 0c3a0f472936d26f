/*
 * Shows a centered spinner and status text while `OnInitialized` immediately routes the visitor by
 * authentication and role, so this page is only a transient landing point. The organization
 * context service supplies the authentication flag, the current user and its roles. Every branch
 * calls `NavigateTo` with `replace: true`, which replaces the history entry for "/" so Back does
 * not return here. The nested attribute class puts the page in interactive server render mode.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using GARRORA.Services.Organizations;

namespace GARRORA.Components.Pages;

[Route("/")]
[Home.InteractiveServerRenderModeAttribute]
public class Home : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IOrganizationContextService OrgContext { get; set; } = default!;

    /// <summary>
    /// The sequence numbers 0 through 13 are constant literals so Blazor's diffing can match frames
    /// between renders; adding or reordering frames needs fresh, unique numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex flex-column align-center justify-center pa-12");
        builder.AddAttribute(2, "style", "min-height: 80vh;");

        builder.OpenComponent<MudProgressCircular>(3);
        builder.AddComponentParameter(4, "Color", Color.Primary);
        builder.AddComponentParameter(5, "Indeterminate", true);
        builder.AddComponentParameter(6, "Size", Size.Large);
        builder.AddComponentParameter(7, "Class", "mb-4");
        builder.CloseComponent();

        builder.AddMarkupContent(8, "\n    ");

        builder.OpenComponent<MudText>(9);
        builder.AddComponentParameter(10, "Typo", Typo.body1);
        builder.AddComponentParameter(11, "Color", Color.Secondary);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(13, "Resolving organization workspace & routing...")));
        builder.CloseComponent();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // A second check follows because an authenticated user can still lack a resolved context;
        // both cases go to /login.
        if (!OrgContext.IsAuthenticated)
        {
            Nav.NavigateTo("/login", replace: true);
            return;
        }

        var user = OrgContext.CurrentContext;
        if (user is null)
        {
            Nav.NavigateTo("/login", replace: true);
            return;
        }

        // Branch order sets precedence, so a user holding both PLATFORM_ADMIN and CLIENT_ADMIN
        // lands on /admin/alerts, and a user with none of the listed roles falls through to
        // /ca/dashboard.
        if (user.Roles.Contains("PLATFORM_ADMIN"))
            Nav.NavigateTo("/admin/alerts", replace: true);
        else if (user.Roles.Contains("CA_PARTNER") || user.Roles.Contains("CA_STAFF"))
            Nav.NavigateTo("/ca/dashboard", replace: true);
        else if (user.Roles.Contains("CLIENT_ADMIN"))
            Nav.NavigateTo("/client/dashboard", replace: true);
        else
            Nav.NavigateTo("/ca/dashboard", replace: true);
    }

    /// <summary>
    /// Subclasses `RenderModeAttribute` so the class-level attribute selects interactive server
    /// rendering for this page.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
