/*
 * Handles commission status updates, sales targets and incentive rules through the shared EF Core
 * context `_db` of the partial service class. Reads use no-tracking queries and are projected into
 * DTOs. Each save follows one pattern: a non-empty Id loads and overwrites the existing entity or
 * throws if it is absent, while a null or empty Id adds a new entity with a fresh Guid;
 * `SaveChangesAsync` then persists. Listing incentive rules seeds three default tiers when the
 * table is empty, so that first read also writes.
 */
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;

namespace GARRORA.Services.Marketing
{
    public partial class MarketingChannelService : IMarketingChannelService
    {
        public async Task<bool> UpdateCommissionStatusAsync(Guid commissionId, string status)
        {
            // A missing commission returns false instead of throwing, unlike the two save methods
            // below, so callers must check the result.
            var comm = await _db.CommissionTransactions.FirstOrDefaultAsync(c => c.Id == commissionId);
            if (comm == null) return false;
            comm.Status = status;
            // The comparison is exact and case-sensitive, so only "PAID" stamps PaidAt. Any other
            // status leaves an earlier PaidAt value in place.
            if (status == "PAID")
            {
                comm.PaidAt = DateTime.UtcNow;
            }
            await _db.SaveChangesAsync();
            return true;
        }

        public async Task<List<GARRORA.DTOs.TargetDefinitionDto>> GetTargetsAsync(Guid? partnerOrgId = null, Guid? staffUserId = null)
        {
            // The includes load the partner and staff rows so the DTO can carry LegalName and
            // FullName. No-tracking suits this read-only listing.
            var query = _db.TargetDefinitions
                .AsNoTracking()
                .Include(t => t.PartnerOrg)
                .Include(t => t.StaffUser)
                .AsQueryable();

            // A null or Guid.Empty filter means "no filter". When both filters are given, they
            // combine as AND.
            if (partnerOrgId.HasValue && partnerOrgId.Value != Guid.Empty)
            {
                query = query.Where(t => t.PartnerOrgId == partnerOrgId.Value);
            }

            if (staffUserId.HasValue && staffUserId.Value != Guid.Empty)
            {
                query = query.Where(t => t.StaffUserId == staffUserId.Value);
            }

            // Results are sorted newest first and materialised before projection, so the `?.` null
            // checks on the navigations run in memory.
            var targets = await query.OrderByDescending(t => t.CreatedAt).ToListAsync();

            return targets.Select(t => new GARRORA.DTOs.TargetDefinitionDto(
                t.Id, t.PartnerOrgId, t.PartnerOrg?.LegalName, t.StaffUserId, t.StaffUser?.FullName,
                t.TargetPeriod, t.PeriodCode, t.TargetMetric, t.TargetValue, t.AchievedValue, t.AchievementPercentage,
                t.Status, t.CreatedAt)).ToList();
        }

        public async Task<GARRORA.DTOs.TargetDefinitionDto> SaveTargetAsync(GARRORA.DTOs.SaveTargetDefinitionRequest request)
        {
            TargetDefinition target;

            // A null or empty Id takes the create branch below. Any other Id must already exist,
            // or the method throws.
            if (request.Id.HasValue && request.Id.Value != Guid.Empty)
            {
                target = await _db.TargetDefinitions.FirstOrDefaultAsync(t => t.Id == request.Id.Value);
                if (target == null)
                {
                    throw new InvalidOperationException("Target definition not found.");
                }

                target.PartnerOrgId = request.PartnerOrgId;
                target.StaffUserId = request.StaffUserId;
                target.FinancialYearId = request.FinancialYearId;
                target.TargetPeriod = request.TargetPeriod;
                target.PeriodCode = request.PeriodCode;
                target.TargetMetric = request.TargetMetric;
                target.TargetValue = request.TargetValue;
                // The percentage is recomputed because TargetValue may have changed while
                // AchievedValue is kept. For example, 450 achieved against 400 gives 450/400*100 =
                // 112.5. A target of 0 or less yields 0, which avoids division by zero.
                target.AchievementPercentage = target.TargetValue > 0
                    ? Math.Round(target.AchievedValue / target.TargetValue * 100m, 1)
                    : 0m;
                target.UpdatedAt = DateTime.UtcNow;
            }
            else
            {
                // New targets start with nothing achieved, status ACTIVE and no UpdatedAt. Status
                // and AchievedValue are not taken from the request in either branch.
                target = new TargetDefinition
                {
                    Id = Guid.NewGuid(),
                    PartnerOrgId = request.PartnerOrgId,
                    StaffUserId = request.StaffUserId,
                    FinancialYearId = request.FinancialYearId,
                    TargetPeriod = request.TargetPeriod,
                    PeriodCode = request.PeriodCode,
                    TargetMetric = request.TargetMetric,
                    TargetValue = request.TargetValue,
                    AchievedValue = 0,
                    AchievementPercentage = 0,
                    Status = "ACTIVE",
                    CreatedAt = DateTime.UtcNow
                };
                await _db.TargetDefinitions.AddAsync(target);
            }

            // After saving, the row is read again with its includes because the request carries
            // only ids and not the partner or staff names. FirstAsync throws if the row cannot be
            // found.
            await _db.SaveChangesAsync();

            // Reload with details
            var saved = await _db.TargetDefinitions
                .Include(t => t.PartnerOrg)
                .Include(t => t.StaffUser)
                .FirstAsync(t => t.Id == target.Id);

            return new GARRORA.DTOs.TargetDefinitionDto(
                saved.Id, saved.PartnerOrgId, saved.PartnerOrg?.LegalName, saved.StaffUserId, saved.StaffUser?.FullName,
                saved.TargetPeriod, saved.PeriodCode, saved.TargetMetric, saved.TargetValue, saved.AchievedValue, saved.AchievementPercentage,
                saved.Status, saved.CreatedAt);
        }

