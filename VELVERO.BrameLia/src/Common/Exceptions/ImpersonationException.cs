/*
 * An exception with an optional cause; the wrapping constructor supplies a fixed message.
 */
using System;

namespace VELVERO.BrameLia.Common.Exceptions
{
    public class ImpersonationException : Exception
    {
        public ImpersonationException()
        {
        }

        public ImpersonationException(Exception innerException)
            : base("Couldn't impersonate user.", innerException)
        {
        }
    }
}
