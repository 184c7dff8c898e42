/*
 * Wraps one raw cell value and converts it only when asked. Each typed property calls Convert<T>,
 * which uses System.Convert.ChangeType and turns any failure into one generic exception naming the
 * target type. Both null and DBNull count as missing. Emptiness also counts empty strings, and the
 * numeric check sends strings and other objects to separate helpers.
 */
using System;
using VELVERO.BrameLia.Common;

namespace VELVERO.BrameLia.Data
{
    public class Data
    {

        private readonly Object _data;
        public Data(Object data)
        {
            _data = data;
        }

        public T Convert<T>()
        {
            try
            {
                // Null or DBNull cannot become a value type such as int or DateTime, so check
                // IsNull before calling those getters.
                return (T)System.Convert.ChangeType(_data, typeof(T));
            }
            catch (Exception)
            {
                // The original exception is not kept, so callers see only the target type's name.
                throw new Exception("Cannot convert the Data-object to the type '"+typeof(T).Name+"'!");
            }
        }

        public string String
        {
            get { return Convert<string>(); }
        }
        public int Integer
        {
            get { return Convert<int>(); }
        }
        public long Long
        {
            get { return Convert<long>(); }
        }

        public short Short
        {
            get { return Convert<short>(); }
        }
        public decimal Decimal
        {
            get { return Convert<decimal>(); }
        }
        public bool Boolean
        {
            get { return Convert<bool>(); }
        }

        public DateTime DateTime
        {
            get { return Convert<DateTime>(); }
        }

        public bool IsNull
        {
            get { return _data == null || _data is DBNull; }
        }
        public bool IsNotNull
        {
            get { return !IsNull; }
        }
        public bool IsEmpty
        {
            get
            {
                // A string of spaces such as " " counts as not empty; a non-string value such as 0
                // is empty only when it is null or DBNull.
                if (_data is string str)
                {
                    return string.IsNullOrEmpty(str);
                }

                return IsNull;

            }
        }
        public bool IsNotEmpty
        {
            get { return !IsEmpty; }
        }

        public bool IsNumeric
        {
            get
            {
                if (_data is string str)
                {
                    return StringExtensions.IsNumericString(str);
                }

                return ObjectExtensions.IsNumber(_data);
            }
        }
        public bool IsNotNumeric
        {
            get { return !IsNumeric; }
        }
    }
}
