/*
 * Declares reporting in nine numbered groups, running from compliance and task analytics through
 * client, document, billing, subscription, marketing and platform reports to a catalog and CSV
 * export. Many reports take an optional organization id and a shared ReportFilterDto, and several
 * add an isClientView flag that defaults to false. Paged reports return PagedReportResultDto. The
 * billing revenue summary, platform telemetry and catalog calls take no arguments.
 */
using GARRORA.DTOs;
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;

namespace GARRORA.Services.Reporting;

public interface IReportService
{
    // 1. Compliance Analytics
    Task<ComplianceStatusSummaryDto> GetComplianceStatusSummaryAsync(Guid? orgId, ReportFilterDto filter, bool isClientView = false);
    Task<PagedReportResultDto<ComplianceDueOverdueItemDto>> GetDueOverdueReportAsync(Guid? orgId, ReportFilterDto filter, bool isClientView = false);
    /// <summary>
    /// Unlike the compliance reports around it, this one requires a CA organization id and has no
    /// client-view flag.
    /// </summary>
    Task<List<ClientComplianceSummaryDto>> GetClientComplianceSummaryAsync(Guid caOrgId, ReportFilterDto filter);
    Task<List<CategoryComplianceSummaryDto>> GetCategoryComplianceSummaryAsync(Guid? orgId, ReportFilterDto filter, bool isClientView = false);

    // 2. Task / Job Analytics
    Task<PagedReportResultDto<TaskWorkloadReportItemDto>> GetTaskWorkloadReportAsync(Guid? orgId, ReportFilterDto filter, bool isClientView = false);
    /// <summary>
    /// Takes only the organization id, with no filter.
    /// </summary>
    Task<List<StaffWorkloadSummaryDto>> GetStaffWorkloadSummaryAsync(Guid caOrgId);

    // 3. Client Directory
    Task<PagedReportResultDto<ClientReportItemDto>> GetClientDirectoryReportAsync(Guid caOrgId, ReportFilterDto filter);

    // 4. Document Analytics
    Task<DocumentSummaryReportDto> GetDocumentSummaryReportAsync(Guid? orgId, bool isClientView = false);
    Task<PagedReportResultDto<DocumentActivityReportItemDto>> GetDocumentActivityReportAsync(Guid? orgId, ReportFilterDto filter, bool isClientView = false);

    // 5. Billing & Revenue Analytics
    Task<BillingRevenueSummaryDto> GetBillingRevenueSummaryAsync();
    Task<PagedReportResultDto<InvoiceReportItemDto>> GetInvoiceReportAsync(Guid? orgId, ReportFilterDto filter);
    Task<PagedReportResultDto<PaymentReportItemDto>> GetPaymentReportAsync(Guid? orgId, ReportFilterDto filter);

    // 6. SaaS Adoption Analytics
    Task<PagedReportResultDto<SubscriptionReportItemDto>> GetSubscriptionReportAsync(ReportFilterDto filter);

    // 7. Marketing Analytics
    Task<PagedReportResultDto<LeadPipelineReportItemDto>> GetLeadPipelineReportAsync(ReportFilterDto filter);
    /// <summary>
    /// The partner organization id is nullable, so the report can run without one.
    /// </summary>
    Task<PagedReportResultDto<PartnerCommissionReportItemDto>> GetPartnerCommissionsReportAsync(Guid? partnerOrgId, ReportFilterDto filter);

    // 8. Platform Analytics
    Task<PlatformTelemetryReportDto> GetPlatformTelemetryReportAsync();

    // 9. Catalog & Export
    Task<List<ReportCatalogItemDto>> GetReportCatalogAsync();
    /// <summary>
    /// Unlike the report queries, export requires a non-null organization id and returns raw bytes
    /// built from a request DTO.
    /// </summary>
    Task<byte[]> GenerateReportCsvExportAsync(Guid orgId, RequestReportExportDto exportReq, bool isClientView = false);
}
