// Stand-in for the SimpleJSON library: JSON.Parse and a read-only node (parsing by
// System.Text.Json). A missing key or index gives null.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace SimpleJSON
{
    public static class JSON
    {
        private static readonly JsonDocumentOptions Options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

        public static JSONNode Parse(string json)
        {
            using (var doc = JsonDocument.Parse(json, Options)) return new JSONNode(doc.RootElement.Clone());
        }
    }

    public class JSONNode
    {
        private readonly JsonElement _e;
        internal JSONNode(JsonElement e) { _e = e; }

        /// <summary>
        /// A missing key gives a real null here, so chained lookups or reading Value on it throw.
        /// SimpleJSON returns a lazy node that compares equal to null and reads as empty.
        /// </summary>
        public JSONNode this[string key] =>
            _e.ValueKind == JsonValueKind.Object && _e.TryGetProperty(key, out var v) ? new JSONNode(v) : null;

        public JSONNode this[int index] =>
            _e.ValueKind == JsonValueKind.Array && index >= 0 && index < _e.GetArrayLength() ? new JSONNode(_e[index]) : null;

        public IEnumerable<string> Keys =>
            _e.ValueKind == JsonValueKind.Object ? _e.EnumerateObject().Select(p => p.Name).ToList() : new List<string>();

        public int Count =>
            _e.ValueKind == JsonValueKind.Object ? _e.EnumerateObject().Count() : _e.ValueKind == JsonValueKind.Array ? _e.GetArrayLength() : 0;

        public string Value
        {
            get
            {
                switch (_e.ValueKind)
                {
                    case JsonValueKind.String: return _e.GetString();
                    case JsonValueKind.Object:
                    case JsonValueKind.Array: return "";
                    default: return _e.GetRawText();
                }
            }
        }

        public override string ToString() => _e.GetRawText();
    }
}
