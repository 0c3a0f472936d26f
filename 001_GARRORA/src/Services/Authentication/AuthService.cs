/*
 * Authenticates users against stored PBKDF2 or older SHA-256 hashes, counts failed attempts toward
 * a 15-minute lockout, issues and redeems password reset tokens, and edits profile, password and
 * two-factor settings. Login and organization switching both load a user with memberships, roles
 * and permissions, pick one active membership and pass it to BuildUserContextAsync. That method
 * adds subscription-based features and a financial year to form an ActiveUserContext. Every method
 * works on the one injected GarroraDbContext, and LogSecurityEventAsync saves through that same
 * context, so an audit write also commits any other pending tracked change. Emails are matched
 * case-insensitively after trimming the input.
 */
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services.Organizations;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GARRORA.Services.Authentication;

public class AuthService(GarroraDbContext context) : IAuthService
{
    private readonly GarroraDbContext _context = context;

    /// <summary>
    /// Checks, in order, that the user exists with a credential, is active, is not locked and gives
    /// the right password, then clears the failure count and picks a membership. Each early return
    /// gives a null context. An unknown email and a wrong password get the same message, while
    /// inactive and locked accounts get their own.
    /// </summary>
    public async Task<(bool Success, string Message, ActiveUserContext? Context)> LoginAsync(string email, string password)
    {
        // 1. Find active user by email
        var user = await _context.Users
            .AsNoTracking()
            .Include(u => u.Credential)
            .Include(u => u.Memberships)
                .ThenInclude(m => m.Organization)
            .Include(u => u.Memberships)
                .ThenInclude(m => m.MembershipRoles)
                .ThenInclude(mr => mr.Role)
                .ThenInclude(r => r.RolePermissions)
                .ThenInclude(rp => rp.Permission)
            .FirstOrDefaultAsync(u => u.Email.ToLower() == email.Trim().ToLower());

        if (user == null || user.Credential == null)
        {
            // The attempted email is logged as typed, before trimming, and with a null user id
            // since no account matched.
            await LogSecurityEventAsync(null, "LOGIN_FAILED_UNKNOWN_USER", $"Attempted email: {email}");
            return (false, "Invalid email or password.", null);
        }

        if (!user.IsActive)
        {
            await LogSecurityEventAsync(user.Id, "LOGIN_BLOCKED_INACTIVE", "Account is deactivated.");
            return (false, "Your account has been deactivated. Please contact your firm administrator.", null);
        }

        // 2. Check account lockout status
        if (user.Credential.LockoutEndAt.HasValue && user.Credential.LockoutEndAt.Value > DateTime.UtcNow)
        {
            // The remaining time is truncated, so the message adds one: with 14.7 minutes left,
            // the cast gives 14 and the user is told 15. Attempts during a lockout return before
            // the password check and do not raise the count.
            var minutesLeft = (int)(user.Credential.LockoutEndAt.Value - DateTime.UtcNow).TotalMinutes;
            return (false, $"Account is temporarily locked due to excessive failed attempts. Please retry in {minutesLeft + 1} minutes.", null);
        }

        // 3. Verify cryptographic hash
        if (!VerifyPassword(password, user.Credential.PasswordHash))
        {
            // newFailCount comes from the row as read and only decides whether ACCOUNT_LOCKED is
            // logged; the stored count is raised inside the database by the update below.
            var newFailCount = user.Credential.AccessFailedCount + 1;
            DateTime? lockout = null;

            if (newFailCount >= 5)
            {
                lockout = DateTime.UtcNow.AddMinutes(15);
                await LogSecurityEventAsync(user.Id, "ACCOUNT_LOCKED", $"5 consecutive failed password attempts.");
            }

            // Both sides of the coalesce give a time 15 minutes ahead, so whether it is applied
            // depends only on the database-side test in the update.
            var lockoutUntil = lockout ?? DateTime.UtcNow.AddMinutes(15);
            // ExecuteUpdateAsync runs one UPDATE without the change tracker, which the user loaded
            // with AsNoTracking needs. The right-hand sides read the old column value: a stored
            // count of 4 becomes 5 and LockoutEndAt is set, while 2 becomes 3 and LockoutEndAt is
            // cleared. The count is not reset when a lockout expires, so after 5 failures each
            // further wrong password locks the account again.
            await _context.UserCredentials
                .Where(c => c.UserId == user.Id)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(c => c.AccessFailedCount, c => c.AccessFailedCount + 1)
                    .SetProperty(c => c.LockoutEndAt, c => c.AccessFailedCount + 1 >= 5 ? lockoutUntil : (DateTime?)null)
                    .SetProperty(c => c.UpdatedAt, DateTime.UtcNow));

            return (false, "Invalid email or password.", null);
        }

