/*
 * Hooks this library into Autofac by passing the container builder on to the artifact-installer
 * module's own registration.
 */
using Autofac;
using VELVERO.BrameLia.Pipes;
using VELVERO.BrameLia.Pipes.Validation;
using VELVERO.BrameLia.Pipes.Activities.ArtifactInstaller;
using VELVERO.BrameLia.Pipes.Activities.Delay;
using VELVERO.BrameLia.Pipes.Activities.SayHello;

namespace VELVERO.BrameLia.Pipes.Activities
{
    public class Startup
    {
        public static void RegisterComponents(Autofac.ContainerBuilder builder)
        {
            ArtifactInstaller.Startup.RegisterComponents(builder);
        }
    }
}
