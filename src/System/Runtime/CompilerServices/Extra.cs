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

#pragma warning disable
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute { }
}
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declared locally so the compiler can emit this attribute when the target framework lacks it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    sealed class RefSafetyRulesAttribute : System.Attribute
    {
        public readonly int Version;

        public RefSafetyRulesAttribute(int version) => Version = version;
    }
}
