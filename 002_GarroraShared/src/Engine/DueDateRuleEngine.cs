/*
 * Works out a filing's statutory due date from its code, organisation type, turnover slab, state
 * and period end date. A switch on the normalised code picks one date rule. A later official
 * extension then replaces that date, a fixed three-day buffer gives an internal target, and the
 * start status is chosen from today's UTC date. It reads no stored state, and every input comes
 * through the arguments.
 */
using System;
using System.Collections.Generic;
using Garrora.Shared.Common;

namespace Garrora.Shared.Engine;

/// <summary>
/// CalculateDueDate sets every field except Frequency, which keeps its default.
/// </summary>
public class DueDateCalculationResult
{
    public string ComplianceCode { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Frequency { get; set; } = "MONTHLY";
    public DateTime StatutoryDueDate { get; set; }
    public DateTime InternalTargetDate { get; set; }
    public bool IsExtended { get; set; }
    public string? ExtensionNotificationRef { get; set; }
    public ComplianceStatus InitialStatus { get; set; }
}

public static class DueDateRuleEngine
{
    // Category 1 states for GSTR-3B (22nd of succeeding month)
    private static readonly HashSet<string> Category1States = new(StringComparer.OrdinalIgnoreCase)
    {
        "Chhattisgarh", "Madhya Pradesh", "Gujarat", "Maharashtra", "Karnataka", "Goa",
        "Kerala", "Tamil Nadu", "Puducherry", "Telangana", "Andhra Pradesh", "Daman and Diu",
        "Dadra and Nagar Haveli", "Lakshadweep"
    };

