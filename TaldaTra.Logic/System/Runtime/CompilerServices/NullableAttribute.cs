/*
 * Nullability attribute holding a byte array of flags. The single-byte constructor wraps its value
 * in a one-element array, so one flag and several flags are read the same way.
 */
namespace System.Runtime.CompilerServices;

[AttributeUsage(
    AttributeTargets.Class |
    AttributeTargets.Event |
    AttributeTargets.Field |
    AttributeTargets.GenericParameter |
    AttributeTargets.Parameter |
    AttributeTargets.Property |
    AttributeTargets.ReturnValue,
    AllowMultiple = false,
    Inherited = false
)]
internal sealed class NullableAttribute : Attribute
{
    public readonly byte[] NullableFlags;

    public NullableAttribute(byte e)
    {
        NullableFlags = new[] { e };
    }

    public NullableAttribute(byte[] e)
    {
        NullableFlags = e;
    }
}
