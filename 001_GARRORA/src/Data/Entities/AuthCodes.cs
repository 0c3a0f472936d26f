namespace GARRORA.Data.Entities;

/// <summary>
/// Channels an OTP code can be sent through.
/// </summary>
public static class OtpChannel
{
    public const string Email = "EMAIL";
    public const string Sms = "SMS";
}

/// <summary>
/// What an OTP code is verified for.
/// </summary>
public enum OtpCodeType
{
    Login,
    TwoFactor
}

/// <summary>
/// The second-factor challenge a login must answer.
/// </summary>
public enum ChallengeType
{
    Otp,
    Totp
}

/// <summary>
/// The compliance job status codes the services write.
/// </summary>
public static class ComplianceJobStatus
{
    public const string Pending = "PENDING";
    public const string InProgress = "IN_PROGRESS";
    public const string UnderReview = "UNDER_REVIEW";
    public const string Completed = "COMPLETED";
    public const string Filed = "FILED";
    public const string Closed = "CLOSED";
}
