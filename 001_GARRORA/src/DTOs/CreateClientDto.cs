/*
 * Record shape carrying the details given when creating a client, from legal identity and tax
 * registrations to address and contact.
 */
namespace GARRORA.DTOs;

/// <summary>
/// Only LegalName and the four registration flags are non-nullable.
/// </summary>
public record CreateClientDto(
    string  LegalName,
    string? TradeName,
    string? PanNumber,
    string? Gstin,
    string? CinLlpin,
    DateTime? DateOfIncorporation,
    string? OrgTypeCode,
    string? BusinessActivity,
    string? IndustrySector,
    decimal? AnnualTurnoverInr,
    bool HasPfRegistration,
    bool HasEsiRegistration,
    bool HasTdsApplicability,
    bool HasProfessionalTax,
    string? AddressLine,
    string? City,
    string? State,
    string? PostalCode,
    string? ContactName,
    string? ContactEmail,
    string? ContactPhone);
