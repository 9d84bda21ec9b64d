/*
 * Recolors an RGBA icon two ways. Scroll maps each pixel's brightness onto a copper ramp and then
 * adds a glow to the see-through border, while Cooldown turns the icon into dim grey. Both read
 * four bytes per pixel and write to a new array of the same length.
 */
using System;
using UnityEngine;

namespace ScrollOfEscape
{
    /// <summary>Maps greyscale detail to dark, mid, and light copper, preserving alpha.</summary>
    internal static class IconRecolor
    {
        private static readonly float[] Dark = { 0.30f, 0.21f, 0.13f };
        private static readonly float[] Mid = { 0.72f, 0.61f, 0.45f };
        private static readonly float[] Light = { 0.97f, 0.92f, 0.80f };
        private static readonly float[] Glow = { 0.30f, 0.95f, 0.82f };

        internal static byte[] Scroll(byte[] rgba, int width, int height)
        {
            byte[] output = new byte[rgba.Length];
            for (int i = 0; i < rgba.Length; i += 4)
            {
                float lum = Luminance(rgba, i);
                // Two-segment ramp: brightness below one half blends Dark to Mid and the rest
                // blends Mid to Light, with t rescaled to 0..1 inside each half. For lum 0.25, t
                // is 0.5 and red becomes 0.30 + 0.42 * 0.5 = 0.51, stored as 130.
                float[] low = lum < 0.5f ? Dark : Mid;
                float[] high = lum < 0.5f ? Mid : Light;
                float t = lum < 0.5f ? lum * 2f : (lum - 0.5f) * 2f;
                for (int c = 0; c < 3; c++)
                {
                    output[i + c] = ToByte(low[c] + (high[c] - low[c]) * t);
                }

                output[i + 3] = rgba[i + 3];
            }

            // Aura: cyan light around the opaque shape.
            AddGlow(output, width, height, 6);
            return output;
        }

        private static void AddGlow(byte[] rgba, int width, int height, int radius)
        {
            // Alpha is copied first so the distance search reads the shape's original coverage,
            // not the halo being written into rgba during the same pass.
            byte[] cover = new byte[width * height];
            for (int i = 0; i < cover.Length; i++)
            {
                cover[i] = rgba[i * 4 + 3];
            }

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int p = y * width + x;
                    // Pixels at 250 or above keep their colour, and only pixels at 128 or above
                    // count as shape.
                    if (cover[p] >= 250)
                    {
                        continue;
                    }

                    float nearest = float.MaxValue;
                    for (int dy = -radius; dy <= radius; dy++)
                    {
                        for (int dx = -radius; dx <= radius; dx++)
                        {
                            int sx = x + dx;
                            int sy = y + dy;
                            if (sx < 0 || sy < 0 || sx >= width || sy >= height || cover[sy * width + sx] < 128)
                            {
                                continue;
                            }

                            nearest = Math.Min(nearest, dx * dx + dy * dy);
                        }
                    }

                    if (nearest == float.MaxValue)
                    {
                        continue;
                    }

                    // Falloff reaches zero at radius + 1. With radius 6 and a shape pixel 3 away,
                    // proximity is 1 - 3/7 = 0.571 and glow is 0.571 * 0.571 * 0.85 = 0.28.
                    float proximity = Math.Max(0f, 1f - (float)Math.Sqrt(nearest) / (radius + 1));
                    float glow = proximity * proximity * 0.85f;
                    float original = cover[p] / 255f;
                    float alpha = original + glow * (1f - original);
                    // Glow is blended beneath the existing pixel. A fully transparent pixel ends
                    // with alpha equal to glow and exactly the Glow colour, and a transparent
                    // pixel with zero glow is skipped here.
                    if (alpha <= 0f)
                    {
                        continue;
                    }

                    int i = p * 4;
                    for (int c = 0; c < 3; c++)
                    {
                        float over = rgba[i + c] / 255f;
                        rgba[i + c] = ToByte((over * original + Glow[c] * glow * (1f - original)) / alpha);
                    }

                    rgba[i + 3] = ToByte(alpha);
                }
            }
        }

        internal static byte[] Cooldown(byte[] rgba)
        {
            byte[] output = new byte[rgba.Length];
            for (int i = 0; i < rgba.Length; i += 4)
            {
                // Brightness is squeezed into 0.15..0.60, so black becomes 38 and white 153 in
                // every channel.
                byte light = ToByte(0.15f + Luminance(rgba, i) * 0.45f);
                output[i] = output[i + 1] = output[i + 2] = light;
                output[i + 3] = rgba[i + 3];
            }

            return output;
        }

        private static float Luminance(byte[] rgba, int i)
        {
            return (0.299f * rgba[i] + 0.587f * rgba[i + 1] + 0.114f * rgba[i + 2]) / 255f;
        }

        /// <summary>
        /// Clamping before scaling stops blends that overshoot from wrapping when cast to byte.
        /// </summary>
        private static byte ToByte(float value)
        {
            return (byte)Math.Round(Math.Max(0f, Math.Min(1f, value)) * 255f);
        }
    }
}
