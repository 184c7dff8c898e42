/*
 * Contract that turns a User into the full name text to display.
 */
using VELVERO.BrameLia.Server.Domain;

namespace VELVERO.BrameLia.Server.Engine.Helpers
{
    public interface IFormattingHelper
    {
        string FormatUserFullname(User user);
    }
}
