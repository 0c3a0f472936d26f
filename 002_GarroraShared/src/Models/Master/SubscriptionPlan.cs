namespace Garrora.Shared.Models.Master;

/// <summary>
/// A sellable plan whose limits and flags gate tenant features.
/// </summary>
public class SubscriptionPlan
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Code { get; set; } = string.Empty; // e.g. TEST, SMALL, MID, LARGE, TEST_USA
    public string Name { get; set; } = string.Empty; // e.g. Test Plan, Small Firm, Mid Firm, Large Firm, Test Plan (USA)
    public string TargetRole { get; set; } = "PROFESSIONAL"; // PROFESSIONAL, DEALER, or ANY
    public string DatabaseMode { get; set; } = "HYBRID"; // HYBRID or ONLINE
    
    /// <summary>
    /// Days from activation, e.g. 180 for six months or 365 for a year.
    /// </summary>
    public int ValidityDays { get; set; } = 365; // 6 Months (180) / 1 Year (365)
    /// <summary>
    /// Both prices default to 0, so a newly created plan is free until priced.
    /// </summary>
    public decimal PriceInr { get; set; } = 0m;
    public decimal PriceUsd { get; set; } = 0m;
    
    // Users, Hierarchy & Workflow Limits
    public int MaxSubUsers { get; set; } = 1;
    /// <summary>
    /// This caps how many designation levels a tenant may use.
    /// </summary>
    public int MaxHierarchyLevels { get; set; } = 1;
    public int MaxWorkflowTemplates { get; set; } = 3;
    /// <summary>
    /// This applies per template, so the total steps allowed can reach MaxWorkflowTemplates times
    /// this, e.g. 3 × 5 = 15.
    /// </summary>
    public int MaxStepsPerTemplate { get; set; } = 5;
    
    // Operational & Transaction Limits
    public int MaxClients { get; set; } = 25;
    public int MaxActiveCompliances { get; set; } = 50;
    /// <summary>
    /// A per-month count of alerts sent.
    /// </summary>
    public int MonthlyAlertQuota { get; set; } = 100;
    
    // Feature Flags (AI, API, Comms)
    public bool EnableAiAssistant { get; set; } = true;
    public bool EnableEmailIntegration { get; set; } = true;
    public bool EnableLinkSharing { get; set; } = false; // Create & Share Links
    public bool EnableClientPortal { get; set; } = false; // Separate Client Digital Portal
    public bool EnableOcrScanning { get; set; } = false; // OCR Ingestion

    // Special B2B & Community Add-ons
    public bool EnableWhatsAppIntegration { get; set; } = false;
    public bool EnableByoCloudStorage { get; set; } = false;
    public bool EnableTaxApiHelpers { get; set; } = false; // GST, Income Tax Utility APIs

    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
