/*
 * Holds the settings for an invoice's look: colours as hex strings, font and layout switches,
 * organisation text, and closing terms. A new instance starts from the property initializers.
 * GetPredefinedThemes offers five presets, each keyed by a ThemeCode, that override only the code,
 * name, six colours and footer note, so every other setting keeps its initializer value. Callers
 * receive plain mutable objects and can change any property afterwards.
 */
using System.Collections.Generic;

namespace GARRORA.DTOs
{
    public class InvoiceThemeModel
    {
        /// <summary>
        /// Builds a new list and new objects on every call, so edits to a returned theme do not
        /// carry into later calls.
        /// </summary>
        public static List<InvoiceThemeModel> GetPredefinedThemes()
        {
            return new List<InvoiceThemeModel>
            {
                new InvoiceThemeModel { ThemeCode = "CORPORATE_NAVY", ThemeName = "Corporate Navy (Default)", PrimaryColorHex = "#1E3A8A", SecondaryColorHex = "#2563EB", AccentColorHex = "#0284C7", HeaderTextColorHex = "#FFFFFF", BodyTextColorHex = "#1E293B", TableBorderColorHex = "#E2E8F0", FooterNote = "Standard CA practice invoice compliant with statutory GST guidelines." },
                new InvoiceThemeModel { ThemeCode = "PROFESSIONAL_SLATE", ThemeName = "Professional Slate & Dark", PrimaryColorHex = "#0F172A", SecondaryColorHex = "#334155", AccentColorHex = "#38BDF8", HeaderTextColorHex = "#FFFFFF", BodyTextColorHex = "#0F172A", TableBorderColorHex = "#CBD5E1", FooterNote = "Executive regulatory advisory and audit service billing." },
                new InvoiceThemeModel { ThemeCode = "MODERN_EMERALD", ThemeName = "Modern Emerald & Mint", PrimaryColorHex = "#064E3B", SecondaryColorHex = "#059669", AccentColorHex = "#10B981", HeaderTextColorHex = "#FFFFFF", BodyTextColorHex = "#064E3B", TableBorderColorHex = "#D1FAE5", FooterNote = "Statutory compliance and financial accounting advisory." },
                new InvoiceThemeModel { ThemeCode = "WARM_AMBER", ThemeName = "Executive Bronze & Amber", PrimaryColorHex = "#78350F", SecondaryColorHex = "#D97706", AccentColorHex = "#F59E0B", HeaderTextColorHex = "#FFFFFF", BodyTextColorHex = "#451A03", TableBorderColorHex = "#FEF3C7", FooterNote = "Certified management retainer & tax computation statement." },
                new InvoiceThemeModel { ThemeCode = "MINIMAL_MONOCHROME", ThemeName = "Minimal Clean Monochrome", PrimaryColorHex = "#18181B", SecondaryColorHex = "#52525B", AccentColorHex = "#71717A", HeaderTextColorHex = "#FFFFFF", BodyTextColorHex = "#09090B", TableBorderColorHex = "#E4E4E7", FooterNote = "Clean, border-focused official tax invoice." }
            };
        }
        /// <summary>
        /// A default-constructed model reports ThemeCode CORPORATE_NAVY and ThemeName "Corporate
        /// Navy". The preset with the same code is named "Corporate Navy (Default)" and uses
        /// different secondary and accent colours.
        /// </summary>
        public string ThemeCode { get; set; } = "CORPORATE_NAVY";
        public string ThemeName { get; set; } = "Corporate Navy";

        // Color Attributes
        public string PrimaryColorHex { get; set; } = "#1E3A8A";
        public string SecondaryColorHex { get; set; } = "#3B82F6";
        public string AccentColorHex { get; set; } = "#10B981";
        public string BackgroundColorHex { get; set; } = "#FFFFFF";
        public string HeaderTextColorHex { get; set; } = "#FFFFFF";
        public string BodyTextColorHex { get; set; } = "#1E293B";
        public string TableBorderColorHex { get; set; } = "#E2E8F0";

        // Typography & Formatting
        public string FontFamily { get; set; } = "Arial";
        public bool ShowLogo { get; set; } = true;
        public bool ShowQrCode { get; set; } = true;
        public string CustomOrgName { get; set; } = "";
        public string CustomTagline { get; set; } = "";
        public string LogoUrl { get; set; } = "";
        /// <summary>
        /// Takes any string; nothing here limits it to known alignment values.
        /// </summary>
        public string HeaderAlignment { get; set; } = "LEFT";

        // Terms and Controls
        public string TermsAndConditions { get; set; } = "Payment due within statutory terms. Bank transfer / UPI reference required.";
        /// <summary>
        /// Empty by default and set by none of the presets, so it stays empty unless a caller
        /// assigns it.
        /// </summary>
        public string BankDetails { get; set; } = "";
        public string FooterNote { get; set; } = "Thank you for your business. Computer-generated professional invoice.";
    }
}
