/*
 * Declares two internal attributes: an empty marker class, and a once-per-module attribute whose
 * only state is an integer set by its constructor.
 */
namespace Microsoft.CodeAnalysis { internal sealed class EmbeddedAttribute : System.Attribute {} }
namespace System.Runtime.CompilerServices
{
    [System.AttributeUsage(System.AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : System.Attribute
    {
        /// <summary>
        /// Assigned only in the constructor, which accepts any int without a range check.
        /// </summary>
        public readonly int Version;

        public RefSafetyRulesAttribute(int version) { Version = version; }
    }
}
