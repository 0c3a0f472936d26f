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
            await using var _context = await _contextFactory.CreateDbContextAsync();
            var totalOrgs = await _context.Organizations.CountAsync();
            var activeOrgs = await _context.Organizations.CountAsync(o => o.IsActive);
            var totalUsers = await _context.Users.CountAsync();
            var activeUsers = await _context.Users.CountAsync(u => u.IsActive);
            var activeSubs = await _context.OrganizationSubscriptions.CountAsync(s => s.Status == "ACTIVE");

            decimal grossRev = (await _context.Invoices
                .Where(i => i.Status == "PAID")
                .SumAsync(i => i.TotalAmountInr)).GetValueOrDefault();

            var auditEvents = await _context.EntityAuditLogs.CountAsync();
            var secEvents = await _context.SecurityEventLogs.CountAsync();
            var notifications = await _context.NotificationDeliveries.CountAsync();

            return new PlatformTelemetryReportDto(
                totalOrgs, activeOrgs, totalUsers, activeUsers, activeSubs, grossRev,
                auditEvents, secEvents, notifications);
        }

        public async Task<List<ReportCatalogItemDto>> GetReportCatalogAsync()
        {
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

            return await Task.FromResult(catalog);
        }

        public async Task<byte[]> GenerateReportCsvExportAsync(Guid orgId, RequestReportExportDto exportReq, bool isClientView = false)
        {
            await using var _context = await _contextFactory.CreateDbContextAsync();

            // Persist Queued ExportJob
            var exportJob = new ReportExportJob
            {
                Id = Guid.NewGuid(),
                OrganizationId = orgId,
                EntityId = exportReq.CatalogItemId,
                EntityType = "REPORT_TEMPLATE",
                ExportType = "CSV",
                DateFrom = exportReq.Filter.StartDate,
                DateTo = exportReq.Filter.EndDate,
                Source = isClientView ? "CLIENT_PORTAL" : "ADMIN_API",
                Status = "QUEUED",
                StartedAt = DateTime.UtcNow,
                CreatedAt = DateTime.UtcNow,
                ReportCatalogId = exportReq.CatalogItemId,
                FilterJson = System.Text.Json.JsonSerializer.Serialize(exportReq.Filter)
            };
            await _context.ReportExportJobs.AddAsync(exportJob);
            await _context.SaveChangesAsync();

            try
            {
                var sb = new StringBuilder();
                // Write file header for audit trail
                sb.AppendLine($"# GARRORA Report Export");
                sb.AppendLine($"# ExportJobId: {exportJob.Id}");
                sb.AppendLine($"# ReportCatalogId: {exportReq.CatalogItemId}");
                sb.AppendLine($"# ViewScope: {(isClientView ? "CLIENT_PORTAL" : "ADMIN_VIEW")}");
                sb.AppendLine($"# GeneratedAt: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC");
                sb.AppendLine($"# Filters: StartDate={exportReq.Filter.StartDate?.ToString("yyyy-MM-dd") ?? "None"}, EndDate={exportReq.Filter.EndDate?.ToString("yyyy-MM-dd") ?? "None"}");
                sb.AppendLine();

                switch (exportReq.CatalogItemId.ToString().ToUpper())
                {
                    case "10000000-0000-0000-0000-000000000001":
                        {
                            var data = await GetClientComplianceSummaryAsync(orgId, exportReq.Filter);
                            sb.AppendLine("Client ID,Client Name,PAN,GSTIN,Total Tasks,Completed,In Progress,Pending,Overdue,Completion Rate (%)");
                            foreach (var item in data)
                            {
                                sb.AppendLine($"{item.ClientOrganizationId},\"{EscapeCsv(item.LegalName)}\",{item.Pan ?? "N/A"},{item.Gstin ?? "N/A"},{item.Total},{item.Completed},{item.InProgress},{item.Pending},{item.Overdue},{item.CompletionRatePercent}");
                            }
                            break;
                        }
                    case "10000000-0000-0000-0000-000000000002":
                        {
                            var res = await GetDueAndOverdueTasksAsync(orgId, exportReq.Filter);
                            sb.AppendLine("Job ID,Client,Compliance Code,Title,Category,Period,FY,Due Date,Status,Assigned Staff,Days Offset/Remaining,Is Overdue");
                            foreach (var item in res.Items)
                            {
                                sb.AppendLine($"{item.JobId},\"{EscapeCsv(item.ClientName)}\",{item.Code},\"{EscapeCsv(item.Title)}\",{item.Category},{item.Period},{item.FinancialYear},{item.DueDate:yyyy-MM-dd},{item.Status},\"{EscapeCsv(item.AssignedStaffName)}\",{(item.IsOverdue ? $"-{item.DaysRemaining}" : item.DaysRemaining.ToString())},{item.IsOverdue}");
                            }
                            break;
                        }
                    case "10000000-0000-0000-0000-000000000003":
                        {
                            var data = await GetClientComplianceSummaryAsync(orgId, exportReq.Filter);
                            sb.AppendLine("Client ID,Client Name,PAN,GSTIN,Total Tasks,Completed,In Progress,Pending,Overdue,Completion Rate (%)");
                            foreach (var item in data)
                            {
                                sb.AppendLine($"{item.ClientOrganizationId},\"{EscapeCsv(item.LegalName)}\",{item.Pan ?? "N/A"},{item.Gstin ?? "N/A"},{item.Total},{item.Completed},{item.InProgress},{item.Pending},{item.Overdue},{item.CompletionRatePercent}");
                            }
                            break;
                        }
                    case "10000000-0000-0000-0000-000000000004":
                        {
                            var res = await GetTaskWorkloadAsync(orgId, exportReq.Filter);
                            sb.AppendLine("Task ID,Client,Job,Task Title,Assigned To,Status,Due Date,Completed Date,Delay (Days),Is Overdue");
                            foreach (var item in res.Items)
                            {
                                sb.AppendLine($"{item.TaskId},\"{EscapeCsv(item.ClientName)}\",\"{EscapeCsv(item.JobTitle)}\",\"{EscapeCsv(item.TaskTitle)}\",\"{EscapeCsv(item.AssignedUserName)}\",{item.Status},{item.DueDate:yyyy-MM-dd},{item.CompletedAt?.ToString("yyyy-MM-dd") ?? "N/A"},{item.DaysDelayed},{item.IsOverdue}");
                            }
                            break;
                        }
                    case "10000000-0000-0000-0000-000000000005":
                        {
                            var res = await GetDocumentActivityAsync(orgId, exportReq.Filter);
                            sb.AppendLine("Document ID,Client,File Name,Document Type,Document Date,Status,Uploaded By,Job Title,Upload Date");
                            foreach (var item in res.Items)
                            {
                                sb.AppendLine($"{item.DocumentId},\"{EscapeCsv(item.ClientName)}\",\"{EscapeCsv(item.FileName)}\",{item.DocumentType},{item.DocumentDate:yyyy-MM-dd},{item.Status},\"{EscapeCsv(item.UploadedByName)}\",\"{EscapeCsv(item.ComplianceJobTitle ?? "N/A")}\",{item.CreatedAt:yyyy-MM-dd}");
                            }
                            break;
                        }
                    case "10000000-0000-0000-0000-000000000006":
                        {
                            var res = await GetInvoicesReportAsync(orgId, exportReq.Filter);
                            sb.AppendLine("Invoice ID,Invoice Number,Invoice Date,Base Amount (INR),Tax Amount (INR),Total Amount (INR),Status");
                            foreach (var item in res.Items)
                            {
                                sb.AppendLine($"{item.InvoiceId},{item.InvoiceNumber},{item.InvoiceDate:yyyy-MM-dd},{item.SubtotalAmountInr},{item.TaxAmountInr},{item.TotalAmountInr},{item.Status}");
                            }
                            break;
                        }
                    case "10000000-0000-0000-0000-000000000007":
                        {
                            var res = await GetPartnerCommissionsAsync(null, exportReq.Filter);
                            sb.AppendLine("Commission ID,Connection Type,Product Code,Base Amount (INR),Comm. Amount (INR),TDS Amount (INR),Net Payable (INR),Date");
                            foreach (var item in res.Items)
                            {
                                sb.AppendLine($"{item.CommissionId},{item.ConnectionType},{item.ProductCode},{item.BaseSubscriptionAmountInr},{item.CommissionAmountInr},{item.TdsAmountInr},{item.NetPayableCommissionInr},{item.CreatedAt:yyyy-MM-dd}");
                            }
                            break;
                        }
                }

                // Mark job as Success
                exportJob.Status = "SUCCESS";
                exportJob.CompletedAt = DateTime.UtcNow;
                exportJob.RowsExported = sb.ToString().Split('\n').Length - 9; // minus header rows
                await _context.SaveChangesAsync();

                return Encoding.UTF8.GetBytes(sb.ToString());
            }
            catch (Exception ex)
            {
                exportJob.Status = "FAILED";
                exportJob.ErrorMessage = ex.Message;
                exportJob.CompletedAt = DateTime.UtcNow;
                await _context.SaveChangesAsync();
                throw;
            }
        }

        private static string EscapeCsv(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Replace("\"", "\"\"");
        }
    }
}
