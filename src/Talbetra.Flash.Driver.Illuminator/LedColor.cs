/*
 * Holds an LED colour as three bytes and converts it to and from "#RRGGBB" text.
 */
using System.Globalization;

namespace Talbetra.Flash.Driver.Illuminator;

/// <summary>
///     Colour of an LED.
/// </summary>
public readonly struct LedColor
{
    public LedColor(byte r, byte g, byte b)
    {
        R = r;
        G = g;
        B = b;
    }

    public byte R { get; }

    public byte G { get; }

    public byte B { get; }

    public static LedColor FromArgb(byte red, byte green, byte blue) => new(red, green, blue);

    /// <summary>
    ///     The colour of "#RRGGBB".
    /// </summary>
    public static LedColor FromHexColor(string hexColor)
    {
        // Leading '#' characters are removed and the rest is parsed as hex, so "#FF8000" gives
        // 0xFF8000. The byte casts keep the low 8 bits of each shift, giving R 255, G 128 and B 0.
        // Text that is not hex throws FormatException.
        var rgb = int.Parse(hexColor.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return new LedColor((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    public override string ToString() => $"#{R:X2}{G:X2}{B:X2}";
}
