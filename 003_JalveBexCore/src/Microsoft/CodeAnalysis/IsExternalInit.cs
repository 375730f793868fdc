/*
 * Declares internal attribute classes, visible only within this assembly: a marker attribute with
 * no data in Microsoft.CodeAnalysis, and two attributes in System.Runtime.CompilerServices that
 * carry nullability flags as bytes.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {
        public EmbeddedAttribute()
        {

        }
    }
}
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// AllowMultiple and Inherited are false, so a target carries at most one instance and derived
    /// types do not receive it.
    /// </summary>
    [System.AttributeUsageAttribute((System.AttributeTargets.Class | System.AttributeTargets.Property | System.AttributeTargets.Field | System.AttributeTargets.Event | System.AttributeTargets.Parameter | System.AttributeTargets.ReturnValue | System.AttributeTargets.GenericParameter), AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : System.Attribute
    {
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte a)
        {
            // Wraps the single byte in a one-element array, so readers index NullableFlags the
            // same way whichever constructor ran.
            NullableFlags = new byte[] { a };
        }

        public NullableAttribute(byte[] a)
        {
            // Keeps the caller's array reference without copying, so later changes to that array
            // show through NullableFlags.
            NullableFlags = a;
        }
    }

    /// <summary>Provides information about the public API nullability of a member.</summary>
    [System.AttributeUsageAttribute(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : System.Attribute
    {
        public readonly byte Flag;

        public NullableContextAttribute(byte a)
        {
            Flag = a;
        }
    }
}
