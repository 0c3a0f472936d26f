/*
 * Carries one client's full profile as a single positional record: legal and tax identifiers,
 * statutory registration flags, address, contact details and the client's recent compliance jobs.
 */
namespace GARRORA.DTOs;

/// <summary>
/// Record equality compares RecentJobs by list reference, not by its items, so two instances
/// holding separate but identical job lists are not equal.
/// </summary>
public record ClientDetailDto(
    Guid Id,
    string LegalName,
    string TradeName,
    string PanNumber,
    string Gstin,
    string CinLlpin,
    DateTime? DateOfIncorporation,
    string OrgTypeCode,
    string BusinessActivity,
    string IndustrySector,
    decimal? AnnualTurnoverInr,
    bool HasPfRegistration,
    bool HasEsiRegistration,
    bool HasTdsApplicability,
    bool HasProfessionalTax,
    string AddressLine,
    string City,
    string State,
    string PostalCode,
    string ContactName,
    string ContactEmail,
    string ContactPhone,
    List<ComplianceJobDto> RecentJobs);
