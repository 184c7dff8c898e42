/*
 * Lists four schema object kinds: catalog, table, view and column.
 */
namespace VELVERO.BrameLia.Server.Engine.Methods.Implementations.SchemaDrift
{
    public enum ObjectType
    {
        Catalog,
        Table,
        View,
        Column
    }
}
