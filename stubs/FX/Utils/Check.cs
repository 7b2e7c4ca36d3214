// Stands in for the FX framework's FX.Utils.Check (outside code that cannot be had): design-by-contract checks.
using System;

namespace FX.Utils
{
    public class PreconditionException : Exception
    {
        public PreconditionException(string message) : base(message) { }
    }

    public static class Check
    {
        /// <summary>Throws PreconditionException with the message unless the assertion holds.</summary>
        public static void Require(bool assertion, string message)
        {
            if (!assertion) throw new PreconditionException(message);
        }
    }
}
