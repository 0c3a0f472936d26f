/*
 * Turns one requested report into CSV bytes: the report code picks which reporting query runs, and
 * its rows are written as a header line plus one line per item. All queries share one
 * ReportFilterDto built from the export request. Text columns that may hold commas or quotes go
 * through EscapeCsv inside double quotes. The database context opened here is used only to save a
 * ReportExportJob after the CSV is built, so a query that throws leaves no job row.
 */
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.DTOs;

namespace GARRORA.Services.Reporting;

public partial class ReportService : IReportService
{
    public async Task<byte[]> GenerateReportCsvExportAsync(Guid orgId, RequestReportExportDto exportReq, bool isClientView = false)
    {
        // Disposed when the method returns; it is used only to add and save the export job after
        // the switch.
        await using var context = await _contextFactory.CreateDbContextAsync();
        var sb = new System.Text.StringBuilder();
        // Only the financial year, date range, client organisation and status come from the
        // request; the other slots are null or fixed literals, so every branch sees the same
        // filter.
        var filter = new ReportFilterDto(
            exportReq.FinancialYearId,
            exportReq.FromDate,
            exportReq.ToDate,
            exportReq.ClientOrgId,
            null, null, null, null,
            exportReq.Status,
            null, null, 1, 10000,
            null, false);

        // Upper-casing with the invariant culture makes matching ignore case, so "tasks" and
        // "TASKS" reach the same branch; several branches accept two codes, such as COMP_OVERDUE
        // and COMPLIANCE.
        switch (exportReq.ReportCode.ToUpperInvariant())
        {
            case "COMP_STATUS":
                // Writes a single summary row rather than one row per item; each rate gets a
                // literal % suffix, so 75 becomes 75%.
                var st = await GetComplianceStatusSummaryAsync(orgId, filter, isClientView);
                sb.AppendLine("Total Jobs,Completed,In Progress,Pending,Overdue,Cancelled,Completion %,On-Time %");
                sb.AppendLine($"{st.TotalJobs},{st.CompletedJobs},{st.InProgressJobs},{st.PendingJobs},{st.OverdueJobs},{st.CancelledJobs},{st.CompletionRatePercentage}%,{st.OnTimeFilingRatePercentage}%");
                break;

            case "COMP_OVERDUE":
            case "COMPLIANCE":
                var dueList = await GetDueOverdueReportAsync(orgId, filter, isClientView);
                sb.AppendLine("Sl No,Client Legal Name,Compliance Code,Title,Category,Period,Financial Year,Due Date,Status,Assigned Staff,Days Overdue,Approval Required");
                // Serial numbers count from 1 in the order the query returns its items.
                int csl = 1;
                foreach (var item in dueList.Items)
                {
                    // A missing staff name prints as Unassigned, and DaysRemainingOrOverdue is
                    // left unquoted as a number.
                    sb.AppendLine($"{csl++},\"{EscapeCsv(item.ClientLegalName)}\",\"{EscapeCsv(item.ComplianceCode)}\",\"{EscapeCsv(item.ComplianceTitle)}\",\"{EscapeCsv(item.CategoryName)}\",\"{item.PeriodCode}\",\"{item.FinancialYearCode}\",\"{item.DueDate:yyyy-MM-dd}\",\"{item.Status}\",\"{EscapeCsv(item.AssignedStaffName ?? "Unassigned")}\",{item.DaysRemainingOrOverdue},\"{item.ApprovalStatus}\"");
                }
                break;

            case "CLIENT_COMP":
                // Unlike the other branches, this query is not given isClientView, and its result
                // is enumerated directly rather than through an Items collection.
                var clientSummaries = await GetClientComplianceSummaryAsync(orgId, filter);
                sb.AppendLine("Sl No,Client Legal Name,PAN,GSTIN,Total Compliances,Completed,In Progress,Pending,Overdue,Performance %");
                int screl = 1;
                foreach (var c in clientSummaries)
                {
                    sb.AppendLine($"{screl++},\"{EscapeCsv(c.ClientLegalName)}\",\"{c.ClientPan}\",\"{c.ClientGstin ?? "N/A"}\",{c.TotalJobs},{c.CompletedJobs},{c.InProgressJobs},{c.PendingJobs},{c.OverdueJobs},{c.PerformancePercentage}%");
                }
                break;

            case "TASK_WORKLOAD":
            case "TASKS":
                var taskList = await GetTaskWorkloadReportAsync(orgId, filter, isClientView);
                sb.AppendLine("Sl No,Task Title,Client Legal Name,Compliance Code,Step Title,Status,Due Date,Assigned Staff,Department,Evidence Items,Is Overdue");
                int tsl = 1;
                foreach (var t in taskList.Items)
                {
                    // A null due date prints as N/A instead of an empty field.
                    sb.AppendLine($"{tsl++},\"{EscapeCsv(t.TaskTitle)}\",\"{EscapeCsv(t.ClientLegalName)}\",\"{t.ComplianceCode}\",\"{EscapeCsv(t.StepTitle)}\",\"{t.Status}\",\"{(t.DueDate.HasValue ? t.DueDate.Value.ToString("yyyy-MM-dd") : "N/A")}\",\"{EscapeCsv(t.AssignedStaffName ?? "Unassigned")}\",\"{EscapeCsv(t.DepartmentName ?? "N/A")}\",{t.EvidenceCount},{t.IsOverdue}");
                }
                break;

            case "DOC_ACTIVITY":
            case "DOCUMENTS":
                var docList = await GetDocumentActivityReportAsync(orgId, filter, isClientView);
                sb.AppendLine("Sl No,File Name,Extension,Size (KB),Classification,Storage Provider,Uploaded By,Organization,Uploaded At (UTC)");
                int dsl = 1;
                foreach (var d in docList.Items)
                {
                    // CreatedAt is written as stored, formatted to the minute.
                    sb.AppendLine($"{dsl++},\"{EscapeCsv(d.FileName)}\",\"{d.FileExtension}\",{d.FileSizeBytes / 1024},\"{d.Classification}\",\"{d.StorageProvider}\",\"{EscapeCsv(d.UploadedByName)}\",\"{EscapeCsv(d.ClientLegalName ?? "N/A")}\",\"{d.CreatedAt:yyyy-MM-dd HH:mm}\"");
                }
                break;

            case "BILL_INVOICES":
            case "BILLING":
                // Only a client view narrows invoices to orgId; otherwise null is passed and this
                // call applies no organisation scope.
                var invList = await GetInvoiceReportAsync(isClientView ? orgId : null, filter);
                sb.AppendLine("Sl No,Invoice Number,Organization,Category,Invoice Date,Due Date,Subtotal (INR),Tax (INR),Total (INR),Status,Paid At");
                int isl = 1;
                foreach (var i in invList.Items)
                {
                    // Amounts use F2, so 1180 becomes 1180.00, and a null PaidAt prints as Unpaid.
                    sb.AppendLine($"{isl++},\"{i.InvoiceNumber}\",\"{EscapeCsv(i.OrganizationLegalName)}\",\"{i.PlanName}\",\"{i.InvoiceDate:yyyy-MM-dd}\",\"{i.DueDate:yyyy-MM-dd}\",{i.SubtotalInr:F2},{i.TaxAmountInr:F2},{i.TotalAmountInr:F2},\"{i.Status}\",\"{(i.PaidAt.HasValue ? i.PaidAt.Value.ToString("yyyy-MM-dd") : "Unpaid")}\"");
                }
                break;

            case "PARTNER_COMM":
                // Always passes null as the first argument, whatever orgId or isClientView hold.
                var partList = await GetPartnerCommissionsReportAsync(null, filter);
                sb.AppendLine("Sl No,Order Number,Partner Name,Type,Plan,Total Order (INR),Margin %,Commission (INR),TDS (INR),Net Payable (INR),Payment Status,Order Date");
                int psl = 1;
                foreach (var p in partList.Items)
                {
                    sb.AppendLine($"{psl++},\"{p.OrderNumber}\",\"{EscapeCsv(p.PartnerName)}\",\"{p.PartnerType}\",\"{p.PlanName}\",{p.OrderAmountInr:F2},{p.MarginPercentage:F1}%,{p.CommissionAmountInr:F2},{p.TdsDeductedInr:F2},{p.NetPayableInr:F2},\"{p.PaymentStatus}\",\"{p.OrderDate:yyyy-MM-dd}\"");
                }
                break;

            default:
                // An unknown code still yields a one-line CSV and, below, a COMPLETED job record.
                sb.AppendLine("Report Code Not Found");
                break;
        }

        // Save record of download event
        var job = new Data.Entities.ReportExportJob
        {
            Id = Guid.NewGuid(),
            OrganizationId = orgId,
            RequestedByUserId = Guid.Empty,
            FinancialYearId = exportReq.FinancialYearId,
            ReportCode = exportReq.ReportCode,
            ExportFormat = exportReq.ExportFormat,
            Status = "COMPLETED",
            RequestedAt = DateTime.UtcNow,
            CompletedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.AddDays(7)
        };
        // The job is stored as COMPLETED with an expiry seven days ahead; each timestamp is a
        // separate DateTime.UtcNow read, so the values can differ by a few ticks.
        await context.ReportExportJobs.AddAsync(job);
        await context.SaveChangesAsync();

        // Encoding.GetBytes adds no byte-order mark, so the result is plain UTF-8 text.
        return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
    }
}
