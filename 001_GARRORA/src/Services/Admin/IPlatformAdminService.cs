using GARRORA.DTOs;

namespace GARRORA.Services.Admin;

/// <summary>
/// Platform administrator back office: dashboard statistics, and paged, filter-driven lists of
/// audit logs, tenant organizations, users and security events. It activates, deactivates and saves
/// organizations and users, and unlocks user accounts. It lists, saves, closes and reopens
/// financial years: closing and reopening record the acting admin's id, and reopening also requires
/// a written justification. It reads and saves email, SMS and WhatsApp provider settings. Each
/// provider save takes its secret (password, API key or auth token) as a separate string next to
/// the config object.
/// </summary>
public interface IPlatformAdminService
{
    // Dashboard
    Task<AdminDashboardStatsDto> GetDashboardStatsAsync();

    // Audit viewer
    Task<PagedResultDto<AuditLogListItemDto>> GetAuditLogsPagedAsync(AuditFilterDto filter);

    // Tenant organizations
    Task<PagedResultDto<AdminOrgListItemDto>> GetOrganizationsPagedAsync(AdminOrgFilterDto filter);
    Task<AdminOrgListItemDto?> GetOrganizationDetailAsync(Guid id);
    Task<bool> ToggleOrganizationStatusAsync(Guid id, bool isActive);
    Task<Guid> SaveOrganizationAsync(SaveOrganizationRequest request);

    // Platform administrative users
    Task<PagedResultDto<AdminUserListItemDto>> GetUsersPagedAsync(AdminUserFilterDto filter);
    Task<bool> ToggleUserStatusAsync(Guid userId, bool isActive);
    Task<bool> UnlockUserAccountAsync(Guid userId);
    Task<bool> SaveUserAsync(SaveUserAdminRequest request);

    // Security events viewer
    Task<PagedResultDto<SecurityEventListItemDto>> GetSecurityEventsPagedAsync(SecurityEventFilterDto filter);

    // Financial Years & Period Management
    Task<List<FinancialYearAdminDto>> GetFinancialYearsAsync();
    Task<bool> SaveFinancialYearAsync(SaveFinancialYearRequest request);
    Task<bool> CloseFinancialYearAsync(Guid id, Guid adminUserId);
    Task<bool> ReopenFinancialYearAsync(Guid id, Guid adminUserId, string justification);

    // Email provider credentials
    Task<EmailProviderConfigDto> GetEmailProviderConfigAsync();
    Task<bool> SaveEmailProviderConfigAsync(EmailProviderConfigDto config, string passwordSecret);

    // SMS provider credentials
    Task<SmsProviderConfigDto> GetSmsProviderConfigAsync();
    Task<bool> SaveSmsProviderConfigAsync(SmsProviderConfigDto config, string apiKeySecret);

    // WhatsApp API credentials
    Task<WhatsAppProviderConfigDto> GetWhatsAppProviderConfigAsync();
    Task<bool> SaveWhatsAppProviderConfigAsync(WhatsAppProviderConfigDto config, string authTokenSecret);
}
