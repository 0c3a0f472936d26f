/*
 * Lists, reads and creates clients, scoped by the controlling organization passed into every call,
 * with optional search and state filters.
 */
using GARRORA.DTOs;

namespace GARRORA.Services;

public interface IClientService
{
    Task<List<ClientSummaryDto>> GetClientsAsync(Guid controllingOrgId, string? search = null, string? state = null);
    Task<ClientDetailDto?> GetClientDetailsAsync(Guid clientId, Guid controllingOrgId);
    Task<Guid> CreateClientAsync(Guid controllingOrgId, CreateClientDto dto);
}
