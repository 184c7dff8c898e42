/*
 * Enumerates three outcome values, Successful, Failed and Excepted, numbered from zero.
 */
using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Engine.Alerts
{
    public enum Outcome
    {
        Successful = 0,

        Failed = 1,

        Excepted = 2
    }
}
