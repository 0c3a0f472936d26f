/*
 * Builds the billing and sales-channel reports: one revenue summary plus five paged lists of
 * invoices, payments, subscriptions, leads and partner orders. Each method opens its own database
 * context from the factory and disposes it on return, so calls share no tracked state and may run
 * independently. The paged methods follow one pattern: optional filters narrow the query, the full
 * match count is taken, page and size are clamped, then rows are ordered newest first and
 * projected into report items inside the database query.
 */
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.DTOs;

namespace GARRORA.Services.Reporting;

public partial class ReportService : IReportService
{
    public async Task<BillingRevenueSummaryDto> GetBillingRevenueSummaryAsync()
    {
        await using var _context = await _contextFactory.CreateDbContextAsync();
        // The cast to decimal? makes SumAsync return null rather than fail or mislead on an empty
        // set, and the coalesce turns that into 0. Gross counts every invoice whatever its status,
        // so it can exceed collected plus pending.
        var gross = await _context.Invoices.SumAsync(i => (decimal?)i.TotalAmountInr) ?? 0;
        // Status is matched as an exact string, so any other status value or casing counts toward
        // gross but toward neither collected nor pending.
        var collected = await _context.Invoices.Where(i => i.Status == "PAID").SumAsync(i => (decimal?)i.TotalAmountInr) ?? 0;
        var pending = await _context.Invoices.Where(i => i.Status == "UNPAID" || i.Status == "PARTIAL").SumAsync(i => (decimal?)i.TotalAmountInr) ?? 0;
        
        // Each figure is a separate database round trip, so the six values are read one after
        // another rather than as one snapshot.
        var paidCount = await _context.Invoices.CountAsync(i => i.Status == "PAID");
        var pendingCount = await _context.Invoices.CountAsync(i => i.Status == "UNPAID" || i.Status == "PARTIAL");
        var activeSubscriptions = await _context.OrganizationSubscriptions.CountAsync(s => s.Status == "ACTIVE");
        
        return new BillingRevenueSummaryDto(gross, collected, pending, paidCount, pendingCount, activeSubscriptions);
    }

    public async Task<PagedReportResultDto<InvoiceReportItemDto>> GetInvoiceReportAsync(Guid? orgId, ReportFilterDto filter)
    {
        await using var _context = await _contextFactory.CreateDbContextAsync();
        var query = _context.Invoices.Include(i => i.BilledToOrganization).AsNoTracking().AsQueryable();
        
        // Guid.Empty is treated the same as no id, so either one returns invoices for all
        // organisations.
        if (orgId.HasValue && orgId.Value != Guid.Empty)
        {
            // An organisation sees invoices on both sides: those billed to it and those it issued.
            query = query.Where(i => i.BilledToOrganizationId == orgId.Value || i.BillingOrganizationId == orgId.Value);
        }
        
        if (!string.IsNullOrWhiteSpace(filter.Status))
        {
            query = query.Where(i => i.Status == filter.Status);
        }

        // The count is taken after filtering but before paging, so it is the total across all
        // pages, not the size of this page.
        var totalCount = await query.CountAsync();
        // Values below 1 fall back to page 1 and a size of 10; for example Page 3 with PageSize 10
        // skips 20 rows and takes rows 21 to 30.
        var page = filter.Page < 1 ? 1 : filter.Page;
        var pageSize = filter.PageSize < 1 ? 10 : filter.PageSize;

        var items = await query
            .OrderByDescending(i => i.InvoiceDate)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(i => new InvoiceReportItemDto(
                i.Id,
                i.InvoiceNumber,
                i.BilledToOrganization.LegalName,
                i.InvoiceCategory,
                i.InvoiceDate,
                i.DueDate,
                i.SubTotalInr,
                i.TaxTotalInr,
                i.TotalAmountInr,
                i.Status,
                i.PaidAt
            )).ToListAsync();

        return new PagedReportResultDto<InvoiceReportItemDto>(items, totalCount, page, pageSize);
    }

    /// <summary>
    /// Only organisation scoping and paging shape this list; filter.Status is not read here.
    /// </summary>
    public async Task<PagedReportResultDto<PaymentReportItemDto>> GetPaymentReportAsync(Guid? orgId, ReportFilterDto filter)
    {
        await using var _context = await _contextFactory.CreateDbContextAsync();
        var query = _context.Payments.Include(p => p.Invoice).Include(p => p.Organization).AsNoTracking().AsQueryable();
        
        if (orgId.HasValue && orgId.Value != Guid.Empty)
        {
            // Unlike the invoice report, only the paying organisation is matched here.
            query = query.Where(p => p.OrganizationId == orgId.Value);
        }

        var totalCount = await query.CountAsync();
        var page = filter.Page < 1 ? 1 : filter.Page;
        var pageSize = filter.PageSize < 1 ? 10 : filter.PageSize;

        // Every row reports the status as "SUCCESS" regardless of the stored payment, and a
        // missing gateway transaction id is shown as "N/A".
        var items = await query
            .OrderByDescending(p => p.PaymentDate)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(p => new PaymentReportItemDto(
                p.Id,
                p.Invoice.InvoiceNumber,
                p.Organization.LegalName,
                p.AmountInr,
                p.PaymentMethod,
                "SUCCESS",
                p.GatewayTransactionId ?? "N/A",
                p.PaymentDate
            )).ToListAsync();

        return new PagedReportResultDto<PaymentReportItemDto>(items, totalCount, page, pageSize);
    }

