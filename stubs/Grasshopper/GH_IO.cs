// Stand-in for the visual programming editor's serialization library (GH_IO, shipped with Grasshopper).
using System.Globalization;
using System.Text.Json;

namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        void SetString(string itemName, string itemValue);
        void SetString(string itemName, int itemIndex, string itemValue);
        void SetBoolean(string itemName, bool itemValue);
        void SetInt32(string itemName, int itemValue);
        void SetDouble(string itemName, double itemValue);
        void SetGuid(string itemName, Guid itemValue);
        void SetGuid(string itemName, int itemIndex, Guid itemValue);
        GH_IWriter CreateChunk(string name);
        GH_IWriter CreateChunk(string name, int index);
    }

    public interface GH_IReader
    {
        bool ItemExists(string itemName);
        bool ItemExists(string itemName, int itemIndex);
        string GetString(string itemName);
        string GetString(string itemName, int itemIndex);
        bool GetBoolean(string itemName);
        int GetInt32(string itemName);
        double GetDouble(string itemName);
        Guid GetGuid(string itemName);
        Guid GetGuid(string itemName, int itemIndex);
        GH_IReader? FindChunk(string name);
        GH_IReader? FindChunk(string name, int index);
    }

    /// <summary>
    /// Typed items and nested chunks, each keyed by name and index (an item or chunk given without an
    /// index has index -1).
    /// </summary>
    public class GH_LooseChunk : GH_IWriter, GH_IReader
    {
        readonly Dictionary<(string Name, int Index), object> items = new();
        readonly List<GH_LooseChunk> chunks = new();

        public GH_LooseChunk(string name) : this(name, -1) { }
        GH_LooseChunk(string name, int index) { Name = name; Index = index; }
        public string Name { get; }
        public int Index { get; }

        public void SetString(string itemName, string itemValue) => items[(itemName, -1)] = itemValue;
        public void SetString(string itemName, int itemIndex, string itemValue) => items[(itemName, itemIndex)] = itemValue;
        public void SetBoolean(string itemName, bool itemValue) => items[(itemName, -1)] = itemValue;
        public void SetInt32(string itemName, int itemValue) => items[(itemName, -1)] = itemValue;
        public void SetDouble(string itemName, double itemValue) => items[(itemName, -1)] = itemValue;
        public void SetGuid(string itemName, Guid itemValue) => items[(itemName, -1)] = itemValue;
        public void SetGuid(string itemName, int itemIndex, Guid itemValue) => items[(itemName, itemIndex)] = itemValue;
        public GH_IWriter CreateChunk(string name) => CreateChunk(name, -1);

        public GH_IWriter CreateChunk(string name, int index)
        {
            var chunk = new GH_LooseChunk(name, index);
            chunks.Add(chunk);
            return chunk;
        }

        public bool ItemExists(string itemName) => items.ContainsKey((itemName, -1));
        public bool ItemExists(string itemName, int itemIndex) => items.ContainsKey((itemName, itemIndex));
        public string GetString(string itemName) => (string)items[(itemName, -1)];
        public string GetString(string itemName, int itemIndex) => (string)items[(itemName, itemIndex)];
        public bool GetBoolean(string itemName) => (bool)items[(itemName, -1)];
        public int GetInt32(string itemName) => (int)items[(itemName, -1)];
        public double GetDouble(string itemName) => (double)items[(itemName, -1)];
        public Guid GetGuid(string itemName) => (Guid)items[(itemName, -1)];
        public Guid GetGuid(string itemName, int itemIndex) => (Guid)items[(itemName, itemIndex)];
        public GH_IReader? FindChunk(string name) => FindChunk(name, -1);
        public GH_IReader? FindChunk(string name, int index) => chunks.FirstOrDefault(c => c.Name == name && c.Index == index);

        /// <summary>The chunk tree as JSON text, each item with its type so that it reads back as written.</summary>
        internal string Serialize() => JsonSerializer.Serialize(ToNode());

        /// <summary>
        /// Reads only the JSON text written by Serialize. Grasshopper's own archives are XML or
        /// binary, so they cannot be read here.
        /// </summary>
        internal static GH_LooseChunk Deserialize(string text) => FromNode(JsonSerializer.Deserialize<Node>(text)!);

        sealed record Item(string Name, int Index, string Type, string Value);
        sealed record Node(string Name, int Index, List<Item> Items, List<Node> Chunks);

        Node ToNode() => new(Name, Index,
            items.Select(i => new Item(i.Key.Name, i.Key.Index, i.Value.GetType().Name, i.Value is double d ? d.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(i.Value, CultureInfo.InvariantCulture))).ToList(),
            chunks.Select(c => c.ToNode()).ToList());

        static GH_LooseChunk FromNode(Node node)
        {
            var chunk = new GH_LooseChunk(node.Name, node.Index);
            foreach (var item in node.Items)
                chunk.items[(item.Name, item.Index)] = item.Type switch
                {
                    "Boolean" => bool.Parse(item.Value),
                    "Int32" => int.Parse(item.Value, CultureInfo.InvariantCulture),
                    "Double" => double.Parse(item.Value, CultureInfo.InvariantCulture),
                    "Guid" => Guid.Parse(item.Value),
                    _ => item.Value
                };
            chunk.chunks.AddRange(node.Chunks.Select(FromNode));
            return chunk;
        }
    }
}
