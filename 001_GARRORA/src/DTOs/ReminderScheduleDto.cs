/*
 * Two immutable reminder-schedule records: a read shape that adds compliance code, title and
 * update time, and a save request without those.
 */
namespace GARRORA.DTOs;

public record ReminderScheduleDto(
    Guid Id,
    Guid ComplianceDefinitionId,
    string ComplianceCode,
    string ComplianceTitle,
    string ScheduleName,
    int DueDayOffset,
    int ReminderDaysBeforeDue,
    int EscalationDaysOverdue,
    bool AdjustForHolidays,
    bool IsActive,
    DateTime? UpdatedAt);

/// <summary>
/// AdjustForHolidays and IsActive default to true when callers omit them.
/// </summary>
public record SaveReminderScheduleRequest(
    Guid? Id,
    Guid ComplianceDefinitionId,
    string ScheduleName,
    int DueDayOffset,
    int ReminderDaysBeforeDue,
    int EscalationDaysOverdue,
    bool AdjustForHolidays = true,
    bool IsActive = true);
