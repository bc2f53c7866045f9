/*
 * Pins down how option lists are built, keyed and selected, how checklist defaults and option
 * literals are read, and how an input family keeps child ids and values across changes to its name
 * list. Each test states a case through its inputs and asserted outputs, and checks each refusal
 * by the start of its message through Check.Throws, so rewording a message breaks the matching
 * assertion. Expected keys and structure versions are rebuilt with the local Hash, which ties
 * those values to SHA-256 over UTF-8 text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;
using static MinoTo.Core.Tests.Check;

namespace MinoTo.Core.Tests;

public class ChoiceTests
{
    /// <summary>
    /// BitConverter.ToString gives uppercase hex pairs joined by dashes, so removing the dashes
    /// leaves the bare 64-character form the assertions compare keys and versions against.
    /// </summary>
    static string Hash(string text) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", ""); }

    [Fact]
    public void CreateKeysOptionsByValueAndTellsRepeatsApart()
    {
        // With no labels supplied, each label is the value's text, and the parsed JSON 2 comes
        // back as the double 2.0.
        var options = Choices.Create(["a", 1.5, true, Json.Read<JsonElement>("2")], []);
        Assert.Equal(new[] { "a", "1.5", "True", "2" }, options.Select(o => o.Label));
        // The key of "a" hashes its JSON form, quotes included.
        Assert.Equal(Hash("\"a\""), options[0].Key);
        Assert.Equal(2.0, options[3].Value);
        // A key follows the value, not its position or label.
        Assert.Equal(options[1].Key, Choices.Create(["b", 1.5], ["B", "other"])[1].Key);
        // Equal values with partly equal labels still get three distinct keys; the second one
        // hashes three newline-separated parts: the value 1, its label "A", and 1.
        var repeated = Choices.Create([1.0, 1.0, 1.0], ["A", "A", "B"]);
        Assert.Equal(3, repeated.Select(o => o.Key).Distinct().Count());
        Assert.Equal(Hash("1\n\"A\"\n1"), repeated[1].Key);
        // "Building 2" is lowered with its space turned into a hyphen, and an empty icon becomes
        // null.
        var icons = Choices.Create(["a", "b"], [], ["Building 2", ""]);
        Assert.Equal(("building-2", (string?)null), (icons[0].Icon, icons[1].Icon));
        Throws("Labels and values must have equal lengths", () => Choices.Create(["a", "b"], ["A"]));
        Throws("Icons and values must have equal lengths", () => Choices.Create(["a", "b"], [], ["box"]));
        // Null, NaN, the int 3 and an array are each refused, although the double 1.5 is accepted.
        foreach (var bad in new object?[] { null, double.NaN, 3, new[] { 1.0 } })
            Throws("Options support text", () => Choices.Create([bad], []));

        // Select gives -1 for no options and the index of a matching key; otherwise the fallback
        // is clamped into range, so 7 becomes 3 for four options and -2 becomes 0.
        Assert.Equal(-1, Choices.Select([], null, 0));
        Assert.Equal(1, Choices.Select(options, options[1].Key, 0));
        Assert.Equal(3, Choices.Select(options, "gone", 7));
        Assert.Equal(0, Choices.Select(options, null, -2));
    }

    [Fact]
    public void ChecklistFollowsOptionOrderAndChecksDefaultsOnlyWithoutSavedKeys()
    {
        var options = Choices.Create(["a", "b", "c", "d"], []);
        var keys = options.Select(o => o.Key).ToList();
        // Default indices [2, 0] come back in option order, not in the order given.
        Assert.Equal(new[] { keys[0], keys[2] }, SelectionModes.Checklist(options, null, [2, 0]));
        // Saved keys take precedence: the out-of-range default 9 is not checked, the unknown key
        // "gone" is dropped, and the result follows option order.
        Assert.Equal(new[] { keys[1], keys[3] }, SelectionModes.Checklist(options, [keys[3], "gone", keys[1]], [9]));
        // An empty saved list still counts as saved, so nothing is checked rather than falling
        // back to the defaults.
        Assert.Empty(SelectionModes.Checklist(options, [], [0]));
        // Index 4 is past the last of four options.
        Throws("Default checklist indices", () => SelectionModes.Checklist(options, null, [4]));
        // 10,001 options are refused even with nothing checked.
        var many = Enumerable.Range(0, 10_001).Select(i => new Choice(i.ToString(), "", null)).ToList();
        Throws("Checklist exceeds 10,000", () => SelectionModes.Checklist(many, [], []));
    }

    [Fact]
    public void LiteralsParsePlainValuesAndOnlyTwoKnownExpressions()
    {
        // Maps a refusal to the marker "rejected" so accepted and refused texts can be compared in
        // one assertion.
        object? Parsed(string text) => ChoiceLiterals.TryParse(text, out var v) ? v : "rejected";
        Assert.Equal(true, Parsed(" true "));
        Assert.Equal(-2500.0, Parsed("-2.5e3"));
        Assert.Equal("a b", Parsed("\"a b\""));
        // Refused: non-finite words, an overflowing 1e400, a quote or backslash inside a string,
        // an unclosed quote, a bare word and a comma decimal.
        foreach (var text in new[] { "NaN", "Infinity", "1e400", "\"a\"b\"", "\"a\\b\"", "\"", "abc", "1,5" })
            Assert.Equal("rejected", Parsed(text));

        // TryNativeDefault receives both the default's text and the value it evaluated to.
        object? Native(string text, object? evaluated) => ChoiceLiterals.TryNativeDefault(text, evaluated, out var v) ? v : "rejected";
        Assert.Equal(4.0, Native("SQRT( 16 )", 4.0));
        Assert.Equal(3.0, Native("2² - 1", 3.0));
        Assert.Equal(7.0, Native("7", null));
        // Both calls are refused, whether the evaluated value is a mismatched double or an int.
        Assert.Equal("rejected", Native("sqrt(16)", 5.0));
        Assert.Equal("rejected", Native("sqrt(16)", 4));
    }

    [Fact]
    public void InputFamilyCarriesValuesByLabelAndResolvesOnlyCurrentIds()
    {
        // Names arrive as one branch at path [0] whose values are the labels.
        static List<Branch> Names(params string[] labels) => [new Branch([0], [.. labels])];
        var family = new InputFamily();
        // False here; the duplicate-label case below returns true after values are cleared.
        Assert.False(family.Reconcile(Names("a", "b")));
        var version = family.StructureVersion;
        // The version is the hash of the names' JSON, so equal name lists give equal versions.
        Assert.Equal(Hash(Json.Write(Names("a", "b"))), version);
        string a = family.Children[0].Id, b = family.Children[1].Id;
        family.Children[1].Value = 5.0;
        Assert.False(family.Reconcile(Names("a", "b")));
        Assert.Equal(5.0, family.Children[1].Value);

        // Swapping labels moves each child's id and value with its label, and Item becomes its new
        // position.
        family.Reconcile(Names("b", "a")); // values follow labels
        Assert.Equal((b, 0), (family.Children[0].Id, family.Children[0].Item));
        Assert.Equal(5.0, family.Children[0].Value);
        family.Children[1].Value = "x";
        // With preserveRenames, a label changed at the same position keeps its id and value.
        family.Reconcile(Names("b", "c"), preserveRenames: true); // a renamed in place keeps its id and value
        Assert.Equal(a, family.Children[1].Id);
        Assert.Equal("x", family.Children[1].Value);
        // Without the flag, the same kind of change gives a new id and no value.
        family.Reconcile(Names("b", "d"));
        Assert.NotEqual(a, family.Children[1].Id);
        Assert.Null(family.Children[1].Value);
        Assert.True(family.Reconcile(Names("b", "b"))); // repeated labels lose their values
        Assert.All(family.Children, c => Assert.Null(c.Value));

        var child = family.Children[0];
        // Resolve needs the current version; a stale version or an id that was dropped is refused.
        Assert.Same(child, family.Resolve(child.Id, family.StructureVersion));
        Throws("Input names changed", () => family.Resolve(child.Id, version));
        Throws("This input no longer exists", () => family.Resolve(a, family.StructureVersion));
        // A numeric name, a branch at path -1 and 257 names all fail with the same message.
        Throws("Use at most 256 input names", () => family.Reconcile([new Branch([0], [1.0])]));
        Throws("Use at most 256 input names", () => family.Reconcile([new Branch([-1], ["a"])]));
        Throws("Use at most 256 input names", () => family.Reconcile(Names([.. Enumerable.Range(0, 257).Select(i => $"n{i}")])));
    }
}
