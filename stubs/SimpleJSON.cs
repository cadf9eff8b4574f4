// Stand-in for the SimpleJSON library: a small working replacement written from the plugin's calls.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace SimpleJSON
{
    /// <summary>
    /// Base of every JSON node. Reading a missing key or index gives an empty node that attaches
    /// itself to its parent when something is set into it.
    /// </summary>
    public abstract class JSONNode
    {
        public virtual JSONNode this[string aKey]
        {
            // In this stub a node that has no children, such as a JSONData, returns a lazy empty
            // node when indexed; SimpleJSON's base JSONNode returns null there.
            get { return new JSONLazyNode(this, aKey); }
            set { }
        }

        public virtual JSONNode this[int aIndex]
        {
            get { return new JSONLazyNode(this, aIndex); }
            set { }
        }

        public virtual void Add(JSONNode aItem)
        {
        }

        public virtual string Value
        {
            get { return ""; }
        }

        public virtual float AsFloat
        {
            get
            {
                float result;
                return float.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : 0f;
            }
        }

        public virtual int AsInt
        {
            get
            {
                int result;
                if (int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
                {
                    return result;
                }

                double number;
                if (double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                    && number >= int.MinValue && number <= int.MaxValue)
                {
                    return (int)number;
                }

                return 0;
            }
        }

        public virtual bool AsBool
        {
            get
            {
                bool result;
                if (bool.TryParse(Value, out result))
                {
                    return result;
                }

                double number;
                return double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) && number != 0;
            }
        }

        /// <summary>This node as an array, or null when it is another kind.</summary>
        public virtual JSONArray AsArray
        {
            get { return this as JSONArray; }
        }

        /// <summary>This node as an object, or null when it is another kind.</summary>
        public virtual JSONClass AsObject
        {
            get { return this as JSONClass; }
        }

        public static implicit operator JSONNode(string s)
        {
            return new JSONData(s);
        }

        /// <summary>Appends the JSON text of this node; every node writes its children through this.</summary>
        public virtual void ToString(string aPrefix, StringBuilder sb)
        {
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            ToString("", sb);
            return sb.ToString();
        }

        public static JSONNode Parse(string aJSON)
        {
            JsonDocumentOptions options = new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
                MaxDepth = 512
            };
            using (JsonDocument document = JsonDocument.Parse(aJSON, options))
            {
                return FromElement(document.RootElement);
            }
        }

        private static JSONNode FromElement(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    JSONClass obj = new JSONClass();
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        obj[property.Name] = FromElement(property.Value);
                    }
                    return obj;
                case JsonValueKind.Array:
                    JSONArray array = new JSONArray();
                    foreach (JsonElement item in element.EnumerateArray())
                    {
                        array.Add(FromElement(item));
                    }
                    return array;
                case JsonValueKind.String:
                    return new JSONData(element.GetString());
                case JsonValueKind.Number:
                    return new JSONData(element.GetRawText());
                case JsonValueKind.True:
                    return new JSONData(true);
                case JsonValueKind.False:
                    return new JSONData(false);
                default:
                    return new JSONData("");
            }
        }

        internal static void WriteString(string s, StringBuilder sb)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < ' ')
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            sb.Append('"');
        }
    }

    /// <summary>A JSON object; keys keep insertion order.</summary>
    public class JSONClass : JSONNode
    {
        private readonly List<string> keys = new List<string>();
        private readonly Dictionary<string, JSONNode> values = new Dictionary<string, JSONNode>();

        public override JSONNode this[string aKey]
        {
            get
            {
                JSONNode node;
                // A missing key gives a JSONLazyNode, which in this stub is an ordinary object, so
                // comparing it with null gives false. SimpleJSON's lazy creator compares equal to
                // null, so a check like json["x"] == null behaves differently in the two.
                return aKey != null && values.TryGetValue(aKey, out node) ? node : new JSONLazyNode(this, aKey);
            }
            set
            {
                // A null key is silently ignored in this stub, whereas SimpleJSON stores entries
                // in a Dictionary, which throws on a null key.
                if (aKey == null)
                {
                    return;
                }

                if (!values.ContainsKey(aKey))
                {
                    keys.Add(aKey);
                }

                values[aKey] = value ?? new JSONData("");
            }
        }

        /// <summary>The value at a position in key order; setting only replaces an existing position.</summary>
        public override JSONNode this[int aIndex]
        {
            // An index out of range gives a lazy node in this stub; SimpleJSON's JSONClass returns
            // null for it.
            get { return aIndex >= 0 && aIndex < keys.Count ? values[keys[aIndex]] : new JSONLazyNode(this, aIndex); }
            set
            {
                if (aIndex >= 0 && aIndex < keys.Count)
                {
                    values[keys[aIndex]] = value ?? new JSONData("");
                }
            }
        }

        public void Add(string aKey, JSONNode aItem)
        {
            this[aKey] = aItem;
        }

        /// <summary>A snapshot of the keys in insertion order.</summary>
        public IEnumerable<string> Keys
        {
            get { return new List<string>(keys); }
        }

        public bool HasKey(string aKey)
        {
            return aKey != null && values.ContainsKey(aKey);
        }

        public override void ToString(string aPrefix, StringBuilder sb)
        {
            sb.Append('{');
            for (int i = 0; i < keys.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                WriteString(keys[i], sb);
                sb.Append(':');
                values[keys[i]].ToString(aPrefix, sb);
            }
            sb.Append('}');
        }
    }

    /// <summary>A JSON array.</summary>
    public class JSONArray : JSONNode
    {
        private readonly List<JSONNode> list = new List<JSONNode>();

        public override JSONNode this[int aIndex]
        {
            get { return aIndex >= 0 && aIndex < list.Count ? list[aIndex] : new JSONLazyNode(this, aIndex); }
            set
            {
                // Replaces element aIndex; an index out of range appends.
                if (aIndex >= 0 && aIndex < list.Count)
                {
                    list[aIndex] = value ?? new JSONData("");
                }
                else
                {
                    Add(value);
                }
            }
        }

        /// <summary>Setting by key appends; the key is ignored.</summary>
        public override JSONNode this[string aKey]
        {
            get { return new JSONLazyNode(this, aKey); }
            set { Add(value); }
        }

        public override void Add(JSONNode aItem)
        {
            list.Add(aItem ?? new JSONData(""));
        }

        public int Count
        {
            get { return list.Count; }
        }

        public IEnumerable<JSONNode> Childs
        {
            get { return new List<JSONNode>(list); }
        }

        public override void ToString(string aPrefix, StringBuilder sb)
        {
            sb.Append('[');
            for (int i = 0; i < list.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                list[i].ToString(aPrefix, sb);
            }
            sb.Append(']');
        }
    }

    /// <summary>A plain value kept as text and written as a JSON string.</summary>
    public class JSONData : JSONNode
    {
        private string data;

        public JSONData(string aData)
        {
            data = aData ?? "";
        }

        public JSONData(float aData)
        {
            data = aData.ToString("R", CultureInfo.InvariantCulture);
        }

        public JSONData(int aData)
        {
            data = aData.ToString(CultureInfo.InvariantCulture);
        }

        public JSONData(bool aData)
        {
            data = aData ? "true" : "false";
        }

        public override string Value
        {
            get { return data; }
        }

        public override void ToString(string aPrefix, StringBuilder sb)
        {
            WriteString(data, sb);
        }
    }

    /// <summary>
    /// The empty node read from a missing key or index. It reads as empty; the first time
    /// something is set into it, it creates the real node, attaches it to its parent and from then
    /// on forwards everything to it.
    /// </summary>
    internal class JSONLazyNode : JSONNode
    {
        private readonly JSONNode parent;
        private readonly string key;
        private readonly int index;
        private readonly bool byKey;
        private JSONNode target;

        internal JSONLazyNode(JSONNode parent, string key)
        {
            this.parent = parent;
            this.key = key;
            byKey = true;
        }

        internal JSONLazyNode(JSONNode parent, int index)
        {
            this.parent = parent;
            this.index = index;
        }

        private JSONNode Attach(JSONNode node)
        {
            if (target == null)
            {
                target = node;
                if (byKey)
                {
                    parent[key] = node;
                }
                else
                {
                    parent[index] = node;
                }
            }
            return target;
        }

        public override JSONNode this[string aKey]
        {
            get { return target != null ? target[aKey] : new JSONLazyNode(this, aKey); }
            set { Attach(new JSONClass())[aKey] = value; }
        }

        public override JSONNode this[int aIndex]
        {
            get { return target != null ? target[aIndex] : new JSONLazyNode(this, aIndex); }
            set { Attach(new JSONArray())[aIndex] = value; }
        }

        public override string Value
        {
            get { return target != null ? target.Value : ""; }
        }

        public override JSONArray AsArray
        {
            // Before anything is set into it, this lazy node returns a new array that is not
            // attached to the parent, so items added to it are lost. SimpleJSON's lazy creator
            // attaches the array it creates to its parent.
            get { return target != null ? target.AsArray : new JSONArray(); }
        }

        public override JSONClass AsObject
        {
            // As with AsArray, the new object stays unattached in this stub, while SimpleJSON's
            // lazy creator stores it in its parent.
            get { return target != null ? target.AsObject : new JSONClass(); }
        }

        public override void ToString(string aPrefix, StringBuilder sb)
        {
            if (target != null)
            {
                target.ToString(aPrefix, sb);
            }
            else
            {
                sb.Append("\"\"");
            }
        }
    }
}
