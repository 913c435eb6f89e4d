using System.Xml.Linq;

namespace Fakturki_Nowe.Models
{
	/// <summary>
	/// Both properties default to empty values, so neither starts null.
	/// </summary>
	public class PobranyXmlKsef
	{
		/// <summary>
		/// Pełny XML faktury pobranej z KSeF.
		/// </summary>
		public XDocument Xml { get; set; } = new XDocument();

		/// <summary>
		/// Numer KSeF faktury.
		/// </summary>
		public string NumerKsef { get; set; } = string.Empty;
	}
}
