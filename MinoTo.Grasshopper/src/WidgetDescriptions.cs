/*
 * Maps a widget kind and component name to the one-sentence description shown for that component.
 * The dashboard kind gets window text when the name is "Window" and panel text for any other name.
 * Unlisted kinds get a generic sentence built from the name.
 */
namespace MinoTo.Grasshopper;
internal static class WidgetDescriptions
{
    /// <summary>
    /// Switch arms are tried in order, so the guarded dashboard arm must stay above the unguarded
    /// one. Matching is case-sensitive. For example, an unlisted kind with the name "Gauge" gives
    /// "Show Gauge in MinoTo."
    /// </summary>
    internal static string For(string kind, string name) => kind switch
    {
        "dashboard" when name == "Window" => "Open a separate, resizable MinoTo window for widgets in this Grasshopper definition.",
        "dashboard" => "Create a dockable MinoTo panel and choose which widgets appear in it.",
        "number" => "Add a number slider to MinoTo. The current value is available as a Grasshopper output.",
        "textInput" => "Add a text field to MinoTo and output the text entered there.",
        "toggle" => "Add an on/off switch to MinoTo and output its Boolean value.",
        "dropdown" => "Let someone choose one value from a list. Output the chosen value and its index.",
        "checklist" => "Let someone check several values. Output the selected values and their indices.",
        "button" => "Add a button that sends one brief Boolean pulse when clicked.",
        "sequence" => "Step through a list manually or on a timer, with optional looping.",
        "geometryPicker" => "Choose Rhino objects from MinoTo and output their geometry, IDs and user text.",
        "filePicker" => "Choose a local file in MinoTo and output its path.",
        "folderPicker" => "Choose a local folder in MinoTo and output its path.",
        "metric" => "Show a number prominently, optionally reducing a list to a sum, average, minimum, maximum or count.",
        "textOutput" => "Show Grasshopper text in MinoTo.",
        "bar" => "Show numeric Grasshopper data as a bar chart.",
        "line" => "Show numeric Grasshopper data as a line chart.",
        "donut" => "Show nonnegative values as parts of a donut chart.",
        "scatter" => "Compare numeric X and Y values in a scatter plot.",
        "radar" => "Compare several numeric axes in a radar chart.",
        "table" => "Show Grasshopper data in a searchable, sortable table.",
        "json" => "Inspect JSON text as an expandable tree; search or copy it in MinoTo.",
        "imagePreview" => "Show one local image file in MinoTo.",
        "imageGallery" => "Show local image files as cards or a carousel.",
        "sankey" => "Show weighted connections between nodes as a flow diagram.",
        _ => $"Show {name} in MinoTo."
    };
}
