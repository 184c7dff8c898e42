/*
 * Plain data holder with string Id, Expression and Type, plus a list of Option entries; Options
 * starts null unless assigned.
 */
using System;
using System.Collections.Generic;

namespace VELVERO.BrameLia.Server.Engine.Alerts.Graph
{
    class Field
    {
        public string Id { get; set; }
        public string Expression { get; set; }
        public string Type { get; set; }
        public List<Option> Options { get; set; }
    }
}
