/*
 * Lists five conflict-handling choices, each pinned to an explicit integer from zero to four.
 */
namespace VELVERO.BrameLia.Pipes.Activities.ArtifactInstaller
{
    public enum ConflictResolution
    {
        Overwrite = 0,
        Skip = 1,
        Fail = 2,
        New = 3,
        Ask = 4,
    }
}
