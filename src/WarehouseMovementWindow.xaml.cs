/*
 * Dialog that records a manual stock movement for one product. The constructor fills in the
 * product label, current stock, today's date and the average purchase price as the default unit
 * cost. Operation_Changed adapts the form to the chosen operation. Save_Click parses the quantity
 * and cost, passes them to the repository, and closes with DialogResult true only when the
 * repository call succeeds.
 */
using System.Globalization;
using Fakturki.Models;
using Fakturki.Services;

namespace PrinoNex;

public partial class WarehouseMovementWindow : System.Windows.Window
{
    private readonly WarehouseRepository _repository;
    private readonly WarehouseProductSummary _product;

    public WarehouseMovementWindow(WarehouseRepository repository, WarehouseProductSummary product)
    {
        InitializeComponent();
        _repository = repository;
        _product = product;

        txtProduct.Text = string.IsNullOrWhiteSpace(product.Sku) ? product.Name : product.Sku + " · " + product.Name;
        txtCurrentStock.Text = $"{product.Quantity:0.####} {product.Unit}";
        dtpMovementDate.SelectedDate = System.DateTime.Today;
        // Formatted in the current culture, which is the culture Save_Click parses with.
        txtUnitCost.Text = product.AveragePurchasePriceNet.ToString("0.00", CultureInfo.CurrentCulture);
    }

    private void Operation_Changed(object? sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The handler can fire during InitializeComponent, before the label is assigned.
        if (lblQuantity == null) return;
        var tag = (cmbOperation.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "receipt";
        // For "correction" the quantity field means the target stock level; for "issue" the cost
        // fields are hidden.
        lblQuantity.Content = tag == "correction" ? "Nowy stan docelowy" : "Ilość";
        costPanel.Visibility = tag == "issue" ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    }

    private void Save_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        pnlError.Visibility = System.Windows.Visibility.Collapsed;

        if (!decimal.TryParse(txtQuantity.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var quantity))
        {
            ShowError("Wpisz prawidłową ilość lub stan.");
            return;
        }

        var costParsed = decimal.TryParse(txtUnitCost.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var unitCost);
        var operation = (cmbOperation.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "receipt";
        // A failed cost parse is accepted only for "issue"; unitCost is then 0.
        if (!costParsed && operation != "issue")
        {
            ShowError("Wpisz prawidłową cenę jednostkową netto.");
            return;
        }

        try
        {
            // Repository errors are shown in the error panel and the dialog stays open.
            _repository.AddManualMovement(_product.Id, operation, quantity, unitCost, txtReason.Text,
                dtpMovementDate.SelectedDate ?? System.DateTime.Today);
            // Setting DialogResult closes the modal dialog.
            DialogResult = true;
        }
        catch (System.Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    private void ShowError(string message)
    {
        txtError.Text = message;
        pnlError.Visibility = System.Windows.Visibility.Visible;
    }

    private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) => DialogResult = false;
}
