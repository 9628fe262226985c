/*
 * Type codes, framing bytes and parameter keys that PhotonDecoder reads and PhotonWriter emits, so
 * changing one value here changes both sides together.
 */
namespace VeldeRo.PhotonWire;

/// <summary>Protocol18 type codes shared by the decoder and the writer.</summary>
static class Protocol18
{
    public const byte Unknown = 0, Bool = 2, Byte = 3, Short = 4, Float = 5, Double = 6, String = 7, Null = 8,
        CompressedInt = 9, CompressedLong = 10, Int1 = 11, Int1Neg = 12, Int2 = 13, Int2Neg = 14,
        Long1 = 15, Long1Neg = 16, Long2 = 17, Long2Neg = 18, Custom = 19, Dictionary = 20, Hashtable = 21,
        ObjectArray = 23, False = 27, True = 28, ShortZero = 29, IntZero = 30, LongZero = 31, FloatZero = 32,
        DoubleZero = 33, ByteZero = 34, Array = 64, BoolArray = 66, ByteArray = 67, ShortArray = 68,
        FloatArray = 69, DoubleArray = 70, StringArray = 71, IntArray = 73, LongArray = 74;

    public const byte Signature = 0xF3, Request = 2, Response = 3, Event = 4, EncryptedFlag = 0x80;
    public const byte CmdReliable = 6, CmdUnreliable = 7, CmdFragment = 8, CrcFlag = 0xCC;
    /// <summary>
    /// These are the parameters where a message carries the game's own code; the decoder prefers
    /// them over the header byte.
    /// </summary>
    public const byte EventCodeKey = 252, OperationCodeKey = 253;
}
