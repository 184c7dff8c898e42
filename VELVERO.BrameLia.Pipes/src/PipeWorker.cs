/*
 * Consumes two MassTransit message types and only logs them through Serilog: the name of a
 * completed activity, and a pipe process state change written as uppercase names such as
 * NEW->RUNNING. Both handlers change no state and return an already completed task.
 */
using VELVERO.BrameLia.Pipes.Messages;
using MassTransit;
using Serilog;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Pipes
{
  public class PipeWorker :
    IConsumer<IActivityCompletedMessage>,
    IConsumer<IPipeProcessStateChangedMessage>
  {
    private readonly ILogger _Logger;

    public PipeWorker(ILogger logger)
    {
      _Logger = logger;
    }

    public Task Consume(ConsumeContext<IActivityCompletedMessage> context)
    {
      var activityName = context.Message.ActivityName;
      _Logger.Information("Message received: Activity completed {ActivityName}", activityName);

      return Task.CompletedTask;
    }

    public Task Consume(ConsumeContext<IPipeProcessStateChangedMessage> context)
    {
      // The enum member name is uppercased, so Idled logs as IDLED.
      var previousState = context.Message.PreviousState.ToString().ToUpper();
      var currentState = context.Message.CurrentState.ToString().ToUpper();
      _Logger.Information("Message received: PipeProcess State Changed {PreviousState}->{CurrentState}", previousState, currentState);

      return Task.CompletedTask;
    }
  }
}
