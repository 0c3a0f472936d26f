/*
 * Declares two positional records that carry invoice and local AI settings as plain data, with
 * init-only properties, value-based equality and no logic of their own.
 */
namespace GARRORA.DTOs;

/// <summary>
/// CustomTheme is the only optional parameter, so callers may omit it and get null, while every
/// other value must be supplied.
/// </summary>
public record ProfessionalInvoiceSettingsDto(string PreferredFormat, string PreferredDeliveryChannel, string DefaultSacCode, decimal DefaultTaxRatePercent, int DefaultDueDays, string BankName, string AccountNumber, string IfscCode, string UpiId, string AuthorizedSignatoryName, string AuthorizedSignatoryDesignation, string DefaultThemeCode, InvoiceThemeModel? CustomTheme = null);

/// <summary>
/// Every parameter is required, and two instances with identical values compare equal.
/// </summary>
public record LocalAiSettingsDto(bool IsEnabled, string SelectedModelId, int MaxContextTokens, int MaxOutputTokens, float Temperature, int CpuThreads, bool EnableGpuAcceleration, int ServerPort, bool EnableAssistantFeature, bool EnableComplianceAdvisor, bool EnableTaskRecommender, bool EnableDocumentIntelligence, bool EnableChatAssistant, bool EnableReportAdvisor);
