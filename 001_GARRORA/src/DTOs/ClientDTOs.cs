/*
 * Immutable records carry organization and user data: an organization list row with member count
 * and subscription fields, an organization save payload, and a user query with paging and sorting
 * defaults.
 */
using System;

#nullable enable

namespace GARRORA.DTOs;

public record AdminOrgListItemDto(
    Guid Id,
    string LegalName,
    string TradeName,
    string OrgTypeCode,
    string OrgTypeName,
    string PanNumber,
    string Gstin,
    bool IsActive,
    int MemberCount,
    string SubscriptionStatus,
    string PlanName,
    DateTime CreatedAt);

public record SaveOrganizationRequest(
    Guid? Id,
    string LegalName,
    string TradeName,
    string OrgTypeCode,
    string PanNumber,
    string Gstin,
    string CinLlpin,
    bool IsActive);

/// <summary>
/// Omitted arguments leave the search, organization, role and active filters null and ask for page
/// 1 of 10 rows, sorted by FullName ascending.
/// </summary>
public record AdminUserFilterDto(
    string? Search = null,
    Guid? OrganizationId = null,
    string? RoleCode = null,
    bool? IsActive = null,
    int Page = 1,
    int PageSize = 10,
    string SortBy = "FullName",
    bool SortDescending = false);
