/*
 * Resolves an activity's handler from the Autofac scope. ActivityHandler<> is closed over the
 * activity's runtime type, which is the key registration used, and the activity is attached to the
 * handler before it is returned.
 */
using Autofac;
using Autofac.Core;
using VELVERO.BrameLia.Pipes.Activities;
using System;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Pipes.Activities
{
  public class ActivityHandlerFactory : IActivityHandlerFactory
  {
    private readonly ILifetimeScope _LifetimeScope;

    public ActivityHandlerFactory(ILifetimeScope lifetimeScope)
    {
      _LifetimeScope = lifetimeScope;
    }

    public Task<ActivityHandler> GetHandlerAsync<TActivity>(TActivity activity) where TActivity : Activity
    {
      Type genericHandlerType;

      try
      {
        genericHandlerType = typeof(ActivityHandler<>).MakeGenericType(activity.GetType());
      }
      catch (Exception)
      {
        throw new Exception("Couldn't find an ActivityHandler for " + activity.GetType().Name + "!");
      }

      // Resolve throws if no handler was registered for that runtime type.
      var instance = _LifetimeScope.Resolve(genericHandlerType) as ActivityHandler;
      instance.Activity = activity;

      return Task.FromResult(instance);
    }
  }
}
