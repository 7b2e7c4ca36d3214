/*
 * Exception that carries only a message, passed on to Exception.
 */
using System;

namespace EInvoice.Core
{
    public class UnAuthorizedException : Exception
    {
        public UnAuthorizedException(string Message)
            : base(Message)
        {
        }
    }
}
