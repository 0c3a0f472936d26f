/*
 * Declares invoicing: filtered, paged invoice lists, lookup, create, update, payment recording and
 * delete-or-cancel. It also covers an income tax report for an optional financial year,
 * per-organization appearance settings, image and PDF rendering with an optional theme code, and
 * an alert sent over a named channel in a named format. ISkiaInvoiceRenderingEngine is a separate
 * synchronous contract that turns an invoice DTO and a theme model into PNG or PDF bytes, and a
 * report with a firm name into PNG bytes.
 */
using GARRORA.DTOs;

namespace GARRORA.Services.Invoicing;

public interface IInvoiceService
{
    Task<PagedResultDto<InvoiceDto>> GetInvoicesAsync(Guid orgId, string? status = null, string? category = null, int page = 1, int pageSize = 15);
    Task<InvoiceDto?> GetInvoiceByIdAsync(Guid invoiceId);
    Task<InvoiceDto?> CreateInvoiceAsync(CreateInvoiceRequest req, Guid currentUserId, Guid currentOrgId);
    Task<InvoiceDto?> UpdateInvoiceAsync(UpdateInvoiceRequest req, Guid currentUserId, Guid currentOrgId);
    Task<bool> RecordPaymentAsync(RecordPaymentRequest req, Guid currentUserId, Guid currentOrgId);
    Task<bool> DeleteOrCancelInvoiceAsync(Guid invoiceId, Guid currentUserId);
    
    // Taxation & Visual Reporting
    Task<InvoiceReportDto> GetIncomeTaxReportAsync(Guid orgId, Guid? financialYearId = null);
    
    // Visual Rendering appearance configuration
    Task<ProfessionalInvoiceSettingsDto> GetInvoiceSettingsAsync(Guid orgId);
    Task<bool> SaveInvoiceSettingsAsync(Guid orgId, ProfessionalInvoiceSettingsDto settings);
    
    // Image & PDF Rendering
    Task<byte[]?> GenerateInvoiceImageAsync(Guid invoiceId, string? themeCode = null);
    Task<byte[]?> GenerateInvoicePdfAsync(Guid invoiceId, string? themeCode = null);
    Task<byte[]?> GenerateTaxReportImageAsync(Guid orgId, Guid? financialYearId = null);
    /// <summary>
    /// Returns a named success flag together with a message, not a bare bool.
    /// </summary>
    Task<(bool Success, string Message)> SendInvoiceAlertAsync(Guid invoiceId, string channel, string format);
}

public interface ISkiaInvoiceRenderingEngine
{
    byte[]? RenderInvoiceToPngBytes(InvoiceDto invoice, InvoiceThemeModel theme);
    byte[]? RenderInvoiceToPdfBytes(InvoiceDto invoice, InvoiceThemeModel theme);
    byte[]? RenderIncomeTaxReportToPngBytes(InvoiceReportDto report, string firmName);
}
