/*
 * Holds database connection settings with defaults and builds a PostgreSQL key=value connection
 * string from the host, port, database, user, password and SSL fields; the mode, tenant key and
 * cloud URL are not used by the builder.
 */
using System.Text.Json;

namespace GARRORA.Helpers;

public class DatabaseConfigModel
{
    public string Mode { get; set; } = "Local";
    public string Host { get; set; } = "localhost";
    public int Port { get; set; } = 5432;
    public string Database { get; set; } = "garrora_db";
    public string Username { get; set; } = "postgres";
    public string Password { get; set; } = "<db-password>";
    public bool UseSsl { get; set; } = false;

    public string TenantKey { get; set; } = "";
    public string CloudApiUrl { get; set; } = "https://api.cloudsync.example";

    public string BuildConnectionString()
    {
        // A false UseSsl still gives Prefer rather than Disable, so SSL is used when the server
        // offers it.
        string sslMode = UseSsl ? "SSL Mode=Require;" : "SSL Mode=Prefer;";
        // A blank or whitespace password leaves the Password key out entirely.
        string passwordPart = string.IsNullOrWhiteSpace(Password) ? "" : $"Password={Password};";
        return $"Host={Host};Port={Port};Database={Database};Username={Username};{passwordPart}{sslMode}Pooling=true;Minimum Pool Size=5;Maximum Pool Size=100;Include Error Detail=true;";
    }
}
