using System.Collections.Generic;
using System.Reflection;
using VELVERO.BrameLia.Pipes.Activities;

namespace VELVERO.BrameLia.Pipes
{
    public class PipesContainerBuilderConfigurator
    {
        internal readonly List<Assembly> ActivitesAssemblies = new List<Assembly>();

        public PipesContainerBuilderConfigurator RegisterActivities(Assembly assembly)
        {
            ActivitesAssemblies.Add(assembly);
            return this;
        }
    }
}
