using System.Diagnostics;
using Npgsql;

namespace GARRORA.Helpers;

/// <summary>
/// Starts the PostgreSQL bundled in pgsql/ beside the app (AppContext.BaseDirectory, then the
/// current directory, as BackupService looks for pg_dump) on 127.0.0.1:15432 with its data in
/// pgsql/data: initdb once (superuser postgres, trust authentication), pg_ctl start, then
/// database garrora_db when missing.
/// </summary>
public static class PortablePostgresEngine
{
    private const int Port = 15432;
    private const string AdminConnection = "Host=127.0.0.1;Port=15432;Username=postgres;Database=postgres;Timeout=3;Pooling=false";

    /// <summary>
    /// Returns whether the bundled server accepts connections; false at once when no bundle is
    /// found, and false rather than throwing on any failure. The connection string is not used:
    /// Program connects to garrora_db on 15432 afterwards.
    /// </summary>
    public static bool EnsureRunning(string connectionString)
    {
        try
        {
            var exe = OperatingSystem.IsWindows() ? ".exe" : "";
            var root = new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() }
                .Select(dir => Path.Combine(dir, "pgsql"))
                .FirstOrDefault(dir => File.Exists(Path.Combine(dir, "bin", "pg_ctl" + exe)));
            if (root == null) return false;

            var bin = Path.Combine(root, "bin");
            var data = Path.Combine(root, "data");
            if (!File.Exists(Path.Combine(data, "PG_VERSION"))
                && Run(Path.Combine(bin, "initdb" + exe), "-D", data, "-U", "postgres", "-A", "trust", "-E", "UTF8") != 0)
                return false;

            // TCP on 127.0.0.1 only; -k "" turns off the Unix socket, whose compiled-in folder
            // may not be writable.
            if (!CanConnect())
                Run(Path.Combine(bin, "pg_ctl" + exe), "-D", data, "-l", Path.Combine(root, "postgres.log"),
                    "-o", $"-p {Port} -h 127.0.0.1 -k \"\"", "-w", "-t", "60", "start");
            if (!CanConnect()) return false;

            using var connection = new NpgsqlConnection(AdminConnection);
            connection.Open();
            using var exists = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = 'garrora_db'", connection);
            if (exists.ExecuteScalar() == null)
            {
                using var create = new NpgsqlCommand("CREATE DATABASE garrora_db", connection);
                create.ExecuteNonQuery();
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool CanConnect()
    {
        try
        {
            using var connection = new NpgsqlConnection(AdminConnection);
            connection.Open();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs a bundled tool to its end (at most two minutes) and returns its exit code, -1 when it
    /// does not finish.
    /// </summary>
    private static int Run(string fileName, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(fileName) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo)!;
        return process.WaitForExit(TimeSpan.FromMinutes(2)) ? process.ExitCode : -1;
    }
}
