/*
 * A named parameter whose value stays untyped until a consumer converts it.
 */
namespace VELVERO.BrameLia.Pipes
{
    public class ParameterValue
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }
}
