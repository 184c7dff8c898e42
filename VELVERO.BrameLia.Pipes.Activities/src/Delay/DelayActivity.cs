/*
 * Builds a delay activity from a YAML mapping and runs it by waiting asynchronously for the
 * configured time. FromYamlAsync reads the type, the optional display name and the required
 * duration input into a DelayActivity. DelayActivityHandler then awaits Task.Delay with that
 * Duration, and its pre- and post-execute hooks write verbose log lines around the wait.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using VELVERO.BrameLia.Pipes;
using VELVERO.BrameLia.Pipes.Validation;
using Serilog;
using YamlDotNet.RepresentationModel;

namespace VELVERO.BrameLia.Pipes.Activities.Delay
{
    public class DelayActivity : Activity
    {
        public TimeSpan Duration { get; set; }

        public static Task<Activity> FromYamlAsync(YamlMappingNode yamlActivity)
        {
            // Keys are matched case-insensitively. When nothing matches, FirstOrDefault on
            // key/value pairs yields a default pair whose Key is null, and the check below relies
            // on that.
            var typeKv = yamlActivity.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("activity", StringComparison.InvariantCultureIgnoreCase));

            if (typeKv.Key == null)
            {
                throw new Exception("The activity needs a type-descriptor (e.g. - activity: ActivityType)");
            }

            var name = typeKv.Value.ToString();

            var displayNameKv = yamlActivity.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("displayName", StringComparison.InvariantCultureIgnoreCase));
            // Without a displayName entry the type name doubles as the display name, so activity:
            // Delay gives the DisplayName Delay.
            var displayName = displayNameKv.Key == null ? name : displayNameKv.Value.ToString();

            var result = new DelayActivity
            {
                Name = name,
                DisplayName = displayName,
            };

            var yamlInputs = yamlActivity.Children.Where(kv => ((YamlScalarNode) kv.Key).Value.Equals("inputs", StringComparison.InvariantCultureIgnoreCase)).Select(kv => (YamlMappingNode) kv.Value).FirstOrDefault();
            var durationKv = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("duration", StringComparison.InvariantCultureIgnoreCase));

            if (durationKv.Key == null)
            {
                throw new Exception("No duration defined!");
            }

            // The value is parsed as a constant-format TimeSpan, so duration: 00:00:05 gives five
            // seconds and 1.02:00:00 gives one day and two hours; text that cannot be parsed
            // throws a FormatException.
            result.Duration = TimeSpan.Parse(durationKv.Value.ToString(), CultureInfo.InvariantCulture);

            return Task.FromResult((Activity) result);
        }
    }
    
	public class DelayActivityHandler : ActivityHandler<DelayActivity>
	{
        private readonly ILogger Logger;
        public DelayActivityHandler(ILogger logger)
        {
            Logger = logger;
        }

        public override Task PreExecuteAsync(IPipeRunContext context)
        {
            Logger.Verbose("Starting delay");
            return base.PreExecuteAsync(context);
        }

        public override Task ExecuteAsync(IPipeRunContext context)
        {
            return Task.Delay(Activity.Duration);
        }

        public override Task PostExecuteAsync(IPipeRunContext context)
        {
            Logger.Verbose("Delay completed");
            return base.PostExecuteAsync(context);
        }
    }
}
