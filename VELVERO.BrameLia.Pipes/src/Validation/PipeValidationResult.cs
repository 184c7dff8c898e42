/*
 * Top of the validation result tree: one result per stage, and each Has flag is true when any
 * stage, and so any job or activity below it, reports that kind of entry.
 */
using System.Collections.Generic;
using System.Linq;

namespace VELVERO.BrameLia.Pipes.Validation
{
  public class PipeValidationResult
  {
    public static PipeValidationResult Success = new PipeValidationResult();

    public string Name { get; set; }
    public string DisplayName { get; set; }

    public bool HasWarnings { get { return StageValidationResults.Any(rs => rs.HasWarnings); } }
    public bool HasErrors { get { return StageValidationResults.Any(rs => rs.HasErrors); } }
    public bool HasRequests { get { return StageValidationResults.Any(rs => rs.HasRequests); } }
    public bool HasMessages { get { return StageValidationResults.Any(rs => rs.HasMessages); } }

    public List<StageValidationResult> StageValidationResults { get; set; } = new List<StageValidationResult>();
  }
}
