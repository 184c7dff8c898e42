/*
 * Defines what an artifact installer must provide: an asynchronous validation that returns a
 * result, and an asynchronous execution.
 */
namespace VELVERO.BrameLia.Pipes.Activities.ArtifactInstaller.Installers
{
    using System.Threading.Tasks;

    using VELVERO.BrameLia.Pipes.Activities.ArtifactInstaller.Validation;

    public interface IArtifactInstaller
    {
        /// <summary>
        /// Takes the same activity handler and run context as ExecuteAsync.
        /// </summary>
        Task<ArtifactInstallerValidationResult> ValidateAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context);

        /// <summary>
        /// Returns a plain Task, so execution yields no result value.
        /// </summary>
        Task ExecuteAsync(ActivityHandler<ArtifactInstallerActivity> activityHandler, IPipeRunContext context);
    }
}
