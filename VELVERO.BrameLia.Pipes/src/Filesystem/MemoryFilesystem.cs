using VELVERO.BrameLia.Server.Engine.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Pipes.Filesystem
{
  public class MemoryFilesystem : IFilesystem
  {
    private readonly Dictionary<string, File> _Files = new Dictionary<string, File>(StringComparer.InvariantCultureIgnoreCase);

    public Task<File> GetFileAsync(string filename)
    {
      if(filename.Contains("://"))
      {
        filename = filename.Substring(filename.IndexOf("://") + 3);
      }

      if (!_Files.ContainsKey(filename))
        throw new FileNotFoundException("The file couldn't be found in the MemoryFilesystem.", filename);

      return Task.FromResult(_Files[filename]); 
    }

    public Task AddFileAsync(File file)
    {
      if (file.Name.Contains("://"))
      {
        // The shortened name is written back into the File object the caller passed in.
        file.Name = file.Name.Substring(file.Name.IndexOf("://") + 3);
      }

      // A duplicate name throws instead of replacing the stored file.
      if (_Files.ContainsKey(file.Name))
        throw new AlreadyExistsException("A file with the name '" + file.Name + "' already exists in the MemoryFilesystem.");

      _Files.Add(file.Name, file);

      return Task.CompletedTask;
    }
  }
}
