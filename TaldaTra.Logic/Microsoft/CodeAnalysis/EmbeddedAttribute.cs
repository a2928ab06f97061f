/*
 * Declares Microsoft.CodeAnalysis.EmbeddedAttribute as an internal, sealed, memberless marker for
 * assemblies, modules, classes, interfaces, delegates, enums and structs.
 */
namespace Microsoft.CodeAnalysis;

[global::System.AttributeUsage(
   global::System.AttributeTargets.Assembly |
   global::System.AttributeTargets.Module |
   global::System.AttributeTargets.Class |
   global::System.AttributeTargets.Interface |
   global::System.AttributeTargets.Delegate |
   global::System.AttributeTargets.Enum |
   global::System.AttributeTargets.Struct)
]
internal sealed class EmbeddedAttribute : global::System.Attribute { }
