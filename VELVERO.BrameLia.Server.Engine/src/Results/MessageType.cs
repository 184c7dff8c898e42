/*
 * Defines three message severities, ordered Info, Warning and Error as values 0 to 2.
 */
namespace VELVERO.BrameLia.Server.Engine.Results
{
    public enum MessageType
    {
        Info,
        Warning,
        Error
    }
}
