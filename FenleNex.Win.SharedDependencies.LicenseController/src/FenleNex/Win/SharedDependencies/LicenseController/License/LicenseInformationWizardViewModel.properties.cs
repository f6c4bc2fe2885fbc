/*
 * Validates e-mail input for the owner and trial forms with the framework's address parser.
 */
using System.Net.Mail;

namespace FenleNex.Win.SharedDependencies.LicenseController.License;

public partial class LicenseInformationWizardViewModel
{
    public static bool ValidEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return false;
        }

        if (!MailAddress.TryCreate(email, out var parsed))
        {
            return false;
        }

        // Requiring the parsed address to equal the input rejects forms the parser accepts but
        // rewrites, such as a display name followed by the address in angle brackets.
        return parsed.Address == email
            && email.Contains('@');
    }
}
