namespace GARRORA.DTOs;

/// <summary>
/// Query filter used by the Partners page for search, lookup filters, and local paging.
/// </summary>
public record PartnerFilterDto(
		string? Search = null,
		string? PartnerTypeCode = null,
		string? TierCode = null,
		int? HierarchyLevel = null,
		bool? IsActive = null,
		int Page = 1,
		int PageSize = 10,
		string SortBy = "OrganizationName",
		bool SortDescending = false);

/// <summary>
/// Row model used by the Partners grid.
/// </summary>
public record PartnerListItemDto(
		Guid OrganizationId,
		string OrganizationName,
		string? PartnerTypeCode,
		string? PartnerTypeName,
		string? TierCode,
		int HierarchyLevel,
		Guid? ParentDealerOrgId,
		string? ParentDealerOrgName,
		bool IsActive,
		DateTime OnboardedAt,
		int CustomerCount,
		int OrderCount,
		decimal TotalSalesInr,
		decimal EarnedMarginInr,
		decimal EarnedCommissionInr,
		decimal TargetAchievedPercent);

/// <summary>
/// Payload for create/update operations from the Partners drawer.
/// </summary>
public record SavePartnerProfileRequest(
		Guid OrganizationId,
		string PartnerTypeCode,
		string TierCode,
		int HierarchyLevel,
		Guid? ParentDealerOrgId,
		bool IsActive);
