/*
 * Tests three parts of Protocol. Parse turns a JSON message into a Command and throws on the first
 * bad field. MessageId digs out a message ID even from a message Parse would refuse.
 * ValidateContext checks a parsed command against the current session, generation, revision,
 * component existence and solver state.
 */
using System.Text.Json;
using Xunit;
using static MinoTo.Core.Tests.Check;

namespace MinoTo.Core.Tests;

public class ProtocolTests
{
    /// <summary>
    /// Shared session and component values that every message built here uses by default, so each
    /// case overrides only the field it breaks.
    /// </summary>
    static readonly string S = Id(), C = Id();

    /// <summary>
    /// Builds a valid message unless an argument replaces a field. The payload is parsed so it is
    /// written as a JSON object rather than as a string.
    /// </summary>
    static string Msg(string type = "setInput", int version = 1, string? id = null, string? session = null, long generation = 2, string? component = null, string payload = "{}", string? dashboard = null) =>
        Json.Write(new { protocolVersion = version, messageId = id ?? Id(), sessionId = session ?? S, generation, documentRevision = 5L, type, componentId = component ?? C, payload = JsonDocument.Parse(payload).RootElement, dashboardId = dashboard });

    [Fact]
    public void ParseAcceptsKnownCommandsAndRejectsEachBrokenField()
    {
        var c = Protocol.Parse(Msg(payload: """{"value":3}""", dashboard: C));
        Assert.Equal(("setInput", C, 2L, 5L, C), (c.Type, c.ComponentId, c.Generation, c.DocumentRevision, c.DashboardId));
        Assert.Equal(3, c.Payload.GetProperty("value").GetInt32());
        // The handshake needs neither a component nor a document identity.
        Assert.Equal("ready", Protocol.Parse(Msg("ready", session: "", component: "", generation: -1)).Type);
        void Rejects(string start, string json) => Throws(start, () => Protocol.Parse(json));
        Rejects("Unsupported protocol", Msg(version: 2));
        Rejects("Invalid message ID", Msg(id: "7"));
        Rejects("Unknown command", Msg("deleteEverything"));
        Rejects("Invalid component ID", Msg(component: "x"));
        Rejects("Invalid dashboard ID", Msg(dashboard: "main"));
        Rejects("Payload must be an object", Msg(payload: "[]"));
        Rejects("Invalid document identity", Msg(session: "x"));
        // The limit counts UTF-8 bytes: 1.1 million two-byte characters are over 2 MiB.
        Rejects("Message exceeds 2 MiB", Msg().Replace("\"payload\":{}", "\"payload\":{\"t\":\"" + new string('é', 1_100_000) + "\"}"));

        var id = Id();
        // MessageId still reads the ID when the version is unsupported. It returns null for
        // truncated JSON, a non-object root or an ID not in the expected form.
        Assert.Equal(id, Protocol.MessageId(Msg(version: 9, id: id)));
        Assert.Null(Protocol.MessageId("{\"messageId\":"));
        Assert.Null(Protocol.MessageId("[1]"));
        Assert.Null(Protocol.MessageId("""{"messageId":"not-a-guid"}"""));
    }

    [Fact]
    public void ValidateContextRejectsStaleIdentityAndOnlyLayoutCommandsNeedTheCurrentRevision()
    {
        // Builds a Command directly with a default payload, bypassing Parse. Each check runs
        // against session S, generation 2 and revision 5.
        Command At(string type, long revision, string? session = null, long generation = 2) => new(1, Id(), session ?? S, generation, revision, type, C, default);
        void Ok(Command c) => Protocol.ValidateContext(c, S, 2, 5, true, true);
        void Fails(string start, Command c, bool exists = true, bool solver = true) => Throws(start, () => Protocol.ValidateContext(c, S, 2, 5, exists, solver));
        Ok(At("setInput", 5));
        Ok(At("triggerButton", 3)); // value edits tolerate an older revision
        // These commands act on the current layout, so revision 4 against a current 5 is stale.
        // setInput and triggerButton above accepted older revisions, but even setInput fails with
        // revision 6, ahead of the current one.
        foreach (var type in new[] { "selectOutput", "pickGeometry", "clearGeometry", "pickPath", "setLayout", "unpublish", "applyStyle" })
            Fails("The definition changed. Retry", At(type, 4));
        Fails("The definition changed. Retry", At("setInput", 6));
        // A different session or generation asks for a refresh rather than a retry.
        Fails("The definition changed. Refresh", At("setInput", 5, session: Id()));
        Fails("The definition changed. Refresh", At("setInput", 5, generation: 3));
        Fails("The component no longer exists", At("setInput", 5), exists: false);
        Fails("Enable the Grasshopper solver", At("setInput", 5), solver: false);
    }
}
