namespace VELVERO.BrameLia.Common
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// True when the value is of a numeric CLR type (integral, floating point or decimal).
        /// </summary>
        public static bool IsNumber(this object value)
        {
            return value != null && value.GetType().IsNumber();
        }
    }
}
