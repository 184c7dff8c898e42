/*
 * Internal states a pipe worker can be in: stopped, idle or busy.
 */
namespace VELVERO.BrameLia.Pipes
{
  enum PipeWorkerState
  {
    Stopped,
    Idle,
    Busy
  }
}
