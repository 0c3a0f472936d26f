/*
 * Entity classes for a ledger and for internal mail. Accounts nest through an optional parent id,
 * and each journal voucher has lines, where each line moves an amount on one account. The mail
 * class stores its recipient lists as JSON text. Every class gives Id a fresh Guid and CreatedAt
 * the UTC time when the object is built, so a new instance has both before it is saved.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace GARRORA.Data.Entities;

[Table("ChartOfAccounts")]
public class ChartOfAccount
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// Null marks a top-level account. Otherwise it holds the Id of the account this one sits
    /// under.
    /// </summary>
    public Guid? ParentAccountId { get; set; }
    public string AccountCode { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public decimal OpeningBalance { get; set; }
    public decimal CurrentBalance { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public ICollection<ChartOfAccount> SubAccounts { get; set; } = new List<ChartOfAccount>();
}

[Table("JournalVouchers")]
public class JournalVoucher
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public Guid FinancialYearId { get; set; }
    public string VoucherNumber { get; set; } = string.Empty;
    public string VoucherType { get; set; } = string.Empty;
    public DateTime VoucherDate { get; set; }
    public string? Narration { get; set; }
    /// <summary>
    /// Stored as given. Nothing in this class sums Lines, so code that changes the lines must keep
    /// this total in step.
    /// </summary>
    public decimal TotalAmount { get; set; }
    public bool IsPosted { get; set; }
    public DateTime? PostedAt { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public ICollection<JournalVoucherLine> Lines { get; set; } = new List<JournalVoucherLine>();
}

[Table("JournalVoucherLines")]
public class JournalVoucherLine
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid JournalVoucherId { get; set; }
    public Guid AccountId { get; set; }
    /// <summary>
    /// Orders the lines within one voucher. It starts at 0, and nothing here makes the values
    /// unique or continuous.
    /// </summary>
    public int LineIndex { get; set; }
    /// <summary>
    /// Each line has both a debit and a credit column. The decimal type keeps currency amounts
    /// exact.
    /// </summary>
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public string? LineNarration { get; set; }
    public JournalVoucher JournalVoucher { get; set; } = null!;
    public ChartOfAccount Account { get; set; } = null!;
}

public class InternalEmail
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OrganizationId { get; set; }
    public Guid SenderUserId { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string BodyHtml { get; set; } = string.Empty;
    /// <summary>
    /// Recipients are a JSON array of user ids held as text, not rows. The "[]" default is an empty
    /// array, so a new email starts with no recipients.
    /// </summary>
    public string RecipientUserIdsJson { get; set; } = "[]";
    public string? CcUserIdsJson { get; set; } = "[]";
    /// <summary>
    /// A new email is filed under "INBOX" unless the caller sets another folder.
    /// </summary>
    public string Folder { get; set; } = "INBOX";
    public bool IsRead { get; set; }
    public DateTime SentAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public User SenderUser { get; set; } = null!;
}
