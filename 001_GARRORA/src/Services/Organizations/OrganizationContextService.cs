/*
 * Holds one in-memory user context and answers permission, role and feature checks against it.
 * SetContext and ClearContext replace it and raise OnContextChanged so subscribers can refresh.
 * Until SetContext is called, every check returns false.
 */
using Microsoft.AspNetCore.Components;

namespace GARRORA.Services.Organizations;

public class OrganizationContextService : IOrganizationContextService
{
    private ActiveUserContext? _currentContext;

    public ActiveUserContext? CurrentContext
    {
        get => _currentContext;
        private set
        {
            _currentContext = value;
        }
    }

    public bool IsAuthenticated => CurrentContext != null;

    public event Action? OnContextChanged;

    public void SetContext(ActiveUserContext context)
    {
        CurrentContext = context;
        // Raised after the new context is stored, so handlers reading CurrentContext already see
        // it.
        OnContextChanged?.Invoke();
    }

    public void ClearContext()
    {
        _currentContext = null;
        OnContextChanged?.Invoke();
    }

    /// <summary>
    /// Matching is exact and case-sensitive under List.Contains, and a null context yields false.
    /// </summary>
    public bool HasPermission(string permissionCode) =>
        CurrentContext?.Permissions.Contains(permissionCode) ?? false;

    public bool HasRole(string roleCode) =>
        CurrentContext?.Roles.Contains(roleCode) ?? false;

    public bool CanUse(string featureCode)
    {
        if (CurrentContext == null)
        {
            return false;
        }

        // Platform admins bypass both the entitlement list and the subscription flags.
        if (HasRole("PLATFORM_ADMIN"))
        {
            return true;
        }

        // A non-null entitlement list overrides the subscription flags, so an empty list denies
        // every feature. Entries must be upper-case to match the normalized code: " reports " is
        // checked as "REPORTS".
        if (CurrentContext.EntitledFeatures != null)
        {
            return CurrentContext.EntitledFeatures.Contains(featureCode.Trim().ToUpperInvariant());
        }

        return CurrentContext.IsSubscribed || CurrentContext.IsManagedClient;
    }
}
