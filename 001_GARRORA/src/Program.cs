/*
 * Starts the desktop web server: it picks a working PostgreSQL connection string, registers the
 * Blazor UI, controllers, SignalR and the application services, and then prepares the database and
 * the request pipeline. The connection string is chosen by probing in order: the configured
 * string, then a local engine on port 15432 when that string points at the loopback address, and
 * then an optional direct remote string. The lambdas that configure `GarroraDbContext` read
 * `activeConn` only when a context is built, which happens after `Build()`, so they see the final
 * choice. Before the server runs, a scope creates the schema and seeds data. The pairing endpoint
 * and the browser launch both assume port 5149.
 */
using System.Net.NetworkInformation;
using Npgsql;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Components.Endpoints;
using MudBlazor.Services;
using GARRORA.Components;
using GARRORA.Data;
using GARRORA.Services.Authentication;
using GARRORA.Services.Organizations;
using GARRORA.Services.Alerts;
using GARRORA.Services.Calendar;
using GARRORA.Services.Staff;
using GARRORA.Services.Storage;
using GARRORA.Services.Storage.Providers;
using Microsoft.AspNetCore.SignalR;
using GARRORA.Hubs;
using GARRORA.Services.Chat;
using Garrora.Shared.Common;
using GARRORA.Services.Authorization;
using GARRORA.Services;
using GARRORA.Services.Financial;
using GARRORA.Services.Accounting;
using GARRORA.Services.Common;
using GARRORA.Services.Invoicing;
using GARRORA.Services.Reporting;
using GARRORA.Services.Marketing;
using GARRORA.Services.Admin;
using GARRORA.Services.Backup;
using GARRORA.Services.Billing;
using GARRORA.Services.ComplianceCatalog;
using GARRORA.Services.Sync;
using GARRORA.Services.AI;
using GARRORA.Data.Audit;
namespace GARRORA
{
    /// <summary>
    /// Holds only the entry point; all setup is done inline in `Main`.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Runs the whole startup on the calling thread. The probes, schema creation and seeding
        /// all block until they finish, and `app.Run()` blocks until the host shuts down.
        /// </summary>
        public static void Main(string[] args)
        {
            // Ensure the current working directory is set to the application directory.
            // This prevents application from failing when launched via shortcuts in System32 or other paths.
            if (OperatingSystem.IsWindows())
            {
                // `WebApplication.CreateBuilder` takes its content root from the current directory
                // by default, so this step must run before the builder is created. If it fails,
                // startup goes on with the inherited directory.
                try
                {
                    Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
                }
                catch { }
            }

            // The builder's configuration is read below to pick the connection string, so the
            // probing must follow this line and come before any `AddDbContext` call.
            var builder = WebApplication.CreateBuilder(args);
            
            // Connection-Detection State Machine: Automatically fallback between remote and local databases
            string activeConn = builder.Configuration.GetConnectionString("GarroraMasterConnection") 
                             ?? builder.Configuration.GetConnectionString("DefaultConnection") 
                             ?? "Host=localhost;Port=5432;Database=garrora_db;Username=postgres;Password=<password>;Pooling=true;Minimum Pool Size=5;Maximum Pool Size=100;";

            // 1. Try primary remote synchronization connection first (very fast timeout of 2s for instant startup)
            bool remoteSyncConnected = false;
            // A failed probe of any kind, including a malformed string, is swallowed and leaves
            // `remoteSyncConnected` false. A successful probe keeps `activeConn` exactly as
            // configured.
            try
            {
                var csb = new NpgsqlConnectionStringBuilder(activeConn);
                // `Timeout` is the connect timeout and `CommandTimeout` the command timeout, both
                // in seconds. They are set only on this copy used for the probe, so the string
                // handed to EF Core keeps its own values.
                csb.Timeout = 2;
                csb.CommandTimeout = 2;
                // `using var` closes the probe connection at the end of the try block, so it is
                // never kept for later use.
                using var testConn = new NpgsqlConnection(csb.ConnectionString);
                testConn.Open();
                remoteSyncConnected = true;
            }
            catch { }

            // This block is reached only when the first probe failed.
            if (!remoteSyncConnected)
            {
                // Plain substring tests on the whole string. For example, the built-in default
                // with `Host=localhost;Port=5432` matches on "localhost", while a string with a
                // remote host and port 15432 matches on "15432".
                if (activeConn.Contains("127.0.0.1") || activeConn.Contains("localhost") || activeConn.Contains("15432"))
                {
                    // 2. Try local portable PostgreSQL instance auto-start if connection is still active/loopback
                    if (GARRORA.Helpers.PortablePostgresEngine.EnsureRunning(activeConn))
                    {
                        try
                        {
                            // Verifies the local engine with its own fixed string rather than
                            // `activeConn`, because the configured port can differ from 15432.
                            using var localConn = new NpgsqlConnection("Host=127.0.0.1;Port=15432;Database=garrora_db;Username=postgres;Include Error Detail=true");
                            localConn.Open();
                            // On success, the fixed local string replaces the configured one for
                            // every context created later.
                            activeConn = "Host=127.0.0.1;Port=15432;Database=garrora_db;Username=postgres;Include Error Detail=true";
                            remoteSyncConnected = true;
                        }
                        catch { }
                    }
                }
            }

            // 3. Absolute fallback to direct configured remote address if still not connected
            if (!remoteSyncConnected && !string.IsNullOrEmpty(builder.Configuration.GetConnectionString("DirectRemoteConnection")))
            {
                // The null-forgiving operator is sound here, because the condition above has
                // already rejected a null or empty value.
                string directRemoteConn = builder.Configuration.GetConnectionString("DirectRemoteConnection")!;
                try
                {
                    // This probe allows 3 seconds instead of 2. On success, `activeConn` switches
                    // to this string, and on failure it stays on whatever the earlier steps left.
                    // In that case the first database call below, `EnsureCreated`, fails.
                    var csb = new NpgsqlConnectionStringBuilder(directRemoteConn);
                    csb.Timeout = 3;
                    csb.CommandTimeout = 3;
                    using var testConn = new NpgsqlConnection(csb.ConnectionString);
                    testConn.Open();
                    activeConn = directRemoteConn;
                    Console.WriteLine("[GARRORA] Connected to fallback remote PostgreSQL database");
                }
                catch { }
            }

            // With `DetailedErrors` on, exception details from interactive server circuits are
            // sent to the browser in every environment.
            builder.Services.AddRazorComponents()
                .AddInteractiveServerComponents()
                .AddCircuitOptions(options =>
                {
                    options.DetailedErrors = true;
                });

            builder.Services.AddMudServices();
            builder.Services.AddHttpClient();

            // API Controllers
            builder.Services.AddControllers();

            // Database & Services Configuration
            builder.Services.AddScoped<IOrganizationContextService, OrganizationContextService>();
            // The interceptor is registered as scoped so that each context built in a scope gets
            // that scope's instance, including the one resolved inside the option lambdas below.
            builder.Services.AddScoped<AuditSaveChangesInterceptor>();
            builder.Services.AddScoped<GARRORA.Services.Backup.IBackupService, GARRORA.Services.Backup.BackupService>();
            builder.Services.AddScoped<GARRORA.Services.Sync.ISyncService, GARRORA.Services.Sync.SyncService>();

            // `ServiceLifetime.Scoped` makes the options themselves per scope. That is what lets
            // the lambda resolve a scoped service from `sp` without capturing it into a singleton.
            builder.Services.AddDbContext<GarroraDbContext>((sp, options) =>
            {
                var auditInterceptor = sp.GetRequiredService<AuditSaveChangesInterceptor>();
                options.UseNpgsql(activeConn, npgsqlOptions =>
                {
                    // Up to 5 retries of a transient failure, each delay capped at 3 seconds.
                    // `null` adds no extra error codes to the retryable set.
                    npgsqlOptions.EnableRetryOnFailure(5, System.TimeSpan.FromSeconds(3), null);
                })
                .ConfigureWarnings(w => w.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.PendingModelChangesWarning))
                .AddInterceptors(auditInterceptor);
            }, ServiceLifetime.Scoped);

