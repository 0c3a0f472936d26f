/*
 * Nested in the CaChat component, this immutable record holds one chat participant's user id,
 * name, email, RoleOrOrg and Category values.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services;

namespace GARRORA.Components.Pages.CA;

public partial class CaChat
{
    /// <summary>
    /// As a positional record, two instances are equal only when all five values match.
    /// </summary>
    public record ChatParticipantDto(Guid UserId, string FullName, string Email, string RoleOrOrg, string Category);
}
