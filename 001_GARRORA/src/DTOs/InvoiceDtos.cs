/*
 * Invoice data shapes: create and update requests each carry a list of line requests,
 * InvoiceLineDto holds a line's inputs together with its tax amount and line total, and a payment
 * request points at an invoice by its Id.
 */
using System;
using System.Collections.Generic;

namespace GARRORA.DTOs
{
    public record InvoiceLineDto(Guid Id, string Description, string SacHsnCode, decimal Quantity, decimal UnitPrice, decimal TaxRatePercent, decimal TaxAmount, decimal LineTotal);

    public record CreateInvoiceRequest(Guid BilledToOrganizationId, string InvoiceCategory, DateTime InvoiceDate, DateTime DueDate, string TermsAndNotes, string ThemeCode, List<CreateInvoiceLineRequest> Lines);

    public class CreateInvoiceLineRequest
    {
        public string Description { get; set; } = string.Empty;
        public string? SacHsnCode { get; set; }
        /// <summary>
        /// Quantity starts at 1 and TaxRatePercent at 18 when an object is built without setting
        /// them.
        /// </summary>
        public decimal Quantity { get; set; } = 1;
        public decimal UnitPrice { get; set; }
        public decimal TaxRatePercent { get; set; } = 18;

        public CreateInvoiceLineRequest() { }
        /// <summary>
        /// Every property is set from the arguments here, so the defaults of 1 and 18 do not apply.
        /// </summary>
        public CreateInvoiceLineRequest(string description, string sacHsnCode, decimal quantity, decimal unitPrice, decimal taxRatePercent)
        {
            Description = description;
            SacHsnCode = sacHsnCode;
            Quantity = quantity;
            UnitPrice = unitPrice;
            TaxRatePercent = taxRatePercent;
        }
    }

    /// <summary>
    /// The update shape adds the invoice Id and a Status string, and reuses the create line shape
    /// for its lines.
    /// </summary>
    public record UpdateInvoiceRequest(Guid Id, Guid BilledToOrganizationId, string InvoiceCategory, DateTime InvoiceDate, DateTime DueDate, string TermsAndNotes, string ThemeCode, string Status, List<CreateInvoiceLineRequest> Lines);

    public record RecordPaymentRequest(Guid InvoiceId, decimal Amount, string PaymentMethod, string ReferenceNumber, DateTime PaymentDate);
}
