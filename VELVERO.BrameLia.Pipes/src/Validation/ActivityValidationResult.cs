/*
 * Collects the outcome of validating one activity as lists of errors, warnings, messages and
 * requests, plus a free payload. Each Has flag is true when its list is not empty.
 */
using VELVERO.BrameLia.Pipes.Activities;
using System;
using System.Collections.Generic;

namespace VELVERO.BrameLia.Pipes.Validation
{
  public class ActivityValidationResult
  {
    /// <summary>
    /// Success is one shared mutable instance, so anything added to it or to its lists is seen by
    /// every caller that returns Success.
    /// </summary>
    public static ActivityValidationResult Success = new ActivityValidationResult();
    /// <summary>
    /// Builds a result with a single error tagged with the activity's name; activity must not be
    /// null, since its Name and DisplayName are read.
    /// </summary>
    public static ActivityValidationResult Error(Activity activity, string code, string message, Exception exception = null)
    {
      return new ActivityValidationResult()
      {
        Name = activity.Name,
        DisplayName = activity.DisplayName,
        Errors = new List<ActivityValidationError>
        {
          new ActivityValidationError
          {
            Activity = activity.Name,
            Code = code,
            Message = message,
            Exception = exception
          }
        }
      };
    }

    public string Name { get; set; }
    public string DisplayName { get; set; }

    public Dictionary<string, object> Payload { get; set; } = new Dictionary<string, object>();

    public bool HasWarnings { get { return Warnings.Count > 0; } }
    /// <summary>
    /// The lists are settable, so setting one to null makes the matching Has property throw.
    /// </summary>
    public bool HasErrors { get { return Errors.Count > 0; } }
    public bool HasRequests { get { return Requests.Count > 0; } }
    public bool HasMessages { get { return Messages.Count > 0; } }

    public List<ActivityValidationError> Errors { get; set; } = new List<ActivityValidationError>();
    public List<ActivityValidationWarning> Warnings { get; set; } = new List<ActivityValidationWarning>();
    public List<ActivityValidationMessage> Messages { get; set; } = new List<ActivityValidationMessage>();
    public List<ActivityValidationRequest> Requests { get; set; } = new List<ActivityValidationRequest>();
  }
}
