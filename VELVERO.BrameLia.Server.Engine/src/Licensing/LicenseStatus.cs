/*
 * Lists five license states; Valid is the third one, numbered two.
 */
namespace VELVERO.BrameLia.Server.Engine.Licensing
{
    public enum LicenseStatus
    {
        InvalidProductVersion,
        NotYetValid,
        Valid,
        Expired,
        Suspended
    }
}
