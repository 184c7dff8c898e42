/*
 * Base for handlers that run one activity through validate, pre-execute, execute and post-execute
 * steps, each receiving the pipe run context. ExecuteAsync throws unless overridden, while the
 * other steps do nothing. Validation returns the shared Success result once an activity is
 * attached. The generic subclass exposes the activity as its concrete type.
 */
using VELVERO.BrameLia.Pipes.Validation;
using VELVERO.BrameLia.Server.Engine.Exceptions;
using EnsureThat;
using System;
using System.Threading.Tasks;

namespace VELVERO.BrameLia.Pipes.Activities
{
  public abstract class ActivityHandler
  {
    public virtual Activity Activity { get; internal set; }

    public virtual Task<ActivityValidationResult> ValidateAsync(IPipeRunContext context)
    {
      try
      {
        Ensure.That(Activity, nameof(Activity)).HasValue();
      } catch {
        throw new Exception("The activity is not available!");
      }

      return Task.FromResult(ActivityValidationResult.Success);
    }

    public virtual Task PreExecuteAsync(IPipeRunContext context)
    {
      return Task.CompletedTask;
    }

    public virtual Task ExecuteAsync(IPipeRunContext context)
    {
      throw new NotImplementedException("The ActivityHandler doesn't implement the ExecuteAsync method what is needed at minimum!");
    }

    public virtual Task PostExecuteAsync(IPipeRunContext context)
    {
      return Task.CompletedTask;
    }

    public async Task<Filesystem.File> GetFileFromFilesystemAsync(string filename, IPipeRunContext context)
    {
      var separator = filename.IndexOf(":");
      if(separator < 0)
      {
        throw new NotExistsException("The file '" + filename + "' doesn't name a filesystem. Therefore finding the file is not possible!");
      }
      var fsname = filename.Substring(0, separator);
      Filesystem.IFilesystem filesystem;
      if(!context.Filesystems.TryGetValue(fsname, out filesystem))
      {
        throw new NotExistsException("A filesystem with the name '" + fsname + "' doesn't exist in the PipeRunContext. Therefore finding the file '" + filename + "' is not possible!");
      }

      return await filesystem.GetFileAsync(filename);
    }
  }

  public abstract class ActivityHandler<TActivity> : ActivityHandler where TActivity : Activity
  {
    public new TActivity Activity
    {
      // Returns the base property cast to TActivity, or null if another type was stored.
      get { return base.Activity as TActivity; }
      internal set { base.Activity = value; }
    }
  }
}
