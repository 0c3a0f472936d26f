/*
 * Admin listing and save-request shapes for financial years; only the listing carries closure
 * state and the count of linked compliance periods.
 */
namespace GARRORA.DTOs;

public record FinancialYearAdminDto(
    Guid Id,
    string Code,
    string DisplayName,
    DateTime StartDate,
    DateTime EndDate,
    bool IsActive,
    bool IsClosed,
    DateTime? ClosedAt,
    int CompliancePeriodsCount
);

public record SaveFinancialYearRequest(
    Guid? Id,
    string Code,
    string DisplayName,
    DateTime StartDate,
    DateTime EndDate,
    bool IsActive
);
