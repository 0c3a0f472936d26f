/*
 * Holds a nullable active user context that SetContext and ClearContext change. It adds a change
 * event and permission, role and feature checks by string code.
 */
namespace GARRORA.Services.Organizations;

public interface IOrganizationContextService
{
    ActiveUserContext? CurrentContext { get; }
    bool IsAuthenticated { get; }
    event Action? OnContextChanged;

    void SetContext(ActiveUserContext context);
    void ClearContext();
    
    bool HasPermission(string permissionCode);
    bool HasRole(string roleCode);
    bool CanUse(string featureCode);
}
