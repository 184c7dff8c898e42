/*
 * Holds one validation error of an activity: its name, a code, a message and an optional
 * exception.
 */
using System;

namespace VELVERO.BrameLia.Pipes.Validation
{
  public class ActivityValidationError
  {
    public string Activity { get; set; }
    public string Code { get; set; }
    public string Message { get; set; }
    public Exception Exception { get; set; }
  }
}
