/*
 * Client lookup row: id, legal name, and optional trade name, PAN and GSTIN.
 */
namespace GARRORA.Services.ComplianceCatalog;

public record ClientLookupItemDto(Guid Id, string LegalName, string? TradeName, string? Pan, string? Gstin);