    /// <summary>
    /// This report is not scoped by organisation, so it returns subscriptions across all
    /// organisations that match the status filter.
    /// </summary>
    public async Task<PagedReportResultDto<SubscriptionReportItemDto>> GetSubscriptionReportAsync(ReportFilterDto filter)
    {
        await using var _context = await _contextFactory.CreateDbContextAsync();
        var query = _context.OrganizationSubscriptions.Include(s => s.Organization).Include(s => s.Plan).AsNoTracking().AsQueryable();
        
        if (!string.IsNullOrWhiteSpace(filter.Status))
        {
            query = query.Where(s => s.Status == filter.Status);
        }

        var totalCount = await query.CountAsync();
        var page = filter.Page < 1 ? 1 : filter.Page;
        var pageSize = filter.PageSize < 1 ? 10 : filter.PageSize;

        // Billing cycle and the final flag are the fixed values "MONTHLY" and true in every row
        // rather than read from the subscription.
        var items = await query
            .OrderByDescending(s => s.StartDate)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(s => new SubscriptionReportItemDto(
                s.Id,
                s.Organization.LegalName,
                s.Plan.PlanName,
                s.Status,
                "MONTHLY",
                s.StartDate,
                s.EndDate,
                true
            )).ToListAsync();

        return new PagedReportResultDto<SubscriptionReportItemDto>(items, totalCount, page, pageSize);
    }

    public async Task<PagedReportResultDto<LeadPipelineReportItemDto>> GetLeadPipelineReportAsync(ReportFilterDto filter)
    {
        await using var _context = await _contextFactory.CreateDbContextAsync();
        var query = _context.Leads.Include(l => l.Opportunities).ThenInclude(o => o.AssignedSalesRep).AsNoTracking().AsQueryable();
        
        if (!string.IsNullOrWhiteSpace(filter.Status))
        {
            query = query.Where(l => l.Status == filter.Status);
        }

        var totalCount = await query.CountAsync();
        var page = filter.Page < 1 ? 1 : filter.Page;
        var pageSize = filter.PageSize < 1 ? 10 : filter.PageSize;

        // A lead with no opportunities yields null for rep, value and stage. The decimal? cast
        // lets a missing value come back as null instead of 0, and the rep is null when an
        // opportunity has no assigned sales rep.
        var items = await query
            .OrderByDescending(l => l.CreatedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(l => new LeadPipelineReportItemDto(
                l.Id,
                l.ContactName,
                l.OrganizationName,
                l.LeadSource,
                l.Status,
                l.Opportunities.Select(o => o.AssignedSalesRep != null ? o.AssignedSalesRep.FullName : null).FirstOrDefault(),
                l.Opportunities.Select(o => (decimal?)o.EstimatedValueInr).FirstOrDefault(),
                l.Opportunities.Select(o => o.Stage).FirstOrDefault(),
                l.CreatedAt
            )).ToListAsync();

        return new PagedReportResultDto<LeadPipelineReportItemDto>(items, totalCount, page, pageSize);
    }

    public async Task<PagedReportResultDto<PartnerCommissionReportItemDto>> GetPartnerCommissionsReportAsync(Guid? partnerOrgId, ReportFilterDto filter)
    {
        await using var _context = await _contextFactory.CreateDbContextAsync();
        var query = _context.PartnerOrders
            .Include(o => o.PartnerOrg)
            .Include(o => o.Plan)
            .Include(o => o.Commissions)
            .Include(o => o.Margins)
            .AsNoTracking()
            .AsQueryable();
        
        // As in the other reports, a null or empty id means every partner's orders are returned.
        if (partnerOrgId.HasValue && partnerOrgId.Value != Guid.Empty)
        {
            query = query.Where(o => o.PartnerOrgId == partnerOrgId.Value);
        }

        var totalCount = await query.CountAsync();
        var page = filter.Page < 1 ? 1 : filter.Page;
        var pageSize = filter.PageSize < 1 ? 10 : filter.PageSize;

        // Partner type is the fixed value "DEALER" in every row. Rate, commission, TDS and net
        // payout each come from the first margin or commission row the database returns for the
        // order.
        var items = await query
            .OrderByDescending(o => o.OrderDate)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(o => new PartnerCommissionReportItemDto(
                o.Id,
                o.OrderNumber,
                o.PartnerOrg.LegalName,
                "DEALER",
                o.Plan.PlanName,
                o.TotalAmountInr,
                o.Margins.Select(m => m.AppliedRatePercent).FirstOrDefault(),
                o.Commissions.Select(c => c.GrossCommissionInr).FirstOrDefault(),
                o.Commissions.Select(c => c.TdsDeductionInr).FirstOrDefault(),
                o.Commissions.Select(c => c.NetPayoutInr).FirstOrDefault(),
                o.Status,
                o.OrderDate
            )).ToListAsync();

        return new PagedReportResultDto<PartnerCommissionReportItemDto>(items, totalCount, page, pageSize);
    }
}
