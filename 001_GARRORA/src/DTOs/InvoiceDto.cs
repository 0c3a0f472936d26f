/*
 * Declares a positional record that carries one invoice as plain data: its number, category and
 * dates; the billing organisation's tax, contact and bank details; the billed-to organisation's
 * details; financial-year code, monetary totals, status and payment time; optional terms and
 * theme; and the invoice's line items.
 */
namespace GARRORA.DTOs;

/// <summary>
/// Record equality compares each property by value, but Lines compares by list reference, so two
/// invoices with identical lines in separate lists are unequal.
/// </summary>
public record InvoiceDto(
    Guid   Id,
    string InvoiceNumber,
    string InvoiceCategory,
    DateTime InvoiceDate,
    DateTime DueDate,

    // Billing organisation
    Guid   BillingOrganizationId,
    string BillingOrganizationName,
    string BillingGstin,
    string BillingPan,
    string BillingAddress,
    string BillingPhone,
    string BillingEmail,

    // Bank
    string BankName,
    string BankAccountNumber,
    string BankIfsc,
    string UpiId,

    // Billed-to org
    Guid   BilledToOrganizationId,
    string BilledToOrganizationName,
    string BilledToGstin,
    string BilledToPan,
    string BilledToAddress,
    string BilledToEmail,
    string BilledToPhone,

    // Financials
    Guid    FinancialYearId,
    string  FinancialYearCode,
    decimal SubTotal,
    decimal TaxTotal,
    decimal TotalAmount,
    decimal PaidAmount,
    decimal BalanceDue,
    string  Status,
    DateTime? PaidAt,
    DateTime CreatedAt,
    string? TermsAndNotes,
    string? ThemeCode,

    List<InvoiceLineDto> Lines
);
