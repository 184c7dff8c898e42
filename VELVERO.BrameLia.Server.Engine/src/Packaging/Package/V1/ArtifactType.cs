/*
 * Lists seven package artifact kinds, from script methods to instance parameters.
 */
namespace VELVERO.BrameLia.Server.Engine.Packaging.Package.V1
{
    public enum ArtifactType
    {
        ScriptMethod,
        Snippet,
        Datasource,
        ParameterList,
        Test,
        Suite,
        InstanceParameter
    }
}
