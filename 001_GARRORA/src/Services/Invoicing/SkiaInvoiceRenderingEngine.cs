/*
 * Turns invoice and report data into finished image or PDF bytes, built entirely in memory with
 * SkiaSharp. Both invoice entry points size a surface from the invoice's line count and hand it to
 * one shared layout routine. That routine works in a 1000-unit-wide coordinate system and
 * multiplies every position by a scale factor, so the PNG and the PDF share one layout. Smaller
 * static helpers each draw a self-contained block at coordinates the caller has already scaled:
 * address boxes, bank box, totals rows and status stamp. The report path is separate, drawing a
 * fixed 1000x750 PNG without scaling. No state is kept between calls; each call creates and
 * disposes its own surface.
 */
using System.Globalization;
using SkiaSharp;
using GARRORA.DTOs;
using GARRORA.Services.Invoicing;

namespace GARRORA.Services.Invoicing;

/// <summary>
/// Statutory GST invoice and tax report visual renderer built with SkiaSharp.
/// Draws A4 GST Tax Invoice layouts and executive analytical summaries in memory.
/// Supports Indian currency formatting (₹) and GSTIN/PAN/SAC compliance tags.
/// </summary>
public class SkiaInvoiceRenderingEngine : ISkiaInvoiceRenderingEngine
{
    /// <summary>
    /// Renders a standard A4 PNG invoice image (1000x1414) in memory.
    /// </summary>
    public byte[] RenderInvoiceToPngBytes(InvoiceDto invoice, InvoiceThemeModel theme)
    {
        // 1000 x 1414 has the same 1:1.414 ratio as A4 (595.28 x 841.89 points), so one layout
        // serves both outputs through the scale factor alone. A longer invoice gets a longer page.
        int height = Math.Max(1414, LayoutHeight(invoice));
        // The bitmap carries an alpha channel, so it starts transparent; the white clear below
        // gives the PNG an opaque white page under everything drawn later.
        using var invoiceBitmap = new SKBitmap(1000, height, isOpaque: false);
        using var canvas = new SKCanvas(invoiceBitmap);
        canvas.Clear(SKColors.White);

        // Height is passed through so the footer bar anchors to the real bottom edge of a
        // stretched page, not to 1414.
        DrawInvoiceOnCanvas(canvas, invoice, theme, 1000, height, isPdf: false);

        // The finished bitmap is snapshotted and encoded as PNG, and the bytes are copied out
        // before the image and encoded data are disposed.
        using var image = SKImage.FromBitmap(invoiceBitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// Renders a standard A4 PDF invoice document in memory using native SkiaSharp SKDocument.
    /// </summary>
    public byte[] RenderInvoiceToPdfBytes(InvoiceDto invoice, InvoiceThemeModel theme)
    {
        using var pdfStream = new MemoryStream();
        // The PDF writer streams its output into the memory stream, which is read only after the
        // document block has finished.
        using (var doc = SKDocument.CreatePdf(pdfStream))
        {
            // Native A4 Size points, longer when the rows need it
            float pageHeight = Math.Max(841.89f, LayoutHeight(invoice) * 0.595f);
            // Example: 22 lines give a layout height of 1448, and 1448 × 0.595 = 861.56 points,
            // taller than A4. Up to 21 lines (1414 × 0.595 = 841.33) the page stays at 841.89.
            using var canvas = doc.BeginPage(595.28f, pageHeight);
            // The page is opened with fractional points, but the layout receives the truncated
            // whole numbers (595 and 841 for A4). Edge-anchored items, such as the footer bar at
            // height minus 35 units, are therefore placed against 841.
            DrawInvoiceOnCanvas(canvas, invoice, theme, 595, (int)pageHeight, isPdf: true);
            // The page must be ended before the document is closed; Close finalises the PDF into
            // the stream, so reading the stream earlier would give incomplete bytes.
            doc.EndPage();
            doc.Close();
        }
        return pdfStream.ToArray();
    }

    // Page height in layout units that the rows need: the table starts at 354, each row takes 34,
    // the boxes, terms and signature below it take 275, and the footer bar 35 plus a gap.
    private static int LayoutHeight(InvoiceDto invoice) => 700 + 34 * invoice.Lines.Count;

    private static void DrawInvoiceOnCanvas(SKCanvas canvas, InvoiceDto invoice, InvoiceThemeModel theme, int width, int height, bool isPdf)
    {
        // PNG draws at 1 unit per pixel; PDF gets 595 / 1000 = 0.595, so for example the 140-unit
        // header banner becomes 83.3 points tall.
        float scale = isPdf ? (width / 1000f) : 1f;
        // Each theme colour falls back to a fixed colour when its hex string cannot be parsed, so
        // a bad theme still renders.
        SKColor primary = SKColor.TryParse(theme.PrimaryColorHex, out var pCol) ? pCol : new SKColor(30, 58, 138);
        SKColor secondary = SKColor.TryParse(theme.SecondaryColorHex, out var sCol) ? sCol : new SKColor(59, 130, 246);
        SKColor border = SKColor.TryParse(theme.TableBorderColorHex, out var bCol) ? bCol : new SKColor(226, 232, 240);
        SKColor text = SKColor.TryParse(theme.BodyTextColorHex, out var tCol) ? tCol : new SKColor(30, 41, 59);

        // 1. Draw Header Banner
        using (var headerPaint = new SKPaint { Color = primary, Style = SKPaintStyle.Fill })
        {
            // The banner spans the full width with no side margin, unlike the boxes and table,
            // which sit 40 units in from each edge.
            canvas.DrawRect(0, 0, width, 140 * scale, headerPaint);
        }

        // Draw secondary accent stripe
        using (var stripePaint = new SKPaint { Color = secondary, Style = SKPaintStyle.Fill })
        {
            // The 4-unit stripe covers the bottom of the 140-unit banner (136 to 140) rather than
            // sitting below it.
            canvas.DrawRect(0, 136 * scale, width, 4 * scale, stripePaint);
        }

        // 2. Left Side Header: Firm Branding & GSTIN
        using (var brandPaint = new SKPaint { Color = SKColors.White, TextSize = 28 * scale, IsAntialias = true, Typeface = SKTypeface.FromFamilyName(theme.FontFamily, SKFontStyle.Bold) })
        {
            // The billing organisation name must be non-null, since it is upper-cased here and
            // again on the signature line.
            canvas.DrawText(invoice.BillingOrganizationName.ToUpperInvariant(), 40 * scale, 55 * scale, brandPaint);
        }

        using (var subBrandPaint = new SKPaint { Color = new SKColor(224, 231, 255), TextSize = 13 * scale, IsAntialias = true, Typeface = SKTypeface.FromFamilyName(theme.FontFamily, SKFontStyle.Normal) })
        {
            canvas.DrawText("CHARTERED ACCOUNTANTS & REGULATORY COMPLIANCE ADVISORS", 40 * scale, 80 * scale, subBrandPaint);
            // A missing GSTIN prints as unregistered and a missing PAN as N/A, so the header line
            // is never left with an empty value.
            string gstPanText = $"GSTIN: {invoice.BillingGstin ?? "URP / UNREGISTERED"}  •  PAN: {invoice.BillingPan ?? "N/A"}";
            canvas.DrawText(gstPanText, 40 * scale, 102 * scale, subBrandPaint);
        }

        // 3. Right Side Header: Invoice Details
        using (var taxInvPaint = new SKPaint { Color = SKColors.White, TextSize = 32 * scale, IsAntialias = true, TextAlign = SKTextAlign.Right, Typeface = SKTypeface.FromFamilyName(theme.FontFamily, SKFontStyle.Bold) })
        {
            // With right alignment the x coordinate is the text's right edge, keeping it 40 units
            // inside the page edge at any width.
            canvas.DrawText("TAX INVOICE", width - 40 * scale, 60 * scale, taxInvPaint);
        }

        using (var detailsPaint = new SKPaint { Color = new SKColor(224, 231, 255), TextSize = 13 * scale, IsAntialias = true, TextAlign = SKTextAlign.Right, Typeface = SKTypeface.FromFamilyName(theme.FontFamily, SKFontStyle.Bold) })
        {
            canvas.DrawText($"INVOICE #: {invoice.InvoiceNumber}", width - 40 * scale, 85 * scale, detailsPaint);
            // These dates are formatted with the current culture, so month abbreviations follow
            // the thread culture, unlike the totals, which use en-IN explicitly.
            canvas.DrawText($"DATE: {invoice.InvoiceDate:dd MMM yyyy}  •  DUE: {invoice.DueDate:dd MMM yyyy}", width - 40 * scale, 105 * scale, detailsPaint);
        }

        // 4. Billing Details Sections (Left & Right Boxes)
        float boxTop = 160 * scale;
        // On PNG each box is (1000 − 100) / 2 = 450 wide. The left box sits at 40 and the right at
        // 1000 − 40 − 450 = 510, leaving a 20-unit gap between them.
        float boxWidth = (width - 100 * scale) / 2f;
        float boxHeight = 135 * scale;

        // Every missing contact or address field is replaced by fixed fallback text, so all three
        // detail lines always have something to show.
        DrawAddressBox(canvas, "ISSUED BY (SERVICE PROVIDER)", 40 * scale, boxTop, boxWidth, boxHeight, scale,
            invoice.BillingOrganizationName, invoice.BillingAddress ?? "Firm Operating Address",
            $"Email: {invoice.BillingEmail ?? "support@firm.example"} | Mob: {invoice.BillingPhone ?? "N/A"}",
            $"GSTIN: {invoice.BillingGstin ?? "N/A"} | PAN: {invoice.BillingPan ?? "N/A"}",
            primary, border, text, theme.FontFamily);

        // The State Code is the first two digits of the client GSTIN. A client without a GSTIN shows a fixed code.
        DrawAddressBox(canvas, "BILLED TO (CLIENT ENTITY)", width - 40 * scale - boxWidth, boxTop, boxWidth, boxHeight, scale,
            invoice.BilledToOrganizationName, invoice.BilledToAddress ?? "Client Registered Office Address",
            $"Email: {invoice.BilledToEmail ?? "accounts@client.example"} | Contact: {invoice.BilledToPhone ?? "N/A"}",
            $"GSTIN: {invoice.BilledToGstin ?? "UNREGISTERED"} | State Code: {(invoice.BilledToGstin is { Length: >= 2 } clientGstin ? clientGstin.Substring(0, 2) : "27 (MH)")}",
            primary, border, text, theme.FontFamily);

        // 5. Table Header
        float tableTop = 320 * scale;
        // The table fills the page width minus 40-unit margins on both sides: 920 units on PNG.
        float tableWidth = width - 80 * scale;
        // This height is reused for every item row, and it is the per-row 34 that the page height
        // calculation assumes.
        float headerCardHeight = 34 * scale;

        using (var tableHeaderBg = new SKPaint { Color = primary, Style = SKPaintStyle.Fill })
        {
            canvas.DrawRect(40 * scale, tableTop, tableWidth, headerCardHeight, tableHeaderBg);
        }

        using (var tableHeaderTextPaint = new SKPaint { Color = SKColors.White, TextSize = 12 * scale, IsAntialias = true, Typeface = SKTypeface.FromFamilyName(theme.FontFamily, SKFontStyle.Bold) })
        {
            // Header labels sit at fixed x positions. Only TOTAL is right-aligned, against the
            // same edge as the line totals beneath it.
            canvas.DrawText("#", 55 * scale, tableTop + 22 * scale, tableHeaderTextPaint);
            canvas.DrawText("SERVICE DESCRIPTION / STATUTORY SCOPE", 90 * scale, tableTop + 22 * scale, tableHeaderTextPaint);
            canvas.DrawText("SAC CODE", 540 * scale, tableTop + 22 * scale, tableHeaderTextPaint);
            canvas.DrawText("QTY", 650 * scale, tableTop + 22 * scale, tableHeaderTextPaint);
            canvas.DrawText("RATE (INR)", 720 * scale, tableTop + 22 * scale, tableHeaderTextPaint);
            canvas.DrawText("TAX %", 815 * scale, tableTop + 22 * scale, tableHeaderTextPaint);
            canvas.DrawText("TOTAL (INR)", width - 55 * scale, tableTop + 22 * scale, new SKPaint { Color = SKColors.White, TextSize = 12 * scale, IsAntialias = true, TextAlign = SKTextAlign.Right, Typeface = SKTypeface.FromFamilyName(theme.FontFamily, SKFontStyle.Bold) });
        }

        // Rows start directly under the header card, at 354 units on PNG.
        float currentRowY = tableTop + headerCardHeight;
        int rowIndex = 1;

        using var rowBorderPaint = new SKPaint { Color = border, Style = SKPaintStyle.Stroke, StrokeWidth = 1 * scale };

        foreach (var line in invoice.Lines)
        {
            // Row numbers start at 1, so the first row is unshaded and every second row gets a
            // light tint.
            var rowBgColor = (rowIndex % 2 == 0) ? new SKColor(248, 250, 252) : SKColors.White;
            using (var rowBgPaint = new SKPaint { Color = rowBgColor, Style = SKPaintStyle.Fill })
            {
                // Odd rows draw no fill and simply show the white page beneath; only the bottom
                // rule below is drawn for every row.
                if (rowIndex % 2 == 0)
                {
                    canvas.DrawRect(40 * scale, currentRowY, tableWidth, headerCardHeight, rowBgPaint);
                }
                // Each row draws only its bottom rule; the outer frame is added once after the
                // loop.
                canvas.DrawLine(40 * scale, currentRowY + headerCardHeight, 40 * scale + tableWidth, currentRowY + headerCardHeight, rowBorderPaint);
            }

            using (var textPaint = new SKPaint { Color = text, TextSize = 11.5f * scale, IsAntialias = true, Typeface = SKTypeface.FromFamilyName(theme.FontFamily, SKFontStyle.Normal) })
            using (var numPaint = new SKPaint { Color = text, TextSize = 11.5f * scale, IsAntialias = true, TextAlign = SKTextAlign.Right, Typeface = SKTypeface.FromFamilyName(theme.FontFamily, SKFontStyle.Normal) })
            {
                // The row number is the 1-based position in the Lines list, not a value stored on
                // the line.
                canvas.DrawText(rowIndex.ToString(), 55 * scale, currentRowY + 22 * scale, textPaint);
                
                // Truncate description if extremely long for A4
                string desc = line.Description;
                // Descriptions longer than 52 characters become their first 49 plus "...", exactly
                // 52. A 60-character text therefore shows 49 characters and the ellipsis.
                // Description must be non-null because its Length is read.
                if (desc.Length > 52) desc = desc.Substring(0, 49) + "...";
                canvas.DrawText(desc, 90 * scale, currentRowY + 22 * scale, textPaint);
                // A line without a SAC/HSN code shows a fixed default code instead of a blank
                // cell.
                canvas.DrawText(line.SacHsnCode ?? "998231", 540 * scale, currentRowY + 22 * scale, textPaint);
                // "0.##" drops trailing zeros: 3 prints as "3" and 2.5 as "2.5". Values are
                // rounded to two decimals.
                canvas.DrawText(line.Quantity.ToString("0.##"), 650 * scale, currentRowY + 22 * scale, textPaint);
                // Unit price is right-aligned at 770 under a left-aligned header starting at 720,
                // and N2 grouping follows the current culture.
                canvas.DrawText(line.UnitPrice.ToString("N2"), 770 * scale, currentRowY + 22 * scale, numPaint);
                // A rate of 18 prints as "18%" and 12.5 as "12.5%", with one decimal at most.
                canvas.DrawText($"{line.TaxRatePercent:0.#}%", 840 * scale, currentRowY + 22 * scale, textPaint);
                canvas.DrawText(line.LineTotal.ToString("N2"), width - 55 * scale, currentRowY + 22 * scale, numPaint);
            }

            // Advancing by the same 34 units per row is what the page height calculation relies on
            // to leave room for the footer.
            currentRowY += headerCardHeight;
            rowIndex++;
        }

        // Draw bounding box around table
        canvas.DrawRect(40 * scale, tableTop, tableWidth, currentRowY - tableTop, rowBorderPaint);

        // 6. Bank Details & Totals Box
        float footerTop = currentRowY + 20 * scale;
        // On PNG the totals box runs from 620 to 960, and the bank box takes the remaining 620 −
        // 40 − 20 = 560 units to its left, with a 20-unit gap.
        float totalsBoxWidth = 340 * scale;
        float totalsBoxX = width - 40 * scale - totalsBoxWidth;
        float bankInfoWidth = totalsBoxX - 40 * scale - 20 * scale;

        // Bank Info
        DrawBankDetailsBox(canvas, invoice, 40 * scale, footerTop, bankInfoWidth, 160 * scale, scale, primary, border, text, theme.FontFamily);

        // Totals Summary Box
        using (var boxPaint = new SKPaint { Color = new SKColor(248, 250, 252), Style = SKPaintStyle.Fill })
        {
            // The fill is drawn before the stroke so the border stays visible on top.
            canvas.DrawRoundRect(totalsBoxX, footerTop, totalsBoxWidth, 160 * scale, 8 * scale, 8 * scale, boxPaint);
            canvas.DrawRoundRect(totalsBoxX, footerTop, totalsBoxWidth, 160 * scale, 8 * scale, 8 * scale, rowBorderPaint);
        }

        {
            // Baselines fall at 24, 48, 84, 108 and 132 units below the box top, with a divider at
            // 60, all inside the 160-unit box.
            float subTotalY = footerTop + 24 * scale;
            // The en-IN currency format gives the rupee sign and Indian digit grouping, e.g.
            // 123456 becomes ₹1,23,456.00.
            DrawTotalsRow(canvas, "Taxable Subtotal:", invoice.SubTotal.ToString("C", CultureInfo.GetCultureInfo("en-IN")), totalsBoxX + 16 * scale, totalsBoxX + totalsBoxWidth - 16 * scale, subTotalY, scale, text, false, theme.FontFamily);
            
            subTotalY += 24 * scale;
            // The percentage in this label is fixed text. The amount shown is TaxTotal as
            // supplied; nothing is recalculated here.
            DrawTotalsRow(canvas, "GST Output Tax (18%):", invoice.TaxTotal.ToString("C", CultureInfo.GetCultureInfo("en-IN")), totalsBoxX + 16 * scale, totalsBoxX + totalsBoxWidth - 16 * scale, subTotalY, scale, text, false, theme.FontFamily);

            // The divider sits 12 units below the tax row and separates the inputs from the bold
            // invoice total.
            subTotalY += 12 * scale;
            canvas.DrawLine(totalsBoxX + 16 * scale, subTotalY, totalsBoxX + totalsBoxWidth - 16 * scale, subTotalY, rowBorderPaint);
            
            subTotalY += 24 * scale;
            // The bold flag enlarges both the label and the value. The total uses the theme's
            // primary colour instead of body text.
            DrawTotalsRow(canvas, "TOTAL INVOICE VALUE:", invoice.TotalAmount.ToString("C", CultureInfo.GetCultureInfo("en-IN")), totalsBoxX + 16 * scale, totalsBoxX + totalsBoxWidth - 16 * scale, subTotalY, scale, primary, true, theme.FontFamily);

            subTotalY += 24 * scale;
            DrawTotalsRow(canvas, "Amount Received / Paid:", invoice.PaidAmount.ToString("C", CultureInfo.GetCultureInfo("en-IN")), totalsBoxX + 16 * scale, totalsBoxX + totalsBoxWidth - 16 * scale, subTotalY, scale, new SKColor(16, 185, 129), false, theme.FontFamily);

            subTotalY += 24 * scale;
            // Any positive balance is red; zero or a negative balance (overpayment) is green.
            var balanceColor = invoice.BalanceDue > 0 ? new SKColor(220, 38, 38) : new SKColor(16, 185, 129);
            DrawTotalsRow(canvas, "NET BALANCE PAYABLE:", invoice.BalanceDue.ToString("C", CultureInfo.GetCultureInfo("en-IN")), totalsBoxX + 16 * scale, totalsBoxX + totalsBoxWidth - 16 * scale, subTotalY, scale, balanceColor, true, theme.FontFamily);

            // Status Stamp (Paid / Overdue / Draft / Due)
            DrawStatusStamp(canvas, invoice.Status, totalsBoxX - 110 * scale, footerTop + 30 * scale, scale);
        }

        // 7. Signatures, Terms & Remarks
        float terminalFooterY = footerTop + 185 * scale;
        // Terms begin 185 units below the totals box top, which is 25 units under its 160-unit
        // bottom.
        using (var termsHeadingPaint = new SKPaint { Color = primary, TextSize = 12 * scale, IsAntialias = true, Typeface = SKTypeface.FromFamilyName(theme.FontFamily, SKFontStyle.Bold) })
        using (var termsTextPaint = new SKPaint { Color = new SKColor(100, 116, 139), TextSize = 10 * scale, IsAntialias = true, Typeface = SKTypeface.FromFamilyName(theme.FontFamily, SKFontStyle.Normal) })
        {
            canvas.DrawText("TERMS & REGULATORY CONDITIONS:", 40 * scale, terminalFooterY, termsHeadingPaint);
            canvas.DrawText(invoice.TermsAndNotes ?? "1. Fees payable within 15 days of invoice date.", 40 * scale, terminalFooterY + 18 * scale, termsTextPaint);
            canvas.DrawText("2. Taxes charged under Sec 9 of CGST Act. TDS under Sec 194J if applicable.", 40 * scale, terminalFooterY + 34 * scale, termsTextPaint);
            canvas.DrawText("3. This is an electronically generated statutory tax invoice requiring no physical signature.", 40 * scale, terminalFooterY + 50 * scale, termsTextPaint);

            // Authorised Signature
            float signX = width - 240 * scale;
            // The signature rule spans 200 units, from width − 240 to width − 40, and the two
            // captions are centred at its midpoint, signX + 100.
            canvas.DrawLine(signX, terminalFooterY + 40 * scale, width - 40 * scale, terminalFooterY + 40 * scale, rowBorderPaint);
            using (var signPaint = new SKPaint { Color = text, TextSize = 11 * scale, IsAntialias = true, TextAlign = SKTextAlign.Center, Typeface = SKTypeface.FromFamilyName(theme.FontFamily, SKFontStyle.Bold) })
            using (var signRolePaint = new SKPaint { Color = new SKColor(100, 116, 139), TextSize = 9.5f * scale, IsAntialias = true, TextAlign = SKTextAlign.Center })
            {
                // The "FOR" line draws at 56 units below the terms top, 16 below the signature
                // rule. The last caption reaches 70, the lowest content the page height formula
                // allows for.
                canvas.DrawText($"FOR {invoice.BillingOrganizationName.ToUpperInvariant()}", signX + 100 * scale, terminalFooterY + 56 * scale, signPaint);
                canvas.DrawText("Managing Partner / Authorized Signatory", signX + 100 * scale, terminalFooterY + 70 * scale, signRolePaint);
            }
        }

        // 8. System Compliance Footer Bar
        float footerY = height - 35 * scale;
        // With the page at least 700 + 34 × rows tall, the bar's top stays 36 units below the last
        // signature caption, at 629 + 34 × rows.
        using (var footerPaint = new SKPaint { Color = primary, Style = SKPaintStyle.Fill })
        {
            canvas.DrawRect(0, footerY, width, 35 * scale, footerPaint);
        }
        using (var footerTextPaint = new SKPaint { Color = SKColors.White, TextSize = 10 * scale, IsAntialias = true, TextAlign = SKTextAlign.Center, Typeface = SKTypeface.FromFamilyName(theme.FontFamily, SKFontStyle.Bold) })
        {
            // A theme without a footer note falls back to a fixed message.
            string footerMsg = theme.FooterNote ?? "Generated via GARRORA Compliance ERP • 100% On-Device Private & Encrypted";
            // Centred on the page midpoint, so the text stays centred in both PNG and PDF widths.
            canvas.DrawText(footerMsg, width / 2f, footerY + 22 * scale, footerTextPaint);
        }
    }

    /// <summary>
    /// Draws a rounded panel with a heading, a bold name and three detail lines at fixed offsets of
    /// 22 to 114 inside a 135-unit box. Text is not wrapped or clipped, so long values can spill
    /// past the box edge.
    /// </summary>
    private static void DrawAddressBox(SKCanvas canvas, string heading, float x, float y, float w, float h, float scale, string name, string line1, string line2, string line3, SKColor primary, SKColor border, SKColor text, string font)
    {
        using var boxBg = new SKPaint { Color = new SKColor(248, 250, 252), Style = SKPaintStyle.Fill };
        using var borderPaint = new SKPaint { Color = border, Style = SKPaintStyle.Stroke, StrokeWidth = 1 * scale };
        // Fill first, then stroke, so the border is not painted over.
        canvas.DrawRoundRect(x, y, w, h, 6 * scale, 6 * scale, boxBg);
        canvas.DrawRoundRect(x, y, w, h, 6 * scale, 6 * scale, borderPaint);

        using var headingPaint = new SKPaint { Color = primary, TextSize = 10.5f * scale, IsAntialias = true, Typeface = SKTypeface.FromFamilyName(font, SKFontStyle.Bold) };
        canvas.DrawText(heading, x + 14 * scale, y + 22 * scale, headingPaint);

        using var namePaint = new SKPaint { Color = text, TextSize = 13 * scale, IsAntialias = true, Typeface = SKTypeface.FromFamilyName(font, SKFontStyle.Bold) };
        // The name is passed in unchanged and drawn in bold at 13 units, larger than the 11-unit
        // detail lines below it.
        canvas.DrawText(name, x + 14 * scale, y + 46 * scale, namePaint);

        using var detailPaint = new SKPaint { Color = new SKColor(71, 85, 105), TextSize = 11 * scale, IsAntialias = true, Typeface = SKTypeface.FromFamilyName(font, SKFontStyle.Normal) };
        canvas.DrawText(line1, x + 14 * scale, y + 70 * scale, detailPaint);
        canvas.DrawText(line2, x + 14 * scale, y + 92 * scale, detailPaint);
        canvas.DrawText(line3, x + 14 * scale, y + 114 * scale, detailPaint);
    }

    /// <summary>
    /// Fills the bank panel from the invoice's bank and UPI fields, substituting fixed fallback
    /// values for any that are null. The branch name in the IFSC line is fixed text, not taken from
    /// the invoice.
    /// </summary>
    private static void DrawBankDetailsBox(SKCanvas canvas, InvoiceDto invoice, float x, float y, float w, float h, float scale, SKColor primary, SKColor border, SKColor text, string font)
    {
        using var boxBg = new SKPaint { Color = new SKColor(241, 245, 249), Style = SKPaintStyle.Fill };
        using var borderPaint = new SKPaint { Color = border, Style = SKPaintStyle.Stroke, StrokeWidth = 1 * scale };
        canvas.DrawRoundRect(x, y, w, h, 8 * scale, 8 * scale, boxBg);
        canvas.DrawRoundRect(x, y, w, h, 8 * scale, 8 * scale, borderPaint);

        using var title = new SKPaint { Color = primary, TextSize = 12 * scale, IsAntialias = true, Typeface = SKTypeface.FromFamilyName(font, SKFontStyle.Bold) };
        canvas.DrawText("OFFICIAL BANK REMITTANCE & UPI DETAILS", x + 16 * scale, y + 24 * scale, title);

        using var detailsPaint = new SKPaint { Color = text, TextSize = 11.5f * scale, IsAntialias = true, Typeface = SKTypeface.FromFamilyName(font, SKFontStyle.Normal) };
        string bankName = invoice.BankName ?? "HDFC Bank Ltd";
        string accNum = invoice.BankAccountNumber ?? "00000000000000";
        string ifsc = invoice.BankIfsc ?? "HDFC0000123";
        string upi = invoice.UpiId ?? "firmpayments@upi";

        canvas.DrawText($"Bank Name: {bankName} (Current Account)", x + 16 * scale, y + 52 * scale, detailsPaint);
        canvas.DrawText($"Account Number: {accNum}", x + 16 * scale, y + 74 * scale, detailsPaint);
        canvas.DrawText($"IFSC Code: {ifsc} | Branch: Nariman Point", x + 16 * scale, y + 96 * scale, detailsPaint);
        // The UPI ID is drawn bold in the primary colour to set it apart from the plain detail
        // lines above.
        canvas.DrawText($"Instant UPI ID: {upi}", x + 16 * scale, y + 118 * scale, new SKPaint { Color = primary, TextSize = 12 * scale, IsAntialias = true, Typeface = SKTypeface.FromFamilyName(font, SKFontStyle.Bold) });

        // Payment QR placeholder box
        float qrSize = 65 * scale;
        // The square is anchored to the panel's right edge with a 16-unit inset: on PNG, x = 40 +
        // 560 − 65 − 16 = 519.
        float qrX = x + w - qrSize - 16 * scale;
        float qrY = y + 40 * scale;

        using (var qrBg = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill })
        {
            // The square holds only two lines of centred text; no scannable code is generated.
            canvas.DrawRoundRect(qrX, qrY, qrSize, qrSize, 4 * scale, 4 * scale, qrBg);
            canvas.DrawRoundRect(qrX, qrY, qrSize, qrSize, 4 * scale, 4 * scale, borderPaint);
            
            using var qrTextPaint = new SKPaint { Color = primary, TextSize = 9 * scale, IsAntialias = true, TextAlign = SKTextAlign.Center, Typeface = SKTypeface.FromFamilyName(font, SKFontStyle.Bold) };
            canvas.DrawText("SCAN & PAY", qrX + qrSize / 2f, qrY + 28 * scale, qrTextPaint);
            canvas.DrawText("BHIM / UPI", qrX + qrSize / 2f, qrY + 44 * scale, qrTextPaint);
        }
    }

    /// <summary>
    /// Places a label left-aligned at leftX and its value right-aligned at rightX on one baseline,
    /// so values line up on the right edge. Bold rows use 12.5 for the label and 13.5 for the
    /// value, both in bold.
    /// </summary>
    private static void DrawTotalsRow(SKCanvas canvas, string label, string val, float leftX, float rightX, float y, float scale, SKColor color, bool isBold, string font)
    {
        using var leftPaint = new SKPaint { Color = color, TextSize = (isBold ? 12.5f : 11.5f) * scale, IsAntialias = true, Typeface = SKTypeface.FromFamilyName(font, isBold ? SKFontStyle.Bold : SKFontStyle.Normal) };
        using var rightPaint = new SKPaint { Color = color, TextSize = (isBold ? 13.5f : 11.5f) * scale, IsAntialias = true, TextAlign = SKTextAlign.Right, Typeface = SKTypeface.FromFamilyName(font, isBold ? SKFontStyle.Bold : SKFontStyle.Normal) };
        canvas.DrawText(label, leftX, y, leftPaint);
        canvas.DrawText(val, rightX, y, rightPaint);
    }

    /// <summary>
    /// Status matching ignores case. Anything other than PAID, OVERDUE or DRAFT, including an empty
    /// string, falls to the amber PAYMENT DUE stamp. A null status throws when it is upper-cased.
    /// </summary>
    private static void DrawStatusStamp(SKCanvas canvas, string status, float x, float y, float scale)
    {
        var color = status.ToUpperInvariant() switch
        {
            "PAID" => new SKColor(16, 185, 129),   // Emerald
            "OVERDUE" => new SKColor(220, 38, 38),  // Red
            "DRAFT" => new SKColor(100, 116, 139),  // Gray
            _ => new SKColor(245, 158, 11)        // Amber
        };

        string stampText = status.ToUpperInvariant() switch
        {
            "PAID" => "PAID IN FULL",
            "OVERDUE" => "OVERDUE",
            "DRAFT" => "DRAFT COPY",
            _ => "PAYMENT DUE"
        };

        // Save, Translate, Rotate, then Restore: the stamp is drawn at origin 0,0 in a tilted
        // frame. Restore returns the canvas to its earlier state so later drawing is not rotated
        // or shifted.
        canvas.Save();
        canvas.Translate(x, y);
        // The rotation turns about the stamp's top-left corner at the translated point, tilting it
        // 15 degrees counter-clockwise.
        canvas.RotateDegrees(-15);

        using var borderPaint = new SKPaint { Color = color, Style = SKPaintStyle.Stroke, StrokeWidth = 3 * scale, IsAntialias = true };
        canvas.DrawRoundRect(0, 0, 120 * scale, 36 * scale, 6 * scale, 6 * scale, borderPaint);

        // The stamp always uses Arial rather than the theme font. Its text is centred at 60, half
        // of the 120-unit border width.
        using var textPaint = new SKPaint { Color = color, TextSize = 13 * scale, IsAntialias = true, TextAlign = SKTextAlign.Center, Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold) };
        canvas.DrawText(stampText, 60 * scale, 24 * scale, textPaint);

        canvas.Restore();
    }

