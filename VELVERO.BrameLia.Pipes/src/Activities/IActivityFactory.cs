/*
 * Contract for creating an activity from its YAML mapping node.
 */
using System.Threading.Tasks;
using YamlDotNet.RepresentationModel;

namespace VELVERO.BrameLia.Pipes.Activities
{
  public interface IActivityFactory
  {
     Task<Activity> GetActivityAsync(YamlMappingNode yamlActivity);
  }
}
