namespace GARRORA.DTOs;

/// <summary>
/// One page of results. Page is 1-based; TotalCount counts every match, not just Items.
/// </summary>
public class PagedResult<T>
{
    public PagedResult() { }

    public PagedResult(List<T> items, int totalCount, int page, int pageSize)
    {
        Items = items;
        TotalCount = totalCount;
        Page = page;
        PageSize = pageSize;
    }

    public List<T> Items { get; set; } = new();
    public int TotalCount { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 25;

    public int TotalPages => PageSize <= 0 ? 0 : (int)Math.Ceiling(TotalCount / (double)PageSize);
    public bool HasPreviousPage => Page > 1;
    public bool HasNextPage => Page < TotalPages;
    public int StartItemIndex => TotalCount == 0 ? 0 : (Page - 1) * PageSize + 1;
    public int EndItemIndex => Math.Min(Page * PageSize, TotalCount);
}

/// <summary>
/// Paging, search and sort for a list request. Page is 1-based.
/// </summary>
public record PagedRequest(
    int Page = 1,
    int PageSize = 25,
    string? SearchTerm = null,
    string? SortBy = null,
    bool SortDescending = false);
