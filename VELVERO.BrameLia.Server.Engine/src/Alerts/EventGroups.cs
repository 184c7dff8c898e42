/*
 * Two event groups, which AlertScriptGlobals checks before handing out run or issue data.
 */
namespace VELVERO.BrameLia.Server.Engine.Alerts
{
    public enum EventGroups
    {
        Execution,

        Issues
    }
}
