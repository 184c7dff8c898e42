/*
 * Builds a job from a YAML mapping. The "job" and "displayName" keys are matched
 * case-insensitively, and each item of an optional "activities" sequence becomes an activity
 * through the supplied factory, in sequence order. Each new activity is linked back to this job
 * and to the stage passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VELVERO.BrameLia.Pipes.Activities;
using YamlDotNet.RepresentationModel;

namespace VELVERO.BrameLia.Pipes
{
    public class Job
    {
        public Stage Stage { get; set; }

        public string Name { get; set; }
        public string DisplayName { get; set; }

        public List<Activities.Activity> Activities { get; set; } = new List<Activities.Activity>();

        public override string ToString()
        {
            return $"Job: {Name}";
        }

        public static async Task<Job> FromYamlAsync(YamlMappingNode yamlJob, Stage stage, IActivityFactory activityFactory)
        {
            // Fallback name used when no "job" key exists, such as "Job-" followed by 32 hex
            // digits, since the "n" format drops the hyphens.
            var jobName = $"Job-{Guid.NewGuid():n}";
            // Every key is cast to a scalar node, so a non-scalar key throws here. When nothing
            // matches, FirstOrDefault gives a default pair whose Key is null, which the next line
            // tests.
            var nameEntry = yamlJob.Children.FirstOrDefault(kv => ((YamlScalarNode)kv.Key).Value.Equals("job", StringComparison.InvariantCultureIgnoreCase));
            var name = nameEntry.Key != null ? nameEntry.Value.ToString() : jobName;
            var displayNameEntry = yamlJob.Children.FirstOrDefault(kv => ((YamlScalarNode)kv.Key).Value.Equals("displayName", StringComparison.InvariantCultureIgnoreCase));
            var displayName = displayNameEntry.Key != null ? displayNameEntry.Value.ToString() : name;

            var job = new Job()
            {
                Name = name,
                DisplayName = displayName
            };

            var activitiesEntry = yamlJob.Children.FirstOrDefault(kv => ((YamlScalarNode)kv.Key).Value.Equals("activities", StringComparison.InvariantCultureIgnoreCase));

            if (activitiesEntry.Key != null)
            {
                // These casts throw if "activities" is not a sequence or if one of its items is
                // not a mapping. A job with no "activities" key keeps an empty list.
                var yamlActivities = (YamlSequenceNode)activitiesEntry.Value;
                foreach (YamlNode activityNode in yamlActivities)
                {
                    var yamlActivity = (YamlMappingNode)activityNode;
                    var activity = await activityFactory.GetActivityAsync(yamlActivity);
                    activity.Job = job;
                    activity.Stage = stage;
                    job.Activities.Add(activity);
                }
            }

            return job;
        }
    }
}
