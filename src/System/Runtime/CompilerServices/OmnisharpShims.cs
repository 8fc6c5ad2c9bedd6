/*
 * Declares two internal attribute types in framework namespaces; the ref-safety one applies only
 * to modules, once each, and keeps its version in a read-only field.
 */
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed partial class RefSafetyRulesAttribute : Attribute
    {
        public RefSafetyRulesAttribute(int version)
        {
            Version = version;
        }

        public readonly int Version;
    }
}

namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : Attribute
    {
        public EmbeddedAttribute()
        {
        }
    }
}
