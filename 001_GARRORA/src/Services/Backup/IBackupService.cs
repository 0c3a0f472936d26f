/*
 * Creates compressed or plain backups in a given or default folder, lists and deletes them, and
 * prunes to a retained count.
 */
using GARRORA.DTOs;

namespace GARRORA.Services.Backup;

public interface IBackupService
{
    string GetDefaultBackupDirectory();

    Task<BackupResult> CreateBackupAsync(string? targetDirectory = null, bool compress = true);
    Task<List<BackupFileInfoDto>> GetBackupHistoryAsync(string? directory = null);
    Task<bool> DeleteBackupAsync(string filePath);
    Task PruneOldBackupsAsync(int maxRetained, string? directory = null);
}
