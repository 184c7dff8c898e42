/*
 * Lifecycle states of a pipe process, with fixed numeric values.
 */
namespace VELVERO.BrameLia.Pipes
{
  public enum PipeProcessState
  {
    New = 0,
    Running = 1,
    Idled = 2,
    Finalized = 3
  }
}
