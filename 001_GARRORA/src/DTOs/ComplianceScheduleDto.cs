/*
 * Immutable records carry compliance schedule data: one shape reads a schedule along with its
 * definition's code and title, and another holds the settings to save.
 */
namespace GARRORA.DTOs;

public record ComplianceScheduleSummaryDto(
    Guid Id,
    Guid ComplianceDefinitionId,
    string ComplianceDefinitionCode,
    string ComplianceDefinitionTitle,
    string ScheduleName,
    int DueDayOffset,
    bool AdjustForHolidays,
    int ReminderDaysBeforeDue,
    int EscalationDaysOverdue,
    bool IsActive,
    DateTime CreatedAt);

/// <summary>
/// Id and OrganizationId are nullable, so a caller may leave either unset.
/// </summary>
public record SaveComplianceScheduleDto(
    Guid? Id,
    Guid ComplianceDefinitionId,
    Guid? OrganizationId,
    string ScheduleName,
    int DueDayOffset,
    bool AdjustForHolidays,
    int ReminderDaysBeforeDue,
    int EscalationDaysOverdue,
    bool IsActive);
