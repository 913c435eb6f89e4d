/*
 * Checks an invoice for missing seller, buyer, header and item data and for out-of-range amounts,
 * and returns one message per failed check. It does not stop at the first failure, so one call can
 * report many problems. An empty list means every check passed.
 */
using System.Collections.Generic;
using Fakturki.Models;

namespace Fakturki.Services
{
    public static class KsefValidator
    {
        /// <summary>
        /// Sprawdza podstawowe wymogi KSeF.
        /// </summary>
        public static List<string> Waliduj(Faktura faktura)
        {
            var bledy = new List<string>();

            // Podstawowe
            if (string.IsNullOrWhiteSpace(faktura.Numer))
                bledy.Add("Brak numeru faktury.");
            // A date equal to its type's default value is treated as never set.
            if (faktura.DataWystawienia == default)
                bledy.Add("Brak daty wystawienia.");

            // Sprzedawca
            if (faktura.Sprzedawca == null)
                bledy.Add("Brak danych sprzedawcy.");
            else
            {
                if (string.IsNullOrWhiteSpace(faktura.Sprzedawca.NIP))
                    bledy.Add("Brak NIP sprzedawcy.");
                if (string.IsNullOrWhiteSpace(faktura.Sprzedawca.Nazwa))
                    bledy.Add("Brak nazwy sprzedawcy.");
            }

            // Nabywca
            if (faktura.Nabywca == null)
                bledy.Add("Brak danych nabywcy.");
            else
            {
                if (string.IsNullOrWhiteSpace(faktura.Nabywca.NIP))
                    bledy.Add("Brak NIP nabywcy.");
                if (string.IsNullOrWhiteSpace(faktura.Nabywca.Nazwa))
                    bledy.Add("Brak nazwy nabywcy.");
            }

            // Pozycje
            if (faktura.Pozycje == null || faktura.Pozycje.Count == 0)
                bledy.Add("Faktura nie zawiera pozycji.");
            else
            {
                // Each item is checked on its own, so one item can add up to three messages. A
                // null name prints as empty quotes in the messages.
                foreach (var p in faktura.Pozycje)
                {
                    if (string.IsNullOrWhiteSpace(p.Nazwa))
                        bledy.Add("Pozycja bez nazwy.");
                    // A zero quantity is rejected, while a zero price passes the next check.
                    if (p.Ilosc <= 0)
                        bledy.Add($"Pozycja '{p.Nazwa}' ma niepoprawną ilość.");
                    if (p.CenaNetto < 0)
                        bledy.Add($"Pozycja '{p.Nazwa}' ma ujemną cenę.");
                }
            }

            // Wartości końcowe
            if (faktura.SumaNetto < 0)
                bledy.Add("Suma netto < 0.");
            if (faktura.SumaVat < 0)
                bledy.Add("Suma VAT < 0.");
            // Only the gross total must be strictly positive; net and VAT totals may be zero. The
            // totals are checked only for sign, not against the items.
            if (faktura.SumaBrutto <= 0)
                bledy.Add("Suma brutto <= 0.");

            return bledy;
        }
    }
}
