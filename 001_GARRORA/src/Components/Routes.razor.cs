/*
 * Sets up routing. The router looks in the app assembly for routable components and renders a
 * matched page inside MainLayout unless the page names its own layout. It shows the NotFound page
 * when no route matches the address.
 */
using System;
using Microsoft.AspNetCore.Components;
namespace GARRORA.Components;
public class Routes : ComponentBase
{
    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.Router>(0);
        // Route templates are read only from the assembly that contains Program.
        __builder.AddComponentParameter(1, "AppAssembly", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Reflection.Assembly>(typeof(Program).Assembly));
        __builder.AddComponentParameter(2, "NotFoundPage", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Type>(typeof(Pages.NotFound)));
        // Found runs for each matched address with that address's RouteData and renders the page
        // before FocusOnNavigate.
        __builder.AddAttribute(3, "Found", (global::Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.RouteData>)((routeData) => (__builder2) => {
            __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.RouteView>(4);
            __builder2.AddComponentParameter(5, "RouteData", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.RouteData>(routeData));
            __builder2.AddComponentParameter(6, "DefaultLayout", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Type>(typeof(Layout.MainLayout)));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(7, "\r\n        ");
            __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.FocusOnNavigate>(8);
            __builder2.AddComponentParameter(9, "RouteData", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.RouteData>(routeData));
            // After each navigation, focus moves to the first h1 on the new page, so keyboard and
            // screen reader users start at the heading.
            __builder2.AddComponentParameter(10, "Selector", (object)"h1");
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }
}
#pragma warning restore 1591
