/*
 * Shows stock or cost lines in a dialog, lets the user confirm or type them, and saves them
 * through the warehouse repository or the database. The three constructors stack: the KSeF one
 * fills the supplier fields read-only and auto-matches SKUs; the manual-purchase one chains to it
 * with a fresh source and no lines and then unlocks the header; the cost-entry one chains to the
 * manual one and relabels it. All grids and editors share `_lines`, and the manual editor adds to
 * it or changes it in place. Import_Click checks the header and lines, writes the final header
 * into `_source`, and picks the save path from `_manualPurchase`, `_costEntryMode` and
 * `_warehouseAvailableForCost`.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Fakturki.Models;
using Fakturki.Services;

namespace PrinoNex
{
    /// <summary>
    /// Confirmation of stock lines parsed from a KSeF document. Every editable field is
    /// explicit, and accepting the dialog is the only action that persists receipt lines.
    /// </summary>
    public partial class WarehouseImportWindow : Window
    {
        private readonly WarehouseRepository _repository;
        private readonly WarehouseReceiptSource _source;
        private readonly ObservableCollection<WarehouseImportLine> _lines;

        public IReadOnlyList<WarehouseProductSummary> WarehouseProducts { get; }

        public bool Imported { get; private set; }

        public WarehouseImportWindow(WarehouseRepository repository, WarehouseReceiptSource source,
            IEnumerable<WarehouseImportLine> lines)
        {
            InitializeComponent();
            _repository = repository;
            _source = source;
            _lines = new ObservableCollection<WarehouseImportLine>(lines);
            WarehouseProducts = _repository.GetProducts();
            // Binding against the window itself lets XAML reach WarehouseProducts and the other
            // public members.
            DataContext = this;

            // Automatic matches only for identical SKUs; names are never guessed.
            foreach (var line in _lines.Where(x => !x.WarehouseProductId.HasValue && !string.IsNullOrWhiteSpace(x.Sku)))
            {
                // Take(2) is enough to tell one hit from an ambiguous one. If two products share
                // SKU "AB-1" (case ignored), the line stays unmatched instead of taking either.
                var matches = WarehouseProducts.Where(p => string.Equals(p.Sku, line.Sku, StringComparison.OrdinalIgnoreCase))
                    .Take(2).ToList();
                if (matches.Count == 1)
                    line.WarehouseProductId = matches[0].Id;
            }
            // The grid is bound after matching, so auto-matched products show from the first
            // render.
            gridLines.ItemsSource = _lines;

            txtSupplier.Text = source.SupplierName;
            txtSupplierNip.Text = source.SupplierNip;
            txtDocument.Text = source.DocumentNumber;
            dtpDocumentDate.SelectedDate = source.DocumentDate;
            // KSeF source documents are immutable in this dialog: editable buyer-facing text is
            // reserved for manual purchases only.
            txtSupplier.IsReadOnly = true;
            txtSupplierNip.IsReadOnly = true;
            txtDocument.IsReadOnly = true;
            dtpDocumentDate.IsEnabled = false;
        }

        /// <summary>Manual external purchase (zakup spoza KSeF). An empty receipt source is
        /// created; KSeF metadata fields become editable and the lines grid is replaced by
        /// a compact line entry panel.</summary>
        public WarehouseImportWindow(WarehouseRepository repository)
            : this(repository, new WarehouseReceiptSource
            {
                SourceType = "ManualPurchase",
                SourceKey = Guid.NewGuid().ToString("N"),
                DocumentDate = DateTime.Today
            }, Array.Empty<WarehouseImportLine>())
        {
            // The chained constructor has already run and locked the header fields; the settings
            // below replace those KSeF defaults.
            _manualPurchase = true;
            Title = "Zakup spoza KSeF — PZ";
            txtHeading.Text = "Zakup spoza KSeF";
            txtSubtitle.Text = "Wprowadź dane dostawcy i faktury, a następnie dodaj wszystkie zakupione towary. Zapis utworzy dokument PZ.";
            btnImport.Content = "Zapisz PZ";
            // Hide KSeF-only columns in manual mode.
            colSourceName.Visibility = Visibility.Collapsed;
            colOriginalQuantity.Visibility = Visibility.Collapsed;
            colAlreadyImported.Visibility = Visibility.Collapsed;
            colRemainingQuantity.Visibility = Visibility.Collapsed;
            colProductName.Header = "Nazwa produktu (gdy nowy)";
            colQuantity.Header = "Ilość";
            txtSupplier.IsReadOnly = false;
            txtSupplierNip.IsReadOnly = false;
            txtDocument.IsReadOnly = false;
            dtpDocumentDate.IsEnabled = true;
            // The full grid is hidden, but gridManualLines is bound to the same `_lines`
            // collection, so both views show one set of lines.
            gridLines.Visibility = Visibility.Collapsed;
            manualPurchasePanel.Visibility = Visibility.Visible;
            cmbManualProduct.ItemsSource = WarehouseProducts;
            gridManualLines.ItemsSource = _lines;
            chkAddToCosts.Visibility = Visibility.Visible;
            btnAddLine.Visibility = Visibility.Collapsed;
            btnRemoveLine.Visibility = Visibility.Collapsed;
            txtDocument.Focus();
        }

        /// <summary>Cost invoice entry outside KSeF. Lines are saved as cost items; when a
        /// warehouse is available, each line may additionally be marked for a stock receipt
        /// (<see cref="WarehouseImportLine.AddToWarehouse"/>).</summary>
        public WarehouseImportWindow(WarehouseRepository repository, bool costEntryMode, bool warehouseAvailable)
            : this(repository)
        {
            _costEntryMode = costEntryMode;
            _warehouseAvailableForCost = warehouseAvailable;
            // With costEntryMode false the window stays a plain manual purchase, but both flags
            // are still stored and read later by the line editor and Import_Click.
            if (!costEntryMode) return;
            Title = "Faktura kosztowa spoza KSeF";
            txtHeading.Text = "Dodaj fakturę spoza KSeF";
            txtSubtitle.Text = "Wprowadź dane faktury i jej pozycje. Dokument trafi do Kosztów ze statusem „Do klasyfikacji”.";
            btnImport.Content = "Zapisz fakturę";
            chkAddToCosts.Visibility = Visibility.Collapsed;
            colManualWarehouse.Visibility = warehouseAvailable ? Visibility.Visible : Visibility.Collapsed;
            pnlManualLineWarehouse.Visibility = warehouseAvailable ? Visibility.Visible : Visibility.Collapsed;
            txtProductHint.Text = warehouseAvailable
                ? "Przy każdej pozycji zdecyduj, czy jest towarem przeznaczonym do magazynu."
                : "Pozycje zostaną zapisane przy fakturze kosztowej.";
            txtReceiptHint.Text = "Po zapisie sklasyfikuj koszt, aby został prawidłowo uwzględniony w raportach.";
            if (!warehouseAvailable)
            {
                // Without a product list the combo takes only free text, so no line gets a
                // WarehouseProductId in this mode.
                cmbManualProduct.ItemsSource = null;
                cmbManualProduct.ToolTip = "Wpisz nazwę towaru lub usługi.";
                txtManualProductLabel.Text = "Nazwa towaru lub usługi";
                txtManualSku.IsEnabled = false;
            }
        }

        /// <summary>
        /// True for both the manual-purchase and the cost-entry constructor, because the latter
        /// chains through the former. This makes the manual header and line checks in Import_Click
        /// run in cost mode too.
        /// </summary>
        private readonly bool _manualPurchase;
        private bool _costEntryMode;
        private bool _warehouseAvailableForCost;
        /// <summary>When non-null, the small add-line panel edits this existing line instead
        /// of creating a new one (Zmień / Anuluj in the lines grid).</summary>
        private WarehouseImportLine? _editingManualLine;
        // Gross-entry toggle off → prices are net (default); mode switch converts the typed
        // value so a half-entered row keeps its meaning.
        private bool _manualGrossPrice;

        private void ManualProduct_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbManualProduct.SelectedItem is WarehouseProductSummary product)
            {
                txtManualUnit.Text = product.Unit;
                txtManualSku.Text = product.Sku;
                // A price is prefilled only when the product has a positive last net price. In
                // gross mode it is shown with the selected VAT, e.g. net 100 at 23 becomes 123.00.
                if (product.LastPurchasePriceNet > 0)
                {
                    var shown = _manualGrossPrice
                        ? ToGross(product.LastPurchasePriceNet, SelectedManualVat())
                        : product.LastPurchasePriceNet;
                    txtManualNetPrice.Text = shown.ToString("0.00", CultureInfo.CurrentCulture);
                }
            }
        }

        private decimal SelectedManualVat()
        {
            // Returns 0 when no rate is selected or its label does not parse, so the price
            // conversions then treat the amount as VAT-free.
            return cmbManualVat.SelectedItem is ComboBoxItem item
                && decimal.TryParse(item.Content?.ToString(), NumberStyles.Number, CultureInfo.CurrentCulture, out var v)
                ? v : 0;
        }

        private static decimal ToGross(decimal net, decimal vat)
            => Math.Round(net * (1 + vat / 100), 2, MidpointRounding.AwayFromZero);

        private static decimal ToNet(decimal gross, decimal vat)
            => vat == 0 ? gross : Math.Round(gross / (1 + vat / 100), 6, MidpointRounding.AwayFromZero);

        private void ManualPriceMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The handler can fire while the window is still being built, before these named
            // elements are assigned, so it exits until they exist.
            if (txtManualNetPrice == null || txtManualPriceLabel == null) return;
            var tag = (cmbManualPriceMode.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            var gross = string.Equals(tag, "gross", StringComparison.Ordinal);
            // The text is converted only when the mode really changes and the box holds a number.
            // Net 100 switched to gross at 23% shows 123.00. Empty or invalid text is left alone
            // and only the mode flips.
            if (gross != _manualGrossPrice && decimal.TryParse(txtManualNetPrice.Text, NumberStyles.Number,
                CultureInfo.CurrentCulture, out var amount))
            {
                txtManualNetPrice.Text = (gross ? ToGross(amount, SelectedManualVat()) : ToNet(amount, SelectedManualVat()))
                    .ToString("0.00", CultureInfo.CurrentCulture);
            }
            _manualGrossPrice = gross;
            txtManualPriceLabel.Text = gross ? "Cena brutto" : "Cena netto";
        }

        private void ManualAddOrUpdate_Click(object sender, RoutedEventArgs e)
        {
            pnlError.Visibility = Visibility.Collapsed;
            // A product picked from the list wins over whatever is typed in the combo text.
            var productName = (cmbManualProduct.SelectedItem as WarehouseProductSummary)?.Name ?? cmbManualProduct.Text.Trim();
            if (string.IsNullOrWhiteSpace(productName))
            { ShowInlineError("Wybierz produkt lub wpisz nazwę nowego produktu."); return; }
            if (!decimal.TryParse(txtManualQuantity.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var qty) || qty <= 0)
            { ShowInlineError("Podaj prawidłową, dodatnią ilość."); return; }
            if (!decimal.TryParse(txtManualNetPrice.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var priceInput) || priceInput < 0)
            { ShowInlineError($"Podaj prawidłową cenę {(_manualGrossPrice ? "brutto" : "netto")}."); return; }
            if (!decimal.TryParse((cmbManualVat.SelectedItem as ComboBoxItem)?.Content?.ToString(), out var vat))
            { ShowInlineError("Wybierz stawkę VAT."); return; }
            // In gross mode the stored price is the 6-decimal net from ToNet, not the two-decimal
            // figure in the box.
            var net = _manualGrossPrice ? ToNet(priceInput, vat) : priceInput;

            var product = cmbManualProduct.SelectedItem as WarehouseProductSummary;
            // While editing, the existing line object is changed in place; otherwise a new
            // included line gets a unique key.
            var line = _editingManualLine ?? new WarehouseImportLine { Include = true, SourceLineKey = Guid.NewGuid().ToString("N") };
            // A typed name with no selected product clears the product id, so the line stands for
            // a new product.
            line.WarehouseProductId = product?.Id;
            line.ProductName = productName;
            line.SourceName = productName;
            line.Sku = product?.Sku ?? txtManualSku.Text.Trim();
            line.Unit = string.IsNullOrWhiteSpace(txtManualUnit.Text) ? "szt" : txtManualUnit.Text.Trim();
            line.Quantity = qty;
            line.OriginalQuantity = qty;
            line.PurchasePriceNet = net;
            line.VatRate = vat;
            // The warehouse flag is kept only in cost mode with a warehouse; otherwise it is
            // forced to false whatever the checkbox says.
            line.AddToWarehouse = _costEntryMode && _warehouseAvailableForCost
                && (chkManualLineWarehouse.IsChecked ?? false);
            if (_editingManualLine == null) _lines.Add(line);
            else gridManualLines.Items.Refresh();
            ResetManualLineEditor();
            RefreshManualTotals();
        }

        private void ManualEditLine_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not WarehouseImportLine line) return;
            _editingManualLine = line;
            // No match gives null and clears the selection. Text is set afterwards so the line's
            // own name shows even for lines without a product.
            cmbManualProduct.SelectedItem = WarehouseProducts.FirstOrDefault(x => x.Id == line.WarehouseProductId);
            cmbManualProduct.Text = line.ProductName;
            txtManualQuantity.Text = line.Quantity.ToString("0.####", CultureInfo.CurrentCulture);
            txtManualUnit.Text = line.Unit;
            // The stored net price is shown in the current entry mode, converted with the line's
            // own VAT rate.
            txtManualNetPrice.Text = (_manualGrossPrice ? ToGross(line.PurchasePriceNet, line.VatRate) : line.PurchasePriceNet)
                .ToString("0.00", CultureInfo.CurrentCulture);
            txtManualSku.Text = line.Sku;
            cmbManualVat.Text = line.VatRate.ToString("0.##", CultureInfo.CurrentCulture);
            btnManualAdd.Content = "Zapisz zmiany";
            chkManualLineWarehouse.IsChecked = line.AddToWarehouse;
        }

        private void ManualDeleteLine_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is WarehouseImportLine line)
            {
                _lines.Remove(line);
                // If the removed line were still being edited, a later save would change a line no
                // longer in the collection and never add it back.
                if (ReferenceEquals(_editingManualLine, line)) ResetManualLineEditor();
                RefreshManualTotals();
            }
        }

        private void ResetManualLineEditor()
        {
            _editingManualLine = null;
            cmbManualProduct.SelectedItem = null;
            cmbManualProduct.Text = string.Empty;
            txtManualQuantity.Text = "1";
            txtManualUnit.Text = "szt";
            txtManualNetPrice.Clear();
            txtManualSku.Clear();
            cmbManualVat.SelectedIndex = 0;
            chkManualLineWarehouse.IsChecked = false;
            btnManualAdd.Content = "+ Dodaj";
        }

        private void RefreshManualTotals()
        {
            var net = _lines.Sum(x => x.NetValue);
            // VAT is rounded per line before summing. Three lines of 0.10 net at 23% give 0.02
            // each, so 0.06 in total, not the 0.07 that rounding 0.069 would give.
            var vat = _lines.Sum(x => Math.Round(x.NetValue * x.VatRate / 100, 2, MidpointRounding.AwayFromZero));
            txtManualTotalNet.Text = $"{net:N2} zł";
            txtManualTotalVat.Text = $"{vat:N2} zł";
            txtManualTotalGross.Text = $"{net + vat:N2} zł";
        }

        private void ShowInlineError(string message)
        {
            txtError.Text = message;
            pnlError.Visibility = Visibility.Visible;
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            // Commits an unfinished cell edit so the values being checked include what the user
            // last typed.
            gridLines.CommitEdit();
            pnlError.Visibility = Visibility.Collapsed;
            try
            {
                if (_manualPurchase)
                {
                    if (string.IsNullOrWhiteSpace(txtDocument.Text))
                        throw new InvalidOperationException("Podaj numer faktury lub dokumentu zakupu.");
                    if (string.IsNullOrWhiteSpace(txtSupplier.Text))
                        throw new InvalidOperationException("Podaj nazwę dostawcy.");
                    if (_lines.Count == 0)
                        throw new InvalidOperationException("Dodaj co najmniej jedną pozycję faktury.");
                    // Punctuation is stripped from the NIP. An empty NIP is accepted, but any
                    // digits present must number exactly 10.
                    var digits = new string(txtSupplierNip.Text.Where(char.IsDigit).ToArray());
                    if (!string.IsNullOrWhiteSpace(digits) && digits.Length != 10)
                        throw new InvalidOperationException("NIP dostawcy powinien zawierać 10 cyfr.");
                    // The random key from the constructor is replaced by NIP plus document number,
                    // e.g. "1234567890|FV 7", or "|FV 7" without a NIP. Entering the same invoice
                    // again is then caught by HasImported.
                    _source.SourceKey = digits + "|" + txtDocument.Text.Trim();
                    _source.DocumentNumber = txtDocument.Text.Trim();
                    _source.DocumentDate = dtpDocumentDate.SelectedDate ?? DateTime.Today;
                    _source.SupplierName = txtSupplier.Text.Trim();
                    _source.SupplierNip = digits;
                    if (_repository.HasImported("ManualPurchase", _source.SourceKey))
                        throw new InvalidOperationException("Ta faktura została już przyjęta do magazynu. Sprawdź dokumenty PZ, aby uniknąć podwójnego przyjęcia.");
                    var manualLineCounter = 0;
                    foreach (var line in _lines)
                    {
                        // A line linked to a known product takes that product's name, unit and
                        // SKU, overriding what was typed.
                        if (line.WarehouseProductId.HasValue)
                        {
                            var selectedProduct = WarehouseProducts.FirstOrDefault(x => x.Id == line.WarehouseProductId.Value);
                            if (selectedProduct != null)
                            {
                                line.ProductName = selectedProduct.Name;
                                line.SourceName = selectedProduct.Name;
                                line.Unit = selectedProduct.Unit;
                                line.Sku = selectedProduct.Sku;
                            }
                        }
                        // Only included lines are checked. VAT must lie from 0 to 100 and the
                        // price may be zero.
                        if (line.Include && (line.Quantity <= 0 || line.PurchasePriceNet < 0 || line.VatRate < 0 || line.VatRate > 100))
                            throw new InvalidOperationException("Każda zaznaczona pozycja musi mieć dodatnią ilość, nieujemną cenę netto i prawidłową stawkę VAT.");
                        // Lines with no key get M1, M2 and so on in list order. Lines from the
                        // editor already carry a GUID key and keep it.
                        line.SourceLineKey = string.IsNullOrWhiteSpace(line.SourceLineKey)
                            ? $"M{++manualLineCounter}" : line.SourceLineKey;
                        // For manual lines the entered quantity is also the document quantity.
                        line.OriginalQuantity = line.Quantity;
                    }
                }
                // In cost mode the manual checks above have already run, because `_manualPurchase`
                // is true here too.
                if (_costEntryMode)
                {
                    var warehouseLines = _warehouseAvailableForCost
                        ? _lines.Where(x => x.AddToWarehouse).ToList()
                        : new List<WarehouseImportLine>();
                    // If at least one line is marked for the warehouse, the receipt gets those
                    // lines and the full list is passed as the last argument. Otherwise all lines
                    // go to SaveManualPurchaseCost and none to the warehouse.
                    if (warehouseLines.Count > 0)
                        _repository.ImportReceipt(_source, warehouseLines, true, _lines);
                    else
                        new Fakturki.Data.Database().SaveManualPurchaseCost(_source, _lines);
                    Imported = true;
                    DialogResult = true;
                    return;
                }
                // The third argument is true only for a manual purchase with the add-to-costs box
                // ticked, and is false for KSeF confirmation.
                _repository.ImportReceipt(_source, _lines, _manualPurchase && (chkAddToCosts.IsChecked ?? false), null);
                Imported = true;
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // Check failures and errors from the save calls appear in the panel and the dialog
                // stays open, so the user can correct and retry.
                txtError.Text = ex.Message;
                pnlError.Visibility = Visibility.Visible;
            }
        }

        private void AddLine_Click(object sender, RoutedEventArgs e)
        {
            // New KSeF-grid lines start included with quantity 1, unit "szt" and 23% VAT. Manual
            // mode hides this button and uses the line editor instead.
            _lines.Add(new WarehouseImportLine
            {
                Include = true,
                SourceLineKey = Guid.NewGuid().ToString("N"),
                Unit = "szt",
                Quantity = 1,
                OriginalQuantity = 1,
                VatRate = 23
            });
        }

        private void RemoveLine_Click(object sender, RoutedEventArgs e)
        {
            if (gridLines.SelectedItem is WarehouseImportLine line)
                _lines.Remove(line);
        }

        /// <summary>
        /// Closes without saving, so Imported stays false.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
