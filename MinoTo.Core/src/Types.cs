/*
 * Defines the request and input-state types that cross between the core and a browser-side caller.
 * Image requests are parsed from JSON into an index, a hash version, an expanded flag and a
 * request GUID. An input family keeps one child per input name. Reconcile rebuilds the children
 * from branch name lists and carries identity and values across. Resolve then only hands out a
 * child while the caller's structure version still matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MinoTo.Core;

public sealed record ImageAssetRequest(int Index, string Version, bool Expanded, string RequestId)
{
    public static ImageAssetRequest Parse(JsonElement payload)
    {
        // The object must have exactly four properties, all from the allowed set, so any extra
        // field such as a path is rejected before values are read.
        if (payload.ValueKind != JsonValueKind.Object || payload.EnumerateObject().Count() != 4 || payload.EnumerateObject().Any(p => p.Name is not ("index" or "version" or "expanded" or "requestId")))
            throw new InvalidDataException("Image requests accept identity and index, never a browser path.");
        var r = new ImageAssetRequest(payload.GetProperty("index").GetInt32(), payload.GetProperty("version").GetString() ?? "", payload.GetProperty("expanded").GetBoolean(), payload.GetProperty("requestId").GetString() ?? "");
        // Index must fall in 0–255, RequestId must parse as a GUID and Version must be exactly 64
        // hex characters, the length of a hex SHA-256.
        if (r.Index is < 0 or > 255 || !Guid.TryParse(r.RequestId, out _) || !Regex.IsMatch(r.Version, "^[0-9A-Fa-f]{64}$")) throw new InvalidDataException("Invalid image resource identity.");
        return r;
    }
}
public sealed class InputChild
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Label { get; set; } = "";
    public int[] Path { get; set; } = [];
    public int Item { get; set; }
    public object? Value { get; set; }
    public bool HasValue { get; set; }
    public string? SelectionKey { get; set; }
}
public sealed class InputFamily
{
    public const int MaxControls = 256;
    public List<InputChild> Children { get; set; } = [];
    public string StructureVersion { get; set; } = "";
    public void Validate()
    {
        if (StructureVersion is null || StructureVersion.Length > 64) throw new InvalidDataException("Invalid input structure version.");
        if (Children is null || Children.Count > MaxControls || Children.Any(c => c is null || !Guid.TryParse(c.Id, out _) || c.Label is null || c.Label.Length > 200
            || c.Path is null || c.Path.Length > 32 || c.Path.Any(p => p < 0) || c.Item < 0
            || (((c.Value is JsonElement v && v.ValueKind is JsonValueKind.Array or JsonValueKind.Object))))
            || Children.Select(c => c.Id).Distinct().Count() != Children.Count)
            throw new InvalidDataException("Invalid saved input family.");
    }
    public bool Reconcile(IReadOnlyList<Branch> names, bool preserveRenames = false)
    {
        if (names.Count > 128 || names.Sum(b => b.Values.Count) > MaxControls
            || names.Any(b => b.Path.Length > 32 || b.Path.Any(p => p < 0) || b.Values.Any(v => v is not string s || s.Length > 200)))
            throw new InvalidDataException("Use at most 256 input names across 128 branches, each name at most 200 characters.");
        // The structure version is the hex SHA-256 of the serialized names, so identical name
        // lists skip the rebuild and return false.
        var version = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Json.Write(names))));
        if (StructureVersion == version) return false;
        // Item is the value's position within its own branch, not across branches; Path is copied
        // so later changes to the branch don't reach the child.
        var fresh = names.SelectMany((b, branchIndex) => b.Values.Select((v, i) => new InputChild { Label = (string)v, Path = b.Path.ToArray(), Item = i })).ToList();
        // Only labels that occur once in the old children can be matched by name.
        var uniqueOld = Children.GroupBy(c => c.Label).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());
        var counts = fresh.GroupBy(c => c.Label).ToDictionary(g => g.Key, g => g.Count());
        // A carried-over child keeps its Id, value, value flag and selection key; a duplicated
        // label always starts fresh.
        foreach (var f in fresh) if (counts[f.Label] == 1 && uniqueOld.TryGetValue(f.Label, out var o)) { f.Id = o.Id; f.Value = o.Value; f.HasValue = o.HasValue; f.SelectionKey = o.SelectionKey; }
        // Rename matching needs an equal child count. For example, with old [A,B] and new [A,C] at
        // the same positions, C takes B's Id and value because B is unique and gone.
        if (preserveRenames && Children.Count == fresh.Count)
        {
            var claimed = fresh.Select(c => c.Id).ToHashSet();
            foreach (var child in fresh.Where(c => counts[c.Label] == 1 && !uniqueOld.ContainsKey(c.Label)))
            {
                // The old child must sit at the same path and item, be unclaimed, have had a
                // unique label and have a label absent from the new names.
                var previous = Children.SingleOrDefault(c => c.Item == child.Item && c.Path.SequenceEqual(child.Path)
                                      && !claimed.Contains(c.Id) && uniqueOld.ContainsKey(c.Label) && !counts.ContainsKey(c.Label));
                if (previous is not null) { child.Id = previous.Id; child.Value = previous.Value; child.HasValue = previous.HasValue; child.SelectionKey = previous.SelectionKey; claimed.Add(previous.Id); }
            }
        }
        // True only when earlier children existed and some new label repeats, since those repeated
        // entries lost any saved state.
        bool overwrote = Children.Count > 0 && fresh.Any(c => counts[c.Label] > 1);
        Children = fresh;
        StructureVersion = version;
        return overwrote;
    }

    /// <summary>
    /// A stale structure version is rejected before the Id lookup, so edits aimed at an older
    /// layout fail rather than landing on a different child.
    /// </summary>
    public InputChild Resolve(string id, string structureVersion)
        => structureVersion == StructureVersion
            ? Children.SingleOrDefault(c => c.Id == id) ?? throw new InvalidDataException("This input no longer exists.")
            : throw new InvalidDataException("Input names changed. Refresh before editing.");
}

public sealed record JsonPreviewNode(string Name, string Kind, string Value, List<JsonPreviewNode> Children);
public sealed record JsonPreviewResult(string Json, JsonPreviewNode Tree, List<string> Keys, List<string> Values);
