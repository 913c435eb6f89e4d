/*
 * A settable parameter bag for a monthly JPK_V7M filing, holding the period, tax office, filing
 * purpose, taxpayer identity and declaration amounts; it does no checking of its own.
 */
namespace PrinoNex.Models;

public class JpkV7MParams
{
    // Okres
    public int Rok { get; set; }
    public int Miesiac { get; set; }

    // Kod urzędu skarbowego (np. 1471)
    public string KodUrzedu { get; set; } = "";

    // Cel złożenia: 1=złożenie, 2=korekta
    public byte CelZlozenia { get; set; } = 1;

    // Dane podatnika
    public string Nip { get; set; } = "";
    public string PelnaNazwa { get; set; } = "";
    public string? Email { get; set; }

    // Osoba fizyczna
    public bool IsOsobaFizyczna { get; set; } = true;
    /// <summary>
    /// These optional person fields stay null unless set; nothing here ties them to
    /// IsOsobaFizyczna.
    /// </summary>
    public string? ImiePierwsze { get; set; }
    public string? Nazwisko { get; set; }
    public DateTime? DataUrodzenia { get; set; }

    /// <summary>
    /// Amounts default to 0 when not set.
    /// </summary>
    public decimal P_39 { get; set; }
    public decimal P_44 { get; set; }
    public decimal P_45 { get; set; }
    public decimal P_46 { get; set; }
    public decimal P_47 { get; set; }
    public decimal P_49 { get; set; }
    public decimal P_50 { get; set; }
    public decimal P_52 { get; set; }
    public decimal P_54 { get; set; }
    /// <summary>
    /// Kept as nullable text rather than a date.
    /// </summary>
    public string? TerminZwrotu { get; set; }
    public string? P_ORDZU { get; set; }
}
