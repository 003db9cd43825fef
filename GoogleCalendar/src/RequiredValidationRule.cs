/*
 * WPF validation rule that fails any input whose text is empty.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
  public class RequiredValidationRule : ValidationRule
  {
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
      var validationResult = new ValidationResult(true, null);
      var stringValue = value;
      // Null is swapped for an empty string so that ToString below cannot throw, and null then
      // fails like "".
      if (value == null)
      {
        stringValue = string.Empty;
      }
      // Only zero length fails: " " has length 1 and passes, while "" gives "Input is required."
      if (stringValue.ToString().Length <= 0)
      {
        validationResult = new ValidationResult(false, "Input is required.");
      }
      return validationResult;
    }
  }
}
