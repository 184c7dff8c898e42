/*
 * Registers the seven artifact installers with the Autofac container so they can be resolved for
 * the handler's constructor. RegisterType uses Autofac's default lifetime, so each resolution gets
 * its own installer and its own field state.
 */
using Autofac;
using VELVERO.BrameLia.Pipes.Activities.ArtifactInstaller.Installers;

namespace VELVERO.BrameLia.Pipes.Activities.ArtifactInstaller
{
    public class Startup
    {
        public static void RegisterComponents(ContainerBuilder builder)
        {
            builder.RegisterType<TestInstaller>();
            builder.RegisterType<DatasourceInstaller>();
            builder.RegisterType<SnippetInstaller>();
            builder.RegisterType<ScriptMethodInstaller>();
            builder.RegisterType<SuiteInstaller>();
            builder.RegisterType<ParameterListInstaller>();
            builder.RegisterType<InstanceParameterInstaller>();
        }
    }
}
