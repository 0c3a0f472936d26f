/*
 * Declares the financial year lifecycle. It creates a year from a start year and month, lists
 * years, reads and switches the active year, and closes or reopens a year while recording the
 * acting user. The organization id is nullable for creation, reads and switching, but required for
 * closing and reopening.
 */
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;

namespace GARRORA.Services.Financial;

public interface IFinancialYearService
{
    /// <summary>
    /// By default a year starts in month 4 and spans 12 months, and customCode is optional.
    /// </summary>
    Task<FinancialYear> CreateFinancialYearAsync(
        Guid? organizationId,
        int startYear, int startMonth = 4, int durationMonths = 12,
        string? customCode = null);

    Task<List<FinancialYear>> GetFinancialYearsAsync(Guid? organizationId);

    Task<FinancialYear?> GetActiveFinancialYearAsync(Guid? organizationId);

    Task<bool> SwitchActiveFinancialYearAsync(Guid financialYearId, Guid? organizationId);

    Task<FinancialYearClosure> CloseFinancialYearAsync(
        Guid financialYearId, Guid organizationId,
        Guid closedByUserId, string remarks,
        bool allowCorrectionFiling = true);

    Task<bool> ReopenFinancialYearAsync(
        Guid financialYearId, Guid organizationId,
        Guid reopenedByUserId, string reason);
}
