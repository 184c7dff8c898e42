/*
 * Declares moving test models to and from JSON: export of the V200 test model, import with
 * optional settings, migration and model info read from JSON, a JSON schema for each model
 * version, and validation that returns a bool beside a caller-supplied message list. The using
 * aliases pin TestModel to the V200 namespace.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain.Model;
using VELVERO.BrameLia.Server.Domain.Model.V200;
using VELVERO.BrameLia.Server.Engine.Packaging.Validation;
using VELVERO.BrameLia.Server.Engine.Results;
using NJsonSchema;
using TestModel = VELVERO.BrameLia.Server.Domain.Model.V200.TestModel;
using ModelInfo = VELVERO.BrameLia.Server.Domain.Model.ModelInfo;

namespace VELVERO.BrameLia.Server.Engine.Migrations
{
    public interface IMigrationEngine
    {
        Task<TestModel> ExportAsync();
        Task<MigrationInfo> GetMigrationInfoAsync(string json);
        Task<JsonSchema> GetSchemaAsync(ModelVersion version);
        Task ImportAsync(string json, MigrationEngine.ImportOptions options = null);
        Task<ModelInfo> GetModelInfoAsync(string json);
        Task<bool> ValidateJsonAsync(string json, IList<string> messages);
    }
}
