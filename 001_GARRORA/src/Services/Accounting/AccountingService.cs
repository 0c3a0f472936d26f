/*
 * Keeps a per-organization chart of accounts and posts balanced journal vouchers against it,
 * updating each account's running balance as lines are added. PostVoucherAsync is the single write
 * path for vouchers: it checks that debits equal credits, numbers the voucher, resolves every
 * account within the organization and saves the voucher, its lines and the balance changes in one
 * SaveChangesAsync call. The auto-post methods first seed a standard chart, then turn an invoice
 * or a payment into voucher lines using fixed account codes from that chart. The read methods
 * return untracked vouchers or lines filtered by organization and an inclusive date range.
 */
using Microsoft.EntityFrameworkCore;
using GARRORA.Data;
using GARRORA.Data.Entities;

namespace GARRORA.Services.Accounting;

/// <summary>
/// Proper Double-Entry Accounting Engine.
/// Enforces precise Debit = Credit balance checks for all ledger vouchers.
/// </summary>
public class AccountingService : IAccountingService
{
    private readonly GarroraDbContext _context;
    private readonly ILogger<AccountingService> _logger;

    public AccountingService(GarroraDbContext context, ILogger<AccountingService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Trims code and name and upper-cases the category so posting's exact "ASSET"/"EXPENSE" checks
    /// match, e.g. "asset" becomes "ASSET"; the current balance starts equal to the opening
    /// balance.
    /// </summary>
    public async Task<ChartOfAccount> CreateAccountAsync(Guid organizationId, string code, string name, string category, decimal openingBalance = 0, Guid? parentId = null)
    {
        var account = new ChartOfAccount
        {
            Id = Guid.NewGuid(),
            OrganizationId = organizationId,
            AccountCode = code.Trim(),
            AccountName = name.Trim(),
            Category = category.ToUpperInvariant(),
            ParentAccountId = parentId,
            OpeningBalance = openingBalance,
            CurrentBalance = openingBalance,
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };

        _context.ChartOfAccounts.Add(account);
        await _context.SaveChangesAsync();
        // Logs the arguments as passed, before trimming or upper-casing.
        _logger.LogInformation("Created Chart of Account [{Code}] {Name} ({Category}) for Org {OrgId}", code, name, category, organizationId);
        return account;
    }

    public async Task<List<ChartOfAccount>> GetChartOfAccountsAsync(Guid organizationId)
    {
        // Returns active accounts at every level, not only top-level ones, sorted by code as text,
        // so "1010" comes before "1100"; sub-accounts attached through Include are not filtered by
        // IsActive.
        return await _context.ChartOfAccounts
            .AsNoTracking()
            .Include(a => a.SubAccounts)
            .Where(a => a.OrganizationId == organizationId && a.IsActive)
            .OrderBy(a => a.AccountCode)
            .ToListAsync();
    }

    /// <summary>
    /// Posts a double-entry journal voucher.
    /// Enforces Total Debits == Total Credits.
    /// </summary>
    public async Task<JournalVoucher> PostVoucherAsync(Guid organizationId, Guid financialYearId, Guid createdByUserId,
        string voucherType, string narration, List<(Guid AccountId, decimal DebitAmount, decimal CreditAmount, string? LineNarration)> lines)
    {
        // A null or one-entry list throws before any database work; only the count is checked, not
        // which side each amount sits on.
        if (lines == null || lines.Count < 2)
        {
            throw new ArgumentException("A valid double-entry voucher must contain at least two entries (one debit and one credit).");
        }

        decimal totalDebit = lines.Sum(l => l.DebitAmount);
        decimal totalCredit = lines.Sum(l => l.CreditAmount);

        // Allows at most 0.001 of difference: debits of 1180.00 against credits of 1000.00 and
        // 180.00 pass, while a 0.01 gap throws.
        if (Math.Abs(totalDebit - totalCredit) > 0.001m)
        {
            throw new InvalidOperationException($"Double-entry imbalance! Total Debit (₹{totalDebit:N2}) must exactly equal Total Credit (₹{totalCredit:N2}).");
        }

        // Generate voucher number (e.g. INV-00001, REC-00002)
        var countInYear = await _context.JournalVouchers
            .CountAsync(v => v.OrganizationId == organizationId && v.FinancialYearId == financialYearId);
        // The count covers all voucher types in the organization and financial year, so types
        // share one sequence: with 41 vouchers already there, "INVOICE" gives "INV-00042" and a
        // following "RECEIPT" gives "REC-00043"; a type shorter than three characters is used
        // whole.
        string voucherNumber = $"{voucherType.Substring(0, Math.Min(3, voucherType.Length)).ToUpper()}-{(countInYear + 1):D5}";

        // The voucher is marked posted at once; TotalAmount takes the debit total, which the check
        // above has made equal to the credit total.
        var voucher = new JournalVoucher
        {
            Id = Guid.NewGuid(),
            OrganizationId = organizationId,
            FinancialYearId = financialYearId,
            VoucherNumber = voucherNumber,
            VoucherDate = DateTime.UtcNow,
            VoucherType = voucherType.ToUpperInvariant(),
            Narration = narration,
            TotalAmount = totalDebit,
            IsPosted = true,
            PostedAt = DateTime.UtcNow,
            CreatedByUserId = createdByUserId,
            CreatedAt = DateTime.UtcNow
        };

        int idx = 0;
        // Accounts are fetched once per distinct id; the organization filter makes an id from
        // another organization count as missing.
        var accountIds = lines.Select(l => l.AccountId).Distinct().ToList();
        var accounts = await _context.ChartOfAccounts
            .Where(a => accountIds.Contains(a.Id) && a.OrganizationId == organizationId)
            .ToDictionaryAsync(a => a.Id, a => a);

        foreach (var line in lines)
        {
            // A missing account throws before SaveChangesAsync is reached, so this call writes
            // nothing to the database.
            if (!accounts.TryGetValue(line.AccountId, out var account))
            {
                throw new InvalidOperationException($"Account {line.AccountId} not found in Chart of Accounts.");
            }

            // LineIndex keeps the order the lines were passed in, starting at 0; a line without
            // its own narration takes the voucher narration.
            voucher.Lines.Add(new JournalVoucherLine
            {
                Id = Guid.NewGuid(),
                JournalVoucherId = voucher.Id,
                AccountId = line.AccountId,
                DebitAmount = line.DebitAmount,
                CreditAmount = line.CreditAmount,
                LineNarration = line.LineNarration ?? narration,
                LineIndex = idx++
            });

            // Update running balance of account physically:
            // Assets & Expenses: Debit (+), Credit (-)
            // Liabilities, Income & Equity: Credit (+), Debit (-)
            if (account.Category == "ASSET" || account.Category == "EXPENSE")
            {
                // Debit-normal side: an ASSET at 500 with a 200 debit line goes to 700.
                account.CurrentBalance += (line.DebitAmount - line.CreditAmount);
            }
            else
            {
                // Every other category, including LIABILITY, INCOME, EQUITY or any other text, is
                // credit-normal: an INCOME account at 1000 with a 300 credit line goes to 1300.
                account.CurrentBalance += (line.CreditAmount - line.DebitAmount);
            }
        }

        _context.JournalVouchers.Add(voucher);
        // The accounts were loaded with tracking, so this single call writes the voucher, its
        // lines and the changed balances together.
        await _context.SaveChangesAsync();
        _logger.LogInformation("Posted balanced Journal Voucher {VoucherNumber} ({Type}) of ₹{Amount:N2} with {LineCount} lines",
            voucherNumber, voucherType, totalDebit, lines.Count);

        return voucher;
    }

    /// <summary>
    /// Both date bounds are inclusive and compare against the UTC time set at posting, so a toDate
    /// at midnight leaves out vouchers posted later that day; results are newest first, with lines
    /// and their accounts loaded.
    /// </summary>
    public async Task<List<JournalVoucher>> GetDaybookAsync(Guid organizationId, DateTime fromDate, DateTime toDate)
    {
        return await _context.JournalVouchers
            .AsNoTracking()
            .Include(v => v.Lines)
            .ThenInclude(l => l.Account)
            .Where(v => v.OrganizationId == organizationId && v.VoucherDate >= fromDate && v.VoucherDate <= toDate && v.IsPosted)
            .OrderByDescending(v => v.VoucherDate)
            .ToListAsync();
    }

    /// <summary>
    /// Uses the same inclusive range, oldest first; the organization is checked through the parent
    /// voucher, and no running balance is computed here.
    /// </summary>
    public async Task<List<JournalVoucherLine>> GetAccountLedgerAsync(Guid organizationId, Guid accountId, DateTime fromDate, DateTime toDate)
    {
        return await _context.JournalVoucherLines
            .AsNoTracking()
            .Include(l => l.JournalVoucher)
            .Include(l => l.Account)
            .Where(l => l.AccountId == accountId && l.JournalVoucher.OrganizationId == organizationId && l.JournalVoucher.VoucherDate >= fromDate && l.JournalVoucher.VoucherDate <= toDate && l.JournalVoucher.IsPosted)
            .OrderBy(l => l.JournalVoucher.VoucherDate)
            .ToListAsync();
    }

    /// <summary>
    /// Returns false when the invoice is not found for this billing organization or its receivable
    /// or income account is missing; errors from PostVoucherAsync propagate as exceptions instead.
    /// </summary>
    public async Task<bool> AutoPostInvoiceVoucherAsync(Guid invoiceId, Guid organizationId, Guid financialYearId, Guid userId)
    {
        var invoice = await _context.Invoices
            .Include(i => i.Lines)
            .FirstOrDefaultAsync(i => i.Id == invoiceId && i.BillingOrganizationId == organizationId);
        if (invoice == null) return false;

        // Seeding runs only for an organization with no accounts yet, so an organization with its
        // own chart but without code 1100 or 4000 gets false below.
        await SeedStandardChartOfAccountsAsync(organizationId);

        var arAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.OrganizationId == organizationId && a.AccountCode == "1100");
        var incomeAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.OrganizationId == organizationId && a.AccountCode == "4000");
        var gstAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.OrganizationId == organizationId && a.AccountCode == "2200");

        if (arAccount == null || incomeAccount == null) return false;

        var lines = new List<(Guid AccountId, decimal DebitAmount, decimal CreditAmount, string? LineNarration)>();

        // Debit: Accounts Receivable (Total Invoice Amount)
        lines.Add((arAccount.Id, invoice.TotalAmountInr, 0, "Invoice #" + invoice.InvoiceNumber));

        // Credit: Professional Fee Income (Subtotal)
        lines.Add((incomeAccount.Id, 0, invoice.SubTotalInr, "Fee Income: #" + invoice.InvoiceNumber));

        // Credit: Output GST Payable (Taxes)
        if (invoice.TaxTotalInr > 0 && gstAccount != null)
        {
            // Tax is credited only when positive and account 2200 exists; with tax of 180 and no
            // such account, the credits fall 180 short of the debit and PostVoucherAsync throws.
            lines.Add((gstAccount.Id, 0, invoice.TaxTotalInr, "Output GST: #" + invoice.InvoiceNumber));
        }

        // Balances only when TotalAmountInr equals SubTotalInr plus TaxTotalInr, e.g. 1180 = 1000
        // + 180.
        await PostVoucherAsync(organizationId, financialYearId, userId, "INVOICE", "Auto-posted for Invoice #" + invoice.InvoiceNumber, lines);
        return true;
    }

    public async Task<bool> AutoPostPaymentVoucherAsync(Guid paymentId, Guid organizationId, Guid financialYearId, Guid userId)
    {
        // Returns false when the payment is not in this organization or the bank or receivable
        // account is missing.
        var payment = await _context.Payments.FirstOrDefaultAsync(p => p.Id == paymentId && p.OrganizationId == organizationId);
        if (payment == null) return false;

        await SeedStandardChartOfAccountsAsync(organizationId);

        var bankAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.OrganizationId == organizationId && a.AccountCode == "1010");
        var arAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.OrganizationId == organizationId && a.AccountCode == "1100");

        if (bankAccount == null || arAccount == null) return false;

        // Falls back to the first eight characters of the payment id, which in the default Guid
        // format are its first hex group.
        string? reference = payment.GatewayTransactionId ?? payment.Id.ToString().Substring(0, 8);
        // Both lines carry the same amount, so this voucher always passes the balance check.
        var lines = new List<(Guid AccountId, decimal DebitAmount, decimal CreditAmount, string? LineNarration)>
        {
            // Debit: Bank Account (Funds received)
            (bankAccount.Id, payment.AmountInr, 0, "Payment Received Ref: " + reference),

            // Credit: Accounts Receivable (Clear debt)
            (arAccount.Id, 0, payment.AmountInr, "Settlement against Invoice Ref: " + reference)
        };

        await PostVoucherAsync(organizationId, financialYearId, userId, "RECEIPT", "Receipt for Ref: " + reference, lines);
        return true;
    }

    /// <summary>
    /// Seeds standard Chart of Accounts if empty.
    /// </summary>
    public async Task SeedStandardChartOfAccountsAsync(Guid organizationId)
    {
        // Any existing account, active or not, blocks seeding entirely; nothing is merged into a
        // partial chart.
        var exists = await _context.ChartOfAccounts.AnyAsync(a => a.OrganizationId == organizationId);
        if (exists) return;

        // Twenty-one flat accounts with zero balances and no parent; the auto-post methods rely on
        // codes 1010, 1100, 2200 and 4000 from this list.
        var standardAccounts = new[]
        {
            // ASSETS
            ("1000", "Cash in Hand", "ASSET", 0m),
            ("1010", "Bank Account (Operating)", "ASSET", 0m),
            ("1100", "Accounts Receivable (Clients & Debtors)", "ASSET", 0m),
            ("1200", "Prepaid Expenses & Deposits", "ASSET", 0m),
            ("1500", "Computer & Office Equipment", "ASSET", 0m),

            // LIABILITIES
            ("2000", "Accounts Payable (Vendors & Creditors)", "LIABILITY", 0m),
            ("2100", "TDS Payable", "LIABILITY", 0m),
            ("2200", "Output GST Payable (CGST/SGST/IGST)", "LIABILITY", 0m),
            ("2300", "Salaries & Professional Fees Payable", "LIABILITY", 0m),

            // EQUITY
            ("3000", "Partner's / Owner's Capital Account", "EQUITY", 0m),
            ("3100", "Retained Earnings / General Reserves", "EQUITY", 0m),

            // INCOME
            ("4000", "Professional Service & Advisory Fees", "INCOME", 0m),
            ("4100", "Statutory Compliance Retainership Income", "INCOME", 0m),
            ("4200", "Reimbursement of Statutory Expenses", "INCOME", 0m),

            // EXPENSE
            ("5000", "Staff Salaries & Allowances", "EXPENSE", 0m),
            ("5010", "Article Trainee & Intern Stipends", "EXPENSE", 0m),
            ("5100", "Office Rent & Facility Maintenance", "EXPENSE", 0m),
            ("5200", "Software Subscriptions & Cloud Hosting", "EXPENSE", 0m),
            ("5300", "Government Portal Fees & Challan Expenses", "EXPENSE", 0m),
            ("5400", "Communication, Internet & Postage", "EXPENSE", 0m),
            ("5500", "Printing, Stationery & Office Supplies", "EXPENSE", 0m)
        };

        foreach (var (code, name, category, balance) in standardAccounts)
        {
            _context.ChartOfAccounts.Add(new ChartOfAccount
            {
                Id = Guid.NewGuid(),
                OrganizationId = organizationId,
                AccountCode = code,
                AccountName = name,
                Category = category,
                OpeningBalance = balance,
                CurrentBalance = balance,
                IsActive = true,
                CreatedAt = DateTime.UtcNow
            });
        }

        // All seeded accounts are saved in one call, separately from any later voucher posting, so
        // they remain even if that posting fails.
        await _context.SaveChangesAsync();
        _logger.LogInformation("Seeded default Standard Chart of Accounts for Org {OrgId}", organizationId);
    }
}
