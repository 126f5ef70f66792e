using System.Collections.Generic;
using System.Linq;

/// <summary>
/// This helper class is used to convert a hex string into an array of bytes.
/// </summary>
internal static class Base32Codec
{
    #region Class Data Members

    /// <summary>
    /// Dictionary with the mapping from valid hex string chars to integer values between 0 and 255
    /// </summary>
    private static readonly Dictionary<char, byte> CHAR_TO_BYTE;

    #endregion

    #region Constructors

    /// <summary>
    /// Static constructor
    /// </summary>
    static Base32Codec()
    {
        // Each character maps to its index, giving values 0 to 15.
        CHAR_TO_BYTE = "0123456789ABCDEF".Select((c, i) => new { Char = c, Value = (byte)i }).ToDictionary(item => item.Char, item => item.Value);
    }

    #endregion

    #region Class Methods

    /// <summary>
    /// Convert a hex string into an array of bytes
    /// </summary>
    /// <param name="hexString">The hex string to convert to bytes</param>
    /// <returns>The array of bytes that represent the value of the hex string</returns>
    public static byte[] DecodeToBytes(string hexString)
    {
        if (hexString == null)
            return null;

        // Integer division drops an odd trailing character, so "ABC" yields the single byte 0xAB,
        // and an empty string yields an empty array.
        byte[] bytes = new byte[hexString.Length / 2];

        // The first character of each pair is the high nibble: "7F" gives (7 << 4) | 15 = 127.
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = (byte)((HexCharToByte(hexString[i * 2]) << 4) | HexCharToByte(hexString[i * 2 + 1]));

        return bytes;
    }

    /// <summary>
    /// Convert a single hex character into a byte value
    /// </summary>
    /// <param name="hexChar">The hex character to convert to a byte</param>
    /// <returns>The byte value (between 0 and 255) that represents the hex character</returns>
    private static byte HexCharToByte(char hexChar)
    {
        byte byteValue;

        // Keys are uppercase only, so lowercase input is upper-cased first; any other character
        // throws.
        if (!CHAR_TO_BYTE.TryGetValue(char.ToUpper(hexChar), out byteValue))
            throw new ArgumentException($"Character '{hexChar}' is not a valid hex character", nameof(hexChar));

        return byteValue;
    }

    /// <summary>
    /// Each character of a key part as its value in the key alphabet; a character outside it throws
    /// </summary>
    public static byte[] xdn(string keyPart) =>
        keyPart.Select(c => KeyStore.KeyAlphabet.IndexOf(char.ToUpperInvariant(c)) is var i and >= 0
            ? (byte)i
            : throw new ArgumentException($"Character '{c}' is not in the key alphabet", nameof(keyPart))).ToArray();

    #endregion
}
