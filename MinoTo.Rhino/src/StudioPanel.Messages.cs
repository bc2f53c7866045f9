using Microsoft.Web.WebView2.Core;
using MinoTo.Core;
using System.Text.Json;

namespace MinoTo.Rhino;

public sealed partial class StudioPanel
{
    void ReceiveWebMessage(CoreWebView2 core, CoreWebView2WebMessageReceivedEventArgs e)
    {
        var json = e.WebMessageAsJson;
        ReceivedMessages++;
        var messageId = Protocol.MessageId(json);
        // The id is remembered before forwarding so Publish delivers its ack or gallery asset to
        // this panel; like Session, at most 512 ids are kept and the oldest is dropped first.
        if (messageId is not null && sent.Add(messageId))
        {
            sentOrder.Enqueue(messageId);
            while (sentOrder.Count > 512)
            {
                sent.Remove(sentOrder.Dequeue());
            }
        }
        using (var document = JsonDocument.Parse(json))
        {
            var root = document.RootElement;
            // Session rejects selectDashboard, so the docked panel switches dashboards itself and
            // asks for a fresh snapshot, which Publish then filters by the new selection.
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String
                && type.GetString() == "selectDashboard")
            {
                var target = root.TryGetProperty("componentId", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() : null;
                if (fixedDashboard is not null || target is null || !panelIds.Contains(target))
                {
                    Reject(core, messageId, "This panel cannot show that dashboard.");
                    return;
                }
                selectedDashboard = target;
                HostLink.Receive?.Invoke(Json.Write(new { protocolVersion = 1, messageId = Guid.NewGuid().ToString(), type = "ready", payload = new { } }));
                return;
            }
        }
        if (HostLink.Receive is { } receive)
        {
            receive(json);
        }
        else
        {
            // Without a Grasshopper session nothing would answer, so the page is told at once.
            Reject(core, messageId, "Grasshopper is not running. Open Grasshopper to use MinoTo.");
        }
    }

    static void Reject(CoreWebView2 core, string? messageId, string reason) =>
        core.PostWebMessageAsJson(Json.Write(new
        {
            type = "ack",
            messageId,
            status = "rejected",
            reason
        }));
}
