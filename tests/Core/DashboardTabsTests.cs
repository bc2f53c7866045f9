/*
 * Pins down how DashboardTabs.Reconcile rebuilds a layout from a list of tab names and optional
 * keys. Existing tabs are matched by a "key:" or "name:" identity, or by title when they carry
 * none, and keep their ids; unmatched tabs are dropped and new ones get fresh ids. Sections and
 * widgets of removed tabs move to the first remaining tab, or become untabbed when none remain,
 * and a section bound to a group merges into that group's section at the destination. The source
 * layout is returned as a new object and left unchanged.
 */
using Xunit;
using static MinoTo.Core.Tests.Check;

namespace MinoTo.Core.Tests;

public class DashboardTabsTests
{
    [Fact]
    public void ReconcileKeepsTabIdsThroughKeyedRenamesAndLegacyTitles()
    {
        // The name is trimmed, the tab's order is its position, and with no key its identity is
        // "name:" plus the trimmed name.
        var fresh = DashboardTabs.Reconcile(new Layout(), [" A "]);
        Assert.Equal(new LayoutTab("A", 0, "name:A"), Assert.Single(fresh.Tabs).Value);
        // Reconciling the same names again keeps the generated id.
        Assert.Equal(fresh.Tabs.Keys, DashboardTabs.Reconcile(fresh, ["A"]).Tabs.Keys);

        string keyed = Id(), legacy = Id(), named = Id();
        var source = new Layout { Tabs = { [keyed] = new LayoutTab("Old", 0, "key:k1"), [legacy] = new LayoutTab("Plan", 1), [named] = new LayoutTab("Cost", 2, "name:Cost") } };
        // The keyed tab is matched by k1 despite its new title; the legacy tab, having no
        // identity, is matched by its title "Plan" and takes key k2; "name:Cost" does not match
        // "Costs", so that tab is replaced and the count stays three.
        var renamed = DashboardTabs.Reconcile(source, ["New", "Plan", "Costs"], ["k1", "k2", "k3"]);
        Assert.Equal(new LayoutTab("New", 0, "key:k1"), renamed.Tabs[keyed]);
        Assert.Equal(new LayoutTab("Plan", 1, "key:k2"), renamed.Tabs[legacy]);
        Assert.False(renamed.Tabs.ContainsKey(named));
        Assert.Equal(3, renamed.Tabs.Count);
        Assert.Equal("Old", source.Tabs[keyed].Title); // the source is not changed
        // Without keys a renamed tab is a new tab.
        Assert.DoesNotContain(keyed, DashboardTabs.Reconcile(renamed, ["Newer", "Plan", "Costs"]).Tabs.Keys);
        // Equal names are allowed when keys tell them apart.
        Assert.Equal(2, DashboardTabs.Reconcile(new Layout(), ["A", "A"], ["k1", "k2"]).Tabs.Count);
    }

    [Fact]
    public void ReconcileRejectsBadNamesAndKeys()
    {
        void Fails(string start, IReadOnlyList<string> names, IReadOnlyList<string>? keys = null) => Throws(start, () => DashboardTabs.Reconcile(new Layout(), names, keys));
        // A blank name counts as empty.
        Fails("Supply at most 64 nonempty tab names", ["A", " "]);
        Fails("Supply at most 64 nonempty tab names", [.. Enumerable.Range(0, 65).Select(i => $"T{i}")]);
        // " A" trims to "A", a duplicate with no keys to separate it.
        Fails("Duplicate tab names require distinct Tab keys", ["A", " A"]);
        // A key list shorter than the names is refused with the same message as repeated keys.
        Fails("Tab keys must be unique", ["A", "B"], ["k"]);
        Fails("Tab keys must be unique", ["A", "B"], ["k", "k"]);
    }

    [Fact]
    public void ReconcileRecoversContentOfRemovedTabs()
    {
        // orphan is bound to group g on the removed tab, loose has no group, and w1 to w3 sit in
        // orphan, in loose and directly on the tab.
        string keep = Id(), gone = Id(), kept = Id(), orphan = Id(), loose = Id(), w1 = Id(), w2 = Id(), w3 = Id();
        var source = new Layout
        {
            Tabs = { [keep] = new LayoutTab("Keep", 0, "name:Keep"), [gone] = new LayoutTab("Gone", 1, "name:Gone") },
            Sections = { [kept] = new LayoutSection("Kept", GroupBinding: "g", TabId: keep), [orphan] = new LayoutSection("Orphan", GroupBinding: "g", TabId: gone), [loose] = new LayoutSection("Loose", TabId: gone) },
            Widgets = { [w1] = new Placement(SectionId: orphan, TabId: gone), [w2] = new Placement(SectionId: loose, TabId: gone), [w3] = new Placement(TabId: gone) },
        };
        // Content of the removed tab lands on the first tab; a wired section merges into that tab's section of its group.
        var result = DashboardTabs.Reconcile(source, ["Keep"]);
        Assert.Equal(new[] { keep }, result.Tabs.Keys);
        // orphan merges into kept, the group-g section on the first tab, so it is removed and its
        // widget w1 follows into kept.
        Assert.False(result.Sections.ContainsKey(orphan));
        // A section without a group moves to the first tab as it is, keeping its id and widgets.
        Assert.Equal(keep, result.Sections[loose].TabId);
        Assert.Equal(new Placement(SectionId: kept, TabId: keep), result.Widgets[w1]);
        Assert.Equal(new Placement(SectionId: loose, TabId: keep), result.Widgets[w2]);
        Assert.Equal(new Placement(TabId: keep), result.Widgets[w3]);

        // With no tabs left, content stays untabbed, and wired sections merge into the untabbed one of their group.
        var untabbed = Id();
        // Adds an untabbed group-g section to the same source, which the previous call left
        // unchanged.
        source.Sections[untabbed] = new LayoutSection("Untabbed", GroupBinding: "g");
        var none = DashboardTabs.Reconcile(source, []);
        Assert.Empty(none.Tabs);
        // Both group-g sections, kept and orphan, merge into untabbed, leaving only loose and
        // untabbed.
        Assert.Equal(new[] { loose, untabbed }.OrderBy(k => k), none.Sections.Keys.OrderBy(k => k));
        Assert.Equal(new Placement(SectionId: untabbed), none.Widgets[w1]);
        // Untabbed content carries an empty TabId.
        Assert.All(none.Sections.Values, s => Assert.Equal("", s.TabId));
    }
}
