/*
 * Shared enumerations and one permission-check contract used across the Garrora code: storage and
 * sync modes, platforms, magic-link roles, access scopes and levels, firm and compliance
 * classifications, ledger vouchers and messaging folders. The interface answers what
 * PermissionLevel a user holds on a record, or whether they reach a required level on a workflow
 * step, document or compliance job.
 */
namespace Garrora.Shared.Common;

/// <summary>
/// Every enum here except PermissionLevel starts at 1, so default(T) for these types is 0, a value
/// that matches no named member.
/// </summary>
public enum DatabaseMode
{
    OfflineOnly = 1,
    OnlineOnly = 2,
    Hybrid = 3
}

public enum PlatformType
{
    WindowsDesktop = 1,
    AndroidMobile = 2,
    WebPortal = 3
}

public enum SyncIntervalMode
{
    RealTime = 1,
    Hourly = 2,
    Daily = 3,
    OnAppClose = 4,
    ManualOnly = 5
}

public enum SyncState
{
    Synced = 1,
    PendingPush = 2,
    PendingPull = 3,
    Conflict = 4
}

public enum MagicLinkTargetRole
{
    Consultant = 1, // Partner Accessing via Email Invite
    Client = 2      // Client keeping the Firm updated via link
}

public interface IPermissionEvaluationService
{
    /// <summary>
    /// Returns the level held on one record; recordType and recordId identify the record within
    /// organizationId.
    /// </summary>
    Task<PermissionLevel> EvaluatePermissionAsync(Guid userId, Guid organizationId, RecordType recordType, Guid recordId);
    /// <summary>
    /// requiredLevel defaults to View, so a call without it asks only whether the user may see the
    /// step.
    /// </summary>
    Task<bool> CanAccessWorkflowStepAsync(Guid userId, Guid stepId, PermissionLevel requiredLevel = PermissionLevel.View);
    Task<bool> CanAccessDocumentAsync(Guid userId, Guid documentId, PermissionLevel requiredLevel = PermissionLevel.View);
    Task<bool> CanAccessComplianceAsync(Guid userId, Guid complianceJobId, PermissionLevel requiredLevel = PermissionLevel.View);
}

public enum VisibilityScope
{
    OrgWide = 1,       // Everyone in firm
    Department = 2,    // Specific Department (e.g., GST, Audit)
    Team = 3,          // Specific Team structure
    Designation = 4,   // Specific Role (e.g., Tax consultant)
    AssignedOnly = 5,  // Strictly assigned individuals
    Custom = 6         // Complex granular overrides
}

/// <summary>
/// None is 0, so default(PermissionLevel) means no access; each higher value adds rights to the one
/// below, as the member notes describe.
/// </summary>
public enum PermissionLevel
{
    None = 0,
    View = 1,          // Eye: Can see the data only
    Comment = 2,       // Eye + Message: Can view and send chats/tasks
    Update = 3,        // Eye + Messages + Pencil: Full edits (mark work done)
    Admin = 4          // Update + Delete/Share permissions
}

public enum OrgType
{
    Proprietorship = 1,
    Partnership = 2,
    LLP = 3,
    PrivateLimited = 4,
    PublicLimited = 5,
    SocietyOrTrust = 6,
    IndividualOrHuf = 7
}

public enum TurnoverSlab
{
    Below1_5Cr = 1,
    Between1_5CrAnd5Cr = 2,
    Above5Cr = 3
}

public enum DesignationLevel
{
    Level1Entry = 1,
    Level2Reviewer = 2,
    Level3Manager = 3,
    Level4Partner = 4
}

public enum ComplianceStatus
{
    Ok = 1,
    Overdue = 2,
    Ongoing = 3,
    NotRelevant = 4
}

public enum FrequencyType
{
    Monthly = 1,
    Quarterly = 2,
    HalfYearly = 3,
    Annual = 4,
    OneTime = 5
}

public enum RecordType
{
    Compliance = 1,
    WorkflowStep = 2,
    Document = 3,
    Expense = 4,
    Invoice = 5,
    Message = 6,
    EmployeeRecord = 7
}

public enum AccountCategory { Asset=1, Liability=2, Equity=3, Income=4, Expense=5 }
public enum VoucherType { Journal=1, Payment=2, Receipt=3, Contra=4, Expense=5 }
public enum ConversationType { DirectOneToOne=1, Group=2, Department=3, ComplianceLinked=4, StepLinked=5 }
public enum MessageFolder { Inbox=1, Sent=2, Drafts=3, Archived=4, Trash=5 }

public enum FormVaultCategory
{
    LegalDeedsAndAgreements = 1,
    CorporateGovernanceAndResolutions = 2,
    StatutoryApplicationForms = 3,
    RtoAndTransportForms = 4,
    HrAndPayrollFormats = 5,
    BankingAndKycFormats = 6,
    GovernmentOfflineUtilities = 7,
    OfficialWebsitesAndPortals = 8
}
public enum ResourceType
{
    DownloadableFile = 1,
    ExternalPortalLink = 2
}
