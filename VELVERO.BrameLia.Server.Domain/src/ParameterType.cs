namespace VELVERO.BrameLia.Server.Domain
{
    /// <summary>
    /// The data type of a parameter value, stored upper-case.
    /// </summary>
    public enum ParameterType
    {
        String,
        Boolean,
        Integer,
        Numeric,
        DateTime,
        Date,
        Password,
        XML
    }
}
