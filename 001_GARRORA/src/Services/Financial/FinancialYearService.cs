/*
 * Creates financial years with generated monthly and quarterly compliance periods, lists them,
 * finds the active one for an organization, switches which year is active, and closes or reopens a
 * year while keeping closure history. Years whose OrganizationId is null are shared: every lookup
 * here matches them alongside the organization's own years. Closing sets IsClosed and adds a
 * FinancialYearClosure row. Reopening clears IsClosed and stamps the newest closure row for that
 * organization. Each write method saves at once through the injected context.
 */
using GARRORA.Data;
using GARRORA.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace GARRORA.Services.Financial;

/// <summary>
/// Implements Financial Year initialization, workspace switching, and period closure/reopening.
/// </summary>
public class FinancialYearService : IFinancialYearService
{
    private readonly GarroraDbContext _context;
    private readonly ILogger<FinancialYearService> _logger;

    public FinancialYearService(GarroraDbContext context, ILogger<FinancialYearService> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<FinancialYear> CreateFinancialYearAsync(Guid? organizationId, int startYear, int startMonth = 4, int durationMonths = 12, string? customCode = null)
    {
        // startMonth must be 1–12, or the DateTime constructor throws.
        var startDate = new DateTime(startYear, startMonth, 1, 0, 0, 0, DateTimeKind.Utc);
        // EndDate is the day before the month after the span; startYear 2024, startMonth 4,
        // durationMonths 12 gives 2025-04-01 minus one day, which is 2025-03-31.
        var endDate = startDate.AddMonths(durationMonths).AddDays(-1);

        // Auto-generate FY code/name if custom code not provided
        int endYear = endDate.Year;
        // The April 2024 year becomes "FY 2024-25", using the last two digits of the end year; a
        // January 2024 start over 12 months ends in 2024 and becomes "FY 2024".
        var computedCode = customCode ?? (startYear == endYear ? $"FY {startYear}" : $"FY {startYear}-{endYear.ToString().Substring(2)}");
        // Gives "FY 2024-25 (Apr 2024 - Mar 2025)"; the month abbreviations follow the current
        // culture.
        var computedDisplay = $"{computedCode} ({startDate:MMM yyyy} - {endDate:MMM yyyy})";

        var fy = new FinancialYear
        {
            Id = Guid.NewGuid(),
            OrganizationId = organizationId,
            Code = computedCode,
            DisplayName = computedDisplay,
            StartDate = startDate,
            EndDate = endDate,
            IsActive = false,
            IsClosed = false,
            IsArchived = false,
            CreatedAt = DateTime.UtcNow
        };

        // Auto-generate compliance periods (monthly and quarterly)
        for (int m = 0; m < durationMonths; m++)
        {
            var periodStart = startDate.AddMonths(m);
            // Each monthly period runs from the first to the last day of its month; for m = 0 in
            // the April example this is "2024-M04", 1–30 April.
            var periodEnd = periodStart.AddMonths(1).AddDays(-1);
            var monthNumber = periodStart.Month;

            // Monthly period
            var monthPeriod = new CompliancePeriod
            {
                Id = Guid.NewGuid(),
                FinancialYearId = fy.Id,
                PeriodCode = $"{periodStart:yyyy}-M{monthNumber:D2}",
                PeriodName = $"{periodStart:MMMM yyyy}",
                PeriodType = "MONTHLY",
                StartDate = periodStart,
                EndDate = periodEnd,
                StatutoryCutoffDate = periodEnd.AddDays(20), // Monthly filing cutoff
                CreatedAt = DateTime.UtcNow
            };
            fy.CompliancePeriods.Add(monthPeriod);

            // Quarterly aggregation (start of quarter)
            if (m % 3 == 0)
            {
                // Quarters count from the year's start month, not calendar quarters, so April–June
                // is Q1. When durationMonths is not a multiple of three, the last quarter's end
                // can fall after the year's EndDate.
                var quarterNumber = (m / 3) + 1;
                var quarterStart = periodStart;
                var quarterEnd = quarterStart.AddMonths(3).AddDays(-1);

                var qPeriod = new CompliancePeriod
                {
                    Id = Guid.NewGuid(),
                    FinancialYearId = fy.Id,
                    PeriodCode = $"{startYear}-Q{quarterNumber}",
                    PeriodName = $"Quarter {quarterNumber} ({quarterStart:MMM} - {quarterEnd:MMM} {quarterEnd:yyyy})",
                    PeriodType = "QUARTERLY",
                    StartDate = quarterStart,
                    EndDate = quarterEnd,
                    StatutoryCutoffDate = quarterEnd.AddDays(31), // Quarterly filing cutoff
                    CreatedAt = DateTime.UtcNow
                };
                fy.CompliancePeriods.Add(qPeriod);
            }
        }

        // Adding the year also adds the periods attached through its collection, so one
        // SaveChangesAsync stores the year and all its periods.
        _context.Set<FinancialYear>().Add(fy);
        await _context.SaveChangesAsync();

        // A 12-month year logs 16 periods: 12 monthly and 4 quarterly.
        _logger.LogInformation("Created Financial Year {Code} ({StartDate:d} to {EndDate:d}) with {PeriodCount} periods", computedCode, startDate, endDate, fy.CompliancePeriods.Count);

        return fy;
    }

    public async Task<List<FinancialYear>> GetFinancialYearsAsync(Guid? organizationId)
    {
        // Returns the organization's years plus shared ones, newest first, with monthly and
        // quarterly periods interleaved by StartDate. The entities are untracked, so changes to
        // them are not saved.
        return await _context.Set<FinancialYear>()
            .AsNoTracking()
            .Include(f => f.CompliancePeriods.OrderBy(p => p.StartDate))
            .Where(f => f.OrganizationId == organizationId || f.OrganizationId == null)
            .OrderByDescending(f => f.StartDate)
            .ToListAsync();
    }

    public async Task<FinancialYear?> GetActiveFinancialYearAsync(Guid? organizationId)
    {
        // If the organization has more than one active year of its own, which one comes first is
        // not fixed.
        return await _context.Set<FinancialYear>()
            .AsNoTracking()
            .Include(f => f.CompliancePeriods.OrderBy(p => p.StartDate))
            .Where(f => (f.OrganizationId == organizationId || f.OrganizationId == null) && f.IsActive)
            // The organization's own active year comes before a shared one.
            .OrderBy(f => f.OrganizationId == null)
            .FirstOrDefaultAsync();
    }

    public async Task<bool> SwitchActiveFinancialYearAsync(Guid financialYearId, Guid? organizationId)
    {
        // This load is tracked, so the IsActive change below is saved. The target may be a shared
        // year.
        var targetFy = await _context.Set<FinancialYear>()
            .FirstOrDefaultAsync(f => f.Id == financialYearId && (f.OrganizationId == organizationId || f.OrganizationId == null));

        if (targetFy == null) return false;

        // Deactivate all other active financial years of this company; a shared year stays active
        // for the other organizations.
        var activeFys = await _context.Set<FinancialYear>()
            .Where(f => f.OrganizationId == organizationId && f.IsActive)
            .ToListAsync();

        // If the target is already one of this organization's active years, it is turned off here
        // and back on below before the single save.
        foreach (var fy in activeFys)
        {
            fy.IsActive = false;
        }

        // A shared year has one IsActive flag, so activating it makes it active in every
        // organization's lookups.
        targetFy.IsActive = true;
        await _context.SaveChangesAsync();

        _logger.LogInformation("Switched Active Financial Year to {Code}", targetFy.Code);
        return true;
    }

    public async Task<FinancialYearClosure> CloseFinancialYearAsync(Guid financialYearId, Guid organizationId, Guid closedByUserId, string remarks, bool allowCorrectionFiling = true)
    {
        // A missing year throws here, while reopening returns false. A year that is already closed
        // is closed again and gets another closure row.
        var fy = await _context.Set<FinancialYear>().FirstOrDefaultAsync(f => f.Id == financialYearId && (f.OrganizationId == organizationId || f.OrganizationId == null));
        if (fy == null) throw new InvalidOperationException("Financial Year not found.");

        fy.IsClosed = true;
        fy.ClosedAt = DateTime.UtcNow;

        var closure = new FinancialYearClosure
        {
            Id = Guid.NewGuid(),
            FinancialYearId = financialYearId,
            OrganizationId = organizationId,
            ClosedByUserId = closedByUserId,
            ClosureRemarks = remarks,
            AllowsCorrectionFiling = allowCorrectionFiling,
            ClosedAt = DateTime.UtcNow
        };

        _context.Set<FinancialYearClosure>().Add(closure);
        // The IsClosed flag and the new closure row are saved together.
        await _context.SaveChangesAsync();

        _logger.LogInformation("Financial Year {Code} closed by user {UserId}", fy.Code, closedByUserId);

        return closure;
    }

    public async Task<bool> ReopenFinancialYearAsync(Guid financialYearId, Guid organizationId, Guid reopenedByUserId, string reason)
    {
        var fy = await _context.Set<FinancialYear>().FirstOrDefaultAsync(f => f.Id == financialYearId && (f.OrganizationId == organizationId || f.OrganizationId == null));
        if (fy == null) return false;

        // Takes this organization's most recent closure, even one already reopened. A shared year
        // closed under another organization has no row here, so only its flag changes.
        var activeClosure = await _context.Set<FinancialYearClosure>()
            .Where(c => c.FinancialYearId == financialYearId && c.OrganizationId == organizationId)
            .OrderByDescending(c => c.ClosedAt)
            .FirstOrDefaultAsync();

        if (activeClosure != null)
        {
            activeClosure.ReopenedAt = DateTime.UtcNow;
            activeClosure.ReopenedByUserId = reopenedByUserId;
            activeClosure.ReopenReason = reason;
        }

        // IsClosed belongs to the year itself, so reopening a shared year reopens it for everyone.
        // The year's ClosedAt keeps its old value.
        fy.IsClosed = false;
        await _context.SaveChangesAsync();

        _logger.LogWarning("Financial Year {Code} reopened by user {UserId}. Reason: {Reason}", fy.Code, reopenedByUserId, reason);

        return true;
    }
}
