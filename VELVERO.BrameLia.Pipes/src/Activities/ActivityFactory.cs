/*
 * Creates an Activity from its YAML mapping: reads the activity key, resolves that name to a
 * registered type through the registry, and calls the type's public static FromYamlAsync on the
 * node through reflection. The awaited task's Result is read through reflection because its
 * generic type is known only at run time.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using YamlDotNet.RepresentationModel;

namespace VELVERO.BrameLia.Pipes.Activities
{
  public class ActivityFactory : IActivityFactory
  {
    private readonly IActivitiesRegistry _ActivitiesRegistry;

    public ActivityFactory(IActivitiesRegistry activitiesRegistry)
    {
      _ActivitiesRegistry = activitiesRegistry;
    }

    public async Task<Activity> GetActivityAsync(YamlMappingNode yamlActivity)
    {
      // get type
      var typeTuple = yamlActivity.Children.FirstOrDefault(kv => ((YamlScalarNode)kv.Key).Value.Equals("activity", StringComparison.InvariantCultureIgnoreCase));
      // A missing activity key throws before any registry lookup.
      if (typeTuple.Key == null)
        throw new Exception("The activity needs a type-descriptor (e.g. - activity: ActivityType)");
      var activityType = typeTuple.Value.ToString();

      // find corresponding activity type in registry

      var methodInfo = _ActivitiesRegistry.GetActivityByName(activityType).GetMethod("FromYamlAsync", BindingFlags.Static | BindingFlags.Public);
      var task = (Task)methodInfo.Invoke(null, new object[] { yamlActivity });
      await task.ConfigureAwait(false);

      return (Activity)task.GetType().GetProperty("Result").GetValue(task);
    }
  }
}
