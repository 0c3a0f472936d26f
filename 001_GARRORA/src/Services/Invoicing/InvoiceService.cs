/*
 * Manages invoices through Entity Framework Core: it lists and fetches invoices with their billing
 * and billed-to organizations, creates and rewrites invoices with line totals computed from
 * quantity, unit price and tax rate, records payments that move status to PARTIAL or PAID, and
 * cancels invoices by changing their status. Every database method first clears the change
 * tracker, so each call works on freshly loaded entities. Create and update then reload through
 * GetInvoiceByIdAsync to return a fully populated DTO built by MapToDto. Per-organization settings
 * live in a static in-memory dictionary that the image and PDF methods combine with a resolved
 * theme before calling the rendering engine.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Garrora.Shared;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using GARRORA.Services.Alerts;

namespace GARRORA.Services.Invoicing;

public class InvoiceService : IInvoiceService
{
    private readonly GarroraDbContext _context;
    private readonly ISkiaInvoiceRenderingEngine _renderingEngine;
    private readonly IAlertService _alertService;
    private readonly ILogger<InvoiceService> _logger;

    // Singleton cache dictionary to persist runtime configurations in memory
    private static readonly ConcurrentDictionary<Guid, ProfessionalInvoiceSettingsDto> _settingsCache = new();

    public InvoiceService(
        GarroraDbContext context,
        ISkiaInvoiceRenderingEngine renderingEngine,
        IAlertService alertService,
        ILogger<InvoiceService> logger)
    {
        _context = context;
        _renderingEngine = renderingEngine;
        _alertService = alertService;
        _logger = logger;
    }

    /// <summary>
    /// Returns one page of invoices where the organization is either the biller or the billed
    /// party, and Guid.Empty as orgId matches every invoice. The status and category filters are
    /// skipped when blank or "ALL"; otherwise they compare case-insensitively by upper-casing both
    /// sides. Pages start at 1: page 3 with pageSize 15 skips 30 rows and takes up to 15, newest
    /// InvoiceDate first.
    /// </summary>
    public async Task<PagedResultDto<InvoiceDto>> GetInvoicesAsync(Guid orgId, string? status = null, string? category = null, int page = 1, int pageSize = 15)
    {
        // Clearing the tracker drops entities left over from earlier calls on the same context, so
        // no previously tracked instance takes part in this read.
        _context.ChangeTracker.Clear();

        var query = _context.Invoices.AsNoTracking()
            .Include(i => i.BillingOrganization).ThenInclude(o => o.Addresses)
            .Include(i => i.BillingOrganization).ThenInclude(o => o.BankDetails)
            .Include(i => i.BilledToOrganization).ThenInclude(o => o.Addresses)
            .Include(i => i.FinancialYear)
            .Include(i => i.Lines)
            .Where(i => i.BillingOrganizationId == orgId || i.BilledToOrganizationId == orgId || orgId == Guid.Empty);

        if (!string.IsNullOrWhiteSpace(status) && status != "ALL")
        {
            query = query.Where(i => i.Status.ToUpper() == status.ToUpper());
        }

        if (!string.IsNullOrWhiteSpace(category) && category != "ALL")
        {
            query = query.Where(i => i.InvoiceCategory.ToUpper() == category.ToUpper());
        }

        // The count runs on the filtered query before ordering and paging, so it reflects all
        // matches rather than the page size.
        var totalCount = await query.CountAsync();
        var items = await query
            .OrderByDescending(i => i.InvoiceDate)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        // Mapping happens in memory after ToListAsync because MapToDto is an ordinary C# method
        // that the database provider cannot translate.
        var dtos = items.Select(MapToDto).ToList();

        return new PagedResultDto<InvoiceDto>(dtos, totalCount, page, pageSize);
    }

    /// <summary>
    /// Loads one invoice with the same related data as the listing, so MapToDto can fill
    /// organization names, addresses, bank details and the financial year code. It returns null
    /// when no row matches.
    /// </summary>
    public async Task<InvoiceDto?> GetInvoiceByIdAsync(Guid invoiceId)
    {
        _context.ChangeTracker.Clear();

        var invoice = await _context.Invoices.AsNoTracking()
            .Include(i => i.BillingOrganization).ThenInclude(o => o.Addresses)
            .Include(i => i.BillingOrganization).ThenInclude(o => o.BankDetails)
            .Include(i => i.BilledToOrganization).ThenInclude(o => o.Addresses)
            .Include(i => i.FinancialYear)
            .Include(i => i.Lines)
            .FirstOrDefaultAsync(i => i.Id == invoiceId);

        return invoice == null ? null : MapToDto(invoice);
    }

    public async Task<InvoiceDto> CreateInvoiceAsync(CreateInvoiceRequest req, Guid currentUserId, Guid currentOrgId)
    {
        _context.ChangeTracker.Clear();

        // Uses the active financial year, or the one with the latest StartDate when none is
        // active. FirstAsync throws if the table is empty.
        var fy = await _context.FinancialYears.FirstOrDefaultAsync(f => f.IsActive) 
            ?? await _context.FinancialYears.OrderByDescending(f => f.StartDate).FirstAsync();

        // Resolve Billing Firm
        var billingOrgId = currentOrgId != Guid.Empty ? currentOrgId : (await _context.Organizations.FirstAsync(o => o.OrgTypeCode == "CA_FIRM")).Id;

        // Generate unique invoice number sequence
        int seq = await _context.Invoices.CountAsync(i => i.BillingOrganizationId == billingOrgId) + 1;
        // The sequence is this biller's existing invoice count plus one, padded to four digits and
        // prefixed with the current UTC year and month. A biller with 41 invoices gets a number
        // ending in -0042, and because the count spans all months the suffix does not restart
        // monthly.
        var invNum = $"INV-{DateTime.UtcNow:yyyyMM}-{seq:D4}";

        decimal sub = 0, totalTax = 0;
        var lines = new List<InvoiceLine>();

        foreach (var l in req.Lines)
        {
            // Tax is computed per line from the percent rate: quantity 2 at unit price 5000 with
            // 18 percent gives tax 1800 and a line total of 11800. The subtotal collects only
            // pre-tax amounts, so the invoice total is subtotal plus tax.
            decimal lineTax = l.Quantity * l.UnitPrice * (l.TaxRatePercent / 100.0m);
            decimal lineTotal = (l.Quantity * l.UnitPrice) + lineTax;

            sub += l.Quantity * l.UnitPrice;
            totalTax += lineTax;

            // Blank SAC/HSN codes fall back to 998231, the same code the report uses as its
            // default grouping key.
            lines.Add(new InvoiceLine
            {
                Id = Guid.NewGuid(),
                Description = l.Description.Trim(),
                SacHsnCode = string.IsNullOrWhiteSpace(l.SacHsnCode) ? "998231" : l.SacHsnCode.Trim(),
                Quantity = l.Quantity,
                UnitPriceInr = l.UnitPrice,
                TaxRatePercent = l.TaxRatePercent,
                LineTotalInr = lineTotal,
                CreatedAt = DateTime.UtcNow
            });
        }

        // New invoices start with nothing paid and status ISSUED. The request dates are tagged as
        // UTC without conversion, so their clock values are kept as given.
        var invoice = new Invoice
        {
            Id = Guid.NewGuid(),
            BillingOrganizationId = billingOrgId,
            BilledToOrganizationId = req.BilledToOrganizationId,
            FinancialYearId = fy.Id,
            InvoiceCategory = req.InvoiceCategory,
            InvoiceNumber = invNum,
            InvoiceDate = DateTime.SpecifyKind(req.InvoiceDate, DateTimeKind.Utc),
            DueDate = DateTime.SpecifyKind(req.DueDate, DateTimeKind.Utc),
            SubTotalInr = sub,
            TaxTotalInr = totalTax,
            TotalAmountInr = sub + totalTax,
            PaidAmountInr = 0.00m,
            Status = "ISSUED",
            CreatedAt = DateTime.UtcNow,
            Lines = lines
        };

        // The lines are attached through the navigation collection, so one SaveChangesAsync
        // inserts the invoice and all its lines together.
        await _context.Invoices.AddAsync(invoice);
        await _context.SaveChangesAsync();

        // Reloading by id returns the invoice with its related organizations and financial year,
        // which the newly built entity lacks. The null-forgiving operator relies on the row that
        // was just saved.
        var finalDto = await GetInvoiceByIdAsync(invoice.Id);
        return finalDto!;
    }

    /// <summary>
    /// Replaces an invoice's lines and recomputes its totals with the same per-line arithmetic as
    /// creation, and throws InvalidOperationException for an unknown id. The invoice number,
    /// biller, financial year and paid amount stay untouched, while the status is taken verbatim
    /// from the request.
    /// </summary>
    public async Task<InvoiceDto> UpdateInvoiceAsync(UpdateInvoiceRequest req, Guid currentUserId, Guid currentOrgId)
    {
        _context.ChangeTracker.Clear();

        // The invoice is loaded tracked, with its lines, so the old lines can be marked for
        // deletion and the scalar changes below are detected on save.
        var inv = await _context.Invoices.Include(i => i.Lines).FirstOrDefaultAsync(i => i.Id == req.Id)
            ?? throw new InvalidOperationException("Invoice not found.");

        // Clear out existing line items
        _context.InvoiceLines.RemoveRange(inv.Lines);

        decimal sub = 0, totalTax = 0;
        var newLines = new List<InvoiceLine>();

        foreach (var l in req.Lines)
        {
            decimal lineTax = l.Quantity * l.UnitPrice * (l.TaxRatePercent / 100.0m);
            decimal lineTotal = (l.Quantity * l.UnitPrice) + lineTax;
            sub += l.Quantity * l.UnitPrice;
            totalTax += lineTax;

            newLines.Add(new InvoiceLine
            {
                Id = Guid.NewGuid(),
                InvoiceId = inv.Id,
                Description = l.Description.Trim(),
                SacHsnCode = string.IsNullOrWhiteSpace(l.SacHsnCode) ? "998231" : l.SacHsnCode.Trim(),
                Quantity = l.Quantity,
                UnitPriceInr = l.UnitPrice,
                TaxRatePercent = l.TaxRatePercent,
                LineTotalInr = lineTotal,
                CreatedAt = DateTime.UtcNow
            });
        }

        inv.BilledToOrganizationId = req.BilledToOrganizationId;
        inv.InvoiceCategory = req.InvoiceCategory;
        inv.InvoiceDate = DateTime.SpecifyKind(req.InvoiceDate, DateTimeKind.Utc);
        inv.DueDate = DateTime.SpecifyKind(req.DueDate, DateTimeKind.Utc);
        inv.SubTotalInr = sub;
        inv.TaxTotalInr = totalTax;
        inv.TotalAmountInr = sub + totalTax;
        inv.Status = req.Status;
        // Assigning the new list replaces the navigation. The removal of the old lines and the
        // insertion of the new ones are both written by the single SaveChangesAsync below.
        inv.Lines = newLines;

        await _context.SaveChangesAsync();

        var updatedDto = await GetInvoiceByIdAsync(inv.Id);
        return updatedDto!;
    }

    /// <summary>
    /// Adds the amount to the invoice's running paid total, updates the status and stores a Payment
    /// row. It returns false without writing anything if the invoice does not exist.
    /// </summary>
    public async Task<bool> RecordPaymentAsync(RecordPaymentRequest req, Guid currentUserId, Guid currentOrgId)
    {
        _context.ChangeTracker.Clear();

        var inv = await _context.Invoices.FirstOrDefaultAsync(i => i.Id == req.InvoiceId);
        if (inv == null) return false;

        inv.PaidAmountInr += req.Amount;
        // Status becomes PAID once payments reach or exceed the total, for example 11800 paid on
        // an 11800 invoice, and PaidAt takes the payment date. A positive sum below the total
        // gives PARTIAL, and a sum at or below zero leaves the status unchanged.
        if (inv.PaidAmountInr >= inv.TotalAmountInr)
        {
            inv.Status = "PAID";
            inv.PaidAt = DateTime.SpecifyKind(req.PaymentDate, DateTimeKind.Utc);
        }
        else if (inv.PaidAmountInr > 0)
        {
            inv.Status = "PARTIAL";
        }

        // The payment is attributed to the billed-to organization and the invoice's financial
        // year, and the reference number is stored as the gateway transaction id.
        var payment = new Payment
        {
            Id = Guid.NewGuid(),
            InvoiceId = inv.Id,
            OrganizationId = inv.BilledToOrganizationId,
            FinancialYearId = inv.FinancialYearId,
            AmountInr = req.Amount,
            PaymentMethod = req.PaymentMethod,
            GatewayTransactionId = req.ReferenceNumber,
            PaymentDate = DateTime.SpecifyKind(req.PaymentDate, DateTimeKind.Utc),
            CreatedAt = DateTime.UtcNow
        };

        await _context.Payments.AddAsync(payment);
        await _context.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Cancels by setting status to CANCELLED rather than deleting the row, so its lines and
    /// payments remain. It returns false when the invoice is missing.
    /// </summary>
    public async Task<bool> DeleteOrCancelInvoiceAsync(Guid invoiceId, Guid currentUserId)
    {
        _context.ChangeTracker.Clear();

        var inv = await _context.Invoices.FirstOrDefaultAsync(i => i.Id == invoiceId);
        if (inv == null) return false;

        inv.Status = "CANCELLED";
        await _context.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Loads every matching invoice into memory and aggregates there. Guid.Empty as orgId includes
    /// all billers, and a null or empty financial year id skips the year filter. Only invoices
    /// where orgId is the biller are counted, unlike the listing, which also matches the billed
    /// party.
    /// </summary>
    public async Task<InvoiceReportDto> GetIncomeTaxReportAsync(Guid orgId, Guid? financialYearId = null)
    {
        _context.ChangeTracker.Clear();

        var query = _context.Invoices.AsNoTracking()
            .Include(i => i.BilledToOrganization)
            .Include(i => i.Lines)
            .Where(i => i.BillingOrganizationId == orgId || orgId == Guid.Empty);

        if (financialYearId.HasValue && financialYearId.Value != Guid.Empty)
        {
            query = query.Where(i => i.FinancialYearId == financialYearId.Value);
        }

        var invoices = await query.ToListAsync();

        decimal totalBilled = invoices.Sum(i => i.TotalAmountInr);
        decimal totalCollected = invoices.Sum(i => i.PaidAmountInr);
        // Outstanding is billed minus collected across all loaded invoices: 100000 billed with
        // 60000 paid leaves 40000.
        decimal outstanding = totalBilled - totalCollected;
        
        decimal totalGstCollected = invoices.Sum(i => i.TaxTotalInr);
        // The collected tax is split evenly into two halves, and the third component is fixed at
        // zero: tax of 18000 yields 9000 and 9000.
        decimal cgst = totalGstCollected * 0.5m;
        decimal sgst = totalGstCollected * 0.5m;
        decimal igst = 0.00m;

        // The deducted amount is ten percent of the pre-tax subtotals: subtotals of 100000 give
        // 10000.
        decimal tdsDeducted = invoices.Sum(i => i.SubTotalInr) * 0.10m;

        // Client Revenue Breakdown
        var clientSummaries = invoices
            .GroupBy(i => i.BilledToOrganizationId)
            .Select(g => 
            {
                // Every invoice in a group shares one billed-to organization, so the first
                // invoice's navigation supplies the id and the display name, with TradeName
                // preferred over LegalName. A group is BALANCE_DUE only while billed exceeds paid,
                // so an overpaid client also reads SETTLED.
                var orgEntity = g.First().BilledToOrganization;
                var gTotalBilled = g.Sum(x => x.TotalAmountInr);
                var gTotalPaid = g.Sum(x => x.PaidAmountInr);
                return new ClientRevenueSummaryDto(
                    orgEntity!.Id,
                    orgEntity.TradeName ?? orgEntity.LegalName,
                    g.Count(),
                    gTotalBilled,
                    gTotalPaid,
                    gTotalBilled - gTotalPaid,
                    gTotalBilled > gTotalPaid ? "BALANCE_DUE" : "SETTLED"
                );
            })
            .OrderByDescending(c => c.TotalBilled)
            .ToList();

        // Tax Category (SAC) aggregations
        var taxCategories = invoices.SelectMany(i => i.Lines)
            .GroupBy(l => l.SacHsnCode ?? "998231")
            .Select(g => new TaxCategorySummaryDto(
                g.Key,
                g.Key == "998231" ? "Accounting, Auditing & Bookkeeping Services" : "Regulatory Compliance Advisory",
                g.Sum(x => x.UnitPriceInr * x.Quantity),
                18.00m, // Average standard GST rate
                g.Sum(x => x.UnitPriceInr * x.Quantity * (x.TaxRatePercent / 100.0m))
            )).ToList();

        // The overdue count covers invoices not marked PAID whose due date is earlier than the
        // current UTC time. Both counts use an exact, case-sensitive match on PAID.
        return new InvoiceReportDto(
            "Financial Year 2025-26 & Current FY",
            totalBilled,
            totalCollected,
            outstanding,
            totalGstCollected,
            cgst,
            sgst,
            igst,
            tdsDeducted,
            invoices.Count,
            invoices.Count(i => i.Status == "PAID"),
            invoices.Count(i => i.Status != "PAID" && i.DueDate < DateTime.UtcNow),
            clientSummaries,
            taxCategories
        );
    }

    /// <summary>
    /// Returns the cached settings for the organization, or builds defaults, stores them and
    /// returns them, so later calls see the same instance. The cache is static and in memory only:
    /// all service instances in the process share it, and it starts empty again after a restart.
    /// </summary>
    public Task<ProfessionalInvoiceSettingsDto> GetInvoiceSettingsAsync(Guid orgId)
    {
        if (_settingsCache.TryGetValue(orgId, out var cached)) return Task.FromResult(cached);

        var defaultSettings = new ProfessionalInvoiceSettingsDto(
            "IMAGE_PNG",
            "WHATSAPP_AND_EMAIL",
            "998231",
            18.00m,
            15,
            "HDFC Bank Ltd",
            "00000000000000",
            "HDFC0000000",
            "firmpay@okbank",
            "CA Firm Partner",
            "Managing Partner",
            "CORPORATE_NAVY",
            InvoiceThemeModel.GetPredefinedThemes().First()
        );

        _settingsCache[orgId] = defaultSettings;
        return Task.FromResult(defaultSettings);
    }

    /// <summary>
    /// Replaces the organization's entry in the in-memory cache and always reports success. Nothing
    /// is written to the database.
    /// </summary>
    public Task<bool> SaveInvoiceSettingsAsync(Guid orgId, ProfessionalInvoiceSettingsDto settings)
    {
        _settingsCache[orgId] = settings;
        _logger.LogInformation("Updated invoice & delivery settings for organization {OrgId}", orgId);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Loads the invoice, reads its billing organization's settings and resolves the theme before
    /// rendering PNG bytes. An explicit themeCode takes precedence over the invoice's own code, and
    /// an unknown invoice id throws.
    /// </summary>
    public async Task<byte[]> GenerateInvoiceImageAsync(Guid invoiceId, string? themeCode = null)
    {
        var invoice = await GetInvoiceByIdAsync(invoiceId)
            ?? throw new InvalidOperationException("Invoice not found");

        var settings = await GetInvoiceSettingsAsync(invoice.BillingOrganizationId);
        var selectedTheme = ResolveTheme(themeCode ?? invoice.ThemeCode, settings);

        return _renderingEngine.RenderInvoiceToPngBytes(invoice, selectedTheme);
    }

    /// <summary>
    /// Follows the same flow as the image method but ends in the PDF renderer.
    /// </summary>
    public async Task<byte[]> GenerateInvoicePdfAsync(Guid invoiceId, string? themeCode = null)
    {
        var invoice = await GetInvoiceByIdAsync(invoiceId)
            ?? throw new InvalidOperationException("Invoice not found");

        var settings = await GetInvoiceSettingsAsync(invoice.BillingOrganizationId);
        var selectedTheme = ResolveTheme(themeCode ?? invoice.ThemeCode, settings);

        return _renderingEngine.RenderInvoiceToPdfBytes(invoice, selectedTheme);
    }

    /// <summary>
    /// The firm name falls back to a fixed name when FindAsync finds no organization with that id.
    /// </summary>
    public async Task<byte[]> GenerateTaxReportImageAsync(Guid orgId, Guid? financialYearId = null)
    {
        var report = await GetIncomeTaxReportAsync(orgId, financialYearId);
        var org = await _context.Organizations.FindAsync(orgId);
        var firmName = org?.LegalName ?? "GARRORA Chartered Accountants & Advisors";

        return _renderingEngine.RenderIncomeTaxReportToPngBytes(report, firmName);
    }

    /// <summary>
    /// Sends nothing directly: it fills the invoice placeholders and raises the
    /// BILLING_INVOICE_GENERATED alert for the billed-to organization. The channel and format
    /// arguments are used only in the returned message text.
    /// </summary>
    public async Task<(bool Success, string Message)> SendInvoiceAlertAsync(Guid invoiceId, string channel, string format)
    {
        var invoice = await GetInvoiceByIdAsync(invoiceId);
        if (invoice == null) return (false, "Invoice not found.");

        var placeholders = new Dictionary<string, string>
        {
            { "InvoiceNumber", invoice.InvoiceNumber },
            { "Amount", invoice.TotalAmount.ToString("N2") },
            { "DueDate", invoice.DueDate.ToString("dd MMM yyyy") },
            { "ClientName", invoice.BilledToOrganizationName }
        };

        // Raise dynamic alert via alert system
        await _alertService.RaiseAlertAsync("BILLING_INVOICE_GENERATED", invoice.BilledToOrganizationId, null, placeholders);

        return (true, $"Invoice #{invoice.InvoiceNumber} dispatched successfully via {channel} ({format}) to {invoice.BilledToOrganizationName}.");
    }

    /// <summary>
    /// CUSTOM selects the organization's custom theme when one is set. Any other code, or CUSTOM
    /// without a custom theme, is matched case-insensitively against the predefined themes, and an
    /// unmatched code falls back to the first predefined theme.
    /// </summary>
    private static InvoiceThemeModel ResolveTheme(string code, ProfessionalInvoiceSettingsDto settings)
    {
        if (code == "CUSTOM" && settings.CustomTheme != null) return settings.CustomTheme;
        var presets = InvoiceThemeModel.GetPredefinedThemes();
        return presets.FirstOrDefault(t => t.ThemeCode.Equals(code, StringComparison.OrdinalIgnoreCase)) ?? presets.First();
    }

    /// <summary>
    /// Flattens an invoice and its loaded navigations into the DTO. Line tax is recomputed from
    /// quantity, unit price and rate, while line totals come from the stored values. A missing
    /// organization, address, bank detail or financial year falls back to fixed text, and only the
    /// first address is formatted. The balance is total minus paid, so an overpayment gives a
    /// negative value.
    /// </summary>
    private static InvoiceDto MapToDto(Invoice i)
    {
        var lines = i.Lines.Select(l => new InvoiceLineDto(
            l.Id, l.Description, l.SacHsnCode, l.Quantity, l.UnitPriceInr, l.TaxRatePercent,
            (l.Quantity * l.UnitPriceInr) * (l.TaxRatePercent / 100.0m), l.LineTotalInr
        )).ToList();

        return new InvoiceDto(
            i.Id,
            i.InvoiceNumber,
            i.InvoiceCategory,
            i.InvoiceDate,
            i.DueDate,
            i.BillingOrganizationId,
            i.BillingOrganization?.LegalName ?? "GARRORA Technologies",
            i.BillingOrganization?.Gstin ?? "27AAAAA0000A1Z5",
            i.BillingOrganization?.PanNumber ?? "AAAAA0000A",
            i.BillingOrganization?.Addresses?.FirstOrDefault() != null ? $"{i.BillingOrganization.Addresses.First().AddressLine1}, {i.BillingOrganization.Addresses.First().City}, {i.BillingOrganization.Addresses.First().State} - {i.BillingOrganization.Addresses.First().PostalCode}" : "1 Sample Street, Business District, Mumbai 400001",
            "+91 90000 00001",
            "partner@firm.example",
            i.BillingOrganization?.BankDetails?.FirstOrDefault()?.BankName ?? "HDFC Bank Ltd",
            i.BillingOrganization?.BankDetails?.FirstOrDefault()?.AccountNumber ?? "00000000000000",
            i.BillingOrganization?.BankDetails?.FirstOrDefault()?.IfscCode ?? "HDFC0000000",
            "firmpay@okbank",
            i.BilledToOrganizationId,
            i.BilledToOrganization?.TradeName ?? i.BilledToOrganization?.LegalName ?? "Client Enterprise",
            i.BilledToOrganization?.Gstin,
            i.BilledToOrganization?.PanNumber,
            i.BilledToOrganization?.Addresses?.FirstOrDefault() != null ? $"{i.BilledToOrganization.Addresses.First().AddressLine1}, {i.BilledToOrganization.Addresses.First().City}, {i.BilledToOrganization.Addresses.First().State} - {i.BilledToOrganization.Addresses.First().PostalCode}" : "Unit 1, Sample Park, Mumbai 400002",
            "accounts@client.example",
            "+91 90000 00002",
            i.FinancialYearId,
            i.FinancialYear?.Code ?? "FY 2025-26",
            i.SubTotalInr,
            i.TaxTotalInr,
            i.TotalAmountInr,
            i.PaidAmountInr,
            i.TotalAmountInr - i.PaidAmountInr,
            i.Status,
            i.PaidAt,
            i.CreatedAt,
            "Fees payable within 15 days. Subject to Mumbai Jurisdiction.",
            "CORPORATE_NAVY",
            lines
        );
    }
}
