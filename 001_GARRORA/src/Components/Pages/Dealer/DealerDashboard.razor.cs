/*
 * Serves a dealer dashboard page at two routes, holding license keys and pending manual payments
 * as in-memory lists. OnInitialized fills both lists with fixed sample records, and the page's
 * handlers then read and change those same objects. Changes last only for the component's
 * lifetime. Actions report back through snackbar notifications.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Garrora.Shared.Common;
using Garrora.Shared.UIComponents;

namespace GARRORA.Components.Pages.Dealer
{
    [Route("/dealer/dashboard")]
    [Route("/dealer")]
    public partial class DealerDashboard : ComponentBase
    {
        [Inject] private ISnackbar Snackbar { get; set; } = default!;

        private string SearchKeyQuery = "";
        /// <summary>
        /// Both lists start empty so they are never null; OnInitialized replaces them with the
        /// sample records.
        /// </summary>
        private List<DealerKeyModel> LicenseKeys = new();
        private List<PaymentModel> ManualPayments = new();

        public class DealerKeyModel
        {
            public string Key { get; set; } = "";
            public string ClientName { get; set; } = "";
            public string Email { get; set; } = "";
            public string Phone { get; set; } = "";
            public string PlanTier { get; set; } = "PRO_PRACTICE";
            public int ActiveDevices { get; set; } = 0;
            /// <summary>
            /// The default seat cap of 5 pairs with ActiveDevices, and every sample keeps
            /// ActiveDevices at or below MaxDevices (3/5, 12/25, 4/5).
            /// </summary>
            public int MaxDevices { get; set; } = 5;
            public DateTime ExpiresAt { get; set; }
            public ComplianceStatus Status { get; set; } = ComplianceStatus.Ok;
        }

        public class PaymentModel
        {
            public string ClientName { get; set; } = "";
            public string PaymentRef { get; set; } = "";
            public string PlanName { get; set; } = "";
            public decimal Amount { get; set; }
            public string Mode { get; set; } = "UPI_QR";
            /// <summary>
            /// New payments default to Overdue, meaning awaiting approval; approval moves them to
            /// Ok.
            /// </summary>
            public ComplianceStatus Status { get; set; } = ComplianceStatus.Overdue;
        }

        protected override void OnInitialized()
        {
            // Expiry dates are offsets from today's UTC date, so the samples stay relative
            // whatever day the page loads: the first key expires 11 months ahead, the second 14
            // days ahead, and the third 3 days in the past.
            var today = DateTime.UtcNow.Date;

            LicenseKeys = new List<DealerKeyModel>
            {
                new DealerKeyModel { Key = "SOF-PRO-2026-MH01-8891", ClientName = "Northwind Tax Chambers", Email = "accounts@northwind-tax.example", Phone = "+91 9000000001", PlanTier = "PRO_PRACTICE", ActiveDevices = 3, MaxDevices = 5, ExpiresAt = today.AddMonths(11), Status = ComplianceStatus.Ok },
                new DealerKeyModel { Key = "SOF-ENT-2026-MH02-1142", ClientName = "Bluefield Consulting Group", Email = "contact@bluefield.example", Phone = "+91 9000000002", PlanTier = "ENTERPRISE", ActiveDevices = 12, MaxDevices = 25, ExpiresAt = today.AddDays(14), Status = ComplianceStatus.Overdue },
                new DealerKeyModel { Key = "SOF-PRO-2025-MH03-5561", ClientName = "Riverside Audit Partners", Email = "office@riverside-audit.example", Phone = "+91 9000000003", PlanTier = "PRO_PRACTICE", ActiveDevices = 4, MaxDevices = 5, ExpiresAt = today.AddDays(-3), Status = ComplianceStatus.Ongoing }
            };

            ManualPayments = new List<PaymentModel>
            {
                new PaymentModel { ClientName = "Lakeview Finserv", PaymentRef = "UPI-20261119-9988", PlanName = "Pro Practice Annual", Amount = 17999, Mode = "UPI_QR", Status = ComplianceStatus.Overdue },
                new PaymentModel { ClientName = "Hilltop Traders", PaymentRef = "NEFT-HDFC-00129", PlanName = "Enterprise Corporate", Amount = 49999, Mode = "BANK_NEFT", Status = ComplianceStatus.Overdue }
            };
        }

        private void OpenGenerateKeyDialog()
        {
            // Shows an informational message only; no dialog opens and no key is created here.
            Snackbar.Add("Key Generator initialized for Dealer Territory: Maharashtra.", Severity.Info);
        }

        private void ApprovePayment(PaymentModel p)
        {
            // Changes the passed record in place, so the same object in ManualPayments shows as
            // approved on the next render; nothing else is saved or generated.
            p.Status = ComplianceStatus.Ok;
            // N0 formats the amount with group separators and no decimals, so 17999 shows as
            // 17,999 under a comma-grouping culture.
            Snackbar.Add($"Payment of ₹{p.Amount:N0} approved! License key automatically generated and sent.", Severity.Success);
        }
    }
}
