/*
 * Request and response shapes for generated text. One request describes a notice to draft and
 * another gives a client's filing counts for risk analysis. Both are answered with the shared
 * response type, which reports success, the text, a model label, latency and an optional error.
 */
using System;
using System.Collections.Generic;

namespace Garrora.Shared.DTOs;

public class NoticeDraftRequest
{
    /// <summary>
    /// Used as the notice type unless the caller sets another code.
    /// </summary>
    public string NoticeType { get; set; } = "GST_ASMT_10";
    public string NoticeReferenceNumber { get; set; } = string.Empty;
    public DateTime NoticeDate { get; set; }
    public string ClientEntityName { get; set; } = string.Empty;
    public string ClientPanOrGstin { get; set; } = string.Empty;
    public string DiscrepancySummary { get; set; } = string.Empty;
    public string SupportingFacts { get; set; } = string.Empty;
    /// <summary>
    /// Accepts any string, since nothing here restricts it to the listed tones.
    /// </summary>
    public string Tone { get; set; } = "FORMAL_LEGAL"; // FORMAL_LEGAL, POLITE_CUSTOMER, SENIOR_PARTNER
}

public class ComplianceRiskAnalysisRequest
{
    public string ClientEntityName { get; set; } = string.Empty;
    public string OrgType { get; set; } = string.Empty;
    public string TurnoverSlab { get; set; } = string.Empty;
    public int TotalFilings { get; set; }
    public int OverdueFilings { get; set; }
    public int DelayedFilings { get; set; }
    public List<string> RecentFilingRecords { get; set; } = new();
}

public class AiGenerationResponse
{
    public bool Success { get; set; }
    public string GeneratedText { get; set; } = string.Empty;
    /// <summary>
    /// A fixed label stays in place until whoever builds the response overwrites it.
    /// </summary>
    public string ModelUsed { get; set; } = "Qwen-1.7B-Instruct";
    public double LatencySeconds { get; set; }
    /// <summary>
    /// Nullable and separate from Success, so read Success first to tell whether the call failed.
    /// </summary>
    public string? ErrorMessage { get; set; }
}
