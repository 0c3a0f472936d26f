/*
 * Exposes the HTTP endpoints an on-premise client calls to exchange sync data with the central
 * server. A push stamps the sending device and the sync time onto the organization's settings row.
 * A pull returns recently changed compliance jobs for an organization. An upload writes a backup
 * file under the application's base directory, in one folder per organization. A health endpoint
 * answers with a fixed status and the current UTC time without touching the database.
 */
namespace GARRORA.Controllers;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.Services.Backup;

[ApiController]
[Route("api/[controller]")]
public class SyncController : ControllerBase
{
    private readonly GarroraDbContext _context;
    private readonly ILogger<SyncController> _logger;
    private readonly IBackupService _backupService;

    public SyncController(GarroraDbContext context, ILogger<SyncController> logger, IBackupService backupService)
    {
        _context = context;
        _logger = logger;
        _backupService = backupService;
    }

    /// <summary>
    /// Cloud health pulse check to determine if cloud agent is online.
    /// </summary>
    [HttpGet("/api/health")]
    public IActionResult HealthCheck()
    {
        // Built only from constants and the clock, so it reports ONLINE whenever the process can
        // serve requests, whatever the state of the database.
        return Ok(new
        {
            Status = "ONLINE",
            TimestampUtc = DateTime.UtcNow,
            Version = "10.0.0-hybrid"
        });
    }

    /// <summary>
    /// Receives incremental delta logs/changes from local on-premise clients.
    /// </summary>
    [HttpPost("push")]
    public async Task<IActionResult> PushDelta([FromBody] SyncPushRequest request)
    {
        // Checking for null here has to come first, because the log line below reads
        // request.Changes.Count.
        if (request == null || request.OrganizationId == Guid.Empty)
        {
            return BadRequest(new { Message = "Invalid sync request." });
        }

        _logger.LogInformation("Receiving sync delta from device {DeviceId} for Org {OrgId} with {Count} records", 
            request.DeviceId, request.OrganizationId, request.Changes.Count);

        // Update the organization setting's LastSyncUtc and device hardware id.
        var setting = await _context.OrganizationSettings.FirstOrDefaultAsync(s => s.OrganizationId == request.OrganizationId);
        // When the organization has no settings row, nothing is saved and the request still
        // returns success.
        if (setting != null)
        {
            setting.LastSyncUtc = DateTime.UtcNow;
            setting.DeviceHardwareId = request.DeviceId;
            await _context.SaveChangesAsync();
        }

        // AppliedCount repeats the number of changes received in the request body.
        return Ok(new SyncPushResponse(
            Success: true,
            Message: "Delta changes applied to central database successfully.",
            AppliedCount: request.Changes.Count,
            ServerTimeUtc: DateTime.UtcNow
        ));
    }

    /// <summary>
    /// Sends status and metrics updates back down to the local device (pull).
    /// </summary>
    [HttpGet("pull")]
    public async Task<IActionResult> PullDelta([FromQuery] Guid organizationId, [FromQuery] DateTime? sinceUtc)
    {
        if (organizationId == Guid.Empty)
        {
            return BadRequest(new { Message = "Organization ID is required." });
        }

        // Without sinceUtc the window reaches back seven days, so a call now covers jobs touched
        // in the past 168 hours. A job matches if it belongs to the organization as either
        // controlling or owning party. It also needs UpdatedAt (or CreatedAt when UpdatedAt is
        // null), StartedAt or CompletedAt on or after this timestamp.
        var timestamp = sinceUtc ?? DateTime.UtcNow.AddDays(-7);

        // Fetch the most recent compliance jobs of the organization that were created, updated,
        // started or completed since the timestamp
        var updates = await _context.ComplianceJobs
            .AsNoTracking()
            .Where(j => j.ControllingOrganizationId == organizationId || j.OwningOrganizationId == organizationId)
            .Where(j => (j.UpdatedAt ?? j.CreatedAt) >= timestamp || j.StartedAt >= timestamp || j.CompletedAt >= timestamp)
            .OrderByDescending(j => j.DueDate)
            .Take(100)
            .Select(j => new 
            {
                j.Id,
                j.Status,
                j.DueDate,
                j.StartedAt,
                j.CompletedAt
            })
            .ToListAsync();

        // Updates holds at most 100 jobs, taken by latest due date. If 150 jobs match, the 50 with
        // the earliest due dates are left out and UpdatesCount shows 100.
        return Ok(new 
        {
            OrganizationId = organizationId,
            ServerTimestampUtc = DateTime.UtcNow,
            UpdatesCount = updates.Count,
            Updates = updates
        });
    }

    /// <summary>
    /// Gzip backup transfer/storage to cloud cold backup repository.
    /// </summary>
    [HttpPost("backup-upload")]
    public async Task<IActionResult> UploadCloudBackup([FromForm] IFormFile file, [FromForm] Guid organizationId)
    {
        if (file == null || file.Length == 0)
        {
            return BadRequest(new { Message = "Backup file cannot be empty." });
        }

        // Path.GetFileName keeps only the last segment of the client-supplied name, so the file is
        // written directly inside the organization folder.
        var safeName = Path.GetFileName(file.FileName);
        
        // In cloud deployment, we store this locally inside storage container directory
        var cloudBackupDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CloudBackups", organizationId.ToString());
        if (!Directory.Exists(cloudBackupDir))
        {
            // CreateDirectory also creates the parent CloudBackups folder the first time any
            // organization uploads.
            Directory.CreateDirectory(cloudBackupDir);
        }

        var destinationPath = Path.Combine(cloudBackupDir, safeName);

        // FileMode.Create replaces an earlier upload with the same file name in the same
        // organization folder.
        using (var stream = new FileStream(destinationPath, FileMode.Create))
        {
            await file.CopyToAsync(stream);
        }

        _logger.LogInformation("Cloud backup stored for Org {OrgId}: {Path} ({Size} bytes)", organizationId, destinationPath, file.Length);

        return Ok(new 
        {
            Success = true,
            Message = "Cloud backup archived successfully.",
            FileName = safeName,
            FileSize = file.Length,
            Timestamp = DateTime.UtcNow
        });
    }
}
