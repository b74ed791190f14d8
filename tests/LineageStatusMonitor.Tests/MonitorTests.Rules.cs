/*
 * These tests check the per-frame transition classes behind buff monitoring. Each class turns
 * noisy readings into a one-shot notice and needs repeated evidence to arm or re-arm. They cover
 * icon scores for inactive-style entries, BuffPresence, AlertRepeatGate, BuffRegion rounding and
 * fit, IconDurationEstimate deadlines, and the quantity, page and occlusion transitions.
 */
using LineageStatusMonitor;
using Xunit;

namespace LineageStatusMonitor.Tests;

public partial class MonitorTests
{
    // Each inactive-style entry: its bright file in the scene reads as active (.9), its dark file
    // as the not-active hint (.6) that counts as a miss, and on a bright background the dark file
    // is never reported as expired.
    [Fact]
    public void ShippedInactiveIconsReadAsActiveOrAsTheNotActiveHint()
    {
        foreach (var entry in BuffCatalog.Load().Where(e => e.InactiveIcon))
        {
            var (inactive, w, h) = Icon(entry.InactiveIconFile);
            var (active, aw, ah) = Icon(entry.ActiveIconFile);
            // Read draws an icon at the same size as the template, so the inactive and active
            // files must match in size.
            Assert.Equal((w, h), (aw, ah));
            BuffVerification Read(byte[] icon, byte background)
            {
                const int size = 80;
                // The byte repeat fills every channel, alpha included, with the background value,
                // and the icon is drawn at (9, 12).
                var scene = Enumerable.Repeat(background, size * size * 4).ToArray();
                for (var y = 0; y < h; y++) Array.Copy(icon, y * w * 4, scene, ((y + 12) * size + 9) * 4, w * 4);
                return PotionStatusMatcher.Find(scene, size, size, inactive, w, h, BuffFrameQuality.Inspect(scene), CancellationToken.None, active);
            }

            Assert.Equal(.9, Read(active, 30).Score);
            var dark = Read(inactive, 30);
            Assert.Equal((.6, "未生效提示"), (dark.Score, dark.Reason));
            var bright = Read(inactive, 230);
            Assert.True(double.IsNaN(bright.Score));
            Assert.Equal("亮背景下保留監控／不報失效", bright.Reason);
        }
    }

    [Fact]
    public void BuffPresenceEndsASeenBuffAfterThreeMissesOverSixSecondsOnce()
    {
        var presence = new BuffPresence();
        presence.Observe(.9, 0); presence.Observe(.9, 2);
        Assert.Equal("已辨識存在", presence.State);
        // The miss streak starts at 4. By 8 there are three misses, but only 4 seconds have
        // passed; at 10 the streak spans 6 seconds, so the end is reported.
        Assert.False(presence.Observe(.5, 4) || presence.Observe(.5, 6) || presence.Observe(.5, 8));
        Assert.True(presence.Observe(.5, 10));
        Assert.Equal("疑似消失，請確認", presence.State);
        // The end is reported only once.
        Assert.False(presence.Observe(.5, 12));

        // A near-threshold score restarts the miss streak; an unreadable frame keeps the arming.
        presence.Observe(.9, 14); presence.Observe(.9, 16);
        // The .75 reading restarts the streak that began at 18.
        presence.Observe(.5, 18); presence.Observe(.5, 20); presence.Observe(.75, 22);
        // The NaN at 26 also restarts the streak that began at 24, but the buff stays seen.
        presence.Observe(.5, 24); presence.Observe(double.NaN, 26);
        presence.Observe(.5, 28); presence.Observe(.5, 30);
        Assert.False(presence.Observe(.5, 32));
        // The streak restarted at 28. By 32 it has three misses over only 4 seconds, and at 34 it
        // spans 6 seconds.
        Assert.True(presence.Observe(.5, 34));

        // A buff never seen twice only reads as not recognised.
        var unseen = new BuffPresence();
        Assert.False(unseen.Observe(.5, 0) || unseen.Observe(.5, 3) || unseen.Observe(.5, 6));
        // Three misses with no prior sighting never report an end. The state reads as not
        // recognised.
        Assert.Equal("未辨識到", unseen.State);
    }

    [Fact]
    public void AlertRepeatGateRepeatsOnlyWhenAskedAtAClampedInterval()
    {
        var gate = new AlertRepeatGate();
        // With the first argument true, the gate reports at once.
        Assert.True(gate.Observe(true, true, 10, false, 10));
        // When the repeat flag is false, no later report comes, however much time passes.
        Assert.False(gate.Observe(false, true, 100, false, 10));

        Assert.True(gate.Observe(true, true, 10, true, 1));
        // A requested interval of 1 is raised to 3, so 12.9 is too early and 13 reports.
        Assert.False(gate.Observe(false, true, 12.9, true, 1));
        Assert.True(gate.Observe(false, true, 13, true, 1));

        // Going inactive drops the baseline: the next reading only sets it again.
        Assert.False(gate.Observe(false, false, 20, true, 3));
        Assert.False(gate.Observe(false, true, 100, true, 3));
        Assert.True(gate.Observe(false, true, 103, true, 3));
        // A time earlier than the last report gives nothing.
        Assert.False(gate.Observe(false, true, 50, true, 3));
    }

