/*
 * Defines two license server states: Online, value zero, then Offline.
 */
namespace VELVERO.BrameLia.Server.Engine.Licensing
{
    public enum LicenseServerStatus
    {
        Online,
        Offline
    }
}
