using System;
using System.Linq;

namespace VELVERO.BrameLia.Common
{
    public static class TypeExtensions
    {
        /// <summary>
        /// True for the integral, floating point and decimal types, also when nullable.
        /// </summary>
        public static bool IsNumber(this Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True when the type or one of its base types is a construction of the open generic type.
        /// </summary>
        public static bool IsDerivedFromOpenGenericType(this Type type, Type openGenericType)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                if (t.IsGenericType && t.GetGenericTypeDefinition() == openGenericType)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Finds a type by its (assembly qualified or full) name in the loaded assemblies; null when there is none.
        /// </summary>
        public static Type FindType(string typeName)
        {
            return Type.GetType(typeName)
                   ?? AppDomain.CurrentDomain.GetAssemblies()
                       .Select(a => a.GetType(typeName))
                       .FirstOrDefault(t => t != null);
        }
    }
}
