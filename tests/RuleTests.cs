/*
 * Checks the pure rules behind recall, the requirement parser and the icon recolouring, using
 * small inputs with known outputs.
 */
using System.Linq;
using Xunit;

namespace ScrollOfEscape.Tests
{
    /// <summary>The rules that the recall, the recipe and the icons rest on.</summary>
    public class RuleTests
    {
        [Theory]
        [InlineData("Wood:20, Stone, Wood:40", "Wood:60 Stone:1")]
        [InlineData("Wood:0", "'Wood:0'")]
        [InlineData("Wood:x", "'Wood:x'")]
        [InlineData("Wood:10000", "'Wood:10000'")]
        [InlineData("Fine Wood:1", "'Fine Wood:1'")]
        [InlineData("", "the list is empty")]
        [InlineData(" , ,", "the list is empty")]
        public void Requirements(string text, string expected)
        {
            bool ok = RecallRules.TryParseRequirements(text, out var pairs, out string error);
            // A success joins the parsed pairs in order, so a duplicate name is summed into its
            // first place and a bare name counts as one; a failure compares the error text, which
            // quotes the rejected entry.
            Assert.Equal(expected, ok ? string.Join(" ", pairs.Select(p => p.Key + ":" + p.Value)) : error);
        }

        /// <summary>
        /// Fractions round up (0.2 gives 1s, 59.2 gives 1m), and above an hour the seconds are
        /// dropped.
        /// </summary>
        [Theory]
        [InlineData(double.NaN, "0s")]
        [InlineData(-5, "0s")]
        [InlineData(0.2, "1s")]
        [InlineData(59.2, "1m")]
        [InlineData(90, "1m 30s")]
        [InlineData(3725, "1h 2m")]
        public void FormatDuration(double seconds, string expected)
        {
            Assert.Equal(expected, RecallRules.FormatDuration(seconds));
        }

        [Theory]
        [InlineData(25_000_000L, 600.0, 2.5)]
        [InlineData(10_000_000_000_000L, 600.0, 600.0)]
        [InlineData(-25_000_000L, 600.0, 0.0)]
        [InlineData(25_000_000L, 0.0, 0.0)]
        [InlineData(25_000_000L, double.NaN, 0.0)]
        public void CooldownRemaining(long readyAt, double cooldown, double expected)
        {
            // With now at 0, a ready time of 25,000,000 gives 2.5, so 10,000,000 units make a
            // second; the result is clamped to between 0 and the cooldown.
            Assert.Equal(expected, RecallRules.CooldownRemaining(readyAt, 0L, cooldown));
        }

        [Theory]
        [InlineData(0.6f, 0.6f, 1f, false)]
        [InlineData(1f, 0.5f, 1f, true)]
        [InlineData(0.5f, 0f, -1f, false)]
        [InlineData(float.NaN, 0f, 1f, true)]
        public void Moved(float dx, float dz, float limit, bool expected)
        {
            // The horizontal distance is compared with the limit: (0.6, 0.6) is about 0.85 and not
            // moved, (1, 0.5) is about 1.12 and moved. NaN counts as moved.
            Assert.Equal(expected, RecallRules.Moved(dx, 0f, dz, limit));
        }

        [Theory]
        [InlineData(0, 255, 76, 54, 33)]
        [InlineData(128, 255, 184, 156, 115)]
        [InlineData(255, 255, 247, 235, 204)]
        [InlineData(255, 0, 247, 235, 204)]
        public void LuminanceBands(byte grey, byte alpha, byte r, byte g, byte b)
        {
            // Colour follows grey level alone, so alpha 0 gets the same colour as alpha 255.
            Assert.Equal(new byte[] { r, g, b, alpha }, IconRecolor.Scroll(new byte[] { grey, grey, grey, alpha }, 1, 1));
        }

        // One source pixel at (0, 0); the alpha that the pixel at (x, y) gets from its glow.
        [Theory]
        [InlineData(2, 1, 255, 1, 0, 159)]
        [InlineData(2, 1, 127, 1, 0, 0)]
        [InlineData(7, 1, 255, 6, 0, 4)]
        [InlineData(7, 7, 255, 6, 6, 0)]
        public void Glow(int width, int height, byte source, int x, int y, byte expected)
        {
            var rgba = new byte[width * height * 4];
            rgba[3] = source;
            // Alpha index of pixel (x, y) in the row-major RGBA buffer.
            Assert.Equal(expected, IconRecolor.Scroll(rgba, width, height)[(y * width + x) * 4 + 3]);
        }

        [Theory]
        [InlineData(255, 200, 153)]
        [InlineData(0, 255, 38)]
        public void Cooldown(byte grey, byte alpha, byte expected)
        {
            Assert.Equal(new byte[] { expected, expected, expected, alpha }, IconRecolor.Cooldown(new byte[] { grey, grey, grey, alpha }));
        }
    }
}
