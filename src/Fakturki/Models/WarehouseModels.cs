/*
 * Data carriers for warehouse products, purchase import lines, receipt sources, stock movements,
 * warehouse documents, stock shortages and per-product profit. Derived values such as averages,
 * line values, remaining quantities, shortfalls and margins are computed in getters from the
 * stored fields on each read. Rounding is not uniform: import lines round half away from zero,
 * while the average price, movement value and margin percent use Math.Round's default rounding to
 * even.
 */
using System;

namespace Fakturki.Models
{
    public sealed class WarehouseProductSummary
    {
        public long Id { get; set; }
        public string Sku { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Unit { get; set; } = "szt";
        public decimal Quantity { get; set; }
        public decimal StockValueNet { get; set; }
        /// <summary>
        /// Stock value divided by quantity, rounded to four places with default rounding to even,
        /// for example 100.00 over 3 gives 33.3333; zero quantity gives 0 instead of dividing by
        /// zero.
        /// </summary>
        public decimal AveragePurchasePriceNet =>
            Quantity == 0 ? 0m : Math.Round(StockValueNet / Quantity, 4);
        public decimal LastPurchasePriceNet { get; set; }
        public DateTime? LastPurchaseDate { get; set; }
        public string LastSupplierName { get; set; } = string.Empty;
        public string LastSupplierNip { get; set; } = string.Empty;

        /// <summary>
        /// The SKU part is left out when Sku is empty or whitespace, and quantity shows up to four
        /// decimals.
        /// </summary>
        public string DisplayLabel => string.IsNullOrWhiteSpace(Sku)
            ? $"{Name} · stan {Quantity:0.####} {Unit}"
            : $"{Sku} · {Name} · stan {Quantity:0.####} {Unit}";
    }

    public sealed class WarehouseImportLine
    {
        public bool Include { get; set; } = true;
        public string SourceName { get; set; } = string.Empty;
        public string SourceLineKey { get; set; } = string.Empty;
        public long? WarehouseProductId { get; set; }
        public bool AddToWarehouse { get; set; }
        public decimal Quantity { get; set; }
        public decimal OriginalQuantity { get; set; }
        public decimal AlreadyImportedQuantity { get; set; }
        /// <summary>
        /// Clamped at zero when more has already been imported than the original quantity.
        /// </summary>
        public decimal RemainingQuantity => Math.Max(0m, OriginalQuantity - AlreadyImportedQuantity);
        public string ProductName { get; set; } = string.Empty;
        public string Sku { get; set; } = string.Empty;
        public string Unit { get; set; } = "szt";
        public decimal PurchasePriceNet { get; set; }
        public decimal VatRate { get; set; }
        /// <summary>
        /// Uses the editable Quantity, not OriginalQuantity: Quantity 2 at 10.555 gives 21.11.
        /// VatValue is taken from this rounded net value, and GrossValue adds the two, so
        /// GrossValue can differ by rounding from Quantity times PurchasePriceGross.
        /// </summary>
        public decimal NetValue => Math.Round(Quantity * PurchasePriceNet, 2, MidpointRounding.AwayFromZero);
        public decimal PurchasePriceGross => Math.Round(PurchasePriceNet * (1m + (VatRate / 100m)), 2, MidpointRounding.AwayFromZero);
        public decimal VatValue => Math.Round(NetValue * VatRate / 100m, 2, MidpointRounding.AwayFromZero);
        public decimal GrossValue => NetValue + VatValue;
    }

    public sealed class WarehouseReceiptSource
    {
        public string SourceType { get; set; } = "KSeF";
        public string SourceKey { get; set; } = string.Empty;
        public DateTime DocumentDate { get; set; }
        public string DocumentNumber { get; set; } = string.Empty;
        public string SupplierName { get; set; } = string.Empty;
        public string SupplierNip { get; set; } = string.Empty;
        public string SupplierAddress { get; set; } = string.Empty;
    }

    public sealed class WarehouseMovementHistoryItem
    {
        public long MovementId { get; set; }
        public DateTime MovementDate { get; set; }
        public string MovementType { get; set; } = string.Empty;
        public string DocumentNumber { get; set; } = string.Empty;
        public string SupplierName { get; set; } = string.Empty;
        public string SupplierNip { get; set; } = string.Empty;
        public string SupplierAddress { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal PurchasePriceNet { get; set; }
        /// <summary>
        /// Uses Math.Round's default rounding to even, so 0.125 becomes 0.12, unlike the
        /// half-away-from-zero rounding on import lines.
        /// </summary>
        public decimal ValueNet => Math.Round(Quantity * PurchasePriceNet, 2);
        public string Description { get; set; } = string.Empty;
        public string KsefNumber { get; set; } = string.Empty;
        public string SourceType { get; set; } = string.Empty;
    }

    public sealed class WarehouseDocumentSummary
    {
        public long Id { get; set; }
        public string Type { get; set; } = string.Empty;
        public string Number { get; set; } = string.Empty;
        public DateTime DocumentDate { get; set; }
        public string SourceType { get; set; } = string.Empty;
        public string SourceNumber { get; set; } = string.Empty;
        public string ContractorName { get; set; } = string.Empty;
        public string ContractorNip { get; set; } = string.Empty;
        public int LineCount { get; set; }
        public decimal Quantity { get; set; }
        public decimal ValueNet { get; set; }
        public string Status { get; set; } = "Aktywny";
        public string CancellationReason { get; set; } = string.Empty;
        /// <summary>
        /// Ordinal, case-sensitive match on SourceType, whereas CanCancel below ignores case when
        /// comparing Status.
        /// </summary>
        public bool IsInvoiceGenerated => string.Equals(SourceType, "FakturaSprzedazy", StringComparison.Ordinal);
        public bool CanCancel => !string.Equals(Status, "Anulowany", StringComparison.OrdinalIgnoreCase);
    }

    public sealed class WarehouseStockShortage
    {
        public string ProductName { get; set; } = string.Empty;
        public string Unit { get; set; } = "szt";
        public decimal Available { get; set; }
        public decimal Required { get; set; }
        /// <summary>
        /// Required 5 and Available 3 give 2 missing; when Available covers Required the result is
        /// 0, never negative.
        /// </summary>
        public decimal Missing => Math.Max(0m, Required - Available);
    }

    public sealed class WarehouseProfitRow
    {
        public long ProductId { get; set; }
        public string Sku { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string Unit { get; set; } = "szt";
        public decimal QuantitySold { get; set; }
        public decimal SalesNet { get; set; }
        public decimal CostOfGoodsNet { get; set; }
        public decimal MarginNet => SalesNet - CostOfGoodsNet;
        /// <summary>
        /// Zero sales gives 0; sales 200 with cost 150 gives a margin of 50 and 25.00 percent,
        /// rounded to even at two places.
        /// </summary>
        public decimal MarginPercent => SalesNet == 0 ? 0 : Math.Round(MarginNet / SalesNet * 100m, 2);
    }
}
