/*
 * Carries a user's Guid identifier, full name and email as a record, so instances with equal
 * fields compare equal.
 */
using System;

namespace GARRORA.Services
{
    public record UserDto(Guid Id, string FullName, string Email);
}
