/*
 * Measures how different two colors look by converting each from RGB to CIELAB and taking the
 * straight-line distance between them. TooClose compares that distance against a caller's
 * threshold and treats a null color as GamePrimary.
 */
using System;

namespace PlayerPinColors.Core;

/// <summary>CIELAB Delta-E 1976 distance.</summary>
public static class PerceptualColorDistance
{
    public static readonly RgbColor GamePrimary = new RgbColor(1f, 0f, 0f);

    /// <summary>
    /// A null color stands for pure red, so two nulls give a distance of 0 and count as too close
    /// for any positive threshold.
    /// </summary>
    public static bool TooClose(RgbColor? first, RgbColor? second, float threshold) =>
        DeltaE(first ?? GamePrimary, second ?? GamePrimary) < threshold;

    public static float DeltaE(RgbColor first, RgbColor second)
    {
        var firstLab = ToLab(first);
        var secondLab = ToLab(second);
        var l = firstLab.L - secondLab.L;
        var a = firstLab.A - secondLab.A;
        var b = firstLab.B - secondLab.B;
        return (float)Math.Sqrt(l * l + a * a + b * b);
    }

    /// <summary>
    /// Each channel is clamped to 0..1 and linearized with the sRGB curve, mixed into XYZ and
    /// divided by the reference white, then mapped to L*, a* and b*.
    /// </summary>
    private static Lab ToLab(RgbColor color)
    {
        float r = PivotRgb(Clamp01(color.R));
        float g = PivotRgb(Clamp01(color.G));
        float b = PivotRgb(Clamp01(color.B));
        float x = (r * 0.4124f + g * 0.3576f + b * 0.1805f) / 0.95047f;
        float y = r * 0.2126f + g * 0.7152f + b * 0.0722f;
        float z = (r * 0.0193f + g * 0.1192f + b * 0.9505f) / 1.08883f;
        float fx = PivotLab(x);
        float fy = PivotLab(y);
        float fz = PivotLab(z);
        return new Lab(116f * fy - 16f, 500f * (fx - fy), 200f * (fy - fz));
    }

    private static float Clamp01(float value) => value < 0f ? 0f : (value > 1f ? 1f : value);
    /// <summary>
    /// Below the cutoff the curve is a straight line rather than a power, which keeps very dark
    /// values from blowing up.
    /// </summary>
    private static float PivotRgb(float value) =>
        value > 0.04045f ? (float)Math.Pow((value + 0.055f) / 1.055f, 2.4f) : value / 12.92f;
    private static float PivotLab(float value) =>
        value > 0.008856f ? (float)Math.Pow(value, 1f / 3f) : 7.787f * value + 16f / 116f;
    private readonly struct Lab
    {
        internal Lab(float l, float a, float b) { L = l; A = a; B = b; }
        internal float L { get; }
        internal float A { get; }
        internal float B { get; }
    }
}
