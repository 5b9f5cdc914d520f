/*
 * Picks a window header colour from an icon's raw BGRA pixels. Opaque pixels are split into
 * neutral ones and coloured ones, and the coloured ones vote by weight into 24 hue buckets. The
 * winning bucket's average colour is then pulled into a saturation and brightness band before it
 * becomes bytes. Mostly-gray icons get one of two grays instead, and RelativeLuminance with
 * UsesDarkText lets callers pick a text colour over any tint.
 */
namespace Bowerbird.Logic;

/// <summary>
/// The colour a window wears at its top when something apart from local is
/// on its face.
/// </summary>
public sealed record HeaderTint
{
    /// <summary>Local's neutral gray-blue.</summary>
    public static readonly HeaderTint Neutral = FromUnit(0.42, 0.45, 0.51);

    /// <summary>Remote's theme colour.</summary>
    public static readonly HeaderTint Remote = new(0x2F, 0x4F, 0xE0);

    public byte R { get; init; }
    public byte G { get; init; }
    public byte B { get; init; }

    public HeaderTint(byte R, byte G, byte B) => (this.R, this.G, this.B) = (R, G, B);

    public void Deconstruct(out byte R, out byte G, out byte B) => (R, G, B) = (this.R, this.G, this.B);

    /// <summary>Dark text over light tints.</summary>
    public bool UsesDarkText => RelativeLuminance > 0.42;

    /// <summary>
    /// Standard sRGB relative luminance, from 0 for black to 1 for white; pure green gives 0.7152
    /// and so takes dark text, while pure blue gives 0.0722 and keeps light text.
    /// </summary>
    public double RelativeLuminance
    {
        get
        {
            static double Linear(double c) => c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
            return 0.2126 * Linear(R / 255.0) + 0.7152 * Linear(G / 255.0) + 0.0722 * Linear(B / 255.0);
        }
    }

    private static HeaderTint FromUnit(double r, double g, double b) => new(ToByte(r), ToByte(g), ToByte(b));
    /// <summary>
    /// Clamps inputs to 0..1 before scaling, so every result stays within a byte; for example 0.42
    /// becomes 107.
    /// </summary>
    private static byte ToByte(double v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);

    // Only pixels that are plainly a hue count toward the colour, weighted by
    // how colourful and how bright they are, over twenty-four hue buckets.
    // Gray, white and black pixels only decide which gray a mostly-gray icon
    // gets; otherwise the dominant bucket is taken.
    public static HeaderTint FromIconPixels(byte[] bgra, int width, int height)
    {
        // bgra needs at least width*height*4 bytes in B, G, R, A order. hist holds each bucket's
        // total weight and sum holds its weighted colour totals, so dividing one by the other
        // later gives a weighted average colour.
        var hist = new double[24];
        var sum = new (double R, double G, double B)[24];
        double neutral = 0, neutralBrightness = 0;

        for (var i = 0; i < width * height; i++)
        {
            var a = bgra[i * 4 + 3] / 255.0;
            if (a <= 0.6) continue;                       // the icon's transparent frame

            // Channels are divided by alpha, treating the pixels as premultiplied, and capped at
            // 1; alpha here is always above 0.6, so the division is never by zero.
            double r = Math.Min(1, bgra[i * 4 + 2] / 255.0 / a);
            double g = Math.Min(1, bgra[i * 4 + 1] / 255.0 / a);
            double b = Math.Min(1, bgra[i * 4] / 255.0 / a);

            double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
            double sat = max == 0 ? 0 : (max - min) / max;
            double value = max;

            if (sat < 0.22 || value < 0.15)              // gray, a white panel, or black
            {
                neutral++;
                neutralBrightness += value;
                continue;
            }

            // Weight by how colorful and how bright: washed out tints and
            // near-black fringes cannot outvote the icon's real colors.
            var bucket = Math.Min(23, (int)(Hue(r, g, b, max, min) * 24));
            // For an opaque pure red pixel, sat 1 and value 1 give weight 1.4 in bucket 0, so
            // about nine such pixels lift the total past the mostly-gray limit of 12.
            var weight = sat * (0.4 + value);
            hist[bucket] += weight;
            sum[bucket].R += r * weight;
            sum[bucket].G += g * weight;
            sum[bucket].B += b * weight;
        }

        // Empty or fully transparent icons land here too: with no neutral pixels Neutral is
        // returned, a mean neutral brightness under 0.4 gives the darker gray, and anything else
        // gives the lighter one.
        if (hist.Sum() <= 12)                            // a mostly-gray icon
            return neutral == 0 ? Neutral
                : neutralBrightness / neutral < 0.4 ? FromUnit(0.26, 0.27, 0.29)
                : FromUnit(0.44, 0.45, 0.47);

        // IndexOf takes the first maximum, so ties go to the lowest bucket; the total exceeds 12
        // here, so f is never zero.
        var best = Array.IndexOf(hist, hist.Max());       // the most colorful bucket wins
        double f = hist[best];
        double r2 = sum[best].R / f, g2 = sum[best].G / f, b2 = sum[best].B / f;

        // Kept at its hue but clamped into a band of saturation and brightness,
        // with the band depending on where the hue lies.
        double max2 = Math.Max(r2, Math.Max(g2, b2));
        double min2 = Math.Min(r2, Math.Min(g2, b2));
        var hue = Hue(r2, g2, b2, max2, min2);
        var sat2 = max2 == 0 ? 0 : (max2 - min2) / max2;
        var val2 = max2;
        // On Hue's 0..1 scale, the yellow band keeps value between 0.86 and 0.98, the green band
        // between 0.42 and 0.68, and all other hues between 0.42 and 0.86.
        var yellow = hue is > 0.085 and < 0.185;
        var green = hue is >= 0.185 and < 0.52;
        var low = yellow ? 0.86 : 0.42;
        var high = yellow ? 0.98 : green ? 0.68 : 0.86;
        var (cr, cg, cb) = FromHsv(hue,
            Math.Clamp(sat2, 0.45, 0.9),
            Math.Clamp(val2, low, high));
        return FromUnit(cr, cg, cb);
    }

    // Hue on a 0..1 scale.
    private static double Hue(double r, double g, double b, double max, double min)
    {
        var d = max - min;
        if (d == 0) return 0;
        var h = max == r ? (g - b) / d : max == g ? 2 + (b - r) / d : 4 + (r - g) / d;
        // % keeps a negative's sign, so the next line wraps it: r=1, g=0, b=0.5 gives -0.5/6 and
        // then 0.9167.
        h = h / 6 % 1;
        return h < 0 ? h + 1 : h;
    }

    private static (double R, double G, double B) FromHsv(double h, double s, double v)
    {
        var i = (int)Math.Floor(h * 6) % 6;
        var f = h * 6 - Math.Floor(h * 6);
        var p = v * (1 - s);
        var q = v * (1 - f * s);
        var t = v * (1 - (1 - f) * s);
        return i switch
        {
            0 => (v, t, p),
            1 => (q, v, p),
            2 => (p, v, t),
            3 => (p, q, v),
            4 => (t, p, v),
            _ => (v, p, q),
        };
    }
}
