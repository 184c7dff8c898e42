/*
 * Holds a list of TestResultStatItem rows with an overall total and the skip and take paging
 * values.
 */
using System.Collections.Generic;

namespace VELVERO.BrameLia.Server.Engine
{
    public class GetTestResultStatisticsResponse
    {
        public List<TestResultStatItem> Items { get; set; }

        public long Total { get; set; }

        public int Skip { get; set; }

        public int Take { get; set; }
    }
}