    [Fact]
    public void BuffRegionFromDragCoversTouchedPixelsAndFitsOnlyItsFrame()
    {
        var region = BuffRegion.FromDrag(10.4, 20.5, 3.6, -5, 100, 50);
        // The region covers every touched pixel. X runs from floor(3.6) = 3 to ceil(10.4) = 11,
        // giving width 8. Y is clamped from -5 to 0 and runs to ceil(20.5) = 21, giving height 21.
        Assert.Equal((3, 0, 8, 21), (region.X, region.Y, region.Width, region.Height));
        Assert.True(region.Fits(100, 50));
        // A region fits only the frame size it was drawn on.
        Assert.False(region.Fits(100, 51));
        // X at int.MaxValue plus a width of 2 must not pass the fit check.
        Assert.False(new BuffRegion { X = int.MaxValue, Width = 2, Height = 2, FrameWidth = 100, FrameHeight = 50 }.Fits(100, 50));
        // By the same rounding this region is 1 pixel wide and 4 tall, and the test expects it not
        // to fit.
        Assert.False(BuffRegion.FromDrag(5, 5, 6, 9, 100, 50).Fits(100, 50));
    }

    [Fact]
    public void IconEstimateKeepsTheFirstSightingsDeadlineUntilAnEnd()
    {
        var presence = new BuffPresence();
        var estimate = new IconDurationEstimate();
        void See(double score, double now) { presence.Observe(score, now); estimate.Observe(presence, 600, now); }

        See(.9, 0); Assert.Null(estimate.Deadline);
        See(.9, 2); See(.9, 4);
        // 602 is 2 + 600, the time presence was confirmed. The sighting at 4 does not move it to
        // 604.
        Assert.Equal(602, estimate.Deadline);
        See(.5, 6); See(.5, 8); See(.5, 10); See(.5, 12);
        // The misses from 6 reach 6 seconds at 12, the buff ends and the deadline is cleared.
        Assert.Null(estimate.Deadline);
        estimate.Observe(presence, 0, 14);
        // A duration of 0 gives no deadline.
        Assert.Null(estimate.Deadline);
    }

    [Fact]
    public void QuantityAlertsOnceAfterThreeLowReadingsAndRearmsAfterTwoAbove()
    {
        var quantity = new QuantityTransition();
        Assert.False(quantity.Observe(4, 5) || quantity.Observe(5, 5));
        // A reading of 5 counts as low, so 4, 5 and 0 are three low readings and the third alerts.
        Assert.True(quantity.Observe(0, 5));
        Assert.False(quantity.Observe(3, 5));

        // Unknown readings clear the streak but never re-arm; one reading above does not either.
        quantity.Observe(-1, 5); quantity.Observe(9, 5);
        Assert.False(quantity.Observe(1, 5) || quantity.Observe(1, 5) || quantity.Observe(1, 5));
        quantity.Observe(9, 5); quantity.Observe(9, 5);
        // Only two readings above 5 in a row re-arm the alert, after which a new run of three low
        // readings alerts again.
        Assert.False(quantity.Observe(1, 5) || quantity.Observe(1, 5));
        Assert.True(quantity.Observe(1, 5));
    }

    [Fact]
    public void PageChangeCountsAfterTwoReadingsAndNotForTheFirstPage()
    {
        var pages = new PageTransition();
        // The first page settled on is not reported as a change.
        Assert.False(pages.Observe(1) || pages.Observe(1));
        Assert.Equal(1, pages.Current);
        // The 0 between the 2s breaks the pair, so the change is reported only by the two 2s in a
        // row.
        Assert.False(pages.Observe(2) || pages.Observe(0) || pages.Observe(2));
        Assert.True(pages.Observe(2));
        Assert.Equal(2, pages.Current);
    }

    [Fact]
    public void OcclusionIsToldAfterFiveSecondsAndItsRecoveryAfterTwoClearFrames()
    {
        var exposure = new ExposureTransition();
        Assert.False(exposure.Observe(true, 0) || exposure.Observe(true, 5));
        // Blocked since 0, the notice comes at 5.1, more than 5 seconds later; it does not come at
        // exactly 5.
        Assert.True(exposure.Observe(true, 5.1));
        Assert.False(exposure.Observe(true, 9));
        exposure.Observe(false, 10);
        Assert.False(exposure.Recovered);
        // Two clear frames in a row are needed before Recovered is set.
        exposure.Observe(false, 12);
        Assert.True(exposure.Recovered);

        // Unknown frames restart the blocked time; a recovery without a notice stays silent.
        exposure.Observe(true, 20); exposure.Unknown();
        // Unknown restarts the blocked time at 24, so 27 is only 3 seconds in.
        Assert.False(exposure.Observe(true, 24) || exposure.Observe(true, 27));
        exposure.Observe(false, 28); exposure.Observe(false, 30);
        // No notice was given for this block, so clearing it reports no recovery.
        Assert.False(exposure.Recovered);
    }
}
