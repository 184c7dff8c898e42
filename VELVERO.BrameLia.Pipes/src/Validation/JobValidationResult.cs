/*
 * Groups the validation results of one job's activities. Each Has flag is true when any activity
 * result has that kind of entry, and every flag is false for an empty list.
 */
using VELVERO.BrameLia.Pipes.Activities;
using System.Collections.Generic;
using System.Linq;

namespace VELVERO.BrameLia.Pipes.Validation
{
  public class JobValidationResult
  {
    public static JobValidationResult Success = new JobValidationResult();

    public string Name { get; set; }
    public string DisplayName { get; set; }

    public bool HasWarnings { get { return ActivityValidationResults.Any(rs => rs.HasWarnings); } }
    public bool HasErrors { get { return ActivityValidationResults.Any(rs => rs.HasErrors); } }
    public bool HasRequests { get { return ActivityValidationResults.Any(rs => rs.HasRequests); } }
    public bool HasMessages { get { return ActivityValidationResults.Any(rs => rs.HasMessages); } }

    public List<ActivityValidationResult> ActivityValidationResults { get; set; } = new List<ActivityValidationResult>();
  }
}
