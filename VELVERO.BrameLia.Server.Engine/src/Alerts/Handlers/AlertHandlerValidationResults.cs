/*
 * Two-state result of validating an alert handler, with Valid as zero.
 */
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Engine.Licensing;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Handlers
{
    public enum AlertHandlerValidationResults
    {
        Valid = 0,

        Invalid = 1
    }
}
