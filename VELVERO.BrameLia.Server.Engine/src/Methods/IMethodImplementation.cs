/*
 * Declares the contract for a test method: async evaluation of a test context under execution
 * options, plus parameter definitions, message translations keyed by an integer and then a string,
 * optional probe count bounds, and issue processing definitions.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Engine.Results;
using VELVERO.BrameLia.Server.Engine.Scripting;

namespace VELVERO.BrameLia.Server.Engine.Methods
{
    public interface IMethodImplementation
    {
        Task<EvaluateTestResult> EvaluateTestResultAsync(TestContext context, ExecutionOptions options, CancellationToken cancellationToken);

        List<MethodParameterDefinition> ParameterDefinitions { get; }
        Dictionary<int, Dictionary<string, string>> MessageTranslations { get; }
        int? MinProbesCount { get; }
        int? MaxProbesCount { get; }
		List<IssueProcessingDefinition> IssueProcessingDefinitions { get; }
    }
}
