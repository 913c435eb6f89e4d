using System;

namespace Fakturki.Models
{
    /// <summary>
    /// Reguła kosztowa dla sprzedawcy (po NIP) lub kategorii.
    /// </summary>
    public sealed class RegulaKosztu
    {
        public long Id { get; set; }
        /// <summary>
        /// Defaults to empty rather than null, so a rule keyed only by category still carries a
        /// non-null NIP and name.
        /// </summary>
        public string SprzedawcaNip { get; set; } = "";
        public string SprzedawcaNazwa { get; set; } = "";
        /// <summary>% przypisania netto do kosztu FK. 0-100.</summary>
        public decimal ProcentKosztu { get; set; }
        /// <summary>% przypisania podatku VAT do kosztu FK. 0-100.</summary>
        public decimal ProcentOdliczeniaVat { get; set; }
        /// <summary>Kategoria kosztu (Opakowania, Paliwo, Media, Telefony...).</summary>
        public string Kategoria { get; set; } = "";
        public DateTime DataModyfikacji { get; set; }
    }
}
