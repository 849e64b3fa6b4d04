// Stand-in for the SimpleJSON library the host ships: the node types the plug-in uses; parsing is
// handed on to System.Text.Json.
using System.Globalization;
using System.Text.Json;

namespace SimpleJSON {
	public class JSONNode {
		public virtual JSONNode this[string key] { get => null; set { } }
		public virtual JSONNode this[int index] => null;
		public virtual string Value => "";
		public float AsFloat => float.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0f;
		public bool AsBool => bool.TryParse(Value, out var v) ? v : Value != "";
		public JSONArray AsArray => this as JSONArray;
		public JSONClass AsObject => this as JSONClass;
		public static implicit operator JSONNode(string s) => new JSONData(s);
	}

	public class JSONData : JSONNode {
		readonly string value;
		public JSONData(string value) { this.value = value; }
		public override string Value => value;
	}

	public class JSONArray : JSONNode {
		readonly List<JSONNode> items = new List<JSONNode>();
		public int Count => items.Count;
		public override JSONNode this[int index] => items[index];
		public void Add(string key, JSONNode item) => items.Add(item);
	}

	public class JSONClass : JSONNode {
		readonly Dictionary<string, JSONNode> items = new Dictionary<string, JSONNode>();
		public override JSONNode this[string key] { get => items.GetValueOrDefault(key); set => items[key] = value; }
		public bool HasKey(string key) => items.ContainsKey(key);
	}

	public static class JSON {
		public static JSONNode Parse(string text) {
			using (var doc = JsonDocument.Parse(text)) return From(doc.RootElement);
		}

		static JSONNode From(JsonElement e) {
			switch (e.ValueKind) {
				case JsonValueKind.Object:
					var jc = new JSONClass();
					foreach (var p in e.EnumerateObject()) jc[p.Name] = From(p.Value);
					return jc;
				case JsonValueKind.Array:
					var ja = new JSONArray();
					foreach (var item in e.EnumerateArray()) ja.Add(null, From(item));
					return ja;
				case JsonValueKind.String:
					return e.GetString();
				default:
					return e.GetRawText();
			}
		}
	}
}
