/*
 * Tests the rules applied to incoming envelopes: stale identity, revision tolerance, duplicate
 * message IDs, superseding, the 128-command queue cap, and refusal while solutions are off. Each
 * case builds an envelope, edits one field or posts without pumping, then checks the
 * acknowledgement and the component's output.
 */
using System.Text.Json.Nodes;
using Grasshopper.Kernel;
using MinoTo.Grasshopper;
using Xunit;

namespace MinoTo.Tests;

public class ProtocolRuleTests
{
    [Fact]
    public void StaleSessionGenerationOrRevisionIsRejected()
    {
        var toggle = new ToggleComponent();
        using var host = new Host(toggle);
        var snapshot = host.Snapshot();
        long generation = (long)snapshot["generation"]!, revision = (long)snapshot["documentRevision"]!;
        // Each envelope breaks one field: a new session ID, a generation one behind, or a revision
        // one ahead. None of them may change the output.
        foreach (var (field, value) in new (string, JsonNode)[] { ("sessionId", Guid.NewGuid().ToString()), ("generation", generation - 1), ("documentRevision", revision + 1) })
        {
            var envelope = host.Envelope("setInput", toggle, new { value = true });
            envelope[field] = value;
            Assert.Equal("rejected", Host.Status(host.Post(envelope)));
        }
        Assert.Equal(["False"], Host.Output(toggle, "Value"));
        Assert.Equal("accepted", Host.Status(host.Send("setInput", toggle, new { value = true })));
        // An older revision is still good for setInput, but not for a command that needs the current layout.
        revision = (long)host.Snapshot()["documentRevision"]!;
        // selectOutput needs the current layout, so one revision behind is refused. setInput at
        // the same older revision is accepted and sets the toggle back to False.
        var older = host.Envelope("selectOutput", toggle, new { index = 0, path = Array.Empty<int>(), renderRevision = 1 });
        older["documentRevision"] = revision - 1;
        Assert.Equal("The definition changed. Retry with the current layout.", (string)host.Post(older)!["error"]!);
        older = host.Envelope("setInput", toggle, new { value = false });
        older["documentRevision"] = revision - 1;
        Assert.Equal("accepted", Host.Status(host.Post(older)));
        Assert.Equal(["False"], Host.Output(toggle, "Value"));
    }

    [Fact]
    public void DuplicateMessageIdIsAnsweredFromTheCacheAndNotAppliedAgain()
    {
        var button = new ButtonComponent();
        using var host = new Host(button);
        var envelope = host.Envelope("triggerButton", button, new { });
        // The same envelope posted twice is accepted twice, giving two acks for one ID, but the
        // button counts only one event.
        Assert.Equal("accepted", Host.Status(host.Post(envelope)));
        Assert.Equal("accepted", Host.Status(host.Post(envelope)));
        Assert.Equal(2, host.Acks((string)envelope["messageId"]!).Count());
        Assert.Equal(["1"], Host.Output(button, "Event count"));
    }

    [Fact]
    public void OlderQueuedSetInputIsSupersededAndTheQueueIsCappedAt128()
    {
        var number = new NumberComponent();
        var button = new ButtonComponent();
        using var host = new Host(number, button);
        var first = host.Envelope("setInput", number, new { value = 10 });
        host.Post(first, pump: false);
        var second = host.Envelope("setInput", number, new { value = 20 });
        // Posting without a pump returns null while the command waits. A second setInput for the
        // same component acks the first as superseded at once, and only 20 is applied.
        Assert.Null(host.Post(second, pump: false));
        Assert.Equal("superseded", Host.Status(host.Acks((string)first["messageId"]!).Single()));
        host.Pump();
        Assert.Equal("accepted", Host.Status(host.Acks((string)second["messageId"]!).Single()));
        Assert.Equal(["20"], Host.Output(number, "Value"));

        // After the pump, 128 button commands fit in the queue and the 129th is rejected, leaving
        // the count at 128.
        for (var i = 0; i < 128; i++) Assert.Null(host.Post(host.Envelope("triggerButton", button, new { }), pump: false));
        var full = host.Post(host.Envelope("triggerButton", button, new { }), pump: false);
        Assert.Equal(("rejected", "Input queue is full. Wait for the current solution."), (Host.Status(full), (string)full!["error"]!));
        Assert.Equal(128, Session.PendingCommands);
    }

    [Fact]
    public void CommandsAreRejectedWhileSolutionsAreDisabled()
    {
        var toggle = new ToggleComponent();
        using var host = new Host(toggle);
        // This flag is global, so the finally block switches solutions back on for whatever runs
        // next.
        GH_Document.EnableSolutions = false;
        try
        {
            host.Pump();
            Assert.False((bool)host.Snapshot()["solverEnabled"]!);
            var ack = host.Send("setInput", toggle, new { value = true });
            Assert.Equal(("rejected", "Enable the Grasshopper solver before editing controls."), (Host.Status(ack), (string)ack!["error"]!));
        }
        finally { GH_Document.EnableSolutions = true; }
        // With the solver back on, the snapshot reports it and an edit is accepted. The refused
        // edit left the output False.
        host.Pump();
        Assert.True((bool)host.Snapshot()["solverEnabled"]!);
        Assert.Equal(["False"], Host.Output(toggle, "Value"));
        Assert.Equal("accepted", Host.Status(host.Send("setInput", toggle, new { value = true })));
    }
}
