  /*
   * Exception recording which licensing scope failed. It always holds the scope type, and it also
   * names the feature when the failure concerns one feature.
   */
  using VELVERO.BrameLia.Server.Engine.Licensing;
using System;

namespace VELVERO.BrameLia.Server.Engine.Exceptions
{
    public class NotLicensedException : Exception
    {
        public NotLicensedException(NotLicensedScopeType scopeType)
            : base("There is no valid application license!")
        {
            ScopeType = scopeType;
            Scope = null;
        }

        /// <summary>
        /// Scope holds the feature's ToString() text. The single-argument constructor leaves Scope
        /// null and uses a message about the whole application license.
        /// </summary>
        public NotLicensedException(NotLicensedScopeType scopeType, Feature feature)
            : base($"{feature} ({scopeType}) is not licensed!")
        {
            ScopeType = scopeType;
            Scope = feature.ToString();
        }

        public NotLicensedScopeType ScopeType { get; set; }
        public string Scope { get; set; }
    }
}