        public async Task<List<GARRORA.DTOs.IncentiveRuleDto>> GetIncentiveRulesAsync()
        {
            // Rules are ordered by lower bound, so tiers come back from the lowest achievement
            // band upward.
            var rules = await _db.IncentiveRules.AsNoTracking().OrderBy(r => r.MinAchievementPercent).ToListAsync();

            if (!rules.Any())
            {
                // Prefill standard incentive tiers:
                // 100% - 110% achieved: 2% (INR 10,000 bonus)
                // 111% - 125% achieved: 4% (INR 25,000 bonus)
                // 126% and above achieved: 6% (INR 50,000 bonus)
                var defaults = new List<IncentiveRule>
                {
                    new IncentiveRule
                    {
                        // All seeded tiers apply to partners and target achievement. EffectiveFrom
                        // and EffectiveTo are left unset, and 999 acts as the open upper bound for
                        // the top tier.
                        BeneficiaryType = "PARTNER", MetricType = "TARGET_ACHIEVEMENT",
                        MinAchievementPercent = 100m, MaxAchievementPercent = 110m,
                        IncentiveAmountInr = 10000m, IncentivePercent = 2.0m, IsActive = true
                    },
                    new IncentiveRule
                    {
                        BeneficiaryType = "PARTNER", MetricType = "TARGET_ACHIEVEMENT",
                        MinAchievementPercent = 111m, MaxAchievementPercent = 125m,
                        IncentiveAmountInr = 25000m, IncentivePercent = 4.0m, IsActive = true
                    },
                    new IncentiveRule
                    {
                        BeneficiaryType = "PARTNER", MetricType = "TARGET_ACHIEVEMENT",
                        MinAchievementPercent = 126m, MaxAchievementPercent = 999m,
                        IncentiveAmountInr = 50000m, IncentivePercent = 6.0m, IsActive = true
                    }
                };
                // Adding and saving here makes the first call on an empty table write to the
                // database. Later calls find rows and skip this block.
                await _db.IncentiveRules.AddRangeAsync(defaults);
                await _db.SaveChangesAsync();
                // The seeded entities are returned directly instead of being queried again. Their
                // list order already matches the ascending MinAchievementPercent order.
                rules = defaults;
            }

            // A null maximum, amount or percent becomes 0 in the DTO, so a rule with no maximum
            // cannot be told apart from one whose maximum is 0.
            return rules.Select(r => new GARRORA.DTOs.IncentiveRuleDto(
                r.Id, r.BeneficiaryType, r.MetricType, r.MinAchievementPercent, r.MaxAchievementPercent ?? 0,
                r.IncentiveAmountInr ?? 0, r.IncentivePercent ?? 0, r.EffectiveFrom, r.EffectiveTo, r.IsActive)).ToList();
        }

        public async Task<GARRORA.DTOs.IncentiveRuleDto> SaveIncentiveRuleAsync(GARRORA.DTOs.SaveIncentiveRuleRequest request)
        {
            IncentiveRule rule;

            // This follows the same create-or-update rule as SaveTargetAsync: a null or empty Id
            // creates a rule, and an unknown Id throws.
            if (request.Id.HasValue && request.Id.Value != Guid.Empty)
            {
                rule = await _db.IncentiveRules.FirstOrDefaultAsync(r => r.Id == request.Id.Value);
                if (rule == null)
                {
                    throw new InvalidOperationException("Incentive rule not found.");
                }

                rule.BeneficiaryType = request.BeneficiaryType;
                rule.MetricType = request.MetricType;
                rule.MinAchievementPercent = request.MinAchievementPercent;
                rule.MaxAchievementPercent = request.MaxAchievementPercent;
                rule.IncentiveAmountInr = request.IncentiveAmountInr;
                rule.IncentivePercent = request.IncentivePercent;
                rule.EffectiveFrom = request.EffectiveFrom;
                rule.EffectiveTo = request.EffectiveTo;
                // Every field, including the nullable bounds and dates, is overwritten from the
                // request. A field the caller omits is therefore cleared, not kept. CreatedAt is
                // not changed on update.
                rule.IsActive = request.IsActive;
            }
            else
            {
                rule = new IncentiveRule
                {
                    Id = Guid.NewGuid(),
                    BeneficiaryType = request.BeneficiaryType,
                    MetricType = request.MetricType,
                    MinAchievementPercent = request.MinAchievementPercent,
                    MaxAchievementPercent = request.MaxAchievementPercent,
                    IncentiveAmountInr = request.IncentiveAmountInr,
                    IncentivePercent = request.IncentivePercent,
                    EffectiveFrom = request.EffectiveFrom,
                    EffectiveTo = request.EffectiveTo,
                    IsActive = request.IsActive,
                    CreatedAt = DateTime.UtcNow
                };
                await _db.IncentiveRules.AddAsync(rule);
            }

            await _db.SaveChangesAsync();
            // The DTO is built from the in-memory entity without a reload, since a rule has no
            // related rows whose names would need loading.
            return new GARRORA.DTOs.IncentiveRuleDto(
                rule.Id, rule.BeneficiaryType, rule.MetricType, rule.MinAchievementPercent, rule.MaxAchievementPercent ?? 0,
                rule.IncentiveAmountInr ?? 0, rule.IncentivePercent ?? 0, rule.EffectiveFrom, rule.EffectiveTo, rule.IsActive);
        }
    }
}
