/*
 * Message contract carrying a pipe process's state before and after a change.
 */
namespace VELVERO.BrameLia.Pipes.Messages
{
  public interface IPipeProcessStateChangedMessage
  {
    PipeProcessState PreviousState { get; set; }
    PipeProcessState CurrentState { get; set; }
  }
}
