/*
 * Builds an invoice correction in a dialog. The "before" values come from a baseline invoice; the
 * user edits "after" quantities and prices in a grid or, when the second correction type is
 * chosen, the buyer's name and address. On save, a chain of checks runs; when all of them pass, a
 * new Faktura is stored in Correction and DialogResult is set to true. The editing constructor
 * first runs the normal setup through the other constructors and then overwrites the fields and
 * lines with the saved correction. Adding or removing a line, changing the type, and finishing a
 * cell edit all lead to RefreshSummary, which sums per-line net values through LineNetValue. A
 * failed check shows an overlay that remembers which control gets focus when it is closed.
 */
using Fakturki.Models;
using System;
using Fakturki.Services;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace PrinoNex
{
    public partial class CorrectionWindow : Window
    {
        /// <summary>
        /// Baseline invoice. It supplies the "before" values, and Save_Click copies seller, dates,
        /// payment, buyer and packaging values from it into the result.
        /// </summary>
        private readonly Faktura _original;
        /// <summary>
        /// The document the correction points at. Its Id, number, issue date and KSeF number go
        /// into the result, and its issue date is the lower bound for the correction's date.
        /// </summary>
        private readonly Faktura _correctedDocument;
        public Faktura Correction { get; private set; }

        /// <summary>
        /// Stays null for a new correction and is set only by the editing constructor. Save_Click
        /// uses it as the result's Id, or 0 when it is null.
        /// </summary>
        private long? _editingCorrectionId;
        /// <summary>
        /// This is the grid's ItemsSource. CorrectionLine raises no change notifications, so
        /// changing a property of an existing line needs gridLines.Items.Refresh for the grid to
        /// show it.
        /// </summary>
        private readonly ObservableCollection<CorrectionLine> _lines = new();

        /// <summary>
        /// Set by ShowValidationOverlay and focused, then cleared, when the overlay is closed.
        /// </summary>
        private Control _validationFocusControl;

        public CorrectionWindow(Faktura original, string suggestedNumber)
            : this(original, original, suggestedNumber) { }

        /// <summary>
        /// Both the "before" and "after" buyer fields start from the baseline, and so do both
        /// packaging fields. Each baseline item becomes a line whose after values equal its before
        /// values, so Save_Click treats an untouched line as unchanged.
        /// </summary>
        public CorrectionWindow(Faktura baseline, Faktura correctedDocument, string suggestedNumber)
        {
            InitializeComponent();
            _original = baseline;
            _correctedDocument = correctedDocument;
            // The invoice number shown is the corrected document's, while buyer data, packaging
            // and lines come from the baseline.
            txtOriginalInvoice.Text = correctedDocument.Numer ?? "";
            txtCorrectionNumber.Text = suggestedNumber;
            dpIssueDate.SelectedDate = DateTime.Today;
            txtBuyerNameBefore.Text = baseline.Nabywca?.Nazwa ?? "";
            txtBuyerNipBefore.Text = baseline.Nabywca?.NIP ?? "";
            txtBuyerAddressBefore.Text = baseline.Nabywca?.Adres ?? "";
            txtBuyerNameAfter.Text = baseline.Nabywca?.Nazwa ?? "";
            txtBuyerNipAfter.Text = baseline.Nabywca?.NIP ?? "";
            txtBuyerAddressAfter.Text = baseline.Nabywca?.Adres ?? "";
            txtPackagesIssuedBefore.Text =
                baseline.WartoscOpakowanWydanych.ToString("0.00", CultureInfo.CurrentCulture);
            txtPackagesIssuedAfter.Text = txtPackagesIssuedBefore.Text;
            txtPackagesReturnedBefore.Text =
                baseline.WartoscOpakowanZwroconych.ToString("0.00", CultureInfo.CurrentCulture);
            txtPackagesReturnedAfter.Text = txtPackagesReturnedBefore.Text;
            foreach (var item in baseline.Pozycje)
                _lines.Add(new CorrectionLine
                {
                    Name = item.Nazwa ?? "",
                    QuantityBefore = item.Ilosc,
                    PriceBefore = item.CenaZrodlowa,
                    QuantityAfter = item.Ilosc,
                    PriceAfter = item.CenaZrodlowa,
                    PriceMode = item.TrybCeny,
                    VatRate = item.StawkaVat,
                    Unit = item.JednostkaMiary ?? "szt",
                    WarehouseProductId = item.WarehouseProductId
                });

            // Nagłówki kolumn cen na siatce pozycji dopasowywane do trybu cen
            // faktury korygowanej (netto/brutto).
            bool gross = baseline.Pozycje.FirstOrDefault()?.CzyCenaBrutto == true;
            // Columns 2 and 4 are treated as the before and after price columns. The headers
            // follow only the first item's price mode, so with no items they read net.
            gridLines.Columns[2].Header = gross ? "Cena brutto przed" : "Cena netto przed";
            gridLines.Columns[4].Header = gross ? "Cena brutto po" : "Cena netto po";

            // Bound only after the lines are filled.
            gridLines.ItemsSource = _lines;
            RefreshSummary();
        }

        /// <summary>
        /// Chains to the single-invoice constructor with the correction's number, so the whole
        /// baseline setup runs first and the fields below then replace its values.
        /// </summary>
        public CorrectionWindow(Faktura correction, Faktura original)
            : this(original, correction.Numer ?? string.Empty)
        {
            _editingCorrectionId = correction.Id;
            Title = "Edycja korekty faktury";
            txtCorrectionNumber.Text = correction.Numer ?? string.Empty;
            txtReason.Text = correction.PowodKorekty ?? string.Empty;
            dpIssueDate.SelectedDate = correction.DataWystawienia;
            // Index 1 is the buyer-data correction. Changing the index raises SelectionChanged,
            // which switches the visible panels.
            cmbCorrectionType.SelectedIndex =
                correction.CzyKorektaDanychNabywcy == true ? 1 : 0;
            txtBuyerNameAfter.Text = correction.Nabywca?.Nazwa ?? string.Empty;
            txtBuyerNipAfter.Text = correction.Nabywca?.NIP ?? string.Empty;
            txtBuyerAddressAfter.Text = correction.Nabywca?.Adres ?? string.Empty;
            txtPackagesIssuedAfter.Text =
                correction.WartoscOpakowanWydanych.ToString("0.00", CultureInfo.CurrentCulture);
            txtPackagesReturnedAfter.Text =
                correction.WartoscOpakowanZwroconych.ToString("0.00", CultureInfo.CurrentCulture);
            // The baseline lines are discarded so the grid shows the saved before/after values
            // instead of the original invoice's items.
            _lines.Clear();
            foreach (var item in correction.Pozycje)
                _lines.Add(new CorrectionLine
                {
                    Name = item.Nazwa ?? string.Empty,
                    QuantityBefore = item.IloscPrzedKorekta,
                    PriceBefore = item.CzyCenaBrutto ? item.CenaBruttoPrzedKorekta : item.CenaNettoPrzedKorekta,
                    QuantityAfter = item.IloscPoKorekcie,
                    PriceAfter = item.CzyCenaBrutto ? item.CenaBruttoPoKorekcie : item.CenaNettoPoKorekcie,
                    PriceMode = item.TrybCeny,
                    VatRate = item.StawkaVat,
                    Unit = item.JednostkaMiary ?? "szt",
                    WarehouseProductId = item.WarehouseProductId
                });
            RefreshSummary();
        }

        private void AddLine_Click(object sender, RoutedEventArgs e)
        {
            // A new line has zero before values, so RemoveLine_Click drops it outright and
            // GridLines_BeginningEdit still allows its VAT rate to be edited. Its price mode
            // follows the first original item.
            _lines.Add(new CorrectionLine { Name = "Nowa pozycja", VatRate = 23, PriceMode = _original.Pozycje.FirstOrDefault()?.CzyCenaBrutto == true ? "Brutto" : "Netto" });
            gridLines.SelectedItem = _lines.Last();
        }

        private void CorrectionType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while the XAML is still loading, before these named
            // elements are assigned.
            if (gridLines == null || BuyerDataPanel == null || ItemsHeaderPanel == null || PackagesPanel == null)
                return;

            bool buyerCorrection = cmbCorrectionType.SelectedIndex == 1;
            // Item grid and buyer panel swap: index 1 shows only the buyer fields.
            gridLines.Visibility = buyerCorrection ? Visibility.Collapsed : Visibility.Visible;
            ItemsHeaderPanel.Visibility = buyerCorrection ? Visibility.Collapsed : Visibility.Visible;
            BuyerDataPanel.Visibility = buyerCorrection ? Visibility.Visible : Visibility.Collapsed;
            // Korekta danych nabywcy nie dotyczy opakowań — blok pozostaje
            // ukryty (pola nie są mapowane, a WF przechowuje wartości oryginału).
            PackagesPanel.Visibility = Visibility.Collapsed;
            RefreshSummary();
        }

        private void RemoveLine_Click(object sender, RoutedEventArgs e)
        {
            if (gridLines.SelectedItem is CorrectionLine line)
            {
                // A line that existed before the correction is kept and set to quantity 0 at the
                // old price, so the correction records its removal. For example, 5 × 10,00 net
                // becomes 0 × 10,00, a difference of −50,00. Only lines whose before quantity and
                // price are both zero are deleted.
                if (line.QuantityBefore != 0m || line.PriceBefore != 0m)
                {
                    line.QuantityAfter = 0;
                    line.PriceAfter = line.PriceBefore;
                    gridLines.Items.Refresh();
                }
                else
                    _lines.Remove(line);
            }
            RefreshSummary();
        }

        private void GridLines_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // Stawka VAT pozycji jest jedna dla stanu przed i po korekcie, dlatego stawkę istniejącej
            // pozycji zmienia się jej wyzerowaniem i dodaniem nowej pozycji z właściwą stawką.
            e.Cancel = (e.Column as DataGridBoundColumn)?.Binding is Binding { Path.Path: nameof(CorrectionLine.VatRate) }
                && e.Row.Item is CorrectionLine line && (line.QuantityBefore != 0m || line.PriceBefore != 0m);
        }

        /// <summary>
        /// Parses the editor text itself with TryParseDecimal and writes it into QuantityAfter,
        /// PriceAfter or VatRate. Other columns, and text that fails to parse, are left to the
        /// grid's own binding.
        /// </summary>
        private void GridLines_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.Row.Item is not CorrectionLine line || e.EditingElement is not TextBox box)
                return;

            string propertyName = (e.Column as DataGridBoundColumn)?.Binding is Binding binding
                ? binding.Path?.Path
                : null;

            if (TryParseDecimal(box.Text, out decimal value))
            {
                switch (propertyName)
                {
                    case nameof(CorrectionLine.QuantityAfter):
                        line.QuantityAfter = value;
                        break;
                    case nameof(CorrectionLine.PriceAfter):
                        line.PriceAfter = value;
                        break;
                    case nameof(CorrectionLine.VatRate):
                        line.VatRate = value;
                        break;
                }
            }

            // DataGrid finishes committing the edited cell after this event.
            // Refresh summary once that dispatcher operation has completed, otherwise
            // the footer can still contain the old total until another event happens.
            Dispatcher.BeginInvoke(new Action(RefreshSummary),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Worked examples: "1 234,56" loses its space and, with only a comma present, becomes
        /// "1234.56". In "1.234,56" the last comma comes after the last dot, so dots are removed
        /// and the comma becomes the point. "1,234.56" drops its commas. A lone dot is always read
        /// as the decimal point, so "1.234" is 1.234. Several separators of one kind, as in
        /// "1,234,5", fail to parse. Blank text returns false with value 0, and a leading minus is
        /// accepted.
        /// </summary>
        private static bool TryParseDecimal(string text, out decimal value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;

            // Accept Polish + invariant, spaces as thousands separator and either
            // decimal separator, even when both dot and comma are present.
            string normalized = text.Trim()
                .Replace(" ", string.Empty)
                .Replace("\u00A0", string.Empty);

            int lastComma = normalized.LastIndexOf(',');
            int lastDot = normalized.LastIndexOf('.');
            // When both separators appear, whichever comes last is the decimal separator and every
            // occurrence of the other is removed.
            if (lastComma >= 0 && lastDot >= 0)
            {
                char decimals = lastComma > lastDot ? ',' : '.';
                char thousands = decimals == ',' ? '.' : ',';
                normalized = normalized.Replace(thousands.ToString(), string.Empty)
                                       .Replace(decimals, '.');
            }
            else if (lastComma >= 0)
            {
                normalized = normalized.Replace(',', '.');
            }

            return decimal.TryParse(
                normalized,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>
        /// Only the shape is checked: after hyphens, spaces and non-breaking spaces are removed,
        /// exactly ten digit characters must remain, for example "123-456-78-90".
        /// </summary>
        private static bool IsValidNip(string value)
        {
            var normalized = (value ?? string.Empty)
                .Replace("-", string.Empty)
                .Replace(" ", string.Empty)
                .Replace("\u00A0", string.Empty);

            return normalized.Length == 10 && normalized.All(char.IsDigit);
        }

        private void ShowValidationOverlay(string message, Control focusControl = null)
        {
            txtValidationMessage.Text = message;
            _validationFocusControl = focusControl;
            ValidationOverlay.Visibility = Visibility.Visible;
        }

        private void ValidationOverlayClose_Click(object sender, RoutedEventArgs e)
        {
            ValidationOverlay.Visibility = Visibility.Collapsed;
            _validationFocusControl?.Focus();
            _validationFocusControl = null;
        }

        /// <summary>
        /// Checks run in a fixed order. The first one that fails shows the overlay and returns,
        /// leaving Correction and DialogResult untouched.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The first call commits the cell being edited and the second commits its row, so a
            // value still being typed reaches the line before the checks read it.
            gridLines.CommitEdit();
            gridLines.CommitEdit();

            var missing = new System.Collections.Generic.List<string>();
            if (string.IsNullOrWhiteSpace(txtCorrectionNumber.Text))
                missing.Add("numer korekty");
            if (string.IsNullOrWhiteSpace(txtReason.Text))
                missing.Add("powód korekty");

            if (missing.Count > 0)
            {
                // When both fields are empty, the message names both and focus goes to the number
                // field.
                ShowValidationOverlay($"Uzupełnij: {string.Join(" oraz ", missing)}.",
                    string.IsNullOrWhiteSpace(txtCorrectionNumber.Text) ? txtCorrectionNumber : txtReason);
                return;
            }

            // With no date picked, today is used. The comparison ignores the time part.
            var issueDate = dpIssueDate.SelectedDate ?? DateTime.Today;
            if (issueDate.Date < _correctedDocument.DataWystawienia.Date)
            {
                ShowValidationOverlay(
                    "Data wystawienia korekty nie może być wcześniejsza od daty faktury korygowanej.",
                    dpIssueDate);
                return;
            }

            var buyerCorrection = cmbCorrectionType.SelectedIndex == 1;
            // An item correction needs at least one line, and every line must have a non-blank
            // name.
            if (!buyerCorrection && (_lines.Count == 0 ||
                _lines.Any(x => string.IsNullOrWhiteSpace(x.Name))))
            {
                ShowValidationOverlay("Korekta musi zawierać co najmniej jedną pozycję z nazwą.",
                    gridLines);
                return;
            }

            if (buyerCorrection && (string.IsNullOrWhiteSpace(txtBuyerNameAfter.Text)
                || string.IsNullOrWhiteSpace(txtBuyerNipAfter.Text)
                || string.IsNullOrWhiteSpace(txtBuyerAddressAfter.Text)))
            {
                ShowValidationOverlay("Podaj pełne dane nabywcy po korekcie.",
                    txtBuyerNameAfter);
                return;
            }

            if (buyerCorrection && !IsValidNip(txtBuyerNipAfter.Text))
            {
                ShowValidationOverlay(
                    "NIP nabywcy po korekcie musi zawierać dokładnie 10 cyfr. Możesz użyć spacji lub myślników.",
                    txtBuyerNipAfter);
                return;
            }

            // NIPs are compared by their digits only, so "123-456-78-90" matches "1234567890", but
            // any change of digits is rejected.
            if (buyerCorrection && !string.Equals(
                    NormalizeNip(txtBuyerNipBefore.Text),
                    NormalizeNip(txtBuyerNipAfter.Text),
                    StringComparison.Ordinal))
            {
                ShowValidationOverlay(
                    "Nie można zmienić NIP nabywcy fakturą korygującą. Wyzeruj błędną fakturę i wystaw nową z prawidłowym NIP.",
                    txtBuyerNipAfter);
                return;
            }

            // Only quantity and price count as changes. The VAT rate is not compared, and an added
            // line left at zero is not a change.
            bool itemsChanged = _lines.Any(x =>
                x.QuantityBefore != x.QuantityAfter || x.PriceBefore != x.PriceAfter);

            // Name and address are compared after trimming. The NIP can't differ at this point
            // because the check above returns first.
            bool buyerChanged = !string.Equals(txtBuyerNameBefore.Text.Trim(),
                    txtBuyerNameAfter.Text.Trim(), StringComparison.Ordinal)
                || !string.Equals(txtBuyerAddressBefore.Text.Trim(),
                    txtBuyerAddressAfter.Text.Trim(), StringComparison.Ordinal);

            if ((!buyerCorrection && !itemsChanged) || (buyerCorrection && !buyerChanged))
            {
                ShowValidationOverlay(
                    "Nie wykryto żadnej zmiany. Korekta musi wskazywać konkretną wartość przed i po korekcie.",
                    buyerCorrection ? txtBuyerNameAfter : gridLines);
                return;
            }

            // For a buyer correction, Nabywca is a new Kontrahent holding only the three edited
            // fields; otherwise the baseline buyer is reused. The "before" buyer fields are stored
            // untrimmed. Packaging values come from the baseline for both before and after, and
            // the packaging "after" text boxes are not read.
            Correction = new Faktura
            {
                Id = _editingCorrectionId ?? 0,
                Numer = txtCorrectionNumber.Text.Trim(),
                DataWystawienia = issueDate,
                MiejsceWystawienia = _original.MiejsceWystawienia,
                DataSprzedazy = _original.DataSprzedazy,
                TerminPlatnosci = _original.TerminPlatnosci,
                RodzajPlatnosci = _original.RodzajPlatnosci,
                Sprzedawca = _original.Sprzedawca,
                Nabywca = buyerCorrection
                    ? new Kontrahent
                    {
                        Nazwa = txtBuyerNameAfter.Text.Trim(),
                        NIP = txtBuyerNipAfter.Text.Trim(),
                        Adres = txtBuyerAddressAfter.Text.Trim()
                    }
                    : _original.Nabywca,
                CzyKorekta = true,
                FakturaKorygowanaId = _correctedDocument.Id,
                NumerFakturyKorygowanej = _correctedDocument.Numer,
                DataWystawieniaFakturyKorygowanej = _correctedDocument.DataWystawienia,
                NumerKsefFakturyKorygowanej = _correctedDocument.NumerKSeF,
                PowodKorekty = txtReason.Text.Trim(),
                Uwagi = _correctedDocument.Uwagi ?? _original.Uwagi,
                CzyKorektaDanychNabywcy = buyerCorrection,
                NabywcaNazwaPrzedKorekta = buyerCorrection ? txtBuyerNameBefore.Text : null,
                NabywcaNipPrzedKorekta = buyerCorrection ? txtBuyerNipBefore.Text : null,
                NabywcaAdresPrzedKorekta = buyerCorrection ? txtBuyerAddressBefore.Text : null,

                WartoscOpakowanWydanychPrzedKorekta = _original.WartoscOpakowanWydanych,
                WartoscOpakowanZwroconychPrzedKorekta = _original.WartoscOpakowanZwroconych,
                WartoscOpakowanWydanych = _original.WartoscOpakowanWydanych,
                WartoscOpakowanZwroconych = _original.WartoscOpakowanZwroconych,

                Pozycje = _lines.Select((line, index) =>
                {
                    // Lp is 1-based. Each price goes only into the net or the gross field matching
                    // PriceMode and the other is 0, so a mode other than "Netto" or "Brutto"
                    // stores zero in both. Ilosc and CenaNetto/CenaBrutto repeat the after values.
                    return new PozycjaFaktury
                    {
                        Lp = index + 1,
                        Nazwa = line.Name.Trim(),
                        Ilosc = line.QuantityAfter,
                        TrybCeny = line.PriceMode,
                        CenaNetto = line.PriceMode == "Netto" ? line.PriceAfter : 0,
                        CenaBrutto = line.PriceMode == "Brutto" ? line.PriceAfter : 0,
                        StawkaVat = line.VatRate,
                        JednostkaMiary = line.Unit,
                        WarehouseProductId = line.WarehouseProductId,
                        IloscPrzedKorekta = line.QuantityBefore,
                        CenaNettoPrzedKorekta = line.PriceMode == "Netto" ? line.PriceBefore : 0,
                        CenaBruttoPrzedKorekta = line.PriceMode == "Brutto" ? line.PriceBefore : 0,
                        IloscPoKorekcie = line.QuantityAfter,
                        CenaNettoPoKorekcie = line.PriceMode == "Netto" ? line.PriceAfter : 0,
                        CenaBruttoPoKorekcie = line.PriceMode == "Brutto" ? line.PriceAfter : 0
                    };
                }).ToList()
            };

            // Setting DialogResult closes the dialog when it was opened with ShowDialog, and the
            // caller then reads Correction.
            DialogResult = true;
        }

        /// <summary>
        /// Keeps only digit characters; null gives an empty string.
        /// </summary>
        private static string NormalizeNip(string value)
            => new(value?.Where(char.IsDigit).ToArray());

        private void RefreshSummary()
        {
            // The null-conditional lets this run even if the combo box is not yet assigned. A
            // buyer-data correction shows a fixed text and no difference.
            if (cmbCorrectionType?.SelectedIndex == 1)
            {
                txtSummary.Text = "Korekta danych nabywcy - bez zmiany wartości faktury";
                return;
            }

            decimal before = _lines.Sum(x => LineNetValue(x, true));
            decimal after = _lines.Sum(x => LineNetValue(x, false));
            // The difference is after minus before, so a lower quantity or price after the
            // correction gives a negative figure, formatted in the current culture.
            txtSummary.Text = $"Różnica netto: {after - before:N2} PLN";
        }
        /// <summary>
        /// Any mode other than "Brutto" is net: quantity × price rounded to 2 places, half away
        /// from zero. For gross, the rounded gross total has its VAT, gross × rate / (100 + rate),
        /// removed. For example, 2 × 12,30 at 23% gives gross 24,60 and VAT 4,60, so net is 20,00.
        /// A 0% rate skips the VAT step.
        /// </summary>
        internal static decimal LineNetValue(CorrectionLine line, bool before)
        {
            decimal quantity = before ? line.QuantityBefore : line.QuantityAfter;
            decimal price = before ? line.PriceBefore : line.PriceAfter;
            if (line.PriceMode != "Brutto")
            {
                return Math.Round(quantity * price, 2, MidpointRounding.AwayFromZero);
            }

            decimal gross = Math.Round(quantity * price, 2, MidpointRounding.AwayFromZero);
            decimal vat = line.VatRate == 0m
                ? 0m
                : Math.Round(gross * line.VatRate / (100m + line.VatRate), 2, MidpointRounding.AwayFromZero);
            return gross - vat;
        }

    }

    /// <summary>
    /// Grid row state. Before values are seeded from the invoice, and after values are what the
    /// user edits. PriceMode is compared by exact string "Netto" or "Brutto" in this window.
    /// </summary>
    public class CorrectionLine
    {
        public string Name { get; set; } = "";
        public decimal QuantityBefore { get; set; }
        public decimal PriceBefore { get; set; }
        public decimal QuantityAfter { get; set; }
        public decimal PriceAfter { get; set; }
        public string PriceMode { get; set; } = "Netto";
        public decimal VatRate { get; set; }
        public string Unit { get; set; } = "szt";
        public long? WarehouseProductId { get; set; }
    }
}
