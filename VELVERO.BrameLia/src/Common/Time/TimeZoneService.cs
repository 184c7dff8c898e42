using TimeZoneConverter;

namespace VELVERO.BrameLia.Common.Time
{
    /// <summary>
    /// Converts time zone ids.
    /// </summary>
    public class TimeZoneService
    {
        /// <summary>
        /// The Windows id of an IANA time zone, null when there is none.
        /// </summary>
        public string IanaToWindows(string ianaTimeZoneId)
        {
            return TZConvert.TryIanaToWindows(ianaTimeZoneId, out var windowsTimeZoneId) ? windowsTimeZoneId : null;
        }
    }
}
