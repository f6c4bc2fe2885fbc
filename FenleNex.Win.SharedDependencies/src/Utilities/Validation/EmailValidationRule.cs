using System.Globalization;
using System.Net.Mail;
using System.Windows.Controls;

namespace FenleNex.Win.SharedDependencies.Utilities.Validation
{
    /// <summary>
    /// Accepts a single email address (name@domain), as entered in the licence details.
    /// </summary>
    public class EmailValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string email = (value as string)?.Trim();

            if (!string.IsNullOrEmpty(email)
                && MailAddress.TryCreate(email, out MailAddress address)
                && address.Address == email
                && address.Host.Contains('.'))
            {
                return ValidationResult.ValidResult;
            }

            return new ValidationResult(false, "Invalid email address");
        }
    }
}
