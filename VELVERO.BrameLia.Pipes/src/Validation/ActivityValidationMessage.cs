/*
 * Holds one informational message from an activity's validation, with activity name and code.
 */
namespace VELVERO.BrameLia.Pipes.Validation
{
  public class ActivityValidationMessage
  {
    public string Activity { get; set; }
    public string Code { get; set; }
    public string Message { get; set; }
  }
}
