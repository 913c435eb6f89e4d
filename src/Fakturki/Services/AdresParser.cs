/*
 * Splits a free-form address into street, house number, postal code and town, treating commas as
 * line breaks and leaving the country code at PL.
 */
using System;

namespace Fakturki.Services
{
	public class AdresParsed
	{
		public string Ulica { get; set; } = "";
		public string NrDomu { get; set; } = "";
		public string KodPocztowy { get; set; } = "";
		public string Miejscowosc { get; set; } = "";
		public string KodKraju { get; set; } = "PL";
	}

	public static class AdresParser
	{
		public static AdresParsed Parse(string? adres)
		{
			var res = new AdresParsed();

			if (string.IsNullOrWhiteSpace(adres))
				return res;

			var linie = adres.Replace(",", "\n")
							 .Split('\n', StringSplitOptions.RemoveEmptyEntries);

			// pierwsza linia → ulica + nr
			if (linie.Length >= 1)
			{
				// "ul." is removed anywhere in the line; "ul. Długa 5" gives Ulica "Długa" and
				// NrDomu "5".
				var part = linie[0].Replace("ul.", "").Trim();

				var split = part.Split(' ');

				if (split.Length >= 2)
				{
					res.NrDomu = split[^1];
					res.Ulica = string.Join(" ", split[..^1]);
				}
				else
				{
					res.Ulica = part;
				}
			}

			// druga linia → kod + miasto
			if (linie.Length >= 2)
			{
				var part = linie[1].Trim();
				// Splits only at the first space, so a multi-word town stays whole; with no space,
				// the code and town stay empty.
				var split = part.Split(' ', 2);

				if (split.Length == 2)
				{
					res.KodPocztowy = split[0];
					res.Miejscowosc = split[1];
				}
			}

			return res;
		}
	}
}
