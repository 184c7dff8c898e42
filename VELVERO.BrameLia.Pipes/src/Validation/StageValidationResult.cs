/*
 * Holds the results of a stage's jobs and derives its Has flags by asking each job result, which
 * asks its activity results in turn; an empty list gives false for every flag.
 */
using VELVERO.BrameLia.Pipes.Activities;
using System.Collections.Generic;
using System.Linq;

namespace VELVERO.BrameLia.Pipes.Validation
{
  public class StageValidationResult
  {
    public static StageValidationResult Success = new StageValidationResult();

    public string Name { get; set; }
    public string DisplayName { get; set; }

    public bool HasWarnings { get { return JobValidationResults.Any(rs => rs.HasWarnings); } }
    public bool HasErrors { get { return JobValidationResults.Any(rs => rs.HasErrors); } }
    public bool HasRequests { get { return JobValidationResults.Any(rs => rs.HasRequests); } }
    public bool HasMessages { get { return JobValidationResults.Any(rs => rs.HasMessages); } }

    public List<JobValidationResult> JobValidationResults { get; set; } = new List<JobValidationResult>();
  }
}
