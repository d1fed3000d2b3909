// Stand-in for the SimpleJSON library: nodes with a string indexer, Value and AsBool, a missing key
// that equals null until something is assigned to it, Parse and ToString. System.Text.Json parses.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace SimpleJSON
{
    public class JSONNode
    {
        public virtual JSONNode this[string key] { get { return new JSONLazyCreator(this, key); } set { } }
        public virtual string Value { get { return ""; } set { } }

        public bool AsBool
        {
            get { bool b; return bool.TryParse(Value, out b) && b; }
            set { Assign(new JSONData(value ? "true" : "false", false)); }
        }

        protected virtual void Assign(JSONData data) { Value = data.Value; }

        public static implicit operator JSONNode(string value) { return new JSONData(value, true); }

        // A key that is not there reads as null.
        public static bool operator ==(JSONNode a, object b)
        {
            if (b == null) return a is null || a is JSONLazyCreator;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(JSONNode a, object b) { return !(a == b); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }

        public static JSONNode Parse(string text)
        {
            using (var document = JsonDocument.Parse(text)) return FromElement(document.RootElement);
        }

        private static JSONNode FromElement(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var node = new JSONClass();
                    foreach (var property in e.EnumerateObject()) node[property.Name] = FromElement(property.Value);
                    return node;
                case JsonValueKind.String:
                    return new JSONData(e.GetString(), true);
                default:
                    // Numbers, booleans, null and arrays keep their JSON text.
                    return new JSONData(e.GetRawText(), false);
            }
        }
    }

    public class JSONClass : JSONNode
    {
        private readonly Dictionary<string, JSONNode> _items = new Dictionary<string, JSONNode>();

        public override JSONNode this[string key]
        {
            get { JSONNode node; return _items.TryGetValue(key, out node) ? node : new JSONLazyCreator(this, key); }
            set { _items[key] = value; }
        }

        public override string ToString()
        {
            return "{" + string.Join(",", _items.Select(i => JsonSerializer.Serialize(i.Key) + ":" + i.Value)) + "}";
        }
    }

    public class JSONData : JSONNode
    {
        private string _value;
        private bool _quoted;

        public JSONData(string value, bool quoted) { _value = value; _quoted = quoted; }

        public override string Value { get { return _value; } set { _value = value; _quoted = true; } }

        protected override void Assign(JSONData data) { _value = data._value; _quoted = data._quoted; }

        public override string ToString() { return _quoted ? JsonSerializer.Serialize(_value) : _value; }
    }

    // A key not yet in its parent: assigning a value adds it there.
    public class JSONLazyCreator : JSONNode
    {
        private readonly JSONNode _parent;
        private readonly string _key;

        public JSONLazyCreator(JSONNode parent, string key) { _parent = parent; _key = key; }

        public override string Value { get { return ""; } set { Assign(new JSONData(value, true)); } }

        protected override void Assign(JSONData data) { _parent[_key] = data; }
    }
}
