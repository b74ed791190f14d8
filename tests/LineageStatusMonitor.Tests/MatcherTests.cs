/*
 * These tests check MaskedMatcher. Mask builds a mask from a BGRA template, and Find searches a
 * scene for that template at a given size. One test draws the template into a plain scene and
 * expects Find to report it at its exact place. The other expects Find to refuse a flat template,
 * an empty mask and a scene smaller than the template.
 */
using LineageStatusMonitor;
using Xunit;

namespace LineageStatusMonitor.Tests;

public class MatcherTests
{
    // A 32x32 BGRA template: dark frame, bright cross, so the mask keeps the cross only.
    private static byte[] Template()
    {
        var pixels = new byte[32 * 32 * 4];
        for (var y = 0; y < 32; y++)
            for (var x = 0; x < 32; x++)
            {
                var i = (y * 32 + x) * 4;
                // Columns and rows 13 to 18 form the cross, and the block where both x and y are
                // above 20 is bright too.
                var bright = (x >= 13 && x <= 18) || (y >= 13 && y <= 18) || (x > 20 && y > 20);
                // Bright values vary with position from 130 to 249, which gives the match some
                // texture. Dark pixels are 20, so the mask threshold of 120 used below falls
                // between the two.
                var v = (byte)(bright ? 130 + (x * 37 + y * 91) % 120 : 20);
                pixels[i] = v; pixels[i + 1] = v; pixels[i + 2] = v; pixels[i + 3] = 255;
            }
        return pixels;
    }

    [Fact]
    public void FindsTemplateDrawnIntoSceneAtItsPlace()
    {
        var template = Template();
        var mask = MaskedMatcher.Mask(template, 32, 32, 120, 2, false);
        const int w = 120, h = 60;
        var scene = new byte[w * h * 4];
        for (var i = 0; i < scene.Length; i += 4) { scene[i] = 60; scene[i + 1] = 70; scene[i + 2] = 80; scene[i + 3] = 255; }
        for (var y = 0; y < 32; y++)
            Array.Copy(template, y * 32 * 4, scene, ((y + 11) * w + 57) * 4, 32 * 4);

        var result = MaskedMatcher.Find(scene, w, h, template, 32, 32, mask, 32, CancellationToken.None);

        Assert.True(result.HasCandidate);
        Assert.Equal((57, 11, 32), (result.X, result.Y, result.Size));
        Assert.True(result.Score > 0.99);
    }

    [Fact]
    public void RejectsFlatOrTooSmallMasksAndOversizedTemplates()
    {
        var flat = new byte[32 * 32 * 4];
        for (var i = 0; i < flat.Length; i++) flat[i] = 255;
        var flatMask = MaskedMatcher.Mask(flat, 32, 32, 120, 8, false);
        // An all-255 template has nothing to correlate, so Find refuses it.
        Assert.Throws<InvalidOperationException>(() => MaskedMatcher.Find(flat, 32, 32, flat, 32, 32, flatMask, 32, CancellationToken.None));

        var template = Template();
        // A threshold of 255 is above the brightest pixel of 249, so the mask keeps nothing.
        var empty = MaskedMatcher.Mask(template, 32, 32, 255, 8, false);
        Assert.Throws<InvalidOperationException>(() => MaskedMatcher.Find(template, 32, 32, template, 32, 32, empty, 32, CancellationToken.None));

        var mask = MaskedMatcher.Mask(template, 32, 32, 120, 2, false);
        // A 10x10 scene cannot hold a 32-pixel template.
        Assert.Throws<InvalidOperationException>(() => MaskedMatcher.Find(new byte[10 * 10 * 4], 10, 10, template, 32, 32, mask, 32, CancellationToken.None));
    }
}
