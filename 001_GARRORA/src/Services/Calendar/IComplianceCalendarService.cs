/*
 * Declares the compliance calendar: month summaries, paged agenda lists and single-job quick views
 * scoped by the caller's organization and a client-user flag, plus reading, saving and running
 * per-organization reminder schedules.
 */
using GARRORA.DTOs;

namespace GARRORA.Services.Calendar;

public interface IComplianceCalendarService
{
    /// <summary>
    /// Year and month are plain ints, and the signature sets no range on either.
    /// </summary>
    Task<CalendarMonthSummaryDto> GetCalendarMonthViewAsync(Guid currentOrgId, bool isClientUser, int year, int month);
    Task<PagedResult<CalendarItemDto>> GetCalendarAgendaListAsync(Guid currentOrgId, bool isClientUser, CalendarFilterDto filter);
    Task<CalendarItemDto?> GetCalendarJobQuickViewAsync(Guid jobId, Guid currentOrgId, bool isClientUser);
    
    Task<List<ReminderScheduleDto>> GetReminderSchedulesAsync(Guid organizationId);
    Task<bool> SaveReminderScheduleAsync(Guid organizationId, SaveReminderScheduleRequest request);
    Task<int> RunPendingRemindersCheckAsync(Guid organizationId);
}
