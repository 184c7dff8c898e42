/*
 * Holds an identifier and an expression string, both freely settable, with no behaviour of its
 * own.
 */
namespace VELVERO.BrameLia.Server.Engine.Alerts.Graph
{
    class Comparator
    {
        public string Id { get; set; }
        public string Expression { get; set; }
    }
}
