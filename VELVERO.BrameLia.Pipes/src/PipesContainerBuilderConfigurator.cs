/*
 * Collects the assemblies to register activities from. RegisterActivities returns the same
 * instance so calls can be chained, and adding an assembly twice keeps both entries.
 */
using System.Collections.Generic;
using System.Reflection;
using VELVERO.BrameLia.Pipes.Activities;

namespace VELVERO.BrameLia.Pipes
{
    public class PipesContainerBuilderConfigurator
    {
        internal readonly List<Assembly> ActivitiesAssemblies = new List<Assembly>();

        public PipesContainerBuilderConfigurator RegisterActivities(Assembly assembly)
        {
            ActivitiesAssemblies.Add(assembly);
            return this;
        }
    }
}
