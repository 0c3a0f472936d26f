/*
 * Immutable record holding one month's scheduling counts alongside its calendar items.
 */
namespace GARRORA.DTOs;

public record CalendarMonthSummaryDto(
    int Year,
    int Month,
    int TotalScheduled,
    int CompletedCount,
    int OverdueCount,
    int PendingCount,
    List<CalendarItemDto> Items);
