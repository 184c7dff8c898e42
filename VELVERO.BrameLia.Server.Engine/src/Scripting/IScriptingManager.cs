/*
 * Declares script handling: stored script methods with create, read, update and delete by int id,
 * name or global id; parsing a method name from a body; validation of script methods and of test,
 * suite and test rule scripts; merging of imports; attaching script methods to a control script;
 * and building script alert globals from an Autofac lifetime scope and an event context.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Alerts;
using VELVERO.BrameLia.Server.Engine.Alerts.Handlers.Script;

namespace VELVERO.BrameLia.Server.Engine.Scripting
{
    public interface IScriptingManager
    {
        List<string> DefaultImports { get; }
        Task<List<ScriptMethod>> GetAllScriptMethodsAsync();
        Task<ScriptMethod> GetScriptMethodByIdAsync(int scriptMethodId, bool throwOnError = true);
        Task<ScriptMethod> GetScriptMethodByNameAsync(string name, bool throwOnError = true);
        Task<ScriptMethod> GetScriptMethodByGlobalIdAsync(string globalId, bool throwOnError = true);
        Task<ScriptMethod> CreateScriptMethodAsync(string description, string imports, string body);
        Task<ScriptMethod> CreateScriptMethodAsync(string globalId, string description, string imports, string body);
        Task DeleteScriptMethodAsync(int scriptMethodId);
        Task<ScriptMethod> UpdateScriptMethodAsync(int scriptMethodId, string description, string imports, string body);
        Task<string> ParseScriptMethodNameFromBodyAsync(string body, CancellationToken cancellationToken = default(CancellationToken));
        Task ValidateScriptMethodAsync(ScriptMethod scriptMethod, CancellationToken cancellationToken = default(CancellationToken));
        Task ValidateTestControlScriptAsync(string controlScript, CancellationToken cancellationToken = default(CancellationToken));
        Task ValidateSuiteControlScriptAsync(string controlScript, CancellationToken cancellationToken = default(CancellationToken));
        /// <summary>
        /// boundToProbeId is nullable, so a rule script can be validated with null in place of a
        /// probe id.
        /// </summary>
        Task ValidateTestRuleScriptAsync(string imports, string preExecuteScript, string script, string postExecuteScript, int? boundToProbeId, CancellationToken cancellationToken = default(CancellationToken));
        /// <summary>
        /// imports is passed by ref, so the call can replace the caller's list as well as returning
        /// the new script string.
        /// </summary>
        string AttachScriptMethodsToControlScript(string controlScript, ref List<string> imports);
        /// <summary>
        /// previousImports defaults to null and applyDefaultImports to true, so a call that passes
        /// only the imports string gets both defaults.
        /// </summary>
        List<string> MergeImports(string imports, List<string> previousImports = null, bool applyDefaultImports = true);
        Task<ScriptAlertScriptGlobals> BuildScriptAlertScriptGlobalAsync(ILifetimeScope lifetimeScope, EventContext eventContext, CancellationToken cancellationToken);
    }
}
