/*
 * Contract for getting the handler that matches a given activity.
 */
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Pipes.Activities
{
  public interface IActivityHandlerFactory
  {
    Task<ActivityHandler> GetHandlerAsync<TActivity>(TActivity activity) where TActivity : Activity;
  }
}
