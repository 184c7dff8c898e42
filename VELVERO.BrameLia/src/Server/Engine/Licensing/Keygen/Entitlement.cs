  /*
   * Plain data record for one entitlement in a license server reply: its id, name and code.
   */
  using System;

namespace VELVERO.BrameLia.Server.Engine.Licensing.Keygen
{
    public class Entitlement
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
    }
}
