/*
 * Spells a decimal amount as Polish words for the whole złote, followed by the grosze as two
 * digits over 100, choosing the noun form for each group with Odmiana.
 */
namespace Fakturki.Services;

/// <summary>Kwota słownie po polsku, np. 1234.56 → "tysiąc dwieście trzydzieści cztery złote 56/100".</summary>
public static class NumberToWordsPL
{
    private static readonly string[] Jednosci = { "", "jeden", "dwa", "trzy", "cztery", "pięć", "sześć", "siedem", "osiem", "dziewięć" };
    private static readonly string[] Nascie = { "dziesięć", "jedenaście", "dwanaście", "trzynaście", "czternaście", "piętnaście", "szesnaście", "siedemnaście", "osiemnaście", "dziewiętnaście" };
    private static readonly string[] Dziesiatki = { "", "", "dwadzieścia", "trzydzieści", "czterdzieści", "pięćdziesiąt", "sześćdziesiąt", "siedemdziesiąt", "osiemdziesiąt", "dziewięćdziesiąt" };
    private static readonly string[] Setki = { "", "sto", "dwieście", "trzysta", "czterysta", "pięćset", "sześćset", "siedemset", "osiemset", "dziewięćset" };
    private static readonly string[][] Rzedy =
    {
        new[] { "złoty", "złote", "złotych" },
        new[] { "tysiąc", "tysiące", "tysięcy" },
        new[] { "milion", "miliony", "milionów" },
        new[] { "miliard", "miliardy", "miliardów" }
    };

    public static string Convert(decimal amount)
    {
        // The sign is dropped and the value rounded to two places, halves away from zero, before
        // splitting into złote and grosze.
        amount = Math.Round(Math.Abs(amount), 2, MidpointRounding.AwayFromZero);
        var zlote = (long)Math.Truncate(amount);
        var grosze = (int)((amount - zlote) * 100m);

        var slowa = new List<string>();
        for (var rzad = Rzedy.Length - 1; rzad >= 1; rzad--)
        {
            // Takes three-digit groups for billions, millions and thousands, and a group equal to
            // 1 is written by the noun alone. Example 5000: the thousands group is 5, giving 'pięć
            // tysięcy'.
            var grupa = (int)(zlote / (long)Math.Pow(1000, rzad) % 1000);
            if (grupa == 0)
                continue;
            if (grupa != 1)
                slowa.Add(Trzycyfrowa(grupa));
            slowa.Add(Odmiana(grupa, Rzedy[rzad]));
        }

        var reszta = (int)(zlote % 1000);
        if (reszta != 0)
            slowa.Add(Trzycyfrowa(reszta));
        if (zlote == 0)
            slowa.Add("zero");
        // When only higher groups are present (reszta 0), or the last group is 1 after them,
        // Odmiana gets 5 and returns 'złotych'. So 5000 ends 'złotych 00/100' and 1001 reads
        // 'tysiąc jeden złotych'.
        slowa.Add(zlote == 1 ? Rzedy[0][0] : Odmiana(reszta <= 1 ? 5 : reszta, Rzedy[0]));

        return $"{string.Join(" ", slowa)} {grosze:00}/100";
    }

    private static string Trzycyfrowa(int liczba)
    {
        var czesci = new List<string> { Setki[liczba / 100] };
        var dwie = liczba % 100;
        if (dwie >= 10 && dwie < 20)
            czesci.Add(Nascie[dwie - 10]);
        else
        {
            czesci.Add(Dziesiatki[dwie / 10]);
            czesci.Add(Jednosci[dwie % 10]);
        }
        // Empty table entries for zero digits are filtered out, so 105 becomes 'sto pięć'.
        return string.Join(" ", czesci.Where(x => x.Length > 0));
    }

    // 1 złoty, 2-4 złote (poza 12-14), pozostałe złotych.
    private static string Odmiana(int liczba, string[] formy)
    {
        if (liczba == 1)
            return formy[0];
        var jednosci = liczba % 10;
        var dziesiatki = liczba % 100 / 10;
        // Example: 22 has units 2 and tens 2, giving the second form, while 12 has tens 1, giving
        // the third.
        return jednosci is >= 2 and <= 4 && dziesiatki != 1 ? formy[1] : formy[2];
    }
}
