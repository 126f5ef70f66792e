namespace Oblatix.ManicTime.Shared.Utils;

/// <summary>Base32 text, five bits a character (RFC 4648 alphabet unless another is given, no padding).</summary>
public static class Base32
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string ConvertToString(byte[] data, string alphabet = Alphabet)
    {
        var text = new System.Text.StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            // Only the low 12 bits are ever read, so the bits that shift out of the int do no
            // harm.
            buffer = (buffer << 8) | b;
            for (bits += 8; bits >= 5; bits -= 5)
                text.Append(alphabet[(buffer >> (bits - 5)) & 31]);
        }

        // Leftover bits are padded with zeros on the right, so 0xFF ends with binary 11100, '4',
        // giving "74".
        if (bits > 0)
            text.Append(alphabet[(buffer << (5 - bits)) & 31]);
        return text.ToString();
    }
}

public static class EnumerableExtensions
{
    public static bool None<T>(this IEnumerable<T> source) => !source.Any();
}
