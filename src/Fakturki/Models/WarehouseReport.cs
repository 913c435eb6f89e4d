/*
 * Builds a warehouse report for a date range, deriving sales, cost and margin totals from its
 * profit rows and listing stock alerts labelled by quantity.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fakturki.Models
{
    public sealed class WarehouseStockAlertRow
    {
        public long ProductId { get; set; }
        public string Sku { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string Unit { get; set; } = "szt";

        public decimal Quantity { get; set; }

        public string Status
        {
            get
            {
                // Negative is checked before zero, so any positive quantity falls through to the
                // last label.
                if (Quantity < 0) return "Stan ujemny";
                if (Quantity == 0) return "Brak towaru";

                return "Niski stan";
            }
        }
    }

    public sealed class WarehouseReport
    {
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }

        /// <summary>
        /// Recomputed from ProfitRows on every read; an empty list gives 0.
        /// </summary>
        public decimal SalesNet => ProfitRows.Sum(x => x.SalesNet);
        public decimal CostOfGoodsNet => ProfitRows.Sum(x => x.CostOfGoodsNet);

        public decimal MarginNet => SalesNet - CostOfGoodsNet;

        /// <summary>
        /// Zero sales yields 0 instead of dividing by zero; sales 200 and cost 150 give margin 50,
        /// so 25.00 percent.
        /// </summary>
        public decimal MarginPercent =>
            SalesNet == 0
                ? 0
                : Math.Round((MarginNet / SalesNet) * 100m, 2);

        public List<WarehouseProfitRow> ProfitRows { get; set; } = [];

        public List<WarehouseStockAlertRow> StockAlerts { get; set; } = [];
    }
}
