/*
 * Base record for a request raised during validation: activity name, code, reason and message.
 */
namespace VELVERO.BrameLia.Pipes.Validation
{
  public class ActivityValidationRequest
  {
    public string Activity { get; set; }
    public string Code { get; set; }
    public string Reason { get; set; }
    public string Message { get; set; }
  }
}
