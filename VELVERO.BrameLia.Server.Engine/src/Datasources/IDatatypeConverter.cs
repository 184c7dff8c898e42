using VELVERO.BrameLia.Server.Domain.Schema;

namespace VELVERO.BrameLia.Server.Engine.Datasources
{
    public interface IDatatypeConverter
    {
        /// <summary>
        /// Maps to concrete.
        /// </summary>
        /// <param name="datatype">The datatype.</param>
        /// <param name="throwErrorWhenUnknown">if set to <c>true</c> [throw error when unknown].</param>
        /// <returns>System.Object.</returns>
        object MapToConcrete(object datatype, bool throwErrorWhenUnknown = false);
        DataType MapToGeneric(object datatype, bool throwErrorWhenUnknown = false);
    }
}
