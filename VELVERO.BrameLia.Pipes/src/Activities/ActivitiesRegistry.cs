/*
 * Keeps the registered activity types and a map from each to its handler type. A name matches a
 * type name as given or with Activity appended, ignoring case, so csv finds CsvActivity. Unknown
 * names and unregistered types throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELVERO.BrameLia.Pipes.Activities
{
  public class ActivitiesRegistry : IActivitiesRegistry
  {
    private List<Type> _Activities = new List<Type>();
    private Dictionary<Type, Type> _Handlers = new Dictionary<Type, Type>();

    public void RegisterActivity(Type activityType, Type activityHandlerType)
    {
      _Activities.Add(activityType);
      // Registering a type twice throws here, after it was already appended to _Activities.
      _Handlers.Add(activityType, activityHandlerType);
    }

    public Type GetActivityHandler(Type activityType)
    {
      if (_Handlers.ContainsKey(activityType))
        return _Handlers[activityType];
      throw new Exception("An ActivityHandler for the Activity-Type " + activityType.Name + " was not registred!");
    }

    public Type GetActivityByName(string name)
    {
      var type = _Activities.FirstOrDefault(t => t.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase) || t.Name.Equals(name + "Activity", StringComparison.InvariantCultureIgnoreCase));
      if(type != null)
        return type;

      throw new Exception("An Activity with the name " + name + " was not registred!");
    }
  }
}
