/*
 * Holds one scale barcode parse outcome: a success flag, optional error text, the barcode with its
 * prefix and product code, raw and calculated values with their divisor and type, and expected
 * versus actual check digits.
 */
using IxveRo.Models;

namespace IxveRo.Services.Scale;

public class ScaleParseResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }

    public string Barcode { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string Prefix { get; set; } = string.Empty;

    public decimal RawValue { get; set; }

    public decimal CalculatedValue { get; set; }

    public ScaleValueType ValueType { get; set; }

    public decimal Divisor { get; set; }

    public char? ExpectedCheckDigit { get; set; }

    public char? ActualCheckDigit { get; set; }
}
