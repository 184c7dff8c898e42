/*
 * Filter operators are numbered from one, so the value zero has no name.
 */
namespace VELVERO.BrameLia.Server.Engine.ParameterLists
{
    public enum Operator
    {
        Equals = 1,
        Contains = 2
    }
}
