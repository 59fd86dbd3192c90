using System;

namespace Volund.Control
{
    /// <summary>Marks a class that wraps consumer callbacks.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    internal sealed class CallbackWrapperAttribute : Attribute
    {
    }
}
