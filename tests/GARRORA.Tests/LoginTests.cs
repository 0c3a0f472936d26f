/*
 * Renders the Blazor Login page with bUnit on top of the running program's services and checks
 * where each role lands after signing in. Each sign-in gets its own service scope and bUnit
 * context, both disposed before the next, so no login state carries over between them.
 */
using Bunit;
using GARRORA.Components.Pages;
using GARRORA.Components.Pages.Auth;
using GARRORA.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Services;

namespace GARRORA.Tests;

[Collection("app")]
public class LoginTests(AppFixture app)
{
    /// <summary>
    /// Loose JS interop returns defaults for unplanned JavaScript calls, and services bUnit lacks
    /// come from the app scope. Rendering Home only after a successful sign-in lets any navigation
    /// it makes on load show in the returned path.
    /// </summary>
    private static async Task<(BunitContext Ctx, string LandedOn, Login Login)> SignInAsync(AsyncServiceScope scope, string email, string password)
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddMudServices();
        ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        var login = ctx.Render<Login>();
        login.Instance.Email = email;
        login.Instance.Password = password;
        await login.InvokeAsync(login.Instance.SignInAsync);
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        if (login.Instance.ErrorMessage is null) ctx.Render<Home>();
        return (ctx, "/" + nav.ToBaseRelativePath(nav.Uri), login.Instance);
    }

    [Fact]
    public async Task LoginPage_SendsEachRoleToItsLandingPage_AndShowsTheServiceMessageOnAWrongPassword()
    {
        await using (var scope = app.CreateScope())
        {
            var (ctx, landed, _) = await SignInAsync(scope, "partner@garrora.local", "Partner@12345");
            await using (ctx) Assert.Equal("/ca/dashboard", landed);
        }
        await using (var scope = app.CreateScope())
        {
            var (ctx, landed, _) = await SignInAsync(scope, "admin@garrora.local", "Admin@12345");
            await using (ctx) Assert.Equal("/admin/alerts", landed);
        }
        await using (var scope = app.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<GarroraDbContext>();
            var email = TestData.NewEmail();
            await TestData.AddUserAsync(db, email, "Right#Pass1", "CA_STAFF");
            var (ctx, landed, login) = await SignInAsync(scope, email, "wrong");
            await using (ctx)
            {
                Assert.Equal("/", landed);
                // A wrong password leaves the path at "/" and shows the message the sign-in
                // returned.
                Assert.Equal("Invalid email or password.", login.ErrorMessage);
            }
        }
    }
}
