/*
 * Serializes enum values to JSON strings. For each value the written name is either the name given
 * by this namespace's EnumMemberAttribute or the field name cased according to the shared
 * DefaultMode. WriteJson matches the value's ToString() against the enum's public fields and then
 * reads the attribute from the matching field. Only writing is overridden; reading JSON is left to
 * StringEnumConverter.
 */
using System;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace VELVERO.BrameLia.Common.Json {
    public class StringEnumMemberConverter : StringEnumConverter
    {
        /// <summary>
        ///     Writes the JSON representation of the object.
        /// </summary>
        /// <param name="writer">The <see cref="JsonWriter" /> to write to.</param>
        /// <param name="value">The value.</param>
        /// <param name="serializer">The calling serializer.</param>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // The value must be non-null and of an enum type; anything else throws before any
            // output is written.
            var t = value.GetType();
            if (!t.IsEnum)
            {
                throw new InvalidOperationException("Only type Enum is supported");
            }

            foreach (var field in t.GetFields())
            {
                // Because matching uses ToString(), only single declared members are found. A
                // combined flags value such as "Read, Write" or an undefined number such as 42
                // matches no field and ends in the ArgumentException below.
                if (field.Name == value.ToString())
                {
                    var memberAttribute =
                        Attribute.GetCustomAttribute(field, typeof(EnumMemberAttribute)) as EnumMemberAttribute;
                    string name = null;
                    // Example with DefaultMode Uppercase: a member Active without the attribute is
                    // written as "ACTIVE", while one marked EnumMember("act") is written as "act"
                    // whatever the mode. ToLower and ToUpper use the current culture.
                    if (memberAttribute == null)
                        switch (DefaultMode)
                        {
                            case StringEnumMemberConverterMode.NoConversion:
                                name = field.Name;
                                break;
                            case StringEnumMemberConverterMode.Lowercase:
                                name = field.Name.ToLower();
                                break;
                            case StringEnumMemberConverterMode.Uppercase:
                                name = field.Name.ToUpper();
                                break;
                        }
                    else
                        name = memberAttribute.MemberName;

                    writer.WriteValue(name);
                    return;
                }
            }

            throw new ArgumentException("Enum not found");
        }

        /// <summary>
        /// The field is static and mutable, so a change affects every instance of this converter in
        /// the process. It is read on each write, not captured at construction.
        /// </summary>
        public static StringEnumMemberConverterMode DefaultMode = StringEnumMemberConverterMode.Uppercase;
    }


    /// <summary>
    /// This is this namespace's own attribute, and WriteJson looks up exactly this type.
    /// </summary>
    public class EnumMemberAttribute : Attribute
    {
        public EnumMemberAttribute(string memberName)
        {
            MemberName = memberName;
        }

        public string MemberName { get; set; }
    }
}
