/*
 * Carries the filesystems and parameters for one validation or run, with parameter names matched
 * case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VELVERO.BrameLia.Pipes.Filesystem;

namespace VELVERO.BrameLia.Pipes
{
    public class PipeRunContext : IPipeRunContext
    {
        public Dictionary<string, IFilesystem> Filesystems { get; set; } = new Dictionary<string, IFilesystem>();
        public List<ParameterValue> Parameters { get; set; } = new List<ParameterValue>();

        /// <summary>
        /// Returns the first match, so later entries with a duplicate name are ignored, and returns
        /// null when nothing matches. HasParameter asks the same question without returning the
        /// value.
        /// </summary>
        public ParameterValue GetParameter(string name)
        {
            return Parameters.FirstOrDefault(p => p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
        }

        public bool HasParameter(string name)
        {
            return Parameters.Any(p => p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
        }
    }
}
