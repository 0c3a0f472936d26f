/*
 * Immutable snapshot of the signed-in user, their organization, subscription state, financial
 * year, roles, permissions and optional feature entitlements, read by the organization context
 * service.
 */
namespace GARRORA.Services.Organizations;

public record ActiveUserContext(
    Guid UserId,
    string Email,
    string FullName,
    Guid OrganizationId,
    string OrganizationName,
    string OrgTypeCode,
    bool IsSubscribed,
    bool IsManagedClient,
    string SubscriptionPlanName,
    Guid FinancialYearId,
    string FinancialYearCode,
    List<string> Roles,
    List<string> Permissions,
    List<string>? EntitledFeatures = null
);
