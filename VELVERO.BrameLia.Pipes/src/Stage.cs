/*
 * Builds a Stage and its jobs from one YAML mapping node. Keys are matched ignoring case: stage
 * gives the name, displayName the display name, and jobs a sequence whose items are passed in
 * document order to Job.FromYamlAsync along with the shared activity factory.
 */
using VELVERO.BrameLia.Pipes.Activities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using YamlDotNet.RepresentationModel;

namespace VELVERO.BrameLia.Pipes
{
  public class Stage
  {
    public string Name { get; set; }
    public string DisplayName { get; set; }

    public List<Job> Jobs { get; set; } = new List<Job>();

    public override string ToString()
    {
      return "Stage: " + Name;
    }

    public static async Task<Stage> FromYamlAsync(YamlMappingNode yamlStage, IActivityFactory activityFactory)
    {
      // Fallback name, Stage- followed by 32 hex digits without dashes, used when the stage key is
      // absent.
      var stageGUID = string.Format("Stage-{0:n}", Guid.NewGuid());
      // Name
      var nameTuple = yamlStage.Children.FirstOrDefault(kv => ((YamlScalarNode)kv.Key).Value.Equals("stage", StringComparison.InvariantCultureIgnoreCase));
      // A missing key yields a default pair whose Key is null; a non-scalar key makes the cast in
      // the lookup throw.
      var stageName = nameTuple.Key != null ? nameTuple.Value.ToString() : stageGUID;

      // DisplayName
      var displayNameTuple = yamlStage.Children.FirstOrDefault(kv => ((YamlScalarNode)kv.Key).Value.Equals("displayName", StringComparison.InvariantCultureIgnoreCase));
      // Without displayName the stage name is used, which may be the generated one.
      var displayName = displayNameTuple.Key != null ? displayNameTuple.Value.ToString() : stageName;

      var stage = new Stage()
      {
        Name = stageName,
        DisplayName = displayName
      };

      // Jobs
      var jobTuple = yamlStage.Children.FirstOrDefault(kv => ((YamlScalarNode)kv.Key).Value.Equals("jobs", StringComparison.InvariantCultureIgnoreCase));
      if (jobTuple.Key != null)
      {
        // The cast throws if jobs is not a sequence, and every item must be a mapping.
        var sequenceNode = (YamlSequenceNode)jobTuple.Value;
        foreach (var yamlJob in sequenceNode)
        {
          var job = await Job.FromYamlAsync((YamlMappingNode)yamlJob, stage, activityFactory);
          job.Stage = stage;
          stage.Jobs.Add(job);
        }
      }

      return stage;
    }
  }
}
