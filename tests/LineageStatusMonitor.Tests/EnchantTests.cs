/*
 * These tests check enchanting. EnchantEngine.Apply takes the state, an item, a scroll stack,
 * three numbers and a roll delegate, and the tests assert the level change, the gain, item
 * destruction and the counters on EnchantState. Separate tests cover how EnchantState stacks items
 * and caps its history, and how EnchantCatalog.Validate rejects bad entries.
 */
using LineageStatusMonitor;
using Xunit;

namespace LineageStatusMonitor.Tests;

public class EnchantTests
{
    private static readonly EnchantDefinition Sword = new() { Id = "sword", Name = "長劍", Category = "weapon", SafeLevel = 6 };
    private static readonly EnchantDefinition Scroll = new() { Id = "ws", Name = "對武器施法的卷軸", Category = "scroll", ScrollTarget = "weapon" };
    private static readonly EnchantDefinition Blessed = new() { Id = "bws", Name = "受祝福的對武器施法的卷軸", Category = "scroll", ScrollTarget = "weapon", Blessed = true };

    [Fact]
    public void SafeLevelSucceedsWithoutARollAndFailureDestroysTheItem()
    {
        var state = new EnchantState();
        var sword = state.Add(Sword, 1);
        var scrolls = state.Add(Scroll, 2);
        sword.Level = 5;

        // The sword goes from 5 to 6, which is within its SafeLevel of 6, so the roll delegate
        // must never run; it throws if it is called.
        var safe = EnchantEngine.Apply(state, sword, scrolls, 6, 0, 3, () => throw new Exception("no roll below the safe level"));
        Assert.True(safe.Success);
        Assert.Equal(6, sword.Level);

        // The sword is now past its safe level and 33 is passed where 0 was before, so a roll of
        // 0.5 fails. The sword is destroyed, and this second use empties the two-scroll stack, so
        // the stack leaves the inventory too.
        var lost = EnchantEngine.Apply(state, sword, scrolls, 6, 33, 3, () => 0.5);
        Assert.False(lost.Success);
        Assert.DoesNotContain(sword, state.Inventory);
        Assert.DoesNotContain(scrolls, state.Inventory);
        Assert.Equal((2, 1, 1), (state.Attempts, state.Successes, state.Destroyed));
    }

    [Fact]
    public void BlessedGainIsRolledAndCappedAtThirty()
    {
        var state = new EnchantState();
        var sword = state.Add(Sword, 1);
        var blessed = state.Add(Blessed, 2);
        // The queue holds a single value, so Dequeue can serve only one roll; a second roll would
        // throw on the empty queue.
        var rolls = new Queue<double>(new[] { 0.7 });

        // With 3 as the sixth argument, a roll of 0.7 gives a gain of 3.
        Assert.Equal(3, EnchantEngine.Apply(state, sword, blessed, 6, 0, 3, rolls.Dequeue).Gain);
        sword.Level = 29;
        // From 29, a roll of 0.9 is cut to a gain of 1, so the level stops at exactly 30.
        Assert.Equal(1, EnchantEngine.Apply(state, sword, blessed, 0, 100, 3, () => 0.9).Gain);
        Assert.Equal(30, sword.Level);
        // Once the sword sits at 30, any further attempt is refused, even with a fresh plain
        // scroll.
        Assert.Throws<InvalidOperationException>(() => EnchantEngine.Apply(state, sword, state.Add(Scroll, 1), 0, 100, 3, () => 0));
    }

    [Fact]
    public void StateLimitsAndWrongScrollAreRefused()
    {
        var state = new EnchantState();
        var armor = state.Add(new EnchantDefinition { Id = "mail", Name = "鎖子甲", Category = "armor" }, 1);
        var scroll = state.Add(Scroll, 999);
        // Adding the same definition again returns the existing stack and adds to its count: 999 +
        // 999 = 1998.
        Assert.Same(scroll, state.Add(Scroll, 999));
        Assert.Equal(1998, scroll.Count);

        // A scroll whose ScrollTarget is "weapon" is refused on an item of category "armor".
        Assert.Throws<InvalidOperationException>(() => EnchantEngine.Apply(state, armor, scroll, 0, 100, 1, () => 0));
        Assert.Throws<InvalidOperationException>(() => state.Add(Sword, 1000));
        Assert.Throws<InvalidOperationException>(() => state.Add(Sword, 199));
        // 201 log entries are written, but History keeps only 200.
        for (int i = 0; i < 201; i++) state.Log("x");
        Assert.Equal(200, state.History.Count);
    }

    [Fact]
    public void CatalogValidationRejectsBadEntries()
    {
        new EnchantCatalog { Items = { Sword, Scroll } }.Validate();
        Assert.Throws<InvalidDataException>(() => new EnchantCatalog().Validate());
        Assert.Throws<InvalidDataException>(() => new EnchantCatalog { Items = { Sword, Sword } }.Validate());
        // A scroll entry with no ScrollTarget is rejected.
        Assert.Throws<InvalidDataException>(() => new EnchantCatalog { Items = { new EnchantDefinition { Id = "s", Name = "卷", Category = "scroll" } } }.Validate());
    }
}
