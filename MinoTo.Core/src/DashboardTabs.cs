/*
 * Rebuilds a layout's tab set from an ordered list of names and optional keys, reusing an existing
 * tab id when its binding matches, or its title matches for an unbound tab. Reconcile works on a
 * JSON round-tripped copy and swaps in the new tabs. It then runs RecoverRemovedContent, which
 * makes content of dropped tabs untabbed, and AdoptDefaultContent, which puts all untabbed content
 * on the first tab, before validating. The order matters because recovered content is then adopted
 * by the first tab. GeometrySelection checks a selection before it is used.
 */
namespace MinoTo.Core;

/// <summary>Reconciles authored dashboard tabs so that tab ids stay stable across renames
/// and reorderings, and content of removed tabs is recovered into the remaining ones.</summary>
public static class DashboardTabs
{
    public static Layout Reconcile(Layout source, IReadOnlyList<string> names, IReadOnlyList<string>? keys = null)
    {
        if (names.Count > 64 || names.Any(n => string.IsNullOrWhiteSpace(n) || n.Trim().Length > 200))
            throw new InvalidDataException("Supply at most 64 nonempty tab names, up to 200 characters each.");
        // An empty keys list counts as no keys, so the names alone drive binding.
        var keyed = keys is not null && keys.Count > 0;
        if (keyed && (keys!.Count != names.Count || keys.Any(k => string.IsNullOrWhiteSpace(k) || k.Length > 200)
            || keys.Distinct(StringComparer.Ordinal).Count() != keys.Count))
            throw new InvalidDataException("Tab keys must be unique nonempty strings matching the tab name count.");
        // Without keys, names are compared after trimming and with ordinal, case-sensitive rules,
        // so "A" and " A " clash while "A" and "a" do not.
        if (!keyed && names.Select(n => n.Trim()).Distinct(StringComparer.Ordinal).Count() != names.Count)
            throw new InvalidDataException("Duplicate tab names require distinct Tab keys.");

        // The JSON round trip gives a deep copy, so the caller's layout is never changed. Matching
        // still reads the tabs of the untouched source.
        var result = Json.Read<Layout>(Json.Write(source));
        var tabs = new Dictionary<string, LayoutTab>();
        for (var i = 0; i < names.Count; i++)
        {
            var title = names[i].Trim();
            // With keys, the binding is "key:" plus the key, so renaming a tab keeps its id.
            // Without keys, it is "name:" plus the title, so a rename produces a new id.
            var binding = keyed ? "key:" + keys![i] : "name:" + title;
            // The ContainsKey check stops one old tab from being claimed twice. The fallback below
            // matches unbound tabs by title only.
            var match = source.Tabs.FirstOrDefault(t => !tabs.ContainsKey(t.Key) && t.Value.Binding == binding);
            if (match.Key is null)
                match = source.Tabs.FirstOrDefault(t => !tabs.ContainsKey(t.Key) && t.Value.Binding is null && t.Value.Title == title);
            // An unmatched name gets a fresh GUID id. Old tabs that nobody claimed are dropped
            // here, and their content is handled by the recovery step.
            tabs[match.Key ?? Guid.NewGuid().ToString()] = new LayoutTab(title, i, binding, null);
        }

        result.Tabs = tabs;
        RecoverRemovedContent(result);
        AdoptDefaultContent(result);
        result.Validate();
        return result;
    }

    /// <summary>Moves sections and widgets of tabs that no longer exist back to untabbed content,
    /// merging a section into an untabbed section of the same group when one exists.</summary>
    public static void RecoverRemovedContent(Layout layout)
    {
        foreach (var id in layout.Sections.Keys.ToArray())
        {
            var section = layout.Sections[id];
            // Untabbed sections (empty TabId) and sections whose tab still exists are skipped.
            if (section.TabId.Length == 0 || layout.Tabs.ContainsKey(section.TabId)) continue;
            // Only grouped sections look for a merge target. When none is found, FirstOrDefault on
            // the dictionary returns a default pair with a null Key.
            var target = section.GroupBinding is null
                ? default
                : layout.Sections.FirstOrDefault(s => s.Key != id && s.Value.TabId == "" && s.Value.GroupBinding == section.GroupBinding);
            if (target.Key is not null)
            {
                // Merging moves the section's widgets into the target and deletes the now-empty
                // section.
                foreach (var widget in layout.Widgets.Where(w => w.Value.SectionId == id).ToArray())
                    layout.Widgets[widget.Key] = widget.Value with { SectionId = target.Key, TabId = "" };
                layout.Sections.Remove(id);
            }
            else
            {
                layout.Sections[id] = section with { TabId = "" };
            }
        }

        // Widgets whose own tab vanished also become untabbed, including widgets in sections that
        // were not moved.
        foreach (var widget in layout.Widgets.ToArray())
            if (widget.Value.TabId.Length > 0 && !layout.Tabs.ContainsKey(widget.Value.TabId))
                layout.Widgets[widget.Key] = widget.Value with { TabId = "" };
    }

    /// <summary>
    /// Sorting by id makes two layouts with the same tabs produce the same string, whatever order
    /// the dictionary holds them in.
    /// </summary>
    public static string DirectoryKey(Layout l) => Json.Write(l.Tabs.OrderBy(t => t.Key).ToArray());

    /// <summary>Places untabbed sections and widgets on the first tab, merging a section into
    /// that tab's section of the same group when one exists.</summary>
    public static void AdoptDefaultContent(Layout layout)
    {
        // The first tab is the one with the lowest Order, with ties broken by ordinal id. With no
        // tabs at all, content stays untabbed.
        var first = layout.Tabs.OrderBy(t => t.Value.Order).ThenBy(t => t.Key, StringComparer.Ordinal).FirstOrDefault().Key;
        if (first is null) return;

        // A section with an empty id is left untabbed.
        foreach (var pair in layout.Sections.Where(s => s.Key.Length > 0 && s.Value.TabId.Length == 0).ToArray())
        {
            var target = pair.Value.GroupBinding is null
                ? default
                : layout.Sections.FirstOrDefault(s => s.Value.TabId == first && s.Value.GroupBinding == pair.Value.GroupBinding);
            if (target.Key is not null)
            {
                foreach (var widget in layout.Widgets.Where(w => w.Value.SectionId == pair.Key).ToArray())
                    layout.Widgets[widget.Key] = widget.Value with { SectionId = target.Key, TabId = first };
                layout.Sections.Remove(pair.Key);
            }
            else
            {
                layout.Sections[pair.Key] = pair.Value with { TabId = first };
            }
        }

        // Runs after the section pass, so every widget still without a tab lands on the first tab.
        foreach (var widget in layout.Widgets.Where(w => w.Value.TabId.Length == 0).ToArray())
            layout.Widgets[widget.Key] = widget.Value with { TabId = first };
    }
}

/// <summary>Rhino's selection: a nonzero serial plus at most 1024 distinct, nonempty object
/// ids. Anything else is rejected before use.</summary>
public sealed record GeometrySelection(uint RhinoSerial, Guid[] Ids)
{
    public void Validate()
    {
        // Rejects a zero serial, more than 1024 ids, the empty Guid, or any repeated id.
        if (RhinoSerial == 0 || Ids.Length > 1024 || Ids.Any(id => id == Guid.Empty) || Ids.Distinct().Count() != Ids.Length)
            throw new InvalidDataException("Choose at most 1024 distinct Rhino objects.");
    }
}