    /// <summary>
    /// Draws a one-page 1000x750 summary with no scale factor and fixed Arial styling: header, four
    /// metric cards, four tax bars and a client table. It then encodes the bitmap as PNG in the
    /// same way as the invoice.
    /// </summary>
    public byte[] RenderIncomeTaxReportToPngBytes(InvoiceReportDto report, string firmName)
    {
        using var reportBitmap = new SKBitmap(1000, 750, isOpaque: false);
        using var canvas = new SKCanvas(reportBitmap);

        canvas.Clear(SKColors.White);

        // 1. Header
        using (var headerPaint = new SKPaint { Color = new SKColor(15, 23, 42), Style = SKPaintStyle.Fill })
        {
            canvas.DrawRect(0, 0, 1000, 100, headerPaint);
        }

        using (var titlePaint = new SKPaint { Color = SKColors.White, TextSize = 24, IsAntialias = true, Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold) })
        {
            canvas.DrawText("EXECUTIVE INVOICING & STATUTORY TAX SUMMARY REPORT", 40, 48, titlePaint);
        }
        using (var subPaint = new SKPaint { Color = new SKColor(147, 197, 253), TextSize = 13, IsAntialias = true })
        {
            // The timestamp comes from the current UTC clock, so two renders of the same report
            // differ. firmName must be non-null because it is upper-cased.
            canvas.DrawText($"{firmName.ToUpperInvariant()}  •  {report.PeriodTitle}  •  Generated on {DateTime.UtcNow:dd MMM yyyy HH:mm} UTC", 40, 78, subPaint);
        }

