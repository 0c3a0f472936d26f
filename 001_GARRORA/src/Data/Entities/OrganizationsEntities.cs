/*
 * Entity classes for organizations and the data attached to them: their type, user memberships and
 * the roles held on each membership, directed relationships between two organizations, a client
 * profile and its history snapshots, addresses, contacts, bank details and a settings record.
 * Organization is the hub. Most dependents carry an OrganizationId plus a required
 * back-navigation. ClientProfile and OrganizationSetting have no Id of their own, and Organization
 * holds a single reference to each rather than a collection. Classes without a [Table] attribute
 * get their table name from mapping set up outside the class.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace GARRORA.Data.Entities;

public class OrganizationType
{
    /// <summary>
    /// OrganizationType has no Guid Id. Code is its only identifying field, and it defaults to an
    /// empty string.
    /// </summary>
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public ICollection<Organization> Organizations { get; set; } = new List<Organization>();
}

public class Organization
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string LegalName { get; set; } = string.Empty;
    public string? TradeName { get; set; }
    public string? PanNumber { get; set; }
    public string? Gstin { get; set; }
    public string? CinLlpin { get; set; }
    /// <summary>
    /// OrgTypeCode defaults to an empty string rather than null, so an organization built without a
    /// type still carries a non-null value.
    /// </summary>
    public string OrgTypeCode { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public DateTime? DateOfIncorporation { get; set; }
    public string? AddressState { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// CreatedAt and UpdatedAt are both set at construction. UpdatedAt keeps that value unless code
    /// assigns a new one when the row changes.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public OrganizationType? OrganizationType { get; set; }
    public ICollection<OrganizationMembership> Memberships { get; set; } = new List<OrganizationMembership>();
    /// <summary>
    /// There are two collections because each relationship has a FromOrganization and a
    /// ToOrganization. One organization can appear on either side, depending on direction.
    /// </summary>
    public ICollection<OrganizationRelationship> OutgoingRelationships { get; set; } = new List<OrganizationRelationship>();
    public ICollection<OrganizationRelationship> IncomingRelationships { get; set; } = new List<OrganizationRelationship>();
    public ClientProfile? ClientProfile { get; set; }
    public OrganizationSetting? Setting { get; set; }
    public ICollection<OrganizationAddress> Addresses { get; set; } = new List<OrganizationAddress>();
    public ICollection<OrganizationContact> Contacts { get; set; } = new List<OrganizationContact>();
    public ICollection<OrganizationBankDetail> BankDetails { get; set; } = new List<OrganizationBankDetail>();
}

public class OrganizationMembership
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public Guid UserId { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// IsPrimaryOrganization is a flag on each membership. Nothing in this class limits a user to
    /// one primary membership.
    /// </summary>
    public bool IsPrimaryOrganization { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public Organization Organization { get; set; } = null!;
    public User User { get; set; } = null!;
    /// <summary>
    /// A membership can hold several roles, one OrganizationMembershipRole row for each pairing of
    /// MembershipId with RoleId.
    /// </summary>
    public ICollection<OrganizationMembershipRole> MembershipRoles { get; set; } = new List<OrganizationMembershipRole>();
}

public class OrganizationMembershipRole
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid MembershipId { get; set; }
    public Guid RoleId { get; set; }
    public OrganizationMembership Membership { get; set; } = null!;
    public Role Role { get; set; } = null!;
}

public class OrganizationRelationship
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid FromOrganizationId { get; set; }
    public Guid ToOrganizationId { get; set; }
    public string RelationshipType { get; set; } = string.Empty;
    /// <summary>
    /// Status and IsActive are separate fields that are set independently. New objects start with
    /// "ACTIVE" and true. StartDate has no initializer, so it is DateTime.MinValue until assigned.
    /// </summary>
    public string Status { get; set; } = "ACTIVE";
    public bool IsActive { get; set; } = true;
    public DateTime StartDate { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public Organization FromOrganization { get; set; } = null!;
    public Organization ToOrganization { get; set; } = null!;
}

public class ClientProfile
{
    public Guid OrganizationId { get; set; }
    public decimal? AnnualTurnoverInr { get; set; }
    public string? BusinessActivity { get; set; }
    public string? IndustrySector { get; set; }
    public bool HasEsiRegistration { get; set; }
    public bool HasPfRegistration { get; set; }
    public bool HasProfessionalTax { get; set; }
    public bool HasTdsApplicability { get; set; }
    public bool IsCompositionScheme { get; set; }
    public string? EmployeeCountBracket { get; set; }
    public Organization Organization { get; set; } = null!;
}

[Table("ClientProfileHistories")]
public class ClientProfileHistory
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public string? SnapshotJson { get; set; }
    /// <summary>
    /// ClientProfileHistory keeps OrganizationId and ChangedByUserId as bare Guids with no
    /// navigation properties, so related rows are found only through those values.
    /// </summary>
    public Guid? ChangedByUserId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

[Table("OrganizationAddresses")]
public class OrganizationAddress
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public string AddressType { get; set; } = "REGISTERED";
    public string AddressLine1 { get; set; } = string.Empty;
    public string? City { get; set; }
    public string? State { get; set; }
    public string? PostalCode { get; set; }
    /// <summary>
    /// New addresses default to Country "India" and AddressType "REGISTERED".
    /// </summary>
    public string Country { get; set; } = "India";
    public bool IsPrimary { get; set; }
    public Organization Organization { get; set; } = null!;
}

[Table("OrganizationContacts")]
public class OrganizationContact
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public string ContactName { get; set; } = string.Empty;
    public string? Designation { get; set; }
    public string? Email { get; set; }
    public string? PhoneNumber { get; set; }
    public bool IsPrimary { get; set; }
    public Organization Organization { get; set; } = null!;
}

[Table("OrganizationBankDetails")]
public class OrganizationBankDetail
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public string? BankName { get; set; }
    /// <summary>
    /// AccountNumber and IfscCode are strings, which keeps leading zeros and letters as written.
    /// </summary>
    public string? AccountNumber { get; set; }
    public string? IfscCode { get; set; }
    /// <summary>
    /// IsPrimary on address, contact and bank rows is a plain flag on each row. As far as these
    /// classes go, several rows of one organization can hold true at the same time.
    /// </summary>
    public bool IsPrimary { get; set; }
    public Organization Organization { get; set; } = null!;
}

public class OrganizationSetting
{
    public Guid OrganizationId { get; set; }
    public string? AlertEmail { get; set; }
    public string? AlertMobile { get; set; }
    public string? AlternateContactNumber { get; set; }
    public bool AutoAssignJobsEnabled { get; set; }
    public bool AutoBackupOnExit { get; set; }
    public string BackupDestinationPath { get; set; } = string.Empty;
    public string CloudApiUrl { get; set; } = string.Empty;
    /// <summary>
    /// Contact and working-hour times are nullable strings rather than TimeSpan, so their format is
    /// whatever the writing code uses.
    /// </summary>
    public string? ContactTimingStart { get; set; }
    public string? ContactTimingEnd { get; set; }
    public string CountryCode { get; set; } = "IN";
    public string CountryName { get; set; } = "India";
    public string CurrencyCode { get; set; } = "INR";
    public string CurrencySymbol { get; set; } = "₹";
    public int DefaultDueDayOffset { get; set; }
    public string? DefaultStorageProvider { get; set; }
    public string? DeviceHardwareId { get; set; }
    /// <summary>
    /// The defaults describe a financial year from day 1 of month 4 to day 31 of month 3, that is 1
    /// April to 31 March. The end month comes before the start month, so the year crosses the
    /// calendar new year.
    /// </summary>
    public int FinancialYearStartDay { get; set; } = 1;
    public int FinancialYearStartMonth { get; set; } = 4;
    public int FinancialYearEndDay { get; set; } = 31;
    public int FinancialYearEndMonth { get; set; } = 3;
    public DateTime? LastSyncUtc { get; set; }
    /// <summary>
    /// MaxBackupsRetained defaults to 7. Further down, SyncIntervalMinutes defaults to 15 and
    /// SyncMode to "ON_EXIT".
    /// </summary>
    public int MaxBackupsRetained { get; set; } = 7;
    public string? PrimaryContactDesignation { get; set; }
    public string? PrimaryContactPerson { get; set; }
    public string? PrimaryEmail { get; set; }
    public string? PrimaryMobile { get; set; }
    public bool PromptBackupOnExit { get; set; }
    public bool RequireApprovalForFilings { get; set; }
    public int SyncIntervalMinutes { get; set; } = 15;
    public string SyncMode { get; set; } = "ON_EXIT";
    /// <summary>
    /// "India Standard Time" is a Windows time-zone id, the form that
    /// TimeZoneInfo.FindSystemTimeZoneById accepts on Windows.
    /// </summary>
    public string TimeZoneId { get; set; } = "India Standard Time";
    public bool UsePrimaryForAlerts { get; set; } = true;
    public string? WeeklyHolidays { get; set; }
    public string? WorkingHoursStart { get; set; }
    public string? WorkingHoursEnd { get; set; }
    public string? ActiveFinancialYear { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public Organization Organization { get; set; } = null!;
}
