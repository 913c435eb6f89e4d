/*
 * Plain data models for sales invoices, packaging deposit notes, KSeF records, purchase cost rows,
 * contractor records and catalog items; several of them compute totals in getters from their own
 * properties on every read, with nothing cached. PozycjaFaktury produces net, VAT and gross in one
 * of two ways, depending on TrybCeny: VAT on top of net, or VAT extracted from gross. Each amount
 * is rounded to two places half away from zero, and Faktura sums these per-item values and adds
 * packaging deposit amounts. NotaOpakowaniowa derives its balance and document type from
 * PozycjaKaucji values, and the list-row classes apply the same labels to stored totals.
 * KsefSubmissionStates.IsPending decides for FakturaListaItem whether an invoice may be sent to
 * KSeF again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrinoNex.Services;

namespace Fakturki.Models
{
    public sealed class EmailSendHistory
    {
        public long Id { get; set; }
        public long InvoiceId { get; set; }
        public string InvoiceNumber { get; set; } = string.Empty;
        public string Recipient { get; set; } = string.Empty;
        public string Subject { get; set; } = string.Empty;
        public string AttachmentPath { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "Faktura" when the sender does not set another message type.
        /// </summary>
        public string MessageType { get; set; } = "Faktura";
        public string Status { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;
        public DateTime SentAt { get; set; }
    }

    /// <summary>
    /// RodzajOperacji defaults to "Wydane", so a new item counts toward
    /// NotaOpakowaniowa.RazemWydano until it is changed.
    /// </summary>
    public class PozycjaKaucji
    {
        public string RodzajOperacji { get; set; } = "Wydane";
        public string RodzajOpakowania { get; set; } = string.Empty;
        public decimal Ilosc { get; set; }
        public string Pojemnosc { get; set; } = string.Empty;
        public decimal KaucjaJednostkowa { get; set; }
        /// <summary>
        /// Rounded to two places half away from zero, for example Ilosc 3 and KaucjaJednostkowa
        /// 0.335 give 1.005, which becomes 1.01.
        /// </summary>
        public decimal Wartosc => Math.Round(Ilosc * KaucjaJednostkowa, 2, MidpointRounding.AwayFromZero);
    }

    public class NotaOpakowaniowa
    {
        public long Id { get; set; }
        public string Numer { get; set; } = string.Empty;
        /// <summary>
        /// Takes the local date at the moment the object is constructed, not when it is saved.
        /// </summary>
        public DateTime DataWystawienia { get; set; } = DateTime.Today;
        public long? FakturaId { get; set; }
        public string NumerFaktury { get; set; } = string.Empty;
        public Kontrahent Wystawca { get; set; } = new Kontrahent();
        public Kontrahent Odbiorca { get; set; } = new Kontrahent();
        public string Uwagi { get; set; } = string.Empty;
        public List<PozycjaKaucji> Pozycje { get; set; } = new List<PozycjaKaucji>();
        /// <summary>
        /// Only items whose RodzajOperacji equals "Wydane" or "Zwrócone" exactly (ordinal,
        /// case-sensitive) are counted; any other text falls into neither total and does not affect
        /// Saldo.
        /// </summary>
        public decimal RazemWydano => Pozycje.Where(x => x.RodzajOperacji == "Wydane").Sum(x => x.Wartosc);
        public decimal RazemZwrocono => Pozycje.Where(x => x.RodzajOperacji == "Zwrócone").Sum(x => x.Wartosc);
        public decimal Saldo => RazemWydano - RazemZwrocono;
        /// <summary>
        /// Chosen by the sign of Saldo: issued 50 and returned 20 give 30, which is a debit note;
        /// issued 20 and returned 50 give a credit note; zero, including an empty Pozycje list,
        /// gives the settlement label.
        /// </summary>
        public string TypDokumentu
            => Saldo > 0m ? "Nota obciążeniowa"
             : Saldo < 0m ? "Nota uznaniowa"
             : "Rozliczenie opakowań zwrotnych";
    }

    public class NotaOpakowaniowaListaItem
    {
        public long Id { get; set; }
        public string Numer { get; set; } = string.Empty;
        public DateTime DataWystawienia { get; set; }
        public string NumerFaktury { get; set; } = string.Empty;
        public string OdbiorcaNazwa { get; set; } = string.Empty;
        public string OdbiorcaNip { get; set; } = string.Empty;
        public int LiczbaPozycji { get; set; }
        public decimal RazemWydano { get; set; }
        public decimal RazemZwrocono { get; set; }
        /// <summary>
        /// Works from stored totals rather than items, but uses the same labels and thresholds as
        /// NotaOpakowaniowa.TypDokumentu, so the two must be changed together.
        /// </summary>
        public decimal Saldo => RazemWydano - RazemZwrocono;
        public string TypDokumentu
            => Saldo > 0m ? "Nota obciążeniowa"
             : Saldo < 0m ? "Nota uznaniowa"
             : "Rozliczenie opakowań zwrotnych";
    }

    /// <summary>Faktura pobrana z KSeF - dane minimalne do listy.</summary>
    public class FakturaKsef
    {
        public int Id { get; set; }
        public string KsefNumber { get; set; } = "";       // numer KSeF
        public string InvoiceNumber { get; set; } = "";    // numer faktury wystawcy
        public DateTime IssueDate { get; set; }             // data wystawienia
        public DateTime InvoicingDate { get; set; }         // data przyjęcia do KSeF
        public string SellerNip { get; set; } = "";
        public string SellerName { get; set; } = "";
        public string BuyerNip { get; set; } = "";
        public string BuyerName { get; set; } = "";
        public decimal NetAmount { get; set; }
        public decimal VatAmount { get; set; }
        public decimal GrossAmount { get; set; }
        public string Currency { get; set; } = "";
        public string InvoiceType { get; set; } = "";       // VAT, KOR, ZAL
        public DateTime DownloadDate { get; set; }
        public string InvoiceHash { get; set; } = "";
        public string XmlPath { get; set; } = "";
        public string Kierunek { get; set; } = "";          // "Otrzymana" lub "Wysłana"
    }

    /// <summary>
    /// Rekord w kartotece kontrahentów używany do autouzupełniania pól w formularzu faktury
    /// (autocomplete po wpisaniu NIP lub nazwy).
    /// </summary>
    public class KartotekaKontrahenta
    {
        public long Id { get; set; }
        public string Nazwa { get; set; } = "";
        public string NIP { get; set; } = "";
        public string Adres { get; set; } = "";
        public string Telefon { get; set; } = "";
        public string Email { get; set; } = "";
        public string OsobaKontaktowa { get; set; } = "";
        public string Notatka { get; set; } = "";
        public DateTime DataModyfikacji { get; set; }

        // Kontrola VAT (Biała Lista MF) ─────────────────────────────
        public string VatStatus { get; set; } = "";
        public DateTime? VatStatusCheckedAt { get; set; }

        // Ryzyko KRS ────────────────────────────────────────────────
        public string KrsNumber { get; set; } = "";
        /// <summary>
        /// KrsRiskLabel maps any value other than the four constants listed in its switch to "Nie
        /// sprawdzono", including an empty string.
        /// </summary>
        public string KrsRiskLevel { get; set; } = KrsRiskLevels.NotChecked;
        public string KrsRiskDetails { get; set; } = "";
        public DateTime? KrsRiskCheckedAt { get; set; }

        public string KrsRiskLabel => KrsRiskLevel switch
        {
            KrsRiskLevels.Clear => "✓ Brak ostrzeżeń",
            KrsRiskLevels.Attention => "! Wymaga uwagi",
            KrsRiskLevels.High => "⚠ Wysokie ryzyko",
            KrsRiskLevels.OutsideKrs => "Poza KRS",
            _ => "Nie sprawdzono"
        };
    }

    /// <summary>Status pozycji wysłanej do KSeF.</summary>
    public sealed record KsefSubmissionCheckResult(
        string Status,
        string Message,
        string KsefNumber = "",
        string UpoPath = "");

    /// <summary>
    /// Pozycja z zapisanego katalogu używana do uzupełniania pozycji sprzedaży VAT,
    /// Pro Forma, paragonu i korekty. Nie zmienia stanu magazynu podczas wyboru.
    /// </summary>
    public class PozycjaKatalogowa
    {
        public long Id { get; set; }
        public string Sku { get; set; } = string.Empty;
        public string Nazwa { get; set; } = "";
        public string JednostkaMiary { get; set; } = "szt";
        public decimal CenaNetto { get; set; }
        /// <summary>
        /// New catalog items default to the 23 percent VAT rate.
        /// </summary>
        public decimal StawkaVat { get; set; } = 23;
        public DateTime DataModyfikacji { get; set; }

        public bool IsWarehouseItem { get; set; }
        public long? WarehouseProductId { get; set; }
        public decimal WarehouseQuantity { get; set; }
        public bool ShowWarehouseStock { get; set; }

        public string TypeLabel => IsWarehouseItem ? "Towar" : "Usługa";
        /// <summary>
        /// Quantity is shown with up to four decimals and no trailing zeros, so 2.5 in "szt" gives
        /// "2.5 szt"; non-warehouse items show a dash.
        /// </summary>
        public string StockLabel => IsWarehouseItem
            ? $"{WarehouseQuantity:0.####} {JednostkaMiary}"
            : "—";
        /// <summary>
        /// Zero or negative prices show a dash instead of a number.
        /// </summary>
        public string SalePriceLabel => CenaNetto > 0 ? CenaNetto.ToString("N2") : "—";
    }

    /// <summary>Strona faktury: sprzedawca albo nabywca.</summary>
    public class Kontrahent
    {
        public string Nazwa { get; set; } = "";
        public string NIP { get; set; } = "";
        public string Adres { get; set; } = "";
        public string Bank { get; set; } = "";
        public string Konto { get; set; } = "";
    }

    /// <summary>Pozycja faktury; w korekcie także stan przed i po korekcie.</summary>
    public class PozycjaFaktury
    {
        public int? Lp { get; set; }
        public string Nazwa { get; set; } = "";
        public decimal Ilosc { get; set; }
        public string JednostkaMiary { get; set; } = "szt";
        public decimal CenaNetto { get; set; }
        public decimal CenaBrutto { get; set; }
        public decimal StawkaVat { get; set; }
        public string TrybCeny { get; set; } = "Netto";
        public decimal IloscPrzedKorekta { get; set; }
        public decimal CenaNettoPrzedKorekta { get; set; }
        public decimal CenaBruttoPrzedKorekta { get; set; }
        public decimal IloscPoKorekcie { get; set; }
        public decimal CenaNettoPoKorekcie { get; set; }
        public decimal CenaBruttoPoKorekcie { get; set; }
        public long? WarehouseProductId { get; set; }

        /// <summary>
        /// Only the exact text "Brutto" selects gross mode; the default "Netto", an empty string or
        /// any other value is treated as net mode.
        /// </summary>
        public bool CzyCenaBrutto => TrybCeny == "Brutto";
        /// <summary>Cena jednostkowa w trybie, w którym ją wpisano (netto albo brutto).</summary>
        public decimal CenaZrodlowa => CzyCenaBrutto ? CenaBrutto : CenaNetto;
        /// <summary>
        /// In gross mode the unit net price is the rounded line net divided by quantity, so it
        /// agrees with WartoscNetto. For example Ilosc 3, CenaBrutto 10 and 23% give gross 30.00,
        /// VAT 5.61, net 24.39 and a shown unit price of 8.13. With zero quantity it falls back to
        /// converting the unit gross price directly.
        /// </summary>
        public decimal CenaNettoDlaPrezentacji => CzyCenaBrutto
            ? (Ilosc != 0m ? Math.Round(WartoscNetto / Ilosc, 2, MidpointRounding.AwayFromZero) : Netto(CenaBrutto))
            : CenaNetto;

        /// <summary>
        /// Each of these getters calls Wartosci again. In gross mode WartoscBrutto equals the
        /// rounded Ilosc times CenaBrutto exactly, because net is taken as gross minus VAT.
        /// </summary>
        public decimal WartoscNetto => Wartosci(Ilosc, CenaNetto, CenaBrutto).Netto;
        public decimal Vat => Wartosci(Ilosc, CenaNetto, CenaBrutto).Vat;
        public decimal WartoscBrutto => Wartosci(Ilosc, CenaNetto, CenaBrutto).Netto + Vat;

        /// <summary>
        /// The before and after values use the item's current StawkaVat and TrybCeny, so only the
        /// quantities and prices differ between the two states.
        /// </summary>
        public decimal WartoscNettoKorekty(bool before) => WartosciKorekty(before).Netto;
        public decimal VatKorekty(bool before) => WartosciKorekty(before).Vat;
        public decimal WartoscBruttoKorekty(bool before) => WartosciKorekty(before).Netto + WartosciKorekty(before).Vat;

        private (decimal Netto, decimal Vat) WartosciKorekty(bool before) => before
            ? Wartosci(IloscPrzedKorekta, CenaNettoPrzedKorekta, CenaBruttoPrzedKorekta)
            : Wartosci(IloscPoKorekcie, CenaNettoPoKorekcie, CenaBruttoPoKorekcie);

        // Od netto: VAT liczony od wartości netto. Od brutto: VAT wyłuskany z wartości brutto.
        private (decimal Netto, decimal Vat) Wartosci(decimal ilosc, decimal cenaNetto, decimal cenaBrutto)
        {
            // In net mode VAT is taken from the already-rounded net value: Ilosc 3 and CenaNetto
            // 10.005 give 30.015, rounded to 30.02; at 23% that gives 6.9046, rounded to 6.90.
            if (!CzyCenaBrutto)
            {
                var netto = Zaokraglij(ilosc * cenaNetto);
                return (netto, Zaokraglij(netto * StawkaVat / 100m));
            }

            // In gross mode only the line gross is rounded from the price; the other price
            // argument is ignored, and the reverse holds in net mode.
            var brutto = Zaokraglij(ilosc * cenaBrutto);
            // VAT is extracted as gross times rate over 100 plus rate, for example 123.00 at 23%
            // gives 23.00, and net is the remainder, so net plus VAT always equals the rounded
            // gross.
            var vat = StawkaVat == 0m ? 0m : Zaokraglij(brutto * StawkaVat / (100m + StawkaVat));
            return (brutto - vat, vat);
        }

        /// <summary>
        /// Used only by CenaNettoDlaPrezentacji, when Ilosc is zero.
        /// </summary>
        private decimal Netto(decimal brutto) => Zaokraglij(brutto * 100m / (100m + StawkaVat));

        /// <summary>
        /// Every amount in this class is rounded here to two places half away from zero, so 0.125
        /// becomes 0.13 rather than the banker's 0.12.
        /// </summary>
        private static decimal Zaokraglij(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    public class Faktura
    {
        public long Id { get; set; }
        public string Numer { get; set; } = "";
        public DateTime DataWystawienia { get; set; }
        public string MiejsceWystawienia { get; set; } = "";
        public DateTime DataSprzedazy { get; set; }
        public DateTime TerminPlatnosci { get; set; }
        public string RodzajPlatnosci { get; set; } = "";
        public Kontrahent Sprzedawca { get; set; } = new Kontrahent();
        public Kontrahent Nabywca { get; set; } = new Kontrahent();
        /// <summary>
        /// RazemDoZaplaty reads these two fields, not PozycjeKaucji, so the list and the amounts
        /// must be kept in step by whoever fills them.
        /// </summary>
        public decimal WartoscOpakowanWydanych { get; set; }
        public decimal WartoscOpakowanZwroconych { get; set; }
        public string OpisOpakowan { get; set; } = "";
        public List<PozycjaKaucji> PozycjeKaucji { get; set; } = new List<PozycjaKaucji>();
        public string NumerKSeF { get; set; } = "";
        public bool CzyKorekta { get; set; }
        public string NumerFakturyKorygowanej { get; set; } = "";
        public string PowodKorekty { get; set; } = "";
        public long? FakturaKorygowanaId { get; set; }
        public DateTime? DataWystawieniaFakturyKorygowanej { get; set; }
        public string NumerKsefFakturyKorygowanej { get; set; } = "";
        public bool CzyKorektaDanychNabywcy { get; set; }
        public string NabywcaNazwaPrzedKorekta { get; set; } = "";
        public string NabywcaNipPrzedKorekta { get; set; } = "";
        public string NabywcaAdresPrzedKorekta { get; set; } = "";
        /// <summary>
        /// In a correction, the packaging difference before the correction is subtracted: before,
        /// issued 50 and returned 0; after, issued 30 and returned 0; this adds minus 20 to
        /// RazemDoZaplaty.
        /// </summary>
        public decimal WartoscOpakowanWydanychPrzedKorekta { get; set; }
        public decimal WartoscOpakowanZwroconychPrzedKorekta { get; set; }
        public string? Uwagi { get; set; }
        /// <summary>
        /// For a correction RazemDoZaplaty uses only each item's before and after values, so Ilosc,
        /// CenaNetto and CenaBrutto do not affect the amount due; SumaNetto, SumaVat and SumaBrutto
        /// still use them.
        /// </summary>
        public List<PozycjaFaktury> Pozycje { get; set; } = new List<PozycjaFaktury>();

        /// <summary>
        /// The sums add per-line rounded values, so they can differ by a few grosze from rounding
        /// the summed unrounded amounts.
        /// </summary>
        public decimal SumaNetto => Pozycje.Sum(x => x.WartoscNetto);
        public decimal SumaVat => Pozycje.Sum(x => x.Vat);
        public decimal SumaBrutto => SumaNetto + SumaVat;
        /// <summary>Brutto faktury plus kaucja za opakowania wydane, minus za zwrócone; w korekcie różnica po korekcie i przed nią.</summary>
        public decimal RazemDoZaplaty => CzyKorekta
            ? Pozycje.Sum(x => x.WartoscBruttoKorekty(before: false) - x.WartoscBruttoKorekty(before: true))
                + (WartoscOpakowanWydanych - WartoscOpakowanZwroconych)
                - (WartoscOpakowanWydanychPrzedKorekta - WartoscOpakowanZwroconychPrzedKorekta)
            : SumaBrutto + WartoscOpakowanWydanych - WartoscOpakowanZwroconych;
    }

    /// <summary>Wiersz listy faktur sprzedaży.</summary>
    public class FakturaListaItem
    {
        public long Id { get; set; }
        public string Numer { get; set; } = "";
        public DateTime DataWystawienia { get; set; }
        public decimal RazemDoZaplaty { get; set; }
        public string NabywcaNazwa { get; set; } = "";
        public string NumerKSeF { get; set; } = "";
        public string UpoPath { get; set; } = "";
        public string DataAkceptacjiKSeF { get; set; } = "";
        public bool CzyKorekta { get; set; }
        public string NumerFakturyKorygowanej { get; set; } = "";
        public string PowodKorekty { get; set; } = "";
        public long? FakturaKorygowanaId { get; set; }
        public DateTime TerminPlatnosci { get; set; }
        public decimal KwotaZaplacona { get; set; }
        public DateTime? DataOstatniejWplaty { get; set; }
        public string KsefSubmissionStatus { get; set; } = "";
        public string KsefSessionReference { get; set; } = "";
        public string KsefInvoiceReference { get; set; } = "";
        public string KsefSubmissionError { get; set; } = "";
        public DateTime? KsefLastCheckedAt { get; set; }

        /// <summary>
        /// Clamped at zero, so an overpayment, or a correction with a negative total, shows nothing
        /// left to pay.
        /// </summary>
        public decimal PozostaloDoZaplaty => Math.Max(0m, RazemDoZaplaty - KwotaZaplacona);
        public bool KsefSubmissionPending => KsefSubmissionStates.IsPending(KsefSubmissionStatus);
        /// <summary>
        /// Sending is allowed only while there is no KSeF number and the status is not pending; a
        /// status outside the pending list, such as an error, allows sending again.
        /// </summary>
        public bool CanSendToKsef => string.IsNullOrWhiteSpace(NumerKSeF) && !KsefSubmissionPending;
        public string TypDokumentu => CzyKorekta ? "Faktura korygująca" : "Faktura VAT";
        /// <summary>
        /// A KSeF number takes precedence over any submission status text; without either, the
        /// invoice shows as not sent.
        /// </summary>
        public string Status
            => !string.IsNullOrWhiteSpace(NumerKSeF) ? "Przyjęta"
             : !string.IsNullOrWhiteSpace(KsefSubmissionStatus) ? KsefSubmissionStatus
             : "Niewysłana";
        /// <summary>
        /// Up to 0.005 left counts as paid. The order of checks means a partly paid invoice past
        /// its due date shows as partly paid, not overdue. The overdue check compares with today's
        /// local date, so the result changes from day to day.
        /// </summary>
        public string StatusPlatnosci
            => PozostaloDoZaplaty <= 0.005m ? "Zapłacona"
             : KwotaZaplacona > 0m ? "Częściowo zapłacona"
             : TerminPlatnosci.Date < DateTime.Today ? "Po terminie"
             : "Nieopłacona";
    }

    /// <summary>Faktura zakupowa (koszt) z klasyfikacją podatkową.</summary>
    public class KosztListaItem
    {
        public int FakturaKsefId { get; set; }
        public string KsefNumber { get; set; } = "";
        public string InvoiceNumber { get; set; } = "";
        public DateTime IssueDate { get; set; }
        public string SellerNip { get; set; } = "";
        public string SellerName { get; set; } = "";
        public decimal NetAmount { get; set; }
        public decimal VatAmount { get; set; }
        public decimal GrossAmount { get; set; }
        public string Currency { get; set; } = "PLN";
        public string Category { get; set; } = "";
        public string Status { get; set; } = "";
        public decimal CostPercent { get; set; } = 100m;
        public decimal VatDeductionPercent { get; set; } = 100m;
        public bool IsPaid { get; set; }
        public DateTime? PaymentDate { get; set; }
        public string Note { get; set; } = "";

        /// <summary>
        /// Manual purchases are recognised by an ordinal, case-sensitive "MANUAL:" prefix on
        /// KsefNumber, not by a separate flag.
        /// </summary>
        public bool IsManualPurchase => KsefNumber.StartsWith("MANUAL:", StringComparison.Ordinal);
        /// <summary>
        /// For example NetAmount 1000 at CostPercent 75 gives 750.00, and VatAmount 230 at
        /// VatDeductionPercent 50 gives 115.00; both are rounded half away from zero.
        /// </summary>
        public decimal TaxCost => Math.Round(NetAmount * CostPercent / 100m, 2, MidpointRounding.AwayFromZero);
        public decimal DeductibleVat => Math.Round(VatAmount * VatDeductionPercent / 100m, 2, MidpointRounding.AwayFromZero);
        public string PaymentStatus => IsPaid ? "Zapłacona" : "Niezapłacona";
    }

    /// <summary>Wysyłka faktury do KSeF (tabela WysylkiKsef).</summary>
    public class KsefSubmission
    {
        public long InvoiceId { get; set; }
        public string Status { get; set; } = "";
        public string SessionReference { get; set; } = "";
        public string InvoiceReference { get; set; } = "";
        public string InvoiceHash { get; set; } = "";
        public string XmlPath { get; set; } = "";
        public string LastError { get; set; } = "";
        public DateTime SubmittedAt { get; set; }
        public DateTime? LastCheckedAt { get; set; }
    }

    /// <summary>
    /// Status texts are compared exactly and case-sensitively; null or any other value counts as
    /// not pending.
    /// </summary>
    public static class KsefSubmissionStates
    {
        /// <summary>Wysyłka, której wynik w KSeF nie jest jeszcze znany: nie wolno jej wysłać ponownie.</summary>
        public static bool IsPending(string? status)
            => status is "Wysyłanie" or "Oczekuje" or "Do sprawdzenia";
    }
}
