using System.Diagnostics;

namespace VELVERO.BrameLia.Common.Time
{
    /// <summary>
    /// Measures a duration that may be paused and resumed.
    /// </summary>
    public class Timekeeper
    {
        private readonly Stopwatch stopwatch = new Stopwatch();

        public long ElapsedMilliseconds => stopwatch.ElapsedMilliseconds;

        public void Start() => stopwatch.Restart();

        public void Pause() => stopwatch.Stop();

        public void Resume() => stopwatch.Start();

        public void Stop() => stopwatch.Stop();
    }
}
