using System;

namespace VELVERO.BrameLia.Server.Engine.Datasources
{
    public interface IDataConverter
    {
        /// <summary>
        /// Gets the abstraction from type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>Abstraction.</returns>
        (Type conversionType, Func<object, object> conversionFunc) GetAbstractionFromType(Type type);

        /// <summary>
        /// Gets the abstraction from value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>Abstraction.</returns>
        (Type conversionType, Func<object, object> conversionFunc) GetAbstractionFromValue(object value);
    }
}
