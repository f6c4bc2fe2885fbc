/*
 * Plugs product-key checking into WPF binding validation by handing each value to the license
 * controller's ProductKeyValid.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using log4net;
using FenleNex.Win.SharedDependencies.LicenseController.Interfaces;

namespace FenleNex.Win.SharedDependencies.LicenseController.License
{
    public class ProductKeyValidationRule : ValidationRule
    {
        internal ITurboActivate LicenseController { get; set; }

        private static readonly ILog _logger = LogManager.GetLogger(typeof(ProductKeyValidationRule));

        private const string INIT_ERROR = "LicenseController not initialzed";

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // The controller must be assigned before WPF validates; otherwise the failure is
            // logged and thrown.
            if (LicenseController == null)
            {
                _logger.Fatal("ProductKeyValidationRule LicenseController Validate: " + INIT_ERROR);
                throw new InvalidOperationException(INIT_ERROR);
            }

            bool valid = false;
            // Non-string values, including null, stay invalid without reaching the controller.
            if (value is string productKey)
            {
                valid = LicenseController.ProductKeyValid(productKey);
            }

            // No error content is attached; only the pass or fail flag is reported.
            return new ValidationResult(valid, null);
        }
    }
}
