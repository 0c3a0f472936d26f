/*
 * Three shapes for access links. The first is a request to issue a link for a tenant, target and
 * optional job. The second is the result, with the token, URL, expiry and lite login credentials.
 * The third is the result of checking a link, which adds the job's title, period and due date.
 */
using System;
using System.Collections.Generic;

namespace Garrora.Shared.DTOs;

public class GenerateMagicLinkRequest
{
    public Guid TenantId { get; set; }
    public Guid AssignedByUserId { get; set; }
    public Guid? TargetComplianceJobId { get; set; }
    public string TargetRole { get; set; } = "CONSULTANT"; // CONSULTANT, VENDOR, CLIENT
    public string TargetEmail { get; set; } = string.Empty;
    public string TargetPhone { get; set; } = string.Empty;
    public string TargetName { get; set; } = string.Empty;
    /// <summary>
    /// Starts empty, unlike AllowedActions below, so no steps are listed unless the caller adds
    /// them.
    /// </summary>
    public List<string> AllowedStepIds { get; set; } = new();
    /// <summary>
    /// Uses the same four default actions as MagicLinkPayload.AllowedActions.
    /// </summary>
    public List<string> AllowedActions { get; set; } = new() { "VIEW", "UPDATE_STATUS", "UPLOAD_PROOF", "COMMENT" };
    /// <summary>
    /// Matches the seven days that MagicLinkPayload uses for its default expiry.
    /// </summary>
    public int ValidityDays { get; set; } = 7;
    public bool AllowProofUpload { get; set; } = true;
}

public class GenerateMagicLinkResponse
{
    public bool Success { get; set; }
    public Guid LinkId { get; set; }
    public string EncryptedToken { get; set; } = string.Empty;
    public string AccessUrl { get; set; } = string.Empty;
    /// <summary>
    /// A non-nullable DateTime, so it holds DateTime.MinValue when the response is built without
    /// setting it, for example on failure.
    /// </summary>
    public DateTime ExpiresAtUtc { get; set; }
    public string LiteLoginUsername { get; set; } = string.Empty;
    public string LiteLoginDefaultPassword { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }
}

public class MagicLinkVerificationResponse
{
    public bool IsValid { get; set; }
    public Guid LinkId { get; set; }
    public Guid TenantId { get; set; }
    public Guid? TargetComplianceJobId { get; set; }
    public string TargetRole { get; set; } = string.Empty;
    public string TargetEmail { get; set; } = string.Empty;
    public string TargetName { get; set; } = string.Empty;
    public string ComplianceTitle { get; set; } = string.Empty;
    public string PeriodLabel { get; set; } = string.Empty;
    /// <summary>
    /// Holds DateTime.MinValue when it is not set, such as when TargetComplianceJobId is null or
    /// IsValid is false.
    /// </summary>
    public DateTime StatutoryDueDate { get; set; }
    public List<string> AllowedStepIds { get; set; } = new();
    public List<string> AllowedActions { get; set; } = new();
    public bool AllowProofUpload { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
    public string? ErrorMessage { get; set; }
}
