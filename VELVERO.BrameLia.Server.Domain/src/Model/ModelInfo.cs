/*
 * Holds a model version string and counts of each kind of model element; there is no logic, so
 * every value is whatever the code that fills it sets.
 */
namespace VELVERO.BrameLia.Server.Domain.Model
{
    public class ModelInfo
    {
        public string ModelVersion { get; set; }
        public int DataSourcesCount { get; set; }
        public int SuitesCount { get; set; }
        public int TestsCount { get; set; }
        public int ProbesCount { get; set; }
        public int TestRulesCount { get; set; }
        public int SnippetsCount { get; set; }
        public int ParameterListsCount { get; set; }
        public int ScriptMethodsCount { get; set; }

    }
}
