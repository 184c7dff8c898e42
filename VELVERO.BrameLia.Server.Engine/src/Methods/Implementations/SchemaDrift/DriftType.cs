/*
 * Lists nine schema drift kinds: add, remove, generic change, and six property-specific changes.
 */
namespace VELVERO.BrameLia.Server.Engine.Methods.Implementations.SchemaDrift
{
    public enum DriftType
    {
        Add,
        Remove,
        Change,
        OrdinalChange,
        DatatypeChange,
        MaxLengthChange,
        PrecisionChange,
        ScaleChange,
        NullableChange
    }
}
