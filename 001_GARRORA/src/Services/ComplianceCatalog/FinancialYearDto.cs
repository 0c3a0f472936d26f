/*
 * Financial year entry with its id, code, display name and active flag.
 */
namespace GARRORA.Services.ComplianceCatalog;

public record FinancialYearDto(Guid Id, string Code, string DisplayName, bool IsActive);
