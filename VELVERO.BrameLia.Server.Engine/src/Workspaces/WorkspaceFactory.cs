/*
 * Resolves an IWorkspace from the Autofac scope, passing the requested mode as a named parameter
 * "mode" that matches the mode argument of SQLiteWorkspace's constructor.
 */
using Autofac;

namespace VELVERO.BrameLia.Server.Engine.Workspaces
{
    public class WorkspaceFactory
    {
        private readonly ILifetimeScope lifetimeScope;

        public WorkspaceFactory(ILifetimeScope lifetimeScope)
        {
            this.lifetimeScope = lifetimeScope;
        }

        public IWorkspace GetWorkspace(WorkspaceMode mode)
        {
            return this.lifetimeScope.Resolve<IWorkspace>(new NamedParameter("mode", mode));
        }
    }
}
