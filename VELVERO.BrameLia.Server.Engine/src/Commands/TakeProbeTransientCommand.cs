using VELVERO.BrameLia.Server.Engine.Results;

namespace VELVERO.BrameLia.Server.Engine.Commands
{
    /// <summary>
    /// Takes a probe without saving it and keeps the preview rows in <see cref="Result"/>.
    /// </summary>
    public class TakeProbeTransientCommand : CommandBase
    {
        public int ProbeId { get; set; }

        public int TakeRows { get; set; } = 10;

        public TakeProbeTransientResult Result { get; set; }
    }
}
