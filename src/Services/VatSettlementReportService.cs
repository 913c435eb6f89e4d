/*
 * Produces the VAT settlement PDF from sales and purchase register summaries by delegating the
 * whole layout and file writing to MigraDocReportWriter.
 */
using PrinoNex.Models;

namespace PrinoNex.Services
{
    public sealed class VatSettlementReportService
    {
        public string GeneratePdf(
            SalesRegisterSummary sales,
            PurchaseRegisterSummary purchases,
            AppSettings settings,
            string targetPath)
        {
            // The result of WriteVatSettlement is returned unchanged; no validation or formatting
            // happens here.
            return MigraDocReportWriter.WriteVatSettlement(sales, purchases, settings, targetPath);
        }
    }
}
