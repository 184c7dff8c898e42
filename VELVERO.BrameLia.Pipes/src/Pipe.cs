/*
 * Builds a pipe from the root YAML mapping. It reads "name" and "displayName" case-insensitively,
 * falling back to a generated name and then to the name. Each mapping in an optional "stages"
 * sequence is handed to Stage.FromYamlAsync with the same activity factory, and stages are added
 * in sequence order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using YamlDotNet.RepresentationModel;
using VELVERO.BrameLia.Pipes.Activities;

namespace VELVERO.BrameLia.Pipes
{
    public class Pipe
    {
        public List<Stage> Stages { get; set; } = new List<Stage>();

        public string Name { get; set; }
        public string DisplayName { get; set; }

        public override string ToString()
        {
            return $"Pipe: {Name}";
        }

        public static async Task<Pipe> FromYamlAsync(YamlMappingNode yamlPipe, IActivityFactory activityFactory)
        {
            // Fallback used when no "name" key exists, such as "Pipe-" plus 32 hex digits with no
            // hyphens.
            var pipeName = $"Pipe-{Guid.NewGuid():n}";
            // The pipe reads its name from "name", while a job reads "job". A non-scalar key in
            // the mapping throws on the cast.
            var nameEntry = yamlPipe.Children.FirstOrDefault(kv => ((YamlScalarNode)kv.Key).Value.Equals("name", StringComparison.InvariantCultureIgnoreCase));
            var name = nameEntry.Key != null ? nameEntry.Value.ToString() : pipeName;
            var displayNameEntry = yamlPipe.Children.FirstOrDefault(kv => ((YamlScalarNode)kv.Key).Value.Equals("displayName", StringComparison.InvariantCultureIgnoreCase));
            var displayName = displayNameEntry.Key != null ? displayNameEntry.Value.ToString() : name;

            var pipe = new Pipe()
            {
                Name = name,
                DisplayName = displayName
            };

            var stagesEntry = yamlPipe.Children.FirstOrDefault(kv => ((YamlScalarNode)kv.Key).Value.Equals("stages", StringComparison.InvariantCultureIgnoreCase));

            if (stagesEntry.Key != null)
            {
                // A "stages" value that is not a sequence, or an item that is not a mapping,
                // throws on these casts. A pipe with no "stages" key ends up with an empty stage
                // list.
                var yamlStages = (YamlSequenceNode)stagesEntry.Value;
                foreach (YamlNode stageNode in yamlStages)
                {
                    var stage = await Stage.FromYamlAsync((YamlMappingNode)stageNode, activityFactory);
                    pipe.Stages.Add(stage);
                }
            }

            return pipe;
        }
    }
}
