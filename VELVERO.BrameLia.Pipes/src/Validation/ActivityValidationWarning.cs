namespace VELVERO.BrameLia.Pipes.Validation
{
  public class ActivityValidationWarning
  {
    public string Activity { get; set; }
    public string Code { get; set; }
    public string Message { get; set; }
  }
}
