/*
 * Reuses the base model info unchanged under this namespace's own type name.
 */
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain.Model.V200
{
    public class ModelInfo : Domain.Model.ModelInfo
    {
    }
}