        // 2. Scorecard Grids
        DrawReportCard(canvas, "TOTAL BILLED REVENUE", report.TotalBilledRevenue.ToString("C", CultureInfo.GetCultureInfo("en-IN")), $"{report.TotalInvoicesIssued} Total Invoices", 40, 120, 210, 100, new SKColor(37, 99, 235));
        DrawReportCard(canvas, "NET REALIZED INCOME", report.TotalCollectedIncome.ToString("C", CultureInfo.GetCultureInfo("en-IN")), $"{report.PaidInvoicesCount} Settled Invoices", 270, 120, 210, 100, new SKColor(16, 185, 129));
        DrawReportCard(canvas, "OUTSTANDING RECEIVABLES", report.TotalOutstandingReceivables.ToString("C", CultureInfo.GetCultureInfo("en-IN")), $"{report.OverdueInvoicesCount} Overdue Invoices", 500, 120, 210, 100, new SKColor(220, 38, 38));
        DrawReportCard(canvas, "OUTPUT GST LIABILITY", report.TotalGstLiability.ToString("C", CultureInfo.GetCultureInfo("en-IN")), "18% Total GST Output", 730, 120, 230, 100, new SKColor(124, 58, 237));

        // 3. Tax Breakdown Bars
        float barY = 245;
        using (var sectionPaint = new SKPaint { Color = new SKColor(30, 41, 59), TextSize = 16, IsAntialias = true, Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold) })
        {
            canvas.DrawText("STATUTORY TAX BREAKDOWN & TDS EXPECTED", 40, barY, sectionPaint);
        }

        // The bars start 15 units under the section title baseline (260), in two rows 36 apart.
        // The left column spans 40 to 480 and the right 500 to 960.
        float rowTop = barY + 15;
        DrawTaxBar(canvas, "CGST (Central GST):", report.TotalCgst.ToString("C", CultureInfo.GetCultureInfo("en-IN")), 40, rowTop, 440);
        DrawTaxBar(canvas, "SGST (State GST):", report.TotalSgst.ToString("C", CultureInfo.GetCultureInfo("en-IN")), 500, rowTop, 460);
        
        rowTop += 36;
        DrawTaxBar(canvas, "IGST (Inter-State):", report.TotalIgst.ToString("C", CultureInfo.GetCultureInfo("en-IN")), 40, rowTop, 440);
        DrawTaxBar(canvas, "Expected TDS Deductions (Sec 194J 10%):", report.TotalTdsDeductedExpected.ToString("C", CultureInfo.GetCultureInfo("en-IN")), 500, rowTop, 460);

        // 4. Client-Wise Revenue Table
        float tableTop = rowTop + 60;
        using (var tPaint = new SKPaint { Color = new SKColor(30, 41, 59), TextSize = 16, IsAntialias = true, Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold) })
        {
            canvas.DrawText("CLIENT-WISE REVENUE DISTRIBUTION", 40, tableTop, tPaint);
        }

        // The grid header starts at 371 and is 28 tall, so the first client row begins at 399.
        float gridTop = tableTop + 15;
        using (var tableHeaderPaint = new SKPaint { Color = new SKColor(241, 245, 249), Style = SKPaintStyle.Fill })
        {
            canvas.DrawRect(40, gridTop, 920, 28, tableHeaderPaint);
        }
        using (var thTextPaint = new SKPaint { Color = new SKColor(71, 85, 105), TextSize = 11, IsAntialias = true, Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold) })
        {
            canvas.DrawText("CLIENT ENTITY", 55, gridTop + 19, thTextPaint);
            canvas.DrawText("INVOICES", 460, gridTop + 19, thTextPaint);
            canvas.DrawText("BILLED AMOUNT", 580, gridTop + 19, thTextPaint);
            canvas.DrawText("RECEIVED", 740, gridTop + 19, thTextPaint);
            // OUTSTANDING is right-aligned at 945, the same edge the balance column uses.
            canvas.DrawText("OUTSTANDING", 945, gridTop + 19, new SKPaint { Color = new SKColor(71, 85, 105), TextSize = 11, IsAntialias = true, TextAlign = SKTextAlign.Right, Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold) });
        }

        float rowTopVal = gridTop + 28;
        using var cTextPaint = new SKPaint { Color = new SKColor(30, 41, 59), TextSize = 11, IsAntialias = true };
        using var cNumPaint = new SKPaint { Color = new SKColor(30, 41, 59), TextSize = 11, IsAntialias = true, TextAlign = SKTextAlign.Right };
        using var borderPaint = new SKPaint { Color = new SKColor(226, 232, 240), Style = SKPaintStyle.Stroke, StrokeWidth = 1 };

        // Only the first six summaries in list order are drawn; others are omitted. Six 26-unit
        // rows end at 555, well above the footer at 734.
        foreach (var summary in report.ClientSummaries.Take(6))
        {
            // Each row's rule is drawn at its bottom edge, 26 units down, before the text.
            canvas.DrawLine(40, rowTopVal + 26, 960, rowTopVal + 26, borderPaint);
            canvas.DrawText(summary.ClientName, 55, rowTopVal + 18, cTextPaint);
            // The count is left-aligned at 480, 20 units right of where the INVOICES header
            // starts.
            canvas.DrawText(summary.InvoicesCount.ToString(), 480, rowTopVal + 18, cTextPaint);
            // N2 here follows the current culture's grouping, unlike the cards and tax bars, which
            // format with en-IN.
            canvas.DrawText(summary.TotalBilled.ToString("N2"), 670, rowTopVal + 18, cNumPaint);
            canvas.DrawText(summary.TotalPaid.ToString("N2"), 820, rowTopVal + 18, cNumPaint);
            // Per-client balances use the same rule as the invoice: red when positive, green
            // otherwise.
            canvas.DrawText(summary.BalanceDue.ToString("N2"), 945, rowTopVal + 18, new SKPaint { Color = summary.BalanceDue > 0 ? new SKColor(220, 38, 38) : new SKColor(16, 185, 129), TextSize = 11, IsAntialias = true, TextAlign = SKTextAlign.Right, Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold) });
            rowTopVal += 26;
        }

        using (var footerPaint = new SKPaint { Color = new SKColor(100, 116, 139), TextSize = 10, IsAntialias = true, TextAlign = SKTextAlign.Center })
        {
            // The footer is centred at x = 500 with its baseline at 734, near the bottom of the
            // 750-pixel bitmap.
            canvas.DrawText("GARRORA On-Premise Practice Analytics • Ready to Share via WhatsApp or Encrypted Client Portal", 500, 734, footerPaint);
        }

        // Encoding mirrors the invoice PNG path: snapshot the bitmap, encode, then copy the bytes
        // out before disposal.
        using var image = SKImage.FromBitmap(reportBitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// Draws one metric card: a tinted rounded panel, a 4-unit accent strip along the top, a grey
    /// title, the value in the accent colour and a caption. Title, value and caption sit at 26, 60
    /// and 84 units down inside the 100-unit card.
    /// </summary>
    private static void DrawReportCard(SKCanvas canvas, string title, string val, string sub, float x, float y, float w, float h, SKColor accent)
    {
        using var bgPaint = new SKPaint { Color = new SKColor(248, 250, 252), Style = SKPaintStyle.Fill };
        using var borderPaint = new SKPaint { Color = new SKColor(226, 232, 240), Style = SKPaintStyle.Stroke, StrokeWidth = 1 };
        canvas.DrawRoundRect(x, y, w, h, 8, 8, bgPaint);
        canvas.DrawRoundRect(x, y, w, h, 8, 8, borderPaint);

        using var stripePaint = new SKPaint { Color = accent, Style = SKPaintStyle.Fill };
        // The strip shares the card's top-left corner and width, so the accent colour marks the
        // top edge of each card.
        canvas.DrawRoundRect(x, y, w, 4, 2, 2, stripePaint);

        using var titlePaint = new SKPaint { Color = new SKColor(100, 116, 139), TextSize = 10.5f, IsAntialias = true, Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold) };
        canvas.DrawText(title, x + 12, y + 26, titlePaint);

        using var valPaint = new SKPaint { Color = accent, TextSize = 18, IsAntialias = true, Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold) };
        canvas.DrawText(val, x + 12, y + 60, valPaint);

        using var subPaint = new SKPaint { Color = new SKColor(71, 85, 105), TextSize = 10, IsAntialias = true };
        canvas.DrawText(sub, x + 12, y + 84, subPaint);
    }

    /// <summary>
    /// Draws a 32-unit-tall labelled bar: the label is left-aligned 12 units in, and the value is
    /// right-aligned 12 units from the bar's right end, on a shared baseline at 21.
    /// </summary>
    private static void DrawTaxBar(SKCanvas canvas, string label, string val, float x, float y, float w)
    {
        using var barPaint = new SKPaint { Color = new SKColor(248, 250, 252), Style = SKPaintStyle.Fill };
        using var borderPaint = new SKPaint { Color = new SKColor(226, 232, 240), Style = SKPaintStyle.Stroke, StrokeWidth = 1 };
        // Fill then stroke, as in the other panels, so the outline stays on top.
        canvas.DrawRoundRect(x, y, w, 32, 4, 4, barPaint);
        canvas.DrawRoundRect(x, y, w, 32, 4, 4, borderPaint);

        using var labelPaint = new SKPaint { Color = new SKColor(71, 85, 105), TextSize = 11, IsAntialias = true, Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold) };
        canvas.DrawText(label, x + 12, y + 21, labelPaint);

        using var valPaint = new SKPaint { Color = new SKColor(15, 23, 42), TextSize = 12, IsAntialias = true, TextAlign = SKTextAlign.Right, Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold) };
        canvas.DrawText(val, x + w - 12, y + 21, valPaint);
    }
}
