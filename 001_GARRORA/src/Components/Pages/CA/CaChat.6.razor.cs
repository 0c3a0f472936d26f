/*
 * Adds a private record describing one chat participant to CaChat.
 */
namespace GARRORA.Components.Pages.CA;

public partial class CaChat
{
    /// <summary>
    /// Being a record, two participants are equal when all five values match; OrgName may be null.
    /// </summary>
    private record ChatParticipantDto(Guid UserId, string FullName, string Email, string? OrgName, string Kind);
}
