/*
 * Registers the pipe services in an Autofac container and links each Activity subclass to exactly
 * one handler. AddPipes registers the core services, runs the optional configure callback on a new
 * configurator, then scans this assembly plus any assemblies the configurator lists. For every
 * Activity subclass found, the one type deriving from ActivityHandler<thatActivity> is registered
 * under that generic base and recorded in a single shared ActivitiesRegistry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using VELVERO.BrameLia.Pipes.Activities;

namespace VELVERO.BrameLia.Pipes
{
  public static class PipesRegistrationExtensions
  {
    public static ContainerBuilder AddPipes(this ContainerBuilder builder, Action<PipesContainerBuilderConfigurator> configure = null)
    {
      // Essential PipeEngine
      builder.RegisterType<PipeEngine>().As<IPipeEngine>();
      builder.RegisterType<MemoryPersistenceProvider>().As<IPersistenceProvider>();
      builder.RegisterType<ActivityFactory>().As<IActivityFactory>();
      builder.RegisterType<ActivityHandlerFactory>().As<IActivityHandlerFactory>();

      builder.RegisterType<PipeProcess>().AsSelf();

      // ActivitiesRegistry
      var activitiesRegistry = new ActivitiesRegistry();
      // The registry is registered as a pre-built instance, and registerActivities fills this same
      // object, so every resolve sees the pairs recorded below.
      builder.RegisterInstance(activitiesRegistry).As<IActivitiesRegistry>();

      // Activities
      var configurator = new PipesContainerBuilderConfigurator();
      // The callback runs before scanning because it is the only way extra assemblies reach
      // registerActivities.
      configure?.Invoke(configurator);

      registerActivities(builder, configurator, activitiesRegistry);

      return builder;
    }

    private static void registerActivities(ContainerBuilder builder, PipesContainerBuilderConfigurator configurator, ActivitiesRegistry registry)
    {
      var assemblies = new List<System.Reflection.Assembly>();
      assemblies.Add(typeof(PipesRegistrationExtensions).Assembly); // Scan our assembly for activities and activityhandlers 
      if(configurator.ActivitiesAssemblies != null && configurator.ActivitiesAssemblies.Count > 0)
        assemblies.AddRange(configurator.ActivitiesAssemblies);

      foreach (var asm in assemblies)
      {
        // get all activities
        var activityTypes = asm.GetTypes().Where(type => type.IsSubclassOf(typeof(Activity))).ToList();
        foreach (var activityType in activityTypes)
        {
          // find corrwesponding handler
          var genericBaseType = typeof(ActivityHandler<>).MakeGenericType(activityType);
          // Handlers are searched only in the activity's own assembly, so a handler placed in
          // another assembly counts as missing.
          var handlerTypes = asm.GetTypes().Where(type => type.IsSubclassOf(genericBaseType)).ToList();
          if (handlerTypes.Count == 0)
            throw new Exception("Couldn't find an ActivityHandler for " + activityType.Name + "!");
          if (handlerTypes.Count > 1)
            throw new Exception("There were multiple ActivityHandlers for " + activityType.Name + "! Only one is allowed!");

          // add to container
          var handlerType = handlerTypes.First();

          builder.RegisterType(handlerType).As(genericBaseType);
          // If an assembly is scanned twice, for example when the configurator lists this one
          // again, the duplicate key makes RegisterActivity throw.
          registry.RegisterActivity(activityType, handlerType);
        }
      }
    }
  }
}
