namespace VELVERO.BrameLia.Common.Json
{
    /// <summary>
    /// How <see cref="StringEnumMemberConverter"/> writes an enum member that has no <see cref="EnumMemberAttribute"/>.
    /// </summary>
    public enum StringEnumMemberConverterMode
    {
        NoConversion,
        Lowercase,
        Uppercase
    }
}
