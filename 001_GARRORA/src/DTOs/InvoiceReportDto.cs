/*
 * Immutable positional records carry one period's invoice report: headline totals and counts, plus
 * per-client and per-tax-code breakdown lists. Nothing here computes or checks the figures.
 */
using System;
using System.Collections.Generic;

namespace GARRORA.DTOs
{
    /// <summary>
    /// Record equality compares the two lists by reference, so two reports with equal contents but
    /// separate list instances are not equal.
    /// </summary>
    public record InvoiceReportDto(
        string PeriodTitle,
        decimal TotalBilledRevenue,
        decimal TotalCollectedIncome,
        decimal TotalOutstandingReceivables,
        decimal TotalGstLiability,
        decimal TotalCgst,
        decimal TotalSgst,
        decimal TotalIgst,
        decimal TotalTdsDeductedExpected,
        int TotalInvoicesIssued,
        int PaidInvoicesCount,
        int OverdueInvoicesCount,
        List<ClientRevenueSummaryDto> ClientSummaries,
        List<TaxCategorySummaryDto> TaxBreakdowns
    );

    public record ClientRevenueSummaryDto(
        Guid ClientId,
        string ClientName,
        int InvoicesCount,
        decimal TotalBilled,
        decimal TotalPaid,
        decimal BalanceDue,
        string Status
    );

    public record TaxCategorySummaryDto(
        string SacHsnCode,
        string Description,
        decimal TaxableValue,
        decimal TaxRatePercent,
        decimal TaxAmount
    );
}
