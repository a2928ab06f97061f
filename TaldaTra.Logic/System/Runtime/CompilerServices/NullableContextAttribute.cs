/*
 * Nullability context attribute storing one byte flag. It applies once, without inheritance, to
 * classes, delegates, interfaces, methods and structs.
 */
namespace System.Runtime.CompilerServices;

[AttributeUsage(
    AttributeTargets.Class |
    AttributeTargets.Delegate |
    AttributeTargets.Interface |
    AttributeTargets.Method |
    AttributeTargets.Struct,
    AllowMultiple = false,
    Inherited = false
)]
internal sealed class NullableContextAttribute : Attribute
{
    public readonly byte Flag;

    public NullableContextAttribute(byte e)
    {
        Flag = e;
    }
}
