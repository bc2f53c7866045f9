/*
 * Translates Grasshopper native controls (buttons, panels, number sliders, toggles, value lists,
 * multidimensional sliders and colour swatches) into MinoTo.Core.Widget descriptions, and applies
 * incoming JSON values back to them. Read snapshots a control's current state into a widget
 * stamped with the given revision. Prepare validates a value against the control's current state
 * and returns an Action, so checks happen now but nothing changes until the caller invokes it.
 * Value list options are identified by keys from Keys, computed the same way in both directions,
 * so a selection produced by Read matches in Prepare while the items are unchanged.
 */
using System.Security.Cryptography;
using System.Text;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino.Geometry;

namespace MinoTo.Grasshopper;

public static class NativeControls
{
    /// <summary>
    /// Read handles each of these types; Prepare has no branch for GH_ButtonObject, so a button
    /// reaches its final throw.
    /// </summary>
    public static bool Supports(IGH_DocumentObject obj) => obj is GH_NumberSlider or GH_BooleanToggle or GH_ValueList or GH_MultiDimensionalSlider or GH_ColourSwatch or GH_ButtonObject or GH_Panel;
    /// <summary>
    /// Builds one key per list item, aligned by index with ListItems, as uppercase hex SHA-256 of
    /// the item's name and expression plus an occurrence ordinal. Two identical items hash basis +
    /// ":0" and basis + ":1", so duplicates still get distinct keys.
    /// </summary>
    static List<string> Keys(GH_ValueList list)
    {
        var occurrences = new Dictionary<string, int>();
        return list.ListItems.Select(item =>
        {
            // Name and expression go in as a two-element array, so the boundary between them stays
            // part of the basis.
            var basis = Core.Json.Write(new[] { item.Name, item.Expression });
            // On the first occurrence TryGetValue leaves ordinal at 0.
            occurrences.TryGetValue(basis, out var ordinal);
            occurrences[basis] = ordinal + 1;
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(basis + ":" + ordinal)));
        }).ToList();
    }
    public static MinoTo.Core.Widget Read(IGH_DocumentObject obj, long revision)
    {
        var widget = new MinoTo.Core.Widget { Id = obj.InstanceGuid.ToString(), Label = obj.NickName, Native = true, RenderRevision = revision };
        switch (obj)
        {
            case GH_ButtonObject button: widget.Kind = "nativeButton"; widget.Value = button.ButtonDown; break;
            case GH_Panel panel:
                // An unwired panel is editable text; its 100,000-character limit matches the check
                // in Prepare.
                widget.Kind = "textInput"; widget.Multiline = true; widget.TextCommitMode = "submit"; widget.MaxLength = 100_000; widget.Value = panel.UserText;
                // A wired panel becomes a read-only preview of its incoming data instead.
                if (panel.SourceCount > 0)
                {
                    widget.Kind = "textOutput"; widget.Value = null; widget.Mode = "Separate"; widget.TextCommitMode = "live"; widget.OriginalItemCount = panel.VolatileData.DataCount;
                    const int maxBranches = 128, maxItemsPerBranch = 10_000, maxItems = 50_000, maxChars = 262_144;
                    var consumed = 0; var totalChars = 0; var truncated = false;
                    foreach (var path in panel.VolatileData.Paths.Take(maxBranches))
                    {
                        var items = new List<object>();
                        foreach (var value in panel.VolatileData.get_Branch(path))
                        {
                            // Limits are checked before each add, so a branch never exceeds 10,000
                            // items. Once the total item or character budget is spent, every later
                            // branch is still added, but empty.
                            if (items.Count >= maxItemsPerBranch || consumed >= maxItems || totalChars >= maxChars) { truncated = true; break; }
                            var text = value?.ToString();
                            // Each item gets the smaller of the remaining budget and 100,000
                            // characters: with 200,000 characters already used, an item is cut to
                            // 62,144.
                            var max = Math.Min(maxChars - totalChars, 100_000);
                            // Null values stay null, because the null length comparison is false,
                            // and they count zero characters.
                            if (text?.Length > max) { text = text[..max]; truncated = true; }
                            items.Add(text); totalChars += text?.Length ?? 0; consumed++;
                        }
                        widget.Data.Add(new MinoTo.Core.Branch(path.Indices, items));
                    }
                    // The count comparison also catches branches past the first 128 and items from
                    // branches that ended up empty, which would otherwise be dropped without
                    // setting truncated.
                    if (truncated || widget.Data.Sum(branch => branch.Values.Count) < widget.OriginalItemCount) widget.Warning = "Text preview is limited to 128 branches, 10,000 items per branch and 50,000 total items and 262,144 text characters.";
                }
                break;
            case GH_NumberSlider slider:
                widget.Kind = "number"; widget.Min = (double)slider.Slider.Minimum; widget.Max = (double)slider.Slider.Maximum;
                // Step is one unit in the last decimal place: 2 decimals gives 0.01. The exponent
                // is clamped to 0..12.
                widget.Value = (double)slider.Slider.Value; widget.Decimals = slider.Slider.DecimalPlaces; widget.Step = Math.Pow(10d, -Math.Clamp(widget.Decimals, 0, 12));
                if (slider.IsExpression) widget.Warning = "Edits the slider value before its native expression.";
                break;
            case GH_BooleanToggle toggle: widget.Kind = "toggle"; widget.Value = toggle.Value; break;
            case GH_ValueList list:
            {
                widget.Kind = "nativeList";
                var keys = Keys(list);
                widget.Multiple = list.ListMode == GH_ValueListMode.CheckList;
                widget.OptionMode = list.ListMode == GH_ValueListMode.Sequence ? "sequence" : list.ListMode == GH_ValueListMode.Cycle ? "cycle" : "dropdown";
                widget.Options = list.ListItems.Select((item, i) => new MinoTo.Core.Choice(keys[i], item.Name, OutputComponent.Primitive(item.Value), null)).ToList();
                // Selected keys come from the same index-aligned key list as Options, so they name
                // entries in it.
                widget.SelectedKeys = list.ListItems.Select((item, i) => (item, i)).Where(x => x.item.Selected).Select(x => keys[x.i]).ToList();
                break;
            }
            case GH_MultiDimensionalSlider xyz:
                // All three axes are always sent; Point3D only tells the client whether Z applies.
                widget.Kind = "nativePoint"; widget.Point3D = xyz.SliderMode == GH_MDSliderMode.XYZ;
                var values = new[] { xyz.X, xyz.Y, xyz.Z }; var intervals = new[] { xyz.XInterval, xyz.YInterval, xyz.ZInterval };
                for (var i = 0; i < 3; i++) widget.Axes.Add(new MinoTo.Core.AxisControl("XYZ"[i].ToString(), values[i], intervals[i].T0, intervals[i].T1));
                break;
            case GH_ColourSwatch color:
                // Alpha is written last (RRGGBBAA), the layout Prepare parses back.
                widget.Kind = "nativeColor"; var c = color.SwatchColour; widget.Value = $"#{c.R:X2}{c.G:X2}{c.B:X2}{c.A:X2}";
                break;
            default: throw new InvalidDataException("Unsupported native control.");
        }
        return widget;
    }

    /// <summary>
    /// Throws InvalidDataException for any value that fails validation, so an invalid value
    /// produces no Action.
    /// </summary>
    public static Action Prepare(IGH_DocumentObject obj, System.Text.Json.JsonElement value)
    {
        if (obj is GH_Panel panel)
        {
            if (panel.SourceCount != 0) throw new InvalidDataException("The native Panel is wired and cannot be edited.");
            var text = value.ValueKind == System.Text.Json.JsonValueKind.String ? value.GetString() : null;
            if (text == null || text.Length > 100_000) throw new InvalidDataException("Text must be at most 100,000 characters.");
            return () => panel.UserText = text;
        }
        if (obj is GH_NumberSlider slider)
        {
            var number = MinoTo.Core.Values.Number(value);
            if (!double.IsFinite(number) || number < (double)slider.Slider.Minimum || number > (double)slider.Slider.Maximum) throw new InvalidDataException("Value is outside the native slider range.");
            // The decimal conversion happens here, so the Action only calls SetSliderValue.
            var rounded = (decimal)number; return () => slider.SetSliderValue(rounded);
        }
        if (obj is GH_BooleanToggle toggle)
        {
            if (MinoTo.Core.Values.Unbox(value) is bool b) return () => toggle.Value = b;
            throw new InvalidDataException("Boolean required.");
        }
        if (obj is GH_ValueList list)
        {
            if (value.ValueKind != System.Text.Json.JsonValueKind.Array || value.GetArrayLength() > list.ListItems.Count) throw new InvalidDataException("Selected option keys required.");
            // Duplicate keys collapse in the set, and a non-string element becomes "", which
            // matches no hex key and is rejected below.
            var keys = Keys(list); var selected = value.EnumerateArray().Select(x => x.GetString() ?? "").ToHashSet();
            // Every mode except CheckList needs exactly one selected key.
            if (selected.Any(key => !keys.Contains(key)) || (list.ListMode != GH_ValueListMode.CheckList && selected.Count != 1)) throw new InvalidDataException("The native choices changed. Select a current option.");
            // Every item is reassigned, so items missing from the selection are cleared.
            return () => { for (var i = 0; i < list.ListItems.Count; i++) list.ListItems[i].Selected = selected.Contains(keys[i]); };
        }
        if (obj is GH_MultiDimensionalSlider xyz)
        {
            if (value.ValueKind != System.Text.Json.JsonValueKind.Array || value.GetArrayLength() != 3) throw new InvalidDataException("Three coordinates required.");
            var numbers = value.EnumerateArray().Select(x => MinoTo.Core.Values.Number(x)).ToArray();
            var intervals = new[] { xyz.XInterval, xyz.YInterval, xyz.ZInterval };
            var normalized = new double[3];
            for (var i = 0; i < 3; i++)
            {
                var interval = intervals[i]; var actual = numbers[i];
                // The interval may be reversed, so bounds are taken with Min and Max.
                if (!double.IsFinite(actual) || !interval.IsValid || actual < Math.Min(interval.T0, interval.T1) || actual > Math.Max(interval.T0, interval.T1)) throw new InvalidDataException("Coordinate outside native interval.");
                // Value receives normalized parameters, not coordinates: 15 on an interval of 10
                // to 20 becomes 0.5. A zero-length interval maps to 0.
                normalized[i] = interval.Length == 0 ? 0 : interval.NormalizedParameterAt(actual);
            }
            return () => xyz.Value = new Point3d(normalized[0], normalized[1], normalized[2]);
        }
        if (obj is GH_ColourSwatch swatch)
        {
            var hex = value.ValueKind == System.Text.Json.JsonValueKind.String ? value.GetString() : null;
            if (hex == null || !System.Text.RegularExpressions.Regex.IsMatch(hex, "^#[0-9a-fA-F]{8}$")) throw new InvalidDataException("Use #RRGGBBAA color.");
            // FromArgb takes alpha first, read from the last pair: "#FF000080" gives A 0x80, R
            // 0xFF, G 0 and B 0.
            var color = Color.FromArgb(Convert.ToInt32(hex.Substring(7, 2), 16), Convert.ToInt32(hex.Substring(1, 2), 16), Convert.ToInt32(hex.Substring(3, 2), 16), Convert.ToInt32(hex.Substring(5, 2), 16));
            return () => swatch.SwatchColour = color;
        }
        throw new InvalidDataException("Unsupported native control.");
    }
}
