/*
 * A WPF validation rule that fails any value whose text form is empty, with the message "Field is
 * required"; other values pass.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
  public class RequiredValidationRule : ValidationRule
  {
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
      ValidationResult validationResult = new ValidationResult(true, null);
      object obj = value;
      // Null is treated as an empty string, so it fails just as "" does.
      if (value == null)
        obj = string.Empty;
      if (obj.ToString().Length <= 0)
        validationResult = new ValidationResult(false, "Field is required");
      return validationResult;
    }
  }
}
