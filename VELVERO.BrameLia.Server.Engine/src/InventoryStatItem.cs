/*
 * Holds counts of tests and probes for one date, each paired with a separate count of the active
 * ones.
 */
using System;

namespace VELVERO.BrameLia.Server.Engine
{
    public class InventoryStatItem
    {
        public DateTime Date { get; set; }

        public int TestsCount { get; set; }

        public int ActiveTestsCount { get; set; }

        public int ProbesCount { get; set; }

        public int ActiveProbesCount { get; set; }
    }
}
