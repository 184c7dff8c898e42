/*
 * Contract for recording activity and handler type pairs, and for finding handlers and activity
 * types by name.
 */
using System;

namespace VELVERO.BrameLia.Pipes.Activities
{
  public interface IActivitiesRegistry
  {
    Type GetActivityHandler(Type activityType);
    Type GetActivityByName(string name);

    void RegisterActivity(Type activityType, Type activityHandlerType);
  }
}
