/*
 * Holds per-tenant configuration for a tenant organization: host name, postal address, logo,
 * partner tier, a MasterId and JSON references to certificate documents.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using GARRORA.Data.Entities;

namespace Garrora.Shared.Models.Tenant
{
    public class TenantConfiguration : AuditableEntity
    {
        public Guid TenantOrganizationId { get; set; }
        public Guid MasterId { get; set; }

        public string HostName { get; set; } = null!;

        /// <summary>
        /// Address
        /// </summary>
        public string AddressLine1 { get; set; } = null!;
        public string? AddressLine2 { get; set; }
        public string? AddressLine3 { get; set; }
        public string? City { get; set; }
        public string? District { get; set; }
        public string? State { get; set; }
        public string Country { get; set; } = null!;
        public string? PostalCode { get; set; }

        // Deprecated standalone cert columns: certificate files are document-backed only.
        [Column("GstinCertificate")]
        [JsonIgnore]
        public string? LegacyGstinCertificateColumnUnused { get;  set; }
        /// <summary>
        /// Column maps both legacy properties to the old GstinCertificate and
        /// IncorporationCertificate columns; JsonIgnore keeps them, and the RefJson properties
        /// below, out of System.Text.Json output.
        /// </summary>
        [Column("IncorporationCertificate")]
        [JsonIgnore]
        public string? LegacyIncorporationCertificateColumnUnused { get;  set; }

        [JsonIgnore]
        public string? GstinCertificateRefJson { get; set; }
        [JsonIgnore]
        public string? IncorporationCertificateRefJson { get; set; }
        public string? CompanyLogo { get; set; }
        /// <summary>
        /// PartnerTier is also an entity type in GarroraDbContext, so by convention EF maps this as
        /// a navigation with a foreign key, not as a column of this row.
        /// </summary>
        public PartnerTier PartnerTier { get; set; }
    }
}
