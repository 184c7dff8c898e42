using System.Collections.Generic;
using System.Threading.Tasks;
using VELVERO.BrameLia.Server.Domain.Model;
using VELVERO.BrameLia.Server.Domain.Model.V200;
using VELVERO.BrameLia.Server.Engine.Packaging.Validation;
using VELVERO.BrameLia.Server.Engine.Results;
using Newtonsoft.Json.Schema;

namespace VELVERO.BrameLia.Server.Engine.Migrations
{
    public interface IMigrationEngine
    {
        Task<TestModel> ExportAsync();
        Task<MigrationInfo> GetMigrationInfoAsync(string json);
        Task<JSchema> GetSchemaAsync(ModelVersion version);
        Task ImportAsync(string json, MigrationEngine.ImportOptions options = null);
        Task<ModelInfo> GetModelInfoAsync(string json);
        Task<bool> ValidateJsonAsync(string json, IList<string> messages);
    }
}
