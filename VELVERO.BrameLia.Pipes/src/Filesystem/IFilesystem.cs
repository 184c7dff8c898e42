/*
 * Contract for looking up a file by name asynchronously.
 */
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Pipes.Filesystem
{
  public interface IFilesystem
  {
    Task<File> GetFileAsync(string filename);
  }
}
