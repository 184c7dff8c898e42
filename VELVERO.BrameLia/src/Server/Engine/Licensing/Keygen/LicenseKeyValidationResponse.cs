  /*
   * Signed reply to a license key validation, exposing the server's result code as a
   * ValidationResult value.
   */
  using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace VELVERO.BrameLia.Server.Engine.Licensing.Keygen
{
    public class LicenseKeyValidationResponse : ApiResponse
    {
        public LicenseKeyValidationResponse() { }

        public LicenseKeyValidationResponse(ApiResponse apiResponse) : base(apiResponse)
        {
        }

        /// <summary>
        /// Maps meta.constant to the enum by removing underscores and ignoring case; for example,
        /// "NOT_FOUND" would match a member named NotFound. A missing constant gives Unknown, and a
        /// code with no matching member makes Enum.Parse throw.
        /// </summary>
        [JsonIgnore]
        public Common.Keygen.ValidationResult Status
        {
            get 
            {
                if (Response["meta"]["constant"] == null)
                {
                    return Common.Keygen.ValidationResult.Unknown;
                }
                else
                {
                    return (Common.Keygen.ValidationResult)Enum.Parse(typeof(Common.Keygen.ValidationResult), Response["meta"]["constant"].ToString().Replace("_", ""), true);
                
                }
            }
        }
    }
}
