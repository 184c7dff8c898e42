/*
 * Message contract carrying the name of an activity that completed.
 */
namespace VELVERO.BrameLia.Pipes.Messages
{
  public interface IActivityCompletedMessage
  {
    string ActivityName { get; set; }
  }
}
