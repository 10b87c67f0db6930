/*
 * Turns a digit string into EAN bar modules, where true is a dark module. TryEncode strips
 * non-digits, validates the result as EAN-13 first and then as EAN-8, and calls the matching
 * encoder. Both encoders write start, centre and end guards plus seven-module digit patterns from
 * the L, G and R tables into a fixed-size array through Write, which advances a shared position
 * counter.
 */
using System.Text.RegularExpressions;

namespace IxveRo.Models;

/// <summary>
/// Geçerli EAN-13 / EAN-8 kodlarını çizilecek çubuk (modül) dizisine çevirir.
/// </summary>
public static class GtinSymbols
{
    /// <summary>
    /// On success digits holds the stripped digits and kind is "ean13" or "ean8"; on failure all
    /// three outputs are empty, and digits is cleared even after stripping.
    /// </summary>
    public static bool TryEncode(string? value, out bool[] modules, out string digits, out string kind)
    {
        modules = Array.Empty<bool>();
        digits = "";
        kind = "";
        if (string.IsNullOrWhiteSpace(value)) return false;

        digits = Regex.Replace(value, @"[^\d]", "");
        if (Ean13Check.IsValid(digits))
        {
            kind = "ean13";
            modules = EncodeEan13(digits);
            return true;
        }
        if (Ean8Check.IsValid(digits))
        {
            kind = "ean8";
            modules = EncodeEan8(digits);
            return true;
        }
        digits = "";
        return false;
    }

    /// <summary>
    /// Expects exactly 13 digit characters, as TryEncode ensures; shorter input throws on indexing.
    /// The length 95 is 3 start + 6×7 left + 5 centre + 6×7 right + 3 end modules.
    /// </summary>
    public static bool[] EncodeEan13(string ean)
    {
        var bars = new bool[95];
        int pos = 0;
        Write("101", bars, ref pos);
        // The first digit gets no bars of its own; it only selects which of the six left digits
        // use the G table (entry 1) and which use L (entry 0).
        var parity = Parity(ean[0] - '0');
        for (int i = 1; i <= 6; i++)
        {
            int n = ean[i] - '0';
            Write(parity[i - 1] == 1 ? G[n] : L[n], bars, ref pos);
        }
        Write("01010", bars, ref pos);
        for (int i = 7; i <= 12; i++)
            Write(R[ean[i] - '0'], bars, ref pos);
        Write("101", bars, ref pos);
        return bars;
    }

    /// <summary>
    /// Length 67 is 3 + 4×7 + 5 + 4×7 + 3; all four left digits use the L table, with no parity
    /// digit.
    /// </summary>
    public static bool[] EncodeEan8(string ean)
    {
        var bars = new bool[67];
        int pos = 0;
        Write("101", bars, ref pos);
        for (int i = 0; i < 4; i++)
            Write(L[ean[i] - '0'], bars, ref pos);
        Write("01010", bars, ref pos);
        for (int i = 4; i < 8; i++)
            Write(R[ean[i] - '0'], bars, ref pos);
        Write("101", bars, ref pos);
        return bars;
    }

    /// <summary>
    /// Copies each character of a pattern as one module, '1' being dark, and moves pos past it so
    /// the next call continues where this one ended.
    /// </summary>
    static void Write(string code, bool[] bars, ref int pos)
    {
        foreach (var c in code)
            bars[pos++] = c == '1';
    }

    /// <summary>
    /// A first digit of 0, or any other value, falls to the all-zero array, so every left digit
    /// uses L.
    /// </summary>
    static int[] Parity(int first) => first switch
    {
        1 => new[] { 0, 0, 1, 0, 1, 1 },
        2 => new[] { 0, 0, 1, 1, 0, 1 },
        3 => new[] { 0, 0, 1, 1, 1, 0 },
        4 => new[] { 0, 1, 0, 0, 1, 1 },
        5 => new[] { 0, 1, 1, 0, 0, 1 },
        6 => new[] { 0, 1, 1, 1, 0, 0 },
        7 => new[] { 0, 1, 0, 1, 0, 1 },
        8 => new[] { 0, 1, 0, 1, 1, 0 },
        9 => new[] { 0, 1, 1, 0, 1, 0 },
        _ => new int[6],
    };

    static readonly string[] L =
    {
        "0001101", "0011001", "0010011", "0111101", "0100011",
        "0110001", "0101111", "0111011", "0110111", "0001011"
    };

    static readonly string[] G =
    {
        "0100111", "0110011", "0011011", "0100001", "0011101",
        "0111001", "0000101", "0010001", "0001001", "0010111"
    };

    static readonly string[] R =
    {
        "1110010", "1100110", "1101100", "1000010", "1011100",
        "1001110", "1010000", "1000100", "1001000", "1110100"
    };
}
