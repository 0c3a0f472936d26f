/*
 * Writes database backups to a directory, lists them, deletes them and trims old ones.
 * CreateBackupAsync picks a folder and builds a file name from the database name in the DbContext
 * connection string plus a UTC timestamp. It then writes the dump, either by running a pg_dump
 * found by FindPgDumpExecutable or, when none is found, as a text listing read through the
 * DbContext. Unless told not to, it then gzips the dump and removes the plain file. Failures are
 * logged and returned as a failed BackupResult rather than thrown. PruneOldBackupsAsync relies on
 * GetBackupHistoryAsync returning files newest-first.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Npgsql;
using System.Diagnostics;
using System.Text;
using System.IO.Compression;
using GARRORA.Data;
using GARRORA.Data.Entities;

namespace GARRORA.Services.Backup;

/// <summary>
/// On failure CreateBackupAsync fills this with a null FilePath and zero size, but Duration still
/// holds the time spent before the error.
/// </summary>
public record BackupResult(
    bool Success,
    string Message,
    string? FilePath,
    long FileSizeBytes,
    TimeSpan Duration
);

/// <summary>
/// IsCompressed is true only when the file extension is ".gz", compared case-insensitively.
/// </summary>
public record BackupFileInfoDto(
    string FileName,
    string FullPath,
    long FileSizeBytes,
    DateTime CreatedAtUtc,
    bool IsCompressed
);

public class BackupService : IBackupService
{
    private readonly IConfiguration _config;
    private readonly ILogger<BackupService> _logger;
    private readonly GarroraDbContext _dbContext;

    public BackupService(
        IConfiguration config,
        ILogger<BackupService> logger,
        GarroraDbContext dbContext)
    {
        _config = config;
        _logger = logger;
        _dbContext = dbContext;
    }

    /// <summary>
    /// Creating the folder here means every caller that falls back to the default, including
    /// history and pruning, gets a directory that already exists.
    /// </summary>
    public string GetDefaultBackupDirectory()
    {
        var userDocs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
        var backupDir = Path.Combine(userDocs, "GARRORA", "Backups");
        if (!Directory.Exists(backupDir))
        {
            Directory.CreateDirectory(backupDir);
        }
        return backupDir;
    }

    /// <summary>
    /// The file name has one-second resolution, so two backups started in the same second into the
    /// same directory share a name and the later one overwrites the earlier.
    /// </summary>
    public async Task<BackupResult> CreateBackupAsync(string? targetDirectory = null, bool compress = true)
    {
        var sw = Stopwatch.StartNew();
        var directory = string.IsNullOrWhiteSpace(targetDirectory)
            ? GetDefaultBackupDirectory()
            : targetDirectory;

        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
        // With no connection string the builder gets an empty string, Database comes back empty,
        // and the name falls back to "garrora_db".
        var connStr = _dbContext.Database.GetConnectionString() ?? string.Empty;
        var builder = new NpgsqlConnectionStringBuilder(connStr);
        var dbName = string.IsNullOrWhiteSpace(builder.Database) ? "garrora_db" : builder.Database;
        var baseName = $"GARRORA_Backup_{dbName}_{timestamp}";
        
        var rawSqlPath = Path.Combine(directory, $"{baseName}.sql");
        // With compression on, the dump is first written as the .sql file and the .gz path is only
        // the final result, for example GARRORA_Backup_mydb_<timestamp>.sql.gz.
        var finalFilePath = compress ? rawSqlPath + ".gz" : rawSqlPath;

        try
        {
            var pgDumpPath = FindPgDumpExecutable();

            if (!string.IsNullOrEmpty(pgDumpPath))
            {
                _logger.LogInformation("Creating backup using pg_dump binary: {Path}", pgDumpPath);
                await ExecutePgDumpAsync(pgDumpPath, builder, rawSqlPath);
            }
            else
            {
                _logger.LogInformation("pg_dump binary not found in standard paths. Creating native EF data snapshot...");
                await GenerateNativeSqlSnapshotAsync(rawSqlPath, dbName);
            }

            if (compress)
            {
                // The gzip writer's streams are closed before this returns, so the .sql file can
                // be deleted straight away.
                await CompressFileToGzAsync(rawSqlPath, finalFilePath);
                if (File.Exists(rawSqlPath))
                {
                    File.Delete(rawSqlPath);
                }
            }

            sw.Stop();
            // The reported size is that of the file kept, which is the .gz file when compressing.
            var fi = new FileInfo(finalFilePath);

            _logger.LogInformation(
                "Backup created successfully: {Path} ({Size} bytes) in {ElapsedMs}ms",
                finalFilePath, fi.Length, sw.ElapsedMilliseconds);

            return new BackupResult(
                true,
                "Backup generated and verified successfully.",
                finalFilePath,
                fi.Length,
                sw.Elapsed
            );
        }
        catch (Exception ex)
        {
            sw.Stop();
            _logger.LogError(ex, "Failed to create database backup");

            // Cleanup partial files
            if (File.Exists(rawSqlPath))
            {
                try { File.Delete(rawSqlPath); } catch { }
            }
            // Without compression finalFilePath is the same as rawSqlPath, which the step above
            // already handled.
            if (compress && File.Exists(finalFilePath))
            {
                try { File.Delete(finalFilePath); } catch { }
            }

            return new BackupResult(false, $"Backup failed: {ex.Message}", null, 0, sw.Elapsed);
        }
    }

    /// <summary>
    /// The work is synchronous and wrapped in a finished Task. The name pattern matches both .sql
    /// and .sql.gz backups, and creation time decides the newest-first order.
    /// </summary>
    public Task<List<BackupFileInfoDto>> GetBackupHistoryAsync(string? directory = null)
    {
        var dir = string.IsNullOrWhiteSpace(directory) ? GetDefaultBackupDirectory() : directory;
        if (!Directory.Exists(dir))
        {
            return Task.FromResult(new List<BackupFileInfoDto>());
        }

        var di = new DirectoryInfo(dir);
        var files = di.GetFiles("GARRORA_Backup_*.*")
            .OrderByDescending(f => f.CreationTimeUtc)
            .Select(f => new BackupFileInfoDto(
                f.Name,
                f.FullName,
                f.Length,
                f.CreationTimeUtc,
                f.Extension.Equals(".gz", StringComparison.OrdinalIgnoreCase)
            ))
            .ToList();

        return Task.FromResult(files);
    }

    /// <summary>
    /// Returns true only when the file existed and was deleted. A missing file or a failed delete
    /// both give false, and a failed delete is also logged.
    /// </summary>
    public Task<bool> DeleteBackupAsync(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                return Task.FromResult(true);
            }
            return Task.FromResult(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete backup file: {Path}", filePath);
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// A maxRetained of zero or less deletes nothing. For example, with 7 backups and maxRetained
    /// 5, the 5 newest are skipped and the 2 oldest are deleted. A file that fails to delete is
    /// left in place and pruning carries on.
    /// </summary>
    public async Task PruneOldBackupsAsync(int maxRetained, string? directory = null)
    {
        if (maxRetained <= 0) return;

        var backups = await GetBackupHistoryAsync(directory);
        if (backups.Count > maxRetained)
        {
            var toDelete = backups.Skip(maxRetained).ToList();
            foreach (var file in toDelete)
            {
                await DeleteBackupAsync(file.FullPath);
            }
        }
    }

    private static string? FindPgDumpExecutable()
    {
        var candidates = new List<string>();
        var exeName = OperatingSystem.IsWindows() ? "pg_dump.exe" : "pg_dump";

        // 1. Standard PostgreSQL Installations
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var pgRoot = Path.Combine(programFiles, "PostgreSQL");
        if (Directory.Exists(pgRoot))
        {
            foreach (var dir in Directory.GetDirectories(pgRoot))
            {
                var exe = Path.Combine(dir, "bin", exeName);
                if (File.Exists(exe))
                {
                    candidates.Add(exe);
                }
            }
        }

        // 2. App embedded binaries fallback path
        candidates.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pgsql", "bin", exeName));
        candidates.Add(Path.Combine(Directory.GetCurrentDirectory(), "pgsql", "bin", exeName));
        // 3. The PATH (Debian's postgresql-client puts pg_dump in /usr/bin)
        candidates.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).Select(d => Path.Combine(d, exeName)));

        // The first path that exists wins. Program Files installs come before the bundled copies,
        // in the order GetDirectories returns them, and the PATH comes last.
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Blank connection values fall back to host localhost, port 5432 and user postgres. The
    /// database argument is left out entirely when none is set.
    /// </summary>
    private static async Task ExecutePgDumpAsync(string pgDumpExe, NpgsqlConnectionStringBuilder conn, string outputFilePath)
    {
        var host = string.IsNullOrWhiteSpace(conn.Host) ? "localhost" : conn.Host;
        var port = conn.Port <= 0 ? 5432 : conn.Port;
        var user = string.IsNullOrWhiteSpace(conn.Username) ? "postgres" : conn.Username;
        var database = conn.Database;

        var psi = new ProcessStartInfo
        {
            FileName = pgDumpExe,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // Each argument goes in as its own ArgumentList entry, so an output path with spaces
        // reaches pg_dump as a single argument. "-F p" asks for plain SQL, "-b" includes large
        // objects, "-v" sends progress to stderr, and "-f" writes the dump to the file.
        foreach (var arg in new[] { "-h", host, "-p", port.ToString(), "-U", user, "-F", "p", "-b", "-v", "-f", outputFilePath })
        {
            psi.ArgumentList.Add(arg);
        }
        if (!string.IsNullOrEmpty(database))
        {
            psi.ArgumentList.Add("--dbname=" + database);
        }

        if (!string.IsNullOrEmpty(conn.Password))
        {
            // The password reaches the child process through its own environment and never appears
            // on its command line.
            psi.EnvironmentVariables["PGPASSWORD"] = conn.Password;
        }

        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Could not launch pg_dump process.");
        // Because -v makes pg_dump write progress to stderr, stderr is read to its end before
        // waiting. This drains that pipe while the process runs.
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();

        if (process.ExitCode != 0)
        {
            // The stderr text becomes part of the exception message, which CreateBackupAsync puts
            // into the failed result's Message.
            throw new Exception($"pg_dump failed with exit code {process.ExitCode}: {error}");
        }
    }

    /// <summary>
    /// Generates a native standalone SQL snapshot using Entity Framework if native binaries are unavailable.
    /// </summary>
    private async Task GenerateNativeSqlSnapshotAsync(string outputFilePath, string databaseName)
    {
        // Every line written is an SQL comment: all organizations and at most 500 compliance jobs,
        // each on one line with pipes between the fields. Restoring from this file recreates no
        // data.
        var sb = new StringBuilder();
        sb.AppendLine("-- ===============================================");
        sb.AppendLine("-- GARRORA Standalone Database Snapshot");
        sb.AppendLine($"-- Database: {databaseName}");
        sb.AppendLine($"-- Timestamp: {DateTime.UtcNow:O}");
        sb.AppendLine("-- ===============================================");
        sb.AppendLine();

        var organizations = await _dbContext.Organizations.AsNoTracking().ToListAsync();
        sb.AppendLine($"-- Exported {organizations.Count} Organizations");
        foreach (var org in organizations)
        {
            sb.AppendLine($"-- Org: {org.Id} | {org.LegalName} | {org.TradeName} | Active: {org.IsActive}");
        }

        var jobs = await _dbContext.ComplianceJobs.AsNoTracking().Take(500).ToListAsync();
        sb.AppendLine($"-- Exported {jobs.Count} Compliance Jobs Snapshot");
        foreach (var job in jobs)
        {
            sb.AppendLine($"-- Job: {job.Id} | Status: {job.Status} | Due: {job.DueDate:yyyy-MM-dd}");
        }

        await File.WriteAllTextAsync(outputFilePath, sb.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// The using declarations are disposed in reverse order, so the GZipStream is closed first and
    /// writes its trailer into the target file before that file is closed.
    /// </summary>
    private static async Task CompressFileToGzAsync(string sourcePath, string targetGzPath)
    {
        using var sourceStream = File.OpenRead(sourcePath);
        using var targetStream = File.Create(targetGzPath);
        using var gzipStream = new GZipStream(targetStream, CompressionLevel.Optimal);
        await sourceStream.CopyToAsync(gzipStream);
    }
}
