/*
 * Defines the allocation failures: ExceedNoException when no numbers remain, NoPublishInvException
 * when there is no range to allocate from, and ExpiredDateException, which carries only a message.
 */
using System;

namespace EInvoice.Core
{
    public class ExceedNoException : Exception
    {
        public ExceedNoException(string Message):base(Message){ }
    }

    public class NoPublishInvException : Exception
    {
        public NoPublishInvException(string message) : base(message) { }
    }

    public class ExpiredDateException : Exception { 
        public ExpiredDateException(string Message):base(Message){}
    }
}
