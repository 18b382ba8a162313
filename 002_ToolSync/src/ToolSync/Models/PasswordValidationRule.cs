/*
 * WPF binding rule that accepts a password only when it is a non-empty string of exactly five
 * characters that int.TryParse accepts. The checks run in order, so the first one that fails
 * supplies the message.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ToolSync.Models
{
    public class PasswordValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string password = value as string;

            if (string.IsNullOrEmpty(password))
            {
                return new ValidationResult(false, "Password is required.");
            }

            // Length is checked before parsing, so "123456" fails on length rather than on value.
            if (password.Length != 5)
            {
                return new ValidationResult(false, "Password must be exactly 5 digits long.");
            }

            if (!int.TryParse(password, out _))
            {
                return new ValidationResult(false, "Password must be numeric.");
            }

            return ValidationResult.ValidResult; // Password is valid
        }
    }
}
