/*
 * Defines an internal, data-free marker attribute that may appear at most once on a class or
 * struct and is not inherited.
 */
#pragma warning disable 1591

namespace System.Runtime.CompilerServices
{
  [AttributeUsage(
    AttributeTargets.Class |
    AttributeTargets.Struct,
    AllowMultiple = false,
    Inherited = false
  )]
  [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
  [System.Diagnostics.DebuggerNonUserCode]
  internal sealed class UnionAttribute :
    Attribute
  { }
}
