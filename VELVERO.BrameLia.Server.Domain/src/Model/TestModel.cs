/*
 * Empty abstract base; its protected constructor lets only subclasses create instances.
 */
namespace VELVERO.BrameLia.Server.Domain.Model
{
    public abstract class TestModel
    {
        protected TestModel()
        {
        }
    }
}
