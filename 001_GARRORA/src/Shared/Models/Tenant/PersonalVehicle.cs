using System;
using System.Text.Json.Serialization;
using GARRORA.Data.Entities;

namespace Garrora.Shared.Models.Tenant
{
    /// <summary>
    /// Per-client vehicle compliance record within a tenant. The timestamp fields are ISO-8601
    /// strings rather than DateTime, so ordering and comparison depend on a consistent UTC format.
    /// </summary>
    public class PersonalVehicle : AuditableEntity
    {
        public Guid TenantOrganizationId { get; set; }
        public Guid ClientId { get; set; }

        /// <summary>From client (UserProfile) at draft creation / Edit Personal Details refresh.</summary>
        public string? ClientAddress { get; set; }

        /// <summary>From client (UserProfile) at draft creation / Edit Personal Details refresh.</summary>
        public string? ClientPhoneNumber { get; set; }

        /// <summary>Prepared By — staff user id.</summary>
        public Guid? PreparedById { get; set; }

        /// <summary>
        /// Display value kept beside PreparedById; the two can drift apart if only one is updated.
        /// </summary>
        public string? PreparedBy { get; set; }

        /// <summary>ISO-8601 UTC when compliance period was identified (set when draft is created).</summary>
        public string? CompliancePeriodIdentifiedAtUtc { get; set; }

        /// <summary>ISO-8601 UTC when the utility section was first accessed (set on details save with vehicles and for partial sync).</summary>
        public string? UtilityAccessedAtUtc { get; set; }

        /// <summary>ISO-8601 UTC when vehicle information was first accessed (set on details save with vehicles and for partial sync).</summary>
        public string? VehicleInformationAccessedAtUtc { get; set; }
        /// <summary>ISO-8601 UTC when the docs section was first accessed (set on save with files and for partial sync).</summary>
        public string? DocumentsAccessedAtUtc { get; set; }
        /// <summary>ISO-8601 UTC when employment details were first accessed (set on details save and for partial sync).</summary>
        public string? EmploymentAccessedAtUtc { get; set; }
        /// <summary>ISO-8601 UTC when overview was first accessed for this transaction (set on details save and for partial sync).</summary>
        public string? OverviewAccessedAtUtc { get; set; }

        /// <summary>Last prepare action: <c>save</c> or <c>submit</c> (set on save and on successful submit).</summary>
        public string? PrepareResumePhase { get; set; }

        /// <summary>ISO-8601 UTC when the draft was saved (save stage only).</summary>
        public string? PreparedAtUtc { get; set; }

        /// <summary>ISO-8601 UTC for last resume phase: draft save updates this; invoice generation sets it to the activity timestamp.</summary>
        public string? ActivityPerformedAtUtc { get; set; }
    }
}