        // 4. Reset failed counters on success
        await _context.UserCredentials
            .Where(c => c.UserId == user.Id)
            .ExecuteUpdateAsync(s => s
                .SetProperty(c => c.AccessFailedCount, 0)
                .SetProperty(c => c.LockoutEndAt, (DateTime?)null)
                .SetProperty(c => c.UpdatedAt, DateTime.UtcNow));

        // Mirrors the database update on the untracked copy so the loaded object matches the
        // stored row.
        user.Credential.AccessFailedCount = 0;
        user.Credential.LockoutEndAt = null;

        await LogSecurityEventAsync(user.Id, "LOGIN_SUCCESS", $"Authenticated successfully.");

        // 5. Fetch active domain membership context
        var membership = user.Memberships.FirstOrDefault(m => m.IsActive && m.IsPrimaryOrganization) 
                         ?? user.Memberships.FirstOrDefault(m => m.IsActive);

        if (membership == null)
        {
            return (false, "User does not have an active organization membership.", null);
        }

        var context = await BuildUserContextAsync(user, membership);
        return (true, "Login successful.", context);
    }

    /// <summary>
    /// Stores a new token with a two-hour expiry and returns it to the caller for delivery. An
    /// unknown email also returns Success true, with a null token, so the flag alone does not
    /// reveal whether the address is registered; the message text differs.
    /// </summary>
    public async Task<(bool Success, string Message, string? Token)> GeneratePasswordResetTokenAsync(string email)
    {
        var user = await _context.Users
            .Include(u => u.Credential)
            .FirstOrDefaultAsync(u => u.Email.ToLower() == email.Trim().ToLower());

        if (user == null || user.Credential == null)
        {
            // Return success to prevent email enumeration, but token is null
            return (true, "If your email is registered, password reset instructions have been sent.", null);
        }

        // Generate cryptographically secure random token
        var rng = RandomNumberGenerator.GetBytes(32);
        // 32 random bytes encode to 44 Base64 characters ending in one '=', so the URL-safe token
        // is 43 characters of letters, digits, '-' and '_', none of them ':'. That keeps the first
        // colon of the stored value as the separator.
        var token = Convert.ToBase64String(rng).Replace("+", "-").Replace("/", "_").Replace("=", "");

        // The reset token is kept in the TwoFactorSecret column.
        // Format: "<token>:<expiry iso date>"
        user.Credential.TwoFactorSecret = $"{token}:{DateTime.UtcNow.AddHours(2).ToString("O")}";
        // The column holds one value, so a newer request replaces the earlier token and the
        // earlier one no longer matches.
        await _context.SaveChangesAsync();

        await LogSecurityEventAsync(user.Id, "PASSWORD_RESET_REQUESTED", "Reset token issued.");

        return (true, "Password reset instructions have been dispatched.", token);
    }

    /// <summary>
    /// Redeems a token from GeneratePasswordResetTokenAsync for the given email; on success it sets
    /// the new hash, clears the token and unlocks the account.
    /// </summary>
    public async Task<(bool Success, string Message)> ResetPasswordAsync(string email, string token, string newPassword)
    {
        var user = await _context.Users
            .Include(u => u.Credential)
            .FirstOrDefaultAsync(u => u.Email.ToLower() == email.Trim().ToLower());

        if (user == null || user.Credential == null || string.IsNullOrEmpty(user.Credential.TwoFactorSecret))
        {
            return (false, "Invalid or expired password reset token.");
        }

        // The limit of 2 keeps the timestamp whole, since the round-trip ("O") format itself
        // contains colons between hours, minutes and seconds.
        var parts = user.Credential.TwoFactorSecret.Split(':', 2);
        // Ordinary, case-sensitive string equality: the token must match exactly as issued.
        if (parts.Length < 2 || parts[0] != token)
        {
            return (false, "Invalid password reset token.");
        }

        // RoundtripKind keeps the UTC kind marked by the trailing 'Z' that the "O" format writes,
        // so the comparison with DateTime.UtcNow is between UTC values.
        if (DateTime.TryParse(parts[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var expiry) && expiry < DateTime.UtcNow)
        {
            return (false, "Password reset token has expired. Please request a new one.");
        }

        // Token valid, update password
        user.Credential.PasswordHash = HashPassword(newPassword);
        user.Credential.PasswordChangedAt = DateTime.UtcNow;
        user.Credential.TwoFactorSecret = null; // Clear token
        user.Credential.MustResetPassword = false;
        // Clearing the count and lockout lets the user log in at once, even from a locked state.
        user.Credential.AccessFailedCount = 0;
        user.Credential.LockoutEndAt = null;

        // One SaveChangesAsync commits the hash and all cleared fields together; the user was
        // loaded with tracking for this.
        await _context.SaveChangesAsync();
        await LogSecurityEventAsync(user.Id, "PASSWORD_RESET_COMPLETED", "Password was updated.");

        return (true, "Password reset successfully. You may now login.");
    }

    /// <summary>
    /// Returns only active memberships, projected in the query; EF Core ignores the Include on a
    /// projection and reads Organization through the Select.
    /// </summary>
    public async Task<List<OrganizationMembershipDto>> GetUserOrganizationsAsync(Guid userId)
    {
        return await _context.OrganizationMemberships
            .Include(m => m.Organization)
            .Where(m => m.UserId == userId && m.IsActive)
            .Select(m => new OrganizationMembershipDto(
                m.OrganizationId,
                m.Organization.LegalName,
                m.Organization.OrgTypeCode,
                m.IsPrimaryOrganization))
            .ToListAsync();
    }

    /// <summary>
    /// Returns null both for an unknown user and when the user has no active membership in
    /// organizationId, so callers cannot tell the two apart.
    /// </summary>
    public async Task<ActiveUserContext?> SwitchOrganizationAsync(Guid userId, Guid organizationId)
    {
        var user = await _context.Users
            .AsNoTracking()
            .Include(u => u.Memberships)
                .ThenInclude(m => m.Organization)
            .Include(u => u.Memberships)
                .ThenInclude(m => m.MembershipRoles)
                .ThenInclude(mr => mr.Role)
                .ThenInclude(r => r.RolePermissions)
                .ThenInclude(rp => rp.Permission)
            .FirstOrDefaultAsync(u => u.Id == userId);

        if (user == null) return null;

        var membership = user.Memberships.FirstOrDefault(m => m.OrganizationId == organizationId && m.IsActive);
        if (membership == null) return null;

        var context = await BuildUserContextAsync(user, membership);
        return context;
    }

    /// <summary>
    /// Features come from the organization's own active, unexpired subscription; failing that, a
    /// CORPORATE_CLIENT with an active CA_MANAGES_CLIENT relationship inherits the managing
    /// organization's plan features. Any other organization gets an empty feature list.
    /// </summary>
    private async Task<ActiveUserContext> BuildUserContextAsync(User user, OrganizationMembership membership)
    {
        var org = membership.Organization;

        // Check active subscription
        var activeSub = await _context.OrganizationSubscriptions
            .Include(s => s.Plan)
                .ThenInclude(p => p.Features)
            .FirstOrDefaultAsync(s => s.OrganizationId == org.Id && s.Status == "ACTIVE" && s.EndDate >= DateTime.UtcNow);

        bool isManaged = false;
        var entitledFeatures = new List<string>();

        if (activeSub != null)
        {
            // Distinct drops codes repeated across the plan's features.
            entitledFeatures = activeSub.Plan.Features.Select(f => f.FeatureCode).Distinct().ToList();
        }
        else if (org.OrgTypeCode == "CORPORATE_CLIENT")
        {
            // Check if managed by CA/CMA firm
            var managingFirmRel = await _context.OrganizationRelationships
                .FirstOrDefaultAsync(r => r.ToOrganizationId == org.Id && r.RelationshipType == "CA_MANAGES_CLIENT" && r.Status == "ACTIVE");

            if (managingFirmRel != null)
            {
                // isManaged stays true even when the managing organization has no active
                // subscription, which leaves features empty and the plan name "Managed Client (No
                // Direct License)".
                isManaged = true;
                var managingSub = await _context.OrganizationSubscriptions
                    .Include(s => s.Plan)
                        .ThenInclude(p => p.Features)
                    .FirstOrDefaultAsync(s => s.OrganizationId == managingFirmRel.FromOrganizationId && s.Status == "ACTIVE" && s.EndDate >= DateTime.UtcNow);

                if (managingSub != null)
                {
                    entitledFeatures = managingSub.Plan.Features.Select(f => f.FeatureCode).Distinct().ToList();
                }
            }
        }

        // Fetch current active financial year
        var currentFy = await _context.FinancialYears
            .FirstOrDefaultAsync(fy => (fy.OrganizationId == org.Id || fy.OrganizationId == null) && fy.IsActive && !fy.IsClosed);

        // A null OrganizationId makes a year match every organization. With no open, active year,
        // the latest by StartDate from the same set is used, closed or not.
        if (currentFy == null)
        {
            currentFy = await _context.FinancialYears
                .Where(fy => fy.OrganizationId == org.Id || fy.OrganizationId == null)
                .OrderByDescending(fy => fy.StartDate)
                .FirstOrDefaultAsync();
        }

        // Roles and permissions come only from the chosen membership; a permission granted by two
        // roles appears once after Distinct.
        var assignedRoles = membership.MembershipRoles.Select(mr => mr.Role.RoleCode).Distinct().ToList();
        var permissions = membership.MembershipRoles
            .SelectMany(mr => mr.Role.RolePermissions)
            .Select(rp => rp.Permission.Code)
            .Distinct()
            .ToList();

        // The seventh argument reflects only the organization's own subscription, so a managed
        // client with inherited features gets false. With no financial year at all, the id is
        // Guid.Empty and the label falls back to the fixed text.
        return new ActiveUserContext(
            user.Id,
            user.Email,
            user.FullName,
            org.Id,
            org.LegalName,
            org.OrgTypeCode,
            activeSub != null,
            isManaged,
            activeSub?.Plan.PlanName ?? (isManaged ? "Managed Client (No Direct License)" : "Free Tier"),
            currentFy?.Id ?? Guid.Empty,
            currentFy?.Code ?? "FY 2025-26",
            assignedRoles,
            permissions,
            entitledFeatures);
    }

    /// <summary>
    /// Picks the membership the same way as LoginAsync but loads roles without permissions. A user
    /// with no active membership still gets a profile, with "N/A" and "UNKNOWN" for the
    /// organization.
    /// </summary>
    public async Task<UserProfileDto?> GetUserProfileAsync(Guid userId)
    {
        var user = await _context.Users
            .AsNoTracking()
            .Include(u => u.Credential)
            .Include(u => u.Memberships)
                .ThenInclude(m => m.Organization)
            .Include(u => u.Memberships)
                .ThenInclude(m => m.MembershipRoles)
                .ThenInclude(mr => mr.Role)
            .FirstOrDefaultAsync(u => u.Id == userId);

        if (user == null) return null;

        var membership = user.Memberships.FirstOrDefault(m => m.IsActive && m.IsPrimaryOrganization)
                         ?? user.Memberships.FirstOrDefault(m => m.IsActive);

        var org = membership?.Organization;
        // Uses the membership's first loaded role: its RoleName, else its RoleCode with
        // underscores turned to spaces (FIRM_ADMIN becomes "FIRM ADMIN"), else "Team Member" when
        // there is no role.
        var roleName = membership?.MembershipRoles.FirstOrDefault()?.Role.RoleName
                       ?? membership?.MembershipRoles.FirstOrDefault()?.Role.RoleCode?.Replace("_", " ")
                       ?? "Team Member";

        // When org is null the condition reduces to OrganizationId == null, so only years matching
        // every organization are considered.
        var currentFy = await _context.FinancialYears
            .FirstOrDefaultAsync(fy => (fy.OrganizationId == (org != null ? org.Id : (Guid?)null) || fy.OrganizationId == null) && fy.IsActive && !fy.IsClosed);

        if (currentFy == null)
        {
            currentFy = await _context.FinancialYears
                .Where(fy => fy.OrganizationId == (org != null ? org.Id : (Guid?)null) || fy.OrganizationId == null)
                .OrderByDescending(fy => fy.StartDate)
                .FirstOrDefaultAsync();
        }

        return new UserProfileDto(
            user.Id,
            user.Email,
            user.FullName,
            user.PhoneNumber,
            user.IsActive,
            user.Credential?.IsTwoFactorEnabled ?? false,
            user.CreatedAt,
            user.Credential?.PasswordChangedAt,
            org?.LegalName ?? "N/A",
            org?.OrgTypeCode ?? "UNKNOWN",
            roleName,
            currentFy?.Code ?? "FY 2025-26");
    }

    public async Task<(bool Success, string Message)> UpdateUserProfileAsync(Guid userId, string fullName, string? phoneNumber)
    {
        // Blank names are rejected before any query; a blank or whitespace phone number is stored
        // as null rather than as empty text.
        if (string.IsNullOrWhiteSpace(fullName))
            return (false, "Full name cannot be empty.");

        var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == userId);
        if (user == null) return (false, "User not found.");

        user.FullName = fullName.Trim();
        user.PhoneNumber = string.IsNullOrWhiteSpace(phoneNumber) ? null : phoneNumber.Trim();
        user.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();
        // The log records the trimmed name, read back from the entity after assignment.
        await LogSecurityEventAsync(userId, "PROFILE_UPDATED", $"Updated FullName to '{user.FullName}'");
        return (true, "Profile updated successfully.");
    }

    /// <summary>
    /// Requires at least 6 characters and the current password. VerifyPassword also accepts legacy
    /// SHA-256 hashes here, while the new hash is always PBKDF2.
    /// </summary>
    public async Task<(bool Success, string Message)> ChangePasswordAsync(Guid userId, string currentPassword, string newPassword)
    {
        if (string.IsNullOrWhiteSpace(newPassword) || newPassword.Length < 6)
            return (false, "New password must be at least 6 characters long.");

        var credential = await _context.UserCredentials.FirstOrDefaultAsync(c => c.UserId == userId);
        if (credential == null) return (false, "User credential record not found.");

        if (!VerifyPassword(currentPassword, credential.PasswordHash))
            return (false, "Current password is incorrect.");

        credential.PasswordHash = HashPassword(newPassword);
        credential.PasswordChangedAt = DateTime.UtcNow;
        credential.UpdatedAt = DateTime.UtcNow;
        credential.MustResetPassword = false;

        await _context.SaveChangesAsync();
        await LogSecurityEventAsync(userId, "PASSWORD_CHANGED", "Password changed via Profile page.");
        return (true, "Password changed successfully.");
    }

    /// <summary>
    /// Only sets the IsTwoFactorEnabled flag and logs it; no secret is created here, and the
    /// TwoFactorSecret column is the one reset tokens use.
    /// </summary>
    public async Task<(bool Success, string Message)> ToggleTwoFactorAsync(Guid userId, bool enable2Fa)
    {
        var credential = await _context.UserCredentials.FirstOrDefaultAsync(c => c.UserId == userId);
        if (credential == null) return (false, "User credential record not found.");

        credential.IsTwoFactorEnabled = enable2Fa;
        credential.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();
        await LogSecurityEventAsync(userId, enable2Fa ? "2FA_ENABLED" : "2FA_DISABLED", $"2FA status set to {enable2Fa}");
        return (true, $"Two-factor authentication {(enable2Fa ? "enabled" : "disabled")} successfully.");
    }

    /// <summary>
    /// Each call saves at once, so every event costs its own SaveChangesAsync; a null userId
    /// records an event tied to no account.
    /// </summary>
    private async Task LogSecurityEventAsync(Guid? userId, string eventType, string details)
    {
        var log = new SecurityEventLog
        {
            UserId = userId,
            EventType = eventType,
            Details = details,
            CreatedAt = DateTime.UtcNow
        };
        await _context.SecurityEventLogs.AddAsync(log);
        await _context.SaveChangesAsync();
    }

    // Cryptographic hashing & verifying methods: PBKDF2 (HMAC-SHA512, 100,000 iterations) with a
    // random salt per password, stored as "PBKDF2$salt$hash".
    public static string HashPassword(string password)
    {
        // A fresh salt per call makes two hashes of the same password differ; 16 and 32 bytes
        // encode to 24 and 44 Base64 characters.
        var salt = RandomNumberGenerator.GetBytes(16);
        var bytes = Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA512, 32);
        return $"PBKDF2${Convert.ToBase64String(salt)}${Convert.ToBase64String(bytes)}";
    }

    public static bool VerifyPassword(string password, string storedHash)
    {
        // Base64 never contains '$', so a PBKDF2 value splits into exactly three parts; anything
        // else takes the legacy path.
        var parts = storedHash.Split('$');
        // FixedTimeEquals takes the same time wherever the bytes differ. The iteration count,
        // algorithm and length must match HashPassword for a stored hash to verify.
        if (parts.Length == 3 && parts[0] == "PBKDF2")
            return CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(parts[2]),
                Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[1]), 100_000, HashAlgorithmName.SHA512, 32));

        // Hashes stored before: one SHA-256 pass with the fixed suffix.
        using var sha256 = SHA256.Create();
        // Legacy values are compared as Base64 strings; a value in neither format fails to match.
        // A successful login does not rewrite such a hash to PBKDF2.
        var hashedInput = Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(password + "_PASSWORD_SALT_PLACEHOLDER")));
        return hashedInput == storedHash;
    }
}
