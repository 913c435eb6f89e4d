/*
 * Runs a modal dialog that builds a packaging deposit note for one invoice. The constructor fills
 * in the note number, today's date, the invoice number and the package kinds from the settings,
 * then binds the window to itself. The user adds and removes deposit rows in Items, and every
 * change to that collection recomputes the totals line. Save checks the input, builds Note from
 * the rows and the invoice parties, and sets DialogResult to true. Note stays null unless Save
 * succeeds, so callers should read it only after the dialog returns true.
 */
using Fakturki.Models;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
namespace PrinoNex
{
    public partial class PackagingNoteWindow:Window
    {
        readonly Fakturki.Models.Faktura _invoice;
        public NotaOpakowaniowa Note { get; private set; }
        /// <summary>
        /// Rows shown in the grid through DataContext = this; the handler attached in the
        /// constructor refreshes the totals whenever a row is added or removed.
        /// </summary>
        public ObservableCollection<PozycjaKaucji> Items { get; } = new();
        public PackagingNoteWindow(Fakturki.Models.Faktura invoice, string number)
        {
            InitializeComponent(); _invoice = invoice; DataContext = this; txtNumber.Text = number;
            dpDate.SelectedDate = System.DateTime.Today; txtInvoice.Text = invoice.Numer ?? "—";
            foreach (var item in PrinoNex.Models.AppSettings.Load().DepositPackageTypes) cmbKind.Items.Add(item);
            // The explicit first call is needed because no collection change has fired yet; with
            // no rows it shows a zero balance.
            Items.CollectionChanged += (_, _) => UpdateTotals(); UpdateTotals();
        }
        void Add_Click(object sender,RoutedEventArgs e)
        {
            // cmbKind accepts typed text as well as the listed kinds; quantity must be above zero,
            // and a deposit of zero is allowed.
            if (string.IsNullOrWhiteSpace(cmbKind.Text) || !TryDecimal(txtQuantity.Text,out var ilosc) || ilosc <= 0 || !TryDecimal(txtDeposit.Text,out var kaucja) || kaucja < 0)
            { MessageBox.Show(this, "Podaj rodzaj opakowania, ilość większą od zera i nieujemną kaucję.", "Niepełna pozycja", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // This requires cmbOperation to have a ComboBoxItem selected. Its content text is
            // stored as the operation and must match the literals UpdateTotals compares against,
            // or the row counts toward neither sum.
            Items.Add(new PozycjaKaucji { RodzajOperacji=((System.Windows.Controls.ComboBoxItem)cmbOperation.SelectedItem).Content.ToString()!, RodzajOpakowania=cmbKind.Text.Trim(), Pojemnosc=txtCapacity.Text.Trim(), Ilosc=ilosc, KaucjaJednostkowa=kaucja });
            // Clears the row inputs but keeps the chosen operation, so several rows of the same
            // kind can be entered in a row.
            cmbKind.SelectedIndex=-1;cmbKind.Text=string.Empty;txtCapacity.Clear();txtQuantity.Clear();txtDeposit.Clear();cmbKind.Focus();
        }
        void Remove_Click(object sender,RoutedEventArgs e) { if(gridItems.SelectedItem is PozycjaKaucji item)Items.Remove(item); }
        void UpdateTotals()
        {
            // Example: issued rows worth 50 and returned rows worth 20 give a balance of 30, and
            // the text below then picks the debit-note wording.
            var issued = Items.Where(x=>x.RodzajOperacji=="Wydane").Sum(x=>x.Wartosc); var returned = Items.Where(x=>x.RodzajOperacji=="Zwrócone").Sum(x=>x.Wartosc); var balance=issued-returned;
            txtTotals.Text=$"Wydano: {issued:N2} zł   Zwrócono: {returned:N2} zł   Saldo: {balance:N2} zł — {(balance>0?"nota obciążeniowa":balance<0?"nota uznaniowa":"rozliczenie neutralne")}";
        }
        void Save_Click(object sender,RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtNumber.Text)||!dpDate.SelectedDate.HasValue||Items.Count==0) { MessageBox.Show(this,"Numer, data i co najmniej jedna pozycja są wymagane.","Nie można zapisać",MessageBoxButton.OK,MessageBoxImage.Warning);return; }
            // ToList copies the rows into a new list for the note. Setting DialogResult closes the
            // window when it was opened with ShowDialog.
            Note=new NotaOpakowaniowa{Numer=txtNumber.Text.Trim(),DataWystawienia=dpDate.SelectedDate.Value,FakturaId=_invoice.Id,NumerFaktury=_invoice.Numer??"",Wystawca=_invoice.Sprzedawca,Odbiorca=_invoice.Nabywca,Pozycje=Items.ToList()}; DialogResult=true;
        }
        /// <summary>
        /// Tries the current culture first and then, with commas turned into dots, the invariant
        /// culture. For example, "2.5" fails under a culture that uses a comma decimal separator
        /// and is then read as 2.5 by the fallback.
        /// </summary>
        static bool TryDecimal(string value,out decimal result)=>decimal.TryParse(value,System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.CurrentCulture,out result)||decimal.TryParse(value.Replace(',','.'),System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.InvariantCulture,out result);
    }
}