    /// <summary>
    /// The date is first built in the period end's own month and then moved forward. Each fixed day
    /// used is valid in its month, so no date construction throws.
    /// </summary>
    public static DueDateCalculationResult CalculateDueDate(
        string complianceCode,
        OrgType orgType,
        TurnoverSlab turnoverSlab,
        string state,
        DateTime periodEndDate,
        DateTime? officialExtensionDate = null,
        string? officialNotificationRef = null)
    {
        // Normalising the code lets inputs such as " gst_gstr1" match the case labels.
        var codeUpper = complianceCode.ToUpperInvariant().Trim();
        DateTime statutoryDate;
        int bufferDays = 3; // 3 days strict internal buffer margin

        switch (codeUpper)
        {
            case "GST_GSTR1":
                // 13th of succeeding month for <=1.5Cr; 11th for >1.5Cr
                if (turnoverSlab == TurnoverSlab.Below1_5Cr)
                {
                    // Builds the day in the period's month and then adds a month. For example, a
                    // period ending 2025-04-30 gives 2025-04-13, which becomes 2025-05-13. Every
                    // slab other than Below1_5Cr falls through to the 11th.
                    statutoryDate = new DateTime(periodEndDate.Year, periodEndDate.Month, 13).AddMonths(1);
                }
                else
                {
                    statutoryDate = new DateTime(periodEndDate.Year, periodEndDate.Month, 11).AddMonths(1);
                }
                break;

            case "GST_GSTR3B":
                // Monthly: 22nd (Cat1 states) / 24th (Cat2 states) / 20th (>5Cr)
                if (turnoverSlab == TurnoverSlab.Above5Cr)
                {
                    // Above5Cr is tested before the state, so it sets the 20th whatever the state
                    // is.
                    statutoryDate = new DateTime(periodEndDate.Year, periodEndDate.Month, 20).AddMonths(1);
                }
                else if (Category1States.Contains(state.Trim()))
                {
                    // The state is trimmed and matched without regard to case, through the set's
                    // comparer.
                    statutoryDate = new DateTime(periodEndDate.Year, periodEndDate.Month, 22).AddMonths(1);
                }
                else
                {
                    // An empty or unrecognised state also ends up here.
                    statutoryDate = new DateTime(periodEndDate.Year, periodEndDate.Month, 24).AddMonths(1);
                }
                break;

            case "IT_TDS_CHALLAN":
                // 7th of next month; 30th April if March
                if (periodEndDate.Month == 3)
                {
                    // A March period, for example 2025-03-31, gives 2025-04-30 in the same year
                    // instead of the 7th of April.
                    statutoryDate = new DateTime(periodEndDate.Year, 4, 30);
                }
                else
                {
                    // A period ending 2025-06-30 gives 2025-06-07, which becomes 2025-07-07.
                    statutoryDate = new DateTime(periodEndDate.Year, periodEndDate.Month, 7).AddMonths(1);
                }
                break;

            case "IT_TDS_RETURN":
                // Quarterly: last day of the following month (31st July, 31st Oct, 31st Jan); 31st May for March
                if (periodEndDate.Month == 3)
                {
                    statutoryDate = new DateTime(periodEndDate.Year, 5, 31);
                }
                else
                {
                    // Gives the last day of the next month. For example, 2025-06-30 gives 1 June,
                    // then 1 August, then 31 July 2025. A December 2025 period gives 31 January
                    // 2026.
                    statutoryDate = new DateTime(periodEndDate.Year, periodEndDate.Month, 1).AddMonths(2).AddDays(-1);
                }
                break;

            // Uses the 15th of the period end's own month, not the following month.
            case "IT_ADVANCE_TAX":
                // 15th Jun, 15th Sep, 15th Dec, 15th Mar
                statutoryDate = new DateTime(periodEndDate.Year, periodEndDate.Month, 15);
                break;

            case "IT_INCOME_TAX_RETURN":
                // Annual: 31st Oct (Companies / Audited) / 31st July (Individuals)
                if (orgType == OrgType.PrivateLimited || orgType == OrgType.PublicLimited || turnoverSlab == TurnoverSlab.Above5Cr)
                {
                    // Uses the period end's year, so a year ending 2025-03-31 gives 2025-10-31. A
                    // company type alone, or an Above5Cr slab alone, is enough for the later date.
                    statutoryDate = new DateTime(periodEndDate.Year, 10, 31);
                }
                else
                {
                    statutoryDate = new DateTime(periodEndDate.Year, 7, 31);
                }
                break;

            case "ROC_AOC4":
                // Annual: 30th October of succeeding year
                statutoryDate = new DateTime(periodEndDate.Year, 10, 30);
                break;

            case "ROC_MGT7":
                // Annual: 29th November of succeeding year
                statutoryDate = new DateTime(periodEndDate.Year, 11, 29);
                break;

            case "PF_ECR":
            // Both codes share the 15th-of-next-month rule.
            case "ESIC_CHALLAN":
                // Monthly: 15th of succeeding month
                statutoryDate = new DateTime(periodEndDate.Year, periodEndDate.Month, 15).AddMonths(1);
                break;

            default:
                // Last day of the succeeding month
                statutoryDate = new DateTime(periodEndDate.Year, periodEndDate.Month, 1).AddMonths(2).AddDays(-1);
                break;
        }

        // Apply official extensions (e.g. from Central Board notifications)
        bool isExt = false;
        // Only a strictly later date takes effect. An equal or earlier extension is ignored and
        // IsExtended stays false, although the notification reference is still copied into the
        // result.
        if (officialExtensionDate.HasValue && officialExtensionDate.Value > statutoryDate)
        {
            statutoryDate = officialExtensionDate.Value;
            // The internal target below counts back from this extended date. For example, a due
            // date of 2025-05-13 gives 2025-05-10.
            isExt = true;
        }

        // Internal target date is 3 days early
        var internalTarget = statutoryDate.AddDays(-bufferDays);

        // Default initial status
        var today = DateTime.UtcNow.Date;
        ComplianceStatus initStatus;
        // The due date itself still counts as not overdue, and the internal target is not used
        // here. Any due date that has not passed gives Ongoing.
        if (today > statutoryDate)
        {
            initStatus = ComplianceStatus.Overdue;
        }
        else if ((statutoryDate - today).TotalDays <= 5)
        {
            initStatus = ComplianceStatus.Ongoing;
        }
        else
        {
            initStatus = ComplianceStatus.Ongoing;
        }

        // Title is built from the original argument, not the normalised one, so "GST_GSTR1"
        // becomes "GST GSTR1" with its casing and spaces kept.
        return new DueDateCalculationResult
        {
            ComplianceCode = complianceCode,
            Title = complianceCode.Replace("_", " "),
            StatutoryDueDate = statutoryDate,
            InternalTargetDate = internalTarget,
            IsExtended = isExt,
            ExtensionNotificationRef = officialNotificationRef,
            InitialStatus = initStatus
        };
    }
}
