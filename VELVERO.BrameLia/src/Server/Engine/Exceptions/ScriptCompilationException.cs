  /*
   * Exception that wraps the Roslyn diagnostics from a failed script compilation and exposes them
   * through CompilerErrors, so callers can report each error.
   */
  using System;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;

namespace VELVERO.BrameLia.Server.Engine.Exceptions
{
    public class ScriptCompilationException : Exception
    {
        /// <summary>
        /// The default message states the list count; for example, two diagnostics give "There are
        /// 2 compiler error(s).".
        /// </summary>
        public ScriptCompilationException(List<Diagnostic> compilerErrors)
            : base($"There are {compilerErrors.Count} compiler error(s).")
        {
            CompilerErrors = compilerErrors;
        }

        public ScriptCompilationException(string message, List<Diagnostic> compilerErrors)
            : base(message)
        {
            CompilerErrors = compilerErrors;
        }


        public List<Diagnostic> CompilerErrors { get; set; }
    }
}
