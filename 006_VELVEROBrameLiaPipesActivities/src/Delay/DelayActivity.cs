using System;
using System.Threading.Tasks;
using VELVERO.BrameLia.Pipes;
using VELVERO.BrameLia.Pipes.Validation;
using Serilog;

namespace VELVERO.BrameLia.Pipes.Activities.Delay
{
    public class DelayActivity : Activity
    {
        public TimeSpan Duration { get; set; }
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
