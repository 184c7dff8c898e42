/*
 * Builds a greeting activity from YAML and logs a hello message for the configured first name.
 * FromYamlAsync reads the type, the optional display name and an optional firstname input. It
 * leaves Firstname null when either the inputs block or the key is absent. The handler's
 * ValidateAsync runs the base validation first and only then checks the name, and ExecuteAsync
 * writes the greeting at Information level.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using EnsureThat;
using VELVERO.BrameLia.Pipes;
using VELVERO.BrameLia.Pipes.Validation;
using Serilog;
using YamlDotNet.RepresentationModel;

namespace VELVERO.BrameLia.Pipes.Activities.SayHello
{
    public class SayHelloActivity : Activity
    {
        public string Firstname { get; set; }

        public static Task<Activity> FromYamlAsync(YamlMappingNode yamlActivity)
        {
            var typeKv = yamlActivity.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("activity", StringComparison.InvariantCultureIgnoreCase));

            if (typeKv.Key == null)
            {
                throw new Exception("The activity needs a type-descriptor (e.g. - activity: ActivityType)");
            }

            var name = typeKv.Value.ToString();

            var displayNameKv = yamlActivity.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("displayName", StringComparison.InvariantCultureIgnoreCase));
            var displayName = displayNameKv.Key == null ? name : displayNameKv.Value.ToString();

            var result = new SayHelloActivity
            {
                Name = name,
                DisplayName = displayName,
            };

            // the handler's validation reports a missing firstname
            var yamlInputs = yamlActivity.Children.Where(kv => ((YamlScalarNode) kv.Key).Value.Equals("inputs", StringComparison.InvariantCultureIgnoreCase)).Select(kv => (YamlMappingNode) kv.Value).FirstOrDefault();
            // Unlike the delay parser, this one tolerates a missing inputs block, so a bare
            // activity still builds and the missing name is left to validation.
            if (yamlInputs != null)
            {
                var firstnameKv = yamlInputs.Children.FirstOrDefault(kv => ((YamlScalarNode) kv.Key).Value.Equals("firstname", StringComparison.InvariantCultureIgnoreCase));
                if (firstnameKv.Key != null)
                {
                    result.Firstname = firstnameKv.Value.ToString();
                }
            }

            return Task.FromResult((Activity) result);
        }
    }
	
	public class SayHelloActivityHandler : ActivityHandler<SayHelloActivity>
	{
        private readonly ILogger logger;
        public SayHelloActivityHandler(ILogger logger)
        {
            this.logger = logger;
        }
        public override async Task<ActivityValidationResult> ValidateAsync(IPipeRunContext context)
        {
            //First execute the base validation
            var result = await base.ValidateAsync(context);
            // Any finding from the base validation, even a plain message, is returned as it is and
            // skips the firstname check.
            if (result.HasErrors || result.HasWarnings || result.HasRequests || result.HasMessages)
            {
                return result;
            }

            try
            {
                // This throws for null, empty or whitespace-only text such as "  ". The exception
                // is turned into an INPUT_ERROR result rather than being propagated.
                Ensure.String.IsNotEmptyOrWhiteSpace(Activity.Firstname);
            }
            catch (Exception)
            {
                return ActivityValidationResult.Error(Activity,
                    "INPUT_ERROR",
                    $"The activity is not valid!");
            }

            return ActivityValidationResult.Success;
        }
		public override Task ExecuteAsync(IPipeRunContext context)
		{
			// With Firstname World this logs Hello World!.
			logger.Information($"Hello {Activity.Firstname}!");
			return Task.CompletedTask;
		}
	}
}
