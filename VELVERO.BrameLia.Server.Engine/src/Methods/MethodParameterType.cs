/*
 * Lists the five value kinds a method parameter can declare.
 */
namespace VELVERO.BrameLia.Server.Engine.Methods
{
    public enum MethodParameterType
    {
        Integer,
        Decimal,
        String,
        Datasource,
        List
    }
}
