using System;

// Lets the runtime skip accessibility checks so that internal
// members of the referenced game assemblies can be accessed.
#pragma warning disable
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Assembly-level and repeatable, so one attribute can be applied per game assembly whose
    /// internals are accessed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName)
        { }
    }
}
