/*
 * Lists the kinds of artifact that an installer result can be tagged with.
 */
namespace VELVERO.BrameLia.Pipes.Activities.ArtifactInstaller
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
