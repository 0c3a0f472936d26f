using System;
using System.Text.Json.Serialization;
using GARRORA.Data.Entities;

namespace Garrora.Shared.Models.Tenant
{
    /// <summary>
    /// Tenant-scoped utility or rental record. Only one identifier set is meant to be filled per
    /// UtilityType, and the rental fields apply when IsRentalProperty is true.
    /// </summary>
    public class UtilityAndRentalCompliance : AuditableEntity
    {
        public Guid TenantOrganizationId { get; set; }
        public Guid MasterAbstractId { get; set; }
        public UtilityType UtilityType { get; set; } = UtilityType.Electricity;
        public Guid? ClientId { get; set; }
        /// <summary>Reference to Organization.Id (client or partner) which owns/pays the subscription.</summary>
        public Guid ClientOrganizationId { get; set; }
        /// <summary>
        /// Optional; used for GST to show which department consumes the utility.
        /// </summary>
        public Guid? DepartmentId { get; set; }  // for GST: which department uses the utility

        // Identifiers captured per utility type (one set used)
        public string? ServiceNumber { get; set; } // Electricity (consumer number)
        /// <summary>
        /// Holds the gas RRN or, for LPG, the 17-digit number, so its length depends on
        /// UtilityType.
        /// </summary>
        public string? Rrn { get; set; } // Gas RRN / LPG 17-digit
        public string? WaterTaxNumber { get; set; } // Water Tax / HRA No

        // Additional consumer details
        public string? ConsumerName { get; set; } // max 100 chars

        public string? ConnectionType { get; set; } // e.g., Commercial/Industrial

        // For LPG specifically
        public string? LpgRegunNumber { get; set; }
        public string? LpgCustomerNumber { get; set; }
        public string? LpgMobileNumber { get; set; }

        public bool IsSelectedForCompliance { get; set; }

        /// <summary>
        /// GSTIN is 15 characters; keep any length check in step with that.
        /// </summary>
        public string? CustomerGstin { get; set; } // Character(15)

        /// <summary>
        /// Non-nullable string initialised with null! so the compiler accepts it; a value must be
        /// set before saving.
        /// </summary>
        public string ServicePostalCode { get; set; } = null!; // PIN code of consumption site

        // Derived from ServicePostalCode
        public string PostalOffice { get; set; } = null!; // Text

        public string Address { get; set; } = null!; // Text

        // GST output tax type
        public GstOutputTaxType GstOutputTaxType { get; set; } = GstOutputTaxType.RegisteredDealer;

        // Rental properties
        public bool IsRentalProperty { get; set; }
        public string? OwnerName { get; set; }
        /// <summary>
        /// Required text even when IsRentalProperty is false, so non-rental rows still need a value
        /// here.
        /// </summary>
        public string OwnershipType { get; set; } = null!; // Text
        public decimal? MonthlyRent { get; set; }
        public string? OwnerGstin { get; set; }
        public string? FlatOrHouseNumber { get; set; }

        public string? FolderPath { get; set; }

        public string? ConsentLetter { get; set; }

        public string? Photographs { get; set; }

        /// <summary>
        /// RegistrationNumber and RegistrationDate are read together with this flag.
        /// </summary>
        public bool RentAgreementRegistered { get; set; }
        public string? RegistrationNumber { get; set; }
        public DateTime? RegistrationDate { get; set; }
        /// <summary>Serialized link to <see cref="DocumentMetadata"/> (<c>rent-agreement</c> role). Bytes are only there—never on this row.</summary>
        [JsonIgnore]
        public string? RentAgreementDocumentRefJson { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }

        public string? TaxPaidLocality { get; set; }
        public string? SewerTaxNumber { get; set; }
        public string? TaxAssessmentNumber { get; set; }
        public DateTime? LastPaidDateTax { get; set; }
        public string? LastPaidAmountTax { get; set; }

        public DateTime? CalledForDate { get; set; }
    }
}
