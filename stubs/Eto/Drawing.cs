// Stand-in for Eto.Forms written for Rig's build and host (only what Rig, its host and tests use); this is not Eto itself.
namespace Eto.Drawing;

public readonly record struct Size(int Width, int Height);

public readonly record struct Padding(int Horizontal, int Vertical)
{
    public Padding(int all) : this(all, all) { }
}

/// <summary>An RGBA colour with float components in 0..1.</summary>
public readonly record struct Color
{
    public Color(float red, float green, float blue, float alpha = 1f)
    {
        R = red;
        G = green;
        B = blue;
        A = alpha;
    }

    public float R { get; }
    public float G { get; }
    public float B { get; }
    public float A { get; }

    public byte Rb => ToByte(R);
    public byte Gb => ToByte(G);
    public byte Bb => ToByte(B);
    public byte Ab => ToByte(A);

    /// <summary>Components are 0..255, in Eto's order: red, green, blue, alpha.</summary>
    public static Color FromArgb(int red, int green, int blue, int alpha = 255) =>
        new(red / 255f, green / 255f, blue / 255f, alpha / 255f);

    private static byte ToByte(float value) => (byte)Math.Round(Math.Clamp(value, 0f, 1f) * 255f);
}

public static class SystemColors
{
    public static Color Control => Color.FromArgb(240, 240, 240);
    public static Color ControlText => Color.FromArgb(0, 0, 0);
}

public enum SystemFont
{
    Default,
    Bold,
}

public class Font
{
    public Font(SystemFont systemFont, float size) => Size = size;

    public float Size { get; }
}

public static class SystemFonts
{
    /// <summary>The bold system font; 9 points unless a size is given.</summary>
    public static Font Bold(float? size = null) => new(SystemFont.Bold, size ?? 9f);
}
