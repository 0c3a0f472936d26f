/*
 * One page of items, with the total count, page number and page size.
 */
namespace GARRORA.DTOs;

public record PagedResultDto<T>(
    List<T> Items,
    int TotalCount,
    int Page,
    int PageSize);
