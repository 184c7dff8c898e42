/*
 * Lists migration message kinds; Undefined, value zero, is the enum default.
 */
namespace VELVERO.BrameLia.Server.Engine.Results
{
    public enum MigrationMessageType
    {
        Undefined,
        Common,
        AreEqual,
        Delete,
        Add,
        Update,
        Assign,
        Unassign,
        Activate,
        Deactivate
    }
}
