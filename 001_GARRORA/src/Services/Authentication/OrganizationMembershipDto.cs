/*
 * Defines an immutable record holding an organization's id, name, type code and primary flag.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;

namespace GARRORA.Services.Authentication;

/// <summary>
/// Equality compares all four values, not just OrganizationId.
/// </summary>
public record OrganizationMembershipDto(Guid OrganizationId, string OrganizationName, string OrgTypeCode, bool IsPrimary);
