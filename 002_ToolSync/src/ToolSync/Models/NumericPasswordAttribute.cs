/*
 * Data-annotation counterpart of the WPF password rule, applied to User.Password. It returns an
 * error unless the value is a non-empty string of exactly five characters that int.TryParse
 * accepts, and ValidationResult.Success otherwise.
 */
using System.ComponentModel.DataAnnotations;

namespace ToolSync.Models
{
    public class NumericPasswordAttribute : ValidationAttribute
    {
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            // A value that isn't a string becomes null here and fails as missing.
            var password = value as string;

            if (string.IsNullOrEmpty(password))
            {
                return new ValidationResult("Password is required.");
            }

            if (password.Length != 5)
            {
                return new ValidationResult("Password must be exactly 5 digits long.");
            }

            if (!int.TryParse(password, out _))
            {
                return new ValidationResult("Password must be numeric.");
            }

            return ValidationResult.Success;
        }
    }
}
