using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace LimeLM
{
	/// <summary>
	/// Validator for the format of product keys
	/// </summary>
	public class ProductKeyValidationRule : ValidationRule
	{
		/// <summary>
		/// Product keys share the standard format XXXX-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX, or the format id############odr / id############uks
		/// </summary>
		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			// Stays false unless a string matches, so null, non-string values and regex failures
			// all report invalid.
			bool valid = false;
			if (value is string)
			{
				try
				{
					// Anchored only at the end, so any prefix before a matching tail is accepted;
					// seven groups of four uppercase letters or digits.
					Regex r = new Regex("([A-Z0-9]{4}-){6}[A-Z0-9]{4}$");
					Regex r2 = new Regex("id[0-9]{12}(odr|uks)$");
					// Either format is enough; lowercase letters in the standard format fail.
					valid = r.Match(value as string).Success || r2.Match(value as string).Success;
				}
				catch { }
			}
			return new ValidationResult(valid, null);
		}
	}
}
