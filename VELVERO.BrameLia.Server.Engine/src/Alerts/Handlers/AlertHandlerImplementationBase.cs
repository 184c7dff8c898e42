/*
 * Base class giving alert handler implementations typed lookups into an XML configuration
 * document, falling back to defaults when a value is absent.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Handlers
{
    public class AlertHandlerImplementationBase
    {
        /// <summary>
        /// Takes the text of the first element anywhere in the document whose name equals key with
        /// no namespace; a null config or no such element returns defaultValue.
        /// </summary>
        protected string getConfigValue(string key, string defaultValue, XDocument config)
        {
            var result = defaultValue;

            if (config != null)
            {
                var element = config
                    .Descendants(XName.Get(key))
                    .FirstOrDefault();

                if (element != null)
                    result = element.Value;
                else
                    return defaultValue;
            }
            
            return result;
        }

        protected int getConfigValueInt32(string key, int defaultValue, XDocument config)
        {
            var str = this.getConfigValue(key, defaultValue.ToString(), config);
            // An element that exists but is empty falls back to defaultValue; text that is not an
            // integer throws.
            if (string.IsNullOrEmpty(str))
                return defaultValue;

            int result = 0;
            if (int.TryParse(str, out result))
            {
                return result;
            }

            throw new Exception($"The config-value '{str}' with the key '{key}' is not a valid Int32!");
        }
    }
}
