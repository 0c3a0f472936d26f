/*
 * Bookkeeping for one organization: keeping its chart of accounts, posting journal vouchers,
 * reading the daybook and per-account ledgers over a date range, and posting vouchers
 * automatically from invoices and payments. The auto-post calls report success as a boolean.
 * Seeding fills in a standard chart.
 */
using GARRORA.Data.Entities;

namespace GARRORA.Services.Accounting;

public interface IAccountingService
{
    Task<ChartOfAccount> CreateAccountAsync(Guid organizationId, string code, string name, string category, decimal openingBalance = 0, Guid? parentId = null);
    Task<List<ChartOfAccount>> GetChartOfAccountsAsync(Guid organizationId);

    /// <summary>
    /// Each line is a tuple naming one account with a debit amount, a credit amount and an optional
    /// narration. The voucher is tied to a financial year and to the user who created it.
    /// </summary>
    Task<JournalVoucher> PostVoucherAsync(
        Guid organizationId,
        Guid financialYearId,
        Guid createdByUserId,
        string voucherType,
        string narration,
        List<(Guid AccountId, decimal DebitAmount, decimal CreditAmount, string? LineNarration)> lines);

    Task<List<JournalVoucher>> GetDaybookAsync(Guid organizationId, DateTime fromDate, DateTime toDate);
    Task<List<JournalVoucherLine>> GetAccountLedgerAsync(Guid organizationId, Guid accountId, DateTime fromDate, DateTime toDate);

    Task<bool> AutoPostInvoiceVoucherAsync(Guid invoiceId, Guid organizationId, Guid financialYearId, Guid userId);
    Task<bool> AutoPostPaymentVoucherAsync(Guid paymentId, Guid organizationId, Guid financialYearId, Guid userId);
    Task SeedStandardChartOfAccountsAsync(Guid organizationId);
}
