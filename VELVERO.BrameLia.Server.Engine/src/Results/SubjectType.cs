/*
 * Lists subject kinds, from project down to script method; Undefined, value zero, is the enum
 * default.
 */
namespace VELVERO.BrameLia.Server.Engine.Results
{
    public enum SubjectType
    {
        Undefined,
        Common,
        Project,
        Suite,
        Datasource,
        Test,
        Probe,
        Parameter,
        TestRule,
        Snippet,
        ParameterList,
        ScriptMethod
    }
}
