using System;
using System.Collections.Generic;
using System.Linq;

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
        public string MessageType { get; set; } = "Faktura";
        public string Status { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;
        public DateTime SentAt { get; set; }
    }

    public class PozycjaKaucji
    {
        public string RodzajOperacji { get; set; } = "Wydane";
        public string RodzajOpakowania { get; set; } = string.Empty;
        public decimal Ilosc { get; set; }
        public string Pojemnosc { get; set; } = string.Empty;
        public decimal KaucjaJednostkowa { get; set; }
        public decimal Wartosc => Math.Round(Ilosc * KaucjaJednostkowa, 2, MidpointRounding.AwayFromZero);
    }

    public class NotaOpakowaniowa
    {
        public long Id { get; set; }
        public string Numer { get; set; } = string.Empty;
        public DateTime DataWystawienia { get; set; } = DateTime.Today;
        public long? FakturaId { get; set; }
        public string NumerFaktury { get; set; } = string.Empty;
        public Kontrahent Wystawca { get; set; } = new Kontrahent();
        public Kontrahent Odbiorca { get; set; } = new Kontrahent();
        public string Uwagi { get; set; } = string.Empty;
        public List<PozycjaKaucji> Pozycje { get; set; } = new List<PozycjaKaucji>();
        public decimal RazemWydano => Pozycje.Where(x => x.RodzajOperacji == "Wydane").Sum(x => x.Wartosc);
        public decimal RazemZwrocono => Pozycje.Where(x => x.RodzajOperacji == "Zwrócone").Sum(x => x.Wartosc);
        public decimal Saldo => RazemWydano - RazemZwrocono;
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
        public string KrsRiskLevel { get; set; } = "NotChecked";
        public string KrsRiskDetails { get; set; } = "";
        public DateTime? KrsRiskCheckedAt { get; set; }

        public string KrsRiskLabel => KrsRiskLevel switch
        {
            "Clear" => "✓ Brak ostrzeżeń",
            "Attention" => "! Wymaga uwagi",
            "High" => "⚠ Wysokie ryzyko",
            "OutsideKrs" => "Poza KRS",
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
        public decimal StawkaVat { get; set; } = 23;
        public DateTime DataModyfikacji { get; set; }

        public bool IsWarehouseItem { get; set; }
        public long? WarehouseProductId { get; set; }
        public decimal WarehouseQuantity { get; set; }
        public bool ShowWarehouseStock { get; set; }

        public string TypeLabel => IsWarehouseItem ? "Towar" : "Usługa";
        public string StockLabel => IsWarehouseItem
            ? $"{WarehouseQuantity:0.####} {JednostkaMiary}"
            : "—";
        public string SalePriceLabel => CenaNetto > 0 ? CenaNetto.ToString("N2") : "—";
    }
}
