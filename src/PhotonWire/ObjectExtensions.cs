/*
 * Converts boxed Photon parameter values to typed ones without throwing. Every integer type widens
 * to long, and anything else gives null, including a ulong above long.MaxValue. The bool, byte and
 * Guid conversions build on that.
 */
using System.Collections;

namespace VeldeRo.PhotonWire;

/// <summary>Conversions of boxed Photon parameter values; none of them throws.</summary>
public static class ObjectExtensions
{
    public static long? ObjectToLong(this object? v) => v switch
    {
        byte b => b, sbyte sb => sb, short s => s, ushort us => us,
        int i => i, uint ui => ui, long l => l,
        ulong ul when ul <= long.MaxValue => (long)ul,
        _ => null,
    };

    public static bool ObjectToBool(this object? v) => v is bool b ? b : v.ObjectToLong() is { } n && n != 0;

    /// <summary>
    /// A value outside 0..255, such as 300 or -1, gives 0 rather than a truncated byte, and so does
    /// a non-integer.
    /// </summary>
    public static byte ObjectToByte(this object? v) => v.ObjectToLong() is { } n and >= 0 and <= 255 ? (byte)n : (byte)0;

    public static Guid? ObjectToGuid(this object? v)
    {
        if (v is byte[] { Length: 16 } raw) return new Guid(raw);
        // Strings are excluded because they enumerate as chars. Any other sequence, such as a
        // decoded object array of boxed bytes, must hold exactly 16 bytes; a 17th element or a
        // non-byte element gives null.
        if (v is string || v is not IEnumerable seq) return null;
        var bytes = new byte[16];
        int n = 0;
        foreach (var o in seq)
        {
            if (n == 16 || o is not byte b) return null;
            bytes[n++] = b;
        }
        return n == 16 ? new Guid(bytes) : null;
    }

    /// <summary>Lets callers pass int literals as keys (the BCL generic cannot infer from them).</summary>
    public static object? GetValueOrDefault(this Dictionary<byte, object> p, byte key) =>
        p.TryGetValue(key, out var v) ? v : null;
}
