/*
 * WPF validation rule that accepts only a string of at least two characters.
 */
using System.Windows.Controls;
using System.Globalization;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value,
            CultureInfo cultureInfo)
        {
            if (value == null)
                value = string.Empty;
            // A null value becomes empty and fails, as "a" does; "ab" passes.
            if (((string)value).Length > 1)
                return new ValidationResult(true, null);
            return new ValidationResult(false, "We need at least 2 characters, right?");
        }
    }
}
