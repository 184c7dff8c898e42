/*
 * Plain holder for a LocalDB instance's name, version and sharing details, with no logic.
 */
using System;

namespace VELVERO.BrameLia.Server.Domain.SqlLocalDb
{
    public class InstanceInfo
    {
        public string Name { get; set; }
        public Version Version { get; set; }
        public bool IsShared { get; set; }
        public string SharedName { get; set; }
    }
}
