/*
 * Lists parameter units; None, value zero, is the enum default.
 */
namespace VELVERO.BrameLia.Server.Engine.Methods
{
    public enum MethodParameterUnit
    {
        None,
        Percentage,
        Seconds,
        Milliseconds
    }
}
