/*
 * A named file held in memory as a byte array.
 */
namespace VELVERO.BrameLia.Pipes.Filesystem
{
  public class File
  {
    public string Name { get; set; }
    public byte[] Data { get; set; }
  }
}