            // The factory is registered as scoped rather than as the default singleton, so it can
            // be resolved in the same scopes that supply the interceptor.
            builder.Services.AddDbContextFactory<GarroraDbContext>((sp, options) =>
            {
                var auditInterceptor = sp.GetRequiredService<AuditSaveChangesInterceptor>();
                options.UseNpgsql(activeConn, npgsqlOptions =>
                {
                    npgsqlOptions.EnableRetryOnFailure(5, System.TimeSpan.FromSeconds(3), null);
                })
                // The options of AddDbContext above apply here too, and they already add the audit
                // interceptor; adding it twice would write every audit row twice.
                .ConfigureWarnings(w => w.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.PendingModelChangesWarning));
            }, ServiceLifetime.Scoped);

            builder.Services.AddScoped<IAuthService, AuthService>();
            builder.Services.AddHttpClient();
            builder.Services.AddSingleton<IGatewayConfigService, GatewayConfigService>();
            // Singletons live for the whole process. Any service registered here as a singleton
            // cannot take a scoped service, such as the `DbContext`, through its constructor
            // without failing validation.
            builder.Services.AddSingleton<IBaileysManager, BaileysManager>();
            builder.Services.AddSingleton<IEmailSender, ProductionEmailSender>();
            builder.Services.AddSingleton<ISmsSender, ProductionSmsSender>();
            builder.Services.AddSingleton<IWhatsAppSender, ProductionWhatsAppSender>();
            builder.Services.AddSingleton<INotificationTemplateEngine, NotificationTemplateEngine>();
            builder.Services.AddSingleton<INotificationNotifier, NotificationNotifier>();
            builder.Services.AddScoped<IAlertService, AlertService>();
            // The hosted worker is started by the host when `app.Run()` starts it and runs until
            // shutdown, outside any request scope.
            builder.Services.AddHostedService<NotificationBackgroundWorker>();

            builder.Services.AddScoped<IClientService, ClientService>();
            builder.Services.AddScoped<IComplianceService, ComplianceService>();
            builder.Services.AddScoped<IStaffService, StaffService>();
            
            builder.Services.AddScoped<IComplianceCalendarService, ComplianceCalendarService>();

            // Document Vault & Storage Architecture
            builder.Services.AddScoped<IStorageProvider, LocalStorageAgentProvider>();
            // Five implementations share one interface. Resolving `IEnumerable<IStorageProvider>`
            // yields all five in the order registered, while resolving a single `IStorageProvider`
            // yields only the last one, `GarroraManagedStorageProvider`.
            builder.Services.AddScoped<IStorageProvider, S3CompatibleStorageProvider>();
            builder.Services.AddScoped<IStorageProvider, GoogleDriveStorageProvider>();
            builder.Services.AddScoped<IStorageProvider, OneDriveStorageProvider>();
            builder.Services.AddScoped<IStorageProvider, GarroraManagedStorageProvider>();

            builder.Services.AddScoped<IStorageProviderFactory, StorageProviderFactory>();
            builder.Services.AddScoped<IStorageConfigService, StorageConfigService>();
            builder.Services.AddScoped<IDocumentVaultService, DocumentVaultService>();

            // Core App Services
            builder.Services.AddScoped<ILoadingService, LoadingService>();
            
            // Real-Time Chat & Collaboration Services
            builder.Services.AddSignalR();
            // The notifier is a singleton, so one instance outlives each scoped `ChatService`
            // created per circuit or request.
            builder.Services.AddSingleton<IChatNotifier, ChatNotifier>();
            builder.Services.AddScoped<IChatService, ChatService>();
            builder.Services.AddScoped<IInternalMessagingService, InternalMessagingService>();
            
            // Permissions & Role-Based Access Control (RBAC) Services
            builder.Services.AddScoped<IPermissionEvaluationService, PermissionEvaluationService>();
            
            // Financial Year calendar state management
            builder.Services.AddScoped<IFinancialYearService, FinancialYearService>();

            // Double-Entry Accounting Services
            builder.Services.AddScoped<IAccountingService, AccountingService>();

            // SaaS Subscription Billing & Utility Payment (Razorpay) Services
            builder.Services.AddScoped<GARRORA.Services.Billing.ISubscriptionPaymentGateway, GARRORA.Services.Billing.RazorpayPaymentGateway>();
            builder.Services.AddScoped<GARRORA.Services.Billing.ISubscriptionBillingService, GARRORA.Services.Billing.SubscriptionBillingService>();
            builder.Services.AddScoped<GARRORA.Services.Marketing.IMarketingChannelService, GARRORA.Services.Marketing.MarketingChannelService>();

            // Platform Administration & Compliance Catalog Services
            builder.Services.AddScoped<GARRORA.Services.Admin.IPlatformAdminService, GARRORA.Services.Admin.PlatformAdminService>();
            builder.Services.AddScoped<GARRORA.Services.ComplianceCatalog.IComplianceCatalogService, GARRORA.Services.ComplianceCatalog.ComplianceCatalogService>();

            // Reporting, Analytics & Summary Services
            builder.Services.AddScoped<IReportService, ReportService>();

            // Professional Invoicing & Skia Rendering Engines
            builder.Services.AddSingleton<ISkiaInvoiceRenderingEngine, SkiaInvoiceRenderingEngine>();
            builder.Services.AddScoped<IInvoiceService, InvoiceService>();

            // Local AI Assistant
            builder.Services.AddSingleton<ILocalAiEngine, LocalAiEngine>();
            builder.Services.AddScoped<IAiContextBuilder, AiContextBuilder>();
            builder.Services.AddScoped<ILocalAiAssistantService, LocalAiAssistantService>();
            builder.Services.AddSingleton<IInMemoryDocumentExtractor, InMemoryDocumentExtractor>();

            // Ensure Kestrel listens on the configured network IP (defaults to 0.0.0.0:5149)
            if (string.IsNullOrEmpty(builder.Configuration["urls"]) &&
                string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ASPNETCORE_URLS")))
            {
                builder.WebHost.UseUrls("http://0.0.0.0:5149");
            }

            // After this line, service registrations are frozen and `activeConn` is final for the
            // DB option lambdas.
            var app = builder.Build();

            using (var scope = app.Services.CreateScope())
            {
                // Creates the database and its schema only when the database does not exist; an
                // existing database is left as it is. Resolving the context here also runs the
                // option lambda, so this is the first real use of `activeConn`.
                scope.ServiceProvider.GetRequiredService<GarroraDbContext>().Database.EnsureCreated();
                // `ActivatorUtilities` builds `DatabaseSeeder` from the scope's services even
                // though the seeder is not registered. Blocking on the task ensures seeding
                // completes before the first request is served.
                ActivatorUtilities.CreateInstance<DatabaseSeeder>(scope.ServiceProvider).SeedAsync().GetAwaiter().GetResult();
            }

            // In Development no handler is added here, so unhandled exceptions reach the developer
            // exception page, which the host adds by default.
            if (!app.Environment.IsDevelopment())
            {
                app.UseExceptionHandler("/Error");
            }

            // Responses with an error status code and no body are re-run through the pipeline at
            // `/not-found`, and each re-run gets a fresh service scope.
            app.UseStatusCodePagesWithReExecute("/not-found", createScopeForStatusCodePages: true);
            // HTTPS redirection is opt-in and defaults to off, since the default binding above is
            // plain HTTP only.
            if (app.Configuration.GetValue<bool>("EnableHttpsRedirection", false))
            {
                app.UseHttpsRedirection();
            }
            // Antiforgery tokens are validated on form posts to endpoints that require them, which
            // includes the Razor component endpoints mapped below.
            app.UseAntiforgery();
            app.MapStaticAssets();
            app.MapControllers();
            // Clients open the chat SignalR connection at this path.
            app.MapHub<ChatHub>("/hubs/chat");

            // Gives a client the address at which this machine can be reached on the local
            // network.
            app.MapGet("/api/mobile/pairing-info", () =>
            {
                var ip = "127.0.0.1";
                try
                {
                    ip = NetworkInterface.GetAllNetworkInterfaces()
                        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                        .FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.Address.ToString() ?? "127.0.0.1";
                }
                catch { }

                // Apart from `ip`, `url` and `timestamp`, every field is a fixed literal.
                // `timestamp` is in UTC.
                return Results.Ok(new
                {
                    serverName = "GARRORA Desktop",
                    version = "10.0.1",
                    status = "Ready",
                    port = 5149,
                    ip = ip,
                    url = $"http://{ip}:5149",
                    webApiUrl = "https://api.vendor-portal.example/access",
                    timestamp = DateTime.UtcNow
                });
            });

            app.MapRazorComponents<App>()
                .AddInteractiveServerRenderMode();

            if (OperatingSystem.IsWindows())
            {
                // `ApplicationStarted` fires only once the server has started, so the page is
                // served by the time the browser opens it.
                app.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStarted.Register(() =>
                {
                    var url = "http://localhost:5149";
                    try
                    {
                        // With shell execution on, the URL opens in the default handler registered
                        // for http links.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = url,
                            UseShellExecute = true
                        });
                    }
                    catch
                    {
                        // Each fallback below is tried only if the attempt before it throws.
                        try
                        {
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = "cmd.exe",
                                Arguments = "/c start " + url,
                                CreateNoWindow = true,
                                UseShellExecute = false
                            });
                        }
                        catch 
                        {
                            try
                            {
                                // The last two attempts name browser executables directly and rely
                                // on Windows finding them. If every attempt throws, the server
                                // keeps running without a browser window.
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                                {
                                    FileName = "chrome.exe",
                                    Arguments = url,
                                    UseShellExecute = true
                                });
                            }
                            catch
                            {
                                try
                                {
                                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                                    {
                                        FileName = "msedge.exe",
                                        Arguments = url,
                                        UseShellExecute = true
                                    });
                                }
                                catch { }
                            }
                        }
                    }
                });
            }

            // Blocks until the host shuts down; `Main` returns only after that.
            app.Run();
        }
    }
}
