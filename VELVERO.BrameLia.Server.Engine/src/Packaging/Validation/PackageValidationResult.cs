/*
 * Combines the manifest's license-consent flag with the pipe validation results. Each Has* flag is
 * true when any contained result reports it, so an empty list yields false for all four.
 */
using VELVERO.BrameLia.Pipes.Validation;
using System.Collections.Generic;
using System.Linq;

namespace VELVERO.BrameLia.Server.Engine.Packaging.Validation
{
	public class PackageValidationResult
    {
        public bool LicenseConsentNeeded { get; set; }
        public List<PipeValidationResult> PipeValidationResults { get; set; } = new List<PipeValidationResult>();
        public bool HasWarnings => PipeValidationResults.Any(rs => rs.HasWarnings);
        public bool HasErrors => PipeValidationResults.Any(rs => rs.HasErrors);
        public bool HasRequests => PipeValidationResults.Any(rs => rs.HasRequests);
        public bool HasMessages => PipeValidationResults.Any(rs => rs.HasMessages);
    }
}
