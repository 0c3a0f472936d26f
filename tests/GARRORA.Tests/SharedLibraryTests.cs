/*
 * Unit tests for the shared library, with no database involved. One test covers the due-date rule
 * engine: the rule for a known code, an extended date, and the fallback for an unknown code. The
 * other covers the magic-link token service round trip, with null returned for a tampered token, a
 * wrong secret or an expired payload.
 */
using Garrora.Shared.Common;
using Garrora.Shared.Crypto;
using Garrora.Shared.Engine;

namespace GARRORA.Tests;

public class SharedLibraryTests
{
    [Fact]
    public void DueDate_IsComputedFromTheRule_AndAnUnknownCodeTakesTheLastDayOfTheNextMonth()
    {
        var gstr3b = DueDateRuleEngine.CalculateDueDate("GST_GSTR3B", OrgType.PrivateLimited, TurnoverSlab.Below1_5Cr,
            "Maharashtra", new DateTime(2025, 5, 31), null, null);
        // For a period ending 31 May 2025 the statutory date is 22 June, and the internal target
        // is 3 days earlier, on 19 June.
        Assert.Equal(new DateTime(2025, 6, 22), gstr3b.StatutoryDueDate);
        Assert.Equal(new DateTime(2025, 6, 19), gstr3b.InternalTargetDate);

        // An extended date and a reference replace the statutory date and set IsExtended.
        var extended = DueDateRuleEngine.CalculateDueDate("GST_GSTR3B", OrgType.PrivateLimited, TurnoverSlab.Below1_5Cr,
            "Maharashtra", new DateTime(2025, 5, 31), new DateTime(2025, 6, 30), "N-1/2025");
        Assert.True(extended.IsExtended);
        Assert.Equal(new DateTime(2025, 6, 30), extended.StatutoryDueDate);

        var unknown = DueDateRuleEngine.CalculateDueDate("SOMETHING_ELSE", OrgType.PrivateLimited, TurnoverSlab.Below1_5Cr,
            "Delhi", new DateTime(2025, 6, 30));
        // An unknown code falls back to the last day of the next month: June 30 gives July 31.
        Assert.Equal(new DateTime(2025, 7, 31), unknown.StatutoryDueDate);
        Assert.False(unknown.IsExtended);
    }

    [Fact]
    public void MagicLinkToken_RoundTrips_AndATamperedOrExpiredOneIsRefused()
    {
        var crypto = new MagicLinkCryptoService();
        const string secret = "a-test-secret";
        var payload = new MagicLinkPayload { TenantId = Guid.NewGuid(), TargetEmail = "client@test.local" };

        var token = crypto.GenerateEncryptedToken(payload, secret);
        var back = crypto.DecryptAndValidateToken(token, secret);
        Assert.NotNull(back);
        Assert.Equal(payload.TenantId, back!.TenantId);
        Assert.Equal("client@test.local", back.TargetEmail);

        // This picks a letter that differs from the token's character at index 10, so the token
        // really changes.
        var tampered = (token[10] == 'A' ? "B" : "A");
        Assert.Null(crypto.DecryptAndValidateToken(token[..10] + tampered + token[11..], secret));
        // A wrong secret gives null rather than an exception.
        Assert.Null(crypto.DecryptAndValidateToken(token, "another-secret"));

        var expired = new MagicLinkPayload { ExpiresAtUtc = DateTime.UtcNow.AddMinutes(-1) };
        // A token is still produced for a past expiry, but validating it gives null.
        Assert.Null(crypto.DecryptAndValidateToken(crypto.GenerateEncryptedToken(expired, secret), secret));
    }
}
