/*
 * Builds platform-wide telemetry figures and a fixed list of report descriptors, and offers a
 * small CSV text helper. The telemetry method opens its own database context, runs a series of
 * separate count and sum queries one after another, and packs the results into a single DTO. The
 * catalog method touches no data store and returns entries defined in code. The CSV helper only
 * doubles quote characters.
 */
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;
using GARRORA.DTOs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace GARRORA.Services.Reporting
{
    public partial class ReportService : IReportService
    {
        public async Task<PlatformTelemetryReportDto> GetPlatformTelemetryReportAsync()
        {
            // A fresh context comes from the factory on each call and is disposed asynchronously
            // when the method returns. The queries are awaited one at a time because a DbContext
            // does not support concurrent operations.
            await using var _context = await _contextFactory.CreateDbContextAsync();
            var totalOrgs = await _context.Organizations.CountAsync();
            // Each figure is a separate round trip. If rows change between queries, the numbers
            // need not agree with each other (for example, active orgs could exceed an earlier
            // total).
            var activeOrgs = await _context.Organizations.CountAsync(o => o.IsActive);
            var totalUsers = await _context.Users.CountAsync();
            var activeUsers = await _context.Users.CountAsync(u => u.IsActive);
            // Only subscriptions whose Status equals the literal "ACTIVE" are counted.
            var activeSubs = await _context.OrganizationSubscriptions.CountAsync(s => s.Status == "ACTIVE");

            // Only invoices with Status "PAID" contribute to revenue. With no paid invoices, the
            // sum is 0.
            decimal grossRev = await _context.Invoices
                .Where(i => i.Status == "PAID")
                .SumAsync(i => i.TotalAmountInr);

            // These are whole-table row counts, with no organization or date filter.
            var auditEvents = await _context.EntityAuditLogs.CountAsync();
            var secEvents = await _context.SecurityEventLogs.CountAsync();
            var notifications = await _context.NotificationDeliveries.CountAsync();

            // The arguments are positional, so their order must match the DTO constructor's
            // parameter order.
            return new PlatformTelemetryReportDto(
                totalOrgs, activeOrgs, totalUsers, activeUsers, activeSubs, grossRev,
                auditEvents, secEvents, notifications);
        }

        public async Task<List<ReportCatalogItemDto>> GetReportCatalogAsync()
        {
            // The list is rebuilt on every call, so a caller that edits it does not affect later
            // calls. Each entry has a fixed Guid, a code, a title, a category, a description, a
            // string such as "Report.View" or "Report.Financial", and a true flag.
            var catalog = new List<ReportCatalogItemDto>
            {
                new ReportCatalogItemDto(
                    Guid.Parse("10000000-0000-0000-0000-000000000001"),
                    "COMP_STATUS",
                    "Statutory Compliance Status Summary",
                    "COMPLIANCE",
                    "Overall statutory filing health, breakdown by status and on-time filing rate.",
                    "Report.View",
                    true),

                new ReportCatalogItemDto(
                    Guid.Parse("10000000-0000-0000-0000-000000000002"),
                    "COMP_OVERDUE",
                    "Statutory Due & Overdue Deadline Registry",
                    "COMPLIANCE",
                    "Detailed upcoming statutory cutoffs and overdue escalation aging.",
                    "Report.View",
                    true),

                new ReportCatalogItemDto(
                    Guid.Parse("10000000-0000-0000-0000-000000000003"),
                    "CLIENT_COMP",
                    "Client-wise Compliance Performance",
                    "CLIENT",
                    "Compliance completion scorecard aggregated per corporate client retainer.",
                    "Report.View",
                    true),

                new ReportCatalogItemDto(
                    Guid.Parse("10000000-0000-0000-0000-000000000004"),
                    "TASK_WORKLOAD",
                    "Staff Task Workload & Bottleneck Register",
                    "WORKFLOW",
                    "Operational breakdown of tasks, assignments, status and overdue durations.",
                    "Report.View",
                    true),

                new ReportCatalogItemDto(
                    Guid.Parse("10000000-0000-0000-0000-000000000005"),
                    "DOC_ACTIVITY",
                    "Document Vault Activity & Evidence Register",
                    "DOCUMENTS",
                    "Audit report of uploaded evidence, classifications, and storage telemetry.",
                    "Report.View",
                    true),

                new ReportCatalogItemDto(
                    Guid.Parse("10000000-0000-0000-0000-000000000006"),
                    "BILL_INVOICES",
                    "Platform Subscription Invoices & Receipts",
                    "BILLING",
                    "Summary of invoices issued, taxes collected, and settlement statuses.",
                    "Report.Financial",
                    true),

                new ReportCatalogItemDto(
                    Guid.Parse("10000000-0000-0000-0000-000000000007"),
                    "PARTNER_COMM",
                    "Channel Partner Commissions & Margins",
                    "CHANNELS",
                    "Breakdown of reseller/dealer margins, TDS deductions and commissions.",
                    "Report.Financial",
                    true)
            };

            // The list is already complete, so the returned task finishes synchronously.
            return await Task.FromResult(catalog);
        }

        private static string EscapeCsv(string value)
        {
            // Both null and "" come back as an empty string.
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // Embedded quotes are doubled, for example a"b becomes a""b. The result is not wrapped
            // in quotes here.
            return value.Replace("\"", "\"\"");
        }
    }
}
