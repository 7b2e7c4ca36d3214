// Stands in for the FX framework's IgnoreJsonMemberAttribute (outside code that cannot be had):
// marks a property that JSON output of the entity leaves out.
using System;

namespace FX.Utils
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public sealed class IgnoreJsonMemberAttribute : Attribute
    {
    }
}
