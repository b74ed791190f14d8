/*
 * Checks three pieces of the monitor against shipped data: how the window picker orders windows,
 * what the buff catalog contains, and whether each shipped ordinary icon gives a mask that can
 * find the icon in itself. The icon check decodes each PNG by hand in Icon. It produces the BGRA
 * byte layout that MaskedMatcher.Mask and MaskedMatcher.Find consume, then matches every icon
 * against itself.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using LineageStatusMonitor;
using Xunit;

namespace LineageStatusMonitor.Tests;

public partial class MonitorTests
{
    [Fact]
    public void PickerListsTheSavedProcessFirstAndKeepsTheOrderWithin()
    {
        // Local factory. The title comes from the id only so that every window differs; only
        // ProcessName and ProcessId matter to the ordering.
        TargetWindow W(string process, int id) => new() { Title = "t" + id, ProcessName = process, ProcessId = id };
        var windows = new[] { W("notepad", 1), W("LC", 2), W("explorer", 3), W("LC", 4) };

        // Windows whose process name equals the saved one come first, in their input order (2 then
        // 4). The rest follow in their own order (1 then 3).
        Assert.Equal(new[] { 2, 4, 1, 3 }, TargetWindowPreference.Order(windows, "LC").Select(w => w.ProcessId));
        // An empty saved name leaves the input order unchanged.
        Assert.Equal(new[] { 1, 2, 3, 4 }, TargetWindowPreference.Order(windows, "").Select(w => w.ProcessId));
    }

    [Fact]
    public void ShippedCatalogLoadsWithTheDefaultsAndEveryKindOfEntry()
    {
        var catalog = BuffCatalog.Load();

        // Every default id must be in the loaded catalog. The following lines require at least one
        // entry of each kind: estimated from the icon with a positive duration, an item, an
        // inactive icon with both icon files, and the item with id magic-doll.
        Assert.All(BuffCatalog.Defaults, id => Assert.Contains(catalog, e => e.Id == id));
        Assert.Contains(catalog, e => e.EstimateFromIcon && e.Duration > 0);
        Assert.Contains(catalog, e => e.IsItem);
        Assert.Contains(catalog, e => e.InactiveIcon && e.InactiveIconFile != null && e.ActiveIconFile != null);
        Assert.Contains(catalog, e => e.Id == "magic-doll" && e.IsItem);
    }

    // Every ordinary icon must pass the mask Start builds (brightness 110, 8 px inset, brown
    // excluded) and MaskedMatcher's own checks (24 kept pixels, not flat): finding the icon in
    // itself throws otherwise.
    [Fact]
    public void EveryShippedIconYieldsAUsableMask()
    {
        foreach (var entry in BuffCatalog.Load().Where(e => !e.InactiveIcon))
        {
            var (pixels, w, h) = Icon(entry.Id + ".png");
            var mask = MaskedMatcher.Mask(pixels, w, h, 110, 8, true);
            // The icon serves as both the searched image and the template, with its own mask. A
            // working mask must therefore report a candidate scoring above 0.99.
            var found = MaskedMatcher.Find(pixels, w, h, pixels, w, h, mask, 56, CancellationToken.None);
            Assert.True(found.HasCandidate && found.Score > 0.99, entry.Id);
        }
    }

    /// <summary>
    /// The app decodes icons through WPF, which tests cannot load, so the shipped PNGs (8-bit
    /// RGBA, unfiltered rows) are inflated here and turned into the BGRA bytes Start uses.
    /// </summary>
    private static (byte[] Pixels, int W, int H) Icon(string file)
    {
        var png = File.ReadAllBytes(Path.Combine(BuffCatalog.DirectoryPath, "icons", file));
        // Width and height sit big-endian at offsets 16 and 20. Before them come the 8-byte
        // signature, then the IHDR chunk's 4-byte length and 4-byte type.
        int w = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), h = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20));
        var data = new MemoryStream();
        // Walks the chunks, starting after the 8-byte signature. Each chunk is a length, a type,
        // its data and a 4-byte CRC, hence the step of length + 12. All IDAT data is concatenated
        // because together it forms one zlib stream.
        for (int i = 8; i < png.Length;)
        {
            int length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(i));
            if (png.AsSpan(i + 4, 4).SequenceEqual("IDAT"u8)) data.Write(png, i + 8, length);
            i += length + 12;
        }
        data.Position = 0;
        var raw = new MemoryStream();
        // ZLibStream reads the zlib header and checksum around the deflate data, so the
        // concatenated IDAT bytes can be inflated as they are.
        using (var inflate = new ZLibStream(data, CompressionMode.Decompress)) inflate.CopyTo(raw);
        var rows = raw.ToArray();
        var pixels = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        {
            // Each row is one filter byte followed by w*4 RGBA bytes; for w = 2 a row is 9 bytes.
            // Only filter type 0 is handled, so a row with any other filter fails this assert.
            Assert.Equal(0, rows[y * (w * 4 + 1)]);
            for (int x = 0; x < w; x++)
            {
                int s = y * (w * 4 + 1) + 1 + x * 4, d = (y * w + x) * 4;
                // RGBA to BGRA: red and blue swap places, while green and alpha stay where they
                // are.
                pixels[d] = rows[s + 2]; pixels[d + 1] = rows[s + 1]; pixels[d + 2] = rows[s]; pixels[d + 3] = rows[s + 3];
            }
        }
        return (pixels, w, h);
    }
}
