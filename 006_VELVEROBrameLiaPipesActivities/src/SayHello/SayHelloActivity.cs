using System;
using System.Threading.Tasks;
using EnsureThat;
using VELVERO.BrameLia.Pipes;
using VELVERO.BrameLia.Pipes.Validation;
using Serilog;

namespace VELVERO.BrameLia.Pipes.Activities.SayHello
{
    public class SayHelloActivity : Activity
    {
        public string Firstname { get; set; }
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
            if (result.HasErrors || result.HasWarnings || result.HasRequests || result.HasMessages)
            {
                return result;
            }

            try
            {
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
			logger.Information($"Hello {Activity.Firstname}!");
			return Task.CompletedTask;
		}
	}
}
