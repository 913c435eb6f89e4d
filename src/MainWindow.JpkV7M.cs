/*
 * Handles the JPK_V7M generate button. It reads the chosen month and year, then checks the company
 * settings the file needs: tax office code, NIP and its checksum, contact e-mail, and owner
 * details for a natural person. It stops with a warning popup at the first gap. It then builds the
 * parameters from the settings and the hand-typed amounts, has JpkV7MService build the document
 * from the database, and saves it to a path the user picks. A bad amount or a service failure ends
 * in one catch, which shows an error popup and reports the exception.
 */
using System;
using System.CodeDom.Compiler;
using System.Globalization;
using System.Net.Http;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using PrinoNex.Models;
using PrinoNex.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using QRCoder;
using Fakturki.Data;
namespace PrinoNex;

public partial class MainWindow
{
    private async void btnJpkV7MGenerate_Click(object sender, RoutedEventArgs e)
    {
        var settings = AppSettings.Load();
        int rok, miesiac;

        // Both combo values must be ints. An empty selection fails the pattern and ends the
        // handler with a warning.
        if (cmbJpkMonth.SelectedValue is int m && cmbJpkYear.SelectedItem is int y)
        {
            miesiac = m;
            rok = y;
        }
        else
        {
            PokazInfoPopup(PopupType.Warning, "JPK_V7M",
                "Wybierz miesiąc i rok.");
            return;
        }

        // ── Walidacja danych firmy przed generacją
        if (string.IsNullOrWhiteSpace(settings.KodUrzeduSkarbowego) ||
            settings.KodUrzeduSkarbowego.Trim().Length != 4)
        {
            // Only the trimmed length is tested, not that the characters are digits. The same
            // trimmed value is later passed as KodUrzedu.
            PokazInfoPopup(PopupType.Warning, "JPK_V7M",
                "Uzupełnij kod Urzędu Skarbowego (4 cyfry) w ustawieniach firmy.");
            return;
        }

        if (string.IsNullOrWhiteSpace(settings.CompanyNip))
        {
            PokazInfoPopup(PopupType.Warning, "JPK_V7M",
                "Uzupełnij NIP firmy w ustawieniach.");
            return;
        }

        if (!PrinoNex.Services.JpkV7MService.IsNipChecksumValid(settings.CompanyNip))
        {
            PokazInfoPopup(PopupType.Warning, "JPK_V7M — błędny NIP",
                $"NIP firmy ({settings.CompanyNip}) ma nieprawidłową cyfrę kontrolną.\n\n" +
                "Sprawdź NIP w ustawieniach firmy — błędny NIP spowoduje odrzucenie pliku przez bramkę Ministerstwa Finansów.");
            return;
        }

        // A non-blank JpkEmail wins. A blank one falls back to the sender address, and the check
        // below fails only when both are blank.
        var jpkEmail = !string.IsNullOrWhiteSpace(settings.JpkEmail) ? settings.JpkEmail : settings.EmailFromAddress;
        if (string.IsNullOrWhiteSpace(jpkEmail))
        {
            PokazInfoPopup(PopupType.Warning, "JPK_V7M",
                "Uzupełnij e-mail kontaktowy JPK w ustawieniach firmy.");
            return;
        }

        // The birth date is checked only as non-empty text. Text that later fails to parse still
        // passes this gate.
        if (settings.IsOsobaFizyczna && (
            string.IsNullOrWhiteSpace(settings.OwnerFirstName) ||
            string.IsNullOrWhiteSpace(settings.OwnerLastName) ||
            string.IsNullOrWhiteSpace(settings.OwnerBirthDate)))
        {
            PokazInfoPopup(PopupType.Warning, "JPK_V7M",
                "Dla osoby fizycznej uzupełnij imię, nazwisko i datę urodzenia w ustawieniach firmy.");
            return;
        }

        // ── Odczyt konfiguracji JPK
        byte celZlozenia = 1;
        // The submission purpose defaults to 1. A selected item whose Tag parses as a byte
        // overrides it, and a value of 2 also fills P_ORDZU below.
        if (cmbJpkCelZlozenia.SelectedItem is ComboBoxItem celItem
            && celItem.Tag is string celStr
            && byte.TryParse(celStr, out var celParsed))
            celZlozenia = celParsed;

        DateTime? dataUrodzenia = null;
        // TryParse uses the current culture. An unparseable date silently leaves DataUrodzenia
        // null, with no warning.
        if (!string.IsNullOrWhiteSpace(settings.OwnerBirthDate) &&
            DateTime.TryParse(settings.OwnerBirthDate, out var dtBirth))
            dataUrodzenia = dtBirth;

        try
        {
            // ParseJpkAmount can throw FormatException while this initializer runs. That stops
            // generation before the service is called and lands in the catch. P_ORDZU carries the
            // correction reason only when the purpose is 2 and is null otherwise.
            var jpkParams = new JpkV7MParams
            {
                Rok = rok,
                Miesiac = miesiac,
                KodUrzedu = settings.KodUrzeduSkarbowego.Trim(),
                CelZlozenia = celZlozenia,
                // Dane firmowe
                Nip = settings.CompanyNip,
                PelnaNazwa = settings.CompanyName,
                Email = jpkEmail,
                IsOsobaFizyczna = settings.IsOsobaFizyczna,
                ImiePierwsze = settings.OwnerFirstName,
                Nazwisko = settings.OwnerLastName,
                DataUrodzenia = dataUrodzenia,
                // Wartości P_39, P_44–P_54 (wpisane ręcznie)
                P_39 = ParseJpkAmount(txtJpkP39.Text),
                P_44 = ParseJpkAmount(txtJpkP44.Text),
                P_45 = ParseJpkAmount(txtJpkP45.Text),
                P_46 = ParseJpkAmount(txtJpkP46.Text),
                P_47 = ParseJpkAmount(txtJpkP47.Text),
                P_49 = ParseJpkAmount(txtJpkP49.Text),
                P_50 = ParseJpkAmount(txtJpkP50.Text),
                P_52 = ParseJpkAmount(txtJpkP52.Text),
                P_54 = ParseJpkAmount(txtJpkP54.Text),
                TerminZwrotu = cmbJpkRefundTerm.SelectedValue as string,
                P_ORDZU = celZlozenia == 2 ? txtJpkCorrectionReason.Text.Trim() : null
            };

            var service = new JpkV7MService();
            var doc = service.Generate(jpkParams, db);

            // Zapisz plik
            var folder = DocumentStorageService.GetReportsFolder(settings, rok);
            // The D2 format pads the month, so month 3 gives "_03" in the suggested file name.
            var sfd = new SaveFileDialog
            {
                FileName = $"JPK_V7M_{rok}_{miesiac:D2}.xml",
                Filter = "Pliki XML|*.xml",
                Title = "Zapisz plik JPK_V7M",
                InitialDirectory = folder
            };

            // ShowDialog returns a nullable bool. Cancelling gives false, so nothing is saved and
            // no popup appears, though the document was already generated.
            if (sfd.ShowDialog() == true)
            {
                service.SaveToFile(doc, sfd.FileName);
                PokazInfoPopup(PopupType.Success, "JPK_V7M zapisany",
                    $"Plik JPK_V7M został zapisany:\n{sfd.FileName}");
            }
        }
        catch (Exception error)
        {
            PokazInfoPopup(PopupType.Error, "JPK_V7M — błąd",
                $"Błąd podczas generowania JPK_V7M:\n\n{error.Message}");
            // The report call is not awaited, so the handler does not wait for it to finish.
            CrashReporterService.ReportExceptionAsync(error, "Generowanie JPK_V7M", false);
        }
    }

    /// <summary>
    /// Blank input yields 0. All whitespace is stripped and commas become dots, then the text is
    /// parsed with the invariant culture. For example, "1 234,56" becomes "1234.56", which gives
    /// 1234.56. "1.234,56" becomes "1.234.56", which does not parse and throws.
    /// </summary>
    private static decimal ParseJpkAmount(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0m;
        var number = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray()).Replace(",", ".");
        return decimal.TryParse(number, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var val) ? val
            : throw new FormatException($"Nieprawidłowa kwota „{text.Trim()}” w polach P_39–P_54. Wpisz samą liczbę, np. 1234,56.");
    }
}
