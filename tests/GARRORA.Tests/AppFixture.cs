using GARRORA.Data;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GARRORA.Tests;

/// <summary>
/// Starts the program itself (Program.Main through WebApplicationFactory) on a fresh test database,
/// so every test runs through the services, schema and seed that the program wires up.
/// </summary>
public sealed class AppFixture : IDisposable
{
    public static readonly string ConnectionString = Environment.GetEnvironmentVariable("GARRORA_TEST_DB")
        ?? "Host=localhost;Port=5432;Database=garrora_test;Username=postgres;Password=postgres";

    public WebApplicationFactory<Program> Factory { get; }

    public AppFixture()
    {
        using (var db = new GarroraDbContext(new DbContextOptionsBuilder<GarroraDbContext>().UseNpgsql(ConnectionString).Options))
        {
            db.Database.EnsureDeleted();
        }
        Environment.SetEnvironmentVariable("ConnectionStrings__GarroraMasterConnection", ConnectionString);
        Factory = new WebApplicationFactory<Program>();
        _ = Factory.Services;
    }

    public AsyncServiceScope CreateScope() => Factory.Services.CreateAsyncScope();

    public void Dispose() => Factory.Dispose();
}

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture>
{
}
