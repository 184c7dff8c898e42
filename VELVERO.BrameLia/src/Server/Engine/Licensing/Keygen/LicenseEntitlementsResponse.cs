  /*
   * Signed license server reply for a license's entitlements, projecting each item of its data
   * array into an Entitlement.
   */
  using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELVERO.BrameLia.Server.Engine.Licensing.Keygen
{
    public class LicenseEntitlementsResponse : ApiResponse
    {
        public LicenseEntitlementsResponse() { }

        public LicenseEntitlementsResponse(ApiResponse apiResponse) : base(apiResponse)
        {
        }

        /// <summary>
        /// Rebuilt from Response on every read, so each access returns a new list. An item whose id
        /// is not a GUID string, or whose attributes lack name or code, throws.
        /// </summary>
        [JsonIgnore]
        public List<Entitlement> Entitlements => Response["data"].Select(d => new Entitlement
        {
            Id = (Guid)d["id"],
            Name = d["attributes"]["name"].ToString(),
            Code = d["attributes"]["code"].ToString()
        }).ToList();
    }
}
