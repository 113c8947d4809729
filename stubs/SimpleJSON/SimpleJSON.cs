// Replacement of the SimpleJSON library (no registry serves it): JSON nodes, parsing and ToString(), the members the game calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SimpleJSON
{
	/// <summary>
	/// A JSON value. Reading a missing key or index gives a stand-in node that equals null and
	/// adds itself to its parent once a value is assigned to it.
	/// </summary>
	public class JSONNode
	{
		/// <summary>
		/// Read-only in this stub; SimpleJSON's arrays also take a value by index.
		/// </summary>
		public virtual JSONNode this[int index] { get { return new JSONLazyCreator(this, null); } }

		public virtual JSONNode this[string key] { get { return new JSONLazyCreator(this, key); } set { } }

		public virtual string Value { get { return ""; } }

		public virtual int Count { get { return 0; } }

		public virtual IEnumerable<JSONNode> Childs { get { yield break; } }

		public int AsInt
		{
			get
			{
				int result;
				return int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0;
			}
			set { Assign(new JSONData(value)); }
		}

		/// <summary>
		/// Set-only in this stub; SimpleJSON's AsDouble can also be read, parsing Value.
		/// </summary>
		public double AsDouble
		{
			set { Assign(new JSONData(value.ToString("R", CultureInfo.InvariantCulture), false)); }
		}

		public JSONArray AsArray { get { return this as JSONArray; } }

		public JSONClass AsObject { get { return this as JSONClass; } }

		public virtual void Add(string key, JSONNode item)
		{
		}

		public void Add(JSONNode item)
		{
			Add(null, item);
		}

		/// <summary>
		/// Takes a scalar value: a data node copies it, a stand-in node joins its parent with it.
		/// </summary>
		protected virtual void Assign(JSONData data)
		{
		}

		internal virtual void Write(StringBuilder sb)
		{
			sb.Append("null");
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			Write(sb);
			return sb.ToString();
		}

		public static implicit operator JSONNode(string s)
		{
			return new JSONData(s);
		}

		public static implicit operator string(JSONNode node)
		{
			return node == null ? null : node.Value;
		}

		public static bool operator ==(JSONNode a, object b)
		{
			if (b == null && a is JSONLazyCreator)
			{
				return true;
			}
			return ReferenceEquals(a, b) || (b == null && ReferenceEquals(a, null));
		}

		public static bool operator !=(JSONNode a, object b)
		{
			return !(a == b);
		}

		public override bool Equals(object obj)
		{
			return this == obj;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		/// <summary>
		/// Parses JSON text; throws FormatException on text that is not JSON.
		/// </summary>
		public static JSONNode Parse(string aJSON)
		{
			int pos = 0;
			JSONNode node = ParseValue(aJSON, ref pos);
			SkipSpace(aJSON, ref pos);
			if (pos != aJSON.Length)
			{
				throw new FormatException("JSON: unexpected text at " + pos);
			}
			return node;
		}

		private static JSONNode ParseValue(string s, ref int pos)
		{
			SkipSpace(s, ref pos);
			if (pos >= s.Length)
			{
				throw new FormatException("JSON: unexpected end");
			}
			char c = s[pos];
			if (c == '{' || c == '[')
			{
				char close = c == '{' ? '}' : ']';
				JSONNode container = c == '{' ? (JSONNode)new JSONClass() : new JSONArray();
				pos++;
				SkipSpace(s, ref pos);
				if (pos < s.Length && s[pos] == close)
				{
					pos++;
					return container;
				}
				while (true)
				{
					string key = null;
					if (c == '{')
					{
						SkipSpace(s, ref pos);
						key = ParseString(s, ref pos);
						Expect(s, ref pos, ':');
					}
					container.Add(key, ParseValue(s, ref pos));
					SkipSpace(s, ref pos);
					if (pos < s.Length && s[pos] == ',')
					{
						pos++;
						continue;
					}
					Expect(s, ref pos, close);
					return container;
				}
			}
			if (c == '"')
			{
				return new JSONData(ParseString(s, ref pos));
			}
			int start = pos;
			while (pos < s.Length && (char.IsLetterOrDigit(s[pos]) || s[pos] == '-' || s[pos] == '+' || s[pos] == '.'))
			{
				pos++;
			}
			string token = s.Substring(start, pos - start);
			double number;
			if (token == "null")
			{
				return new JSONNode();
			}
			if (token == "true" || token == "false"
				|| double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
			{
				return new JSONData(token, false);
			}
			throw new FormatException("JSON: unexpected '" + (token.Length > 0 ? token : c.ToString()) + "' at " + start);
		}

		private static string ParseString(string s, ref int pos)
		{
			Expect(s, ref pos, '"');
			StringBuilder sb = new StringBuilder();
			while (pos < s.Length && s[pos] != '"')
			{
				char c = s[pos++];
				if (c == '\\' && pos < s.Length)
				{
					c = s[pos++];
					switch (c)
					{
						case 'n': c = '\n'; break;
						case 'r': c = '\r'; break;
						case 't': c = '\t'; break;
						case 'b': c = '\b'; break;
						case 'f': c = '\f'; break;
						case 'u':
							c = (char)int.Parse(s.Substring(pos, 4), NumberStyles.HexNumber);
							pos += 4;
							break;
					}
				}
				sb.Append(c);
			}
			Expect(s, ref pos, '"');
			return sb.ToString();
		}

		private static void Expect(string s, ref int pos, char c)
		{
			SkipSpace(s, ref pos);
			if (pos >= s.Length || s[pos] != c)
			{
				throw new FormatException("JSON: expected '" + c + "' at " + pos);
			}
			pos++;
		}

		private static void SkipSpace(string s, ref int pos)
		{
			while (pos < s.Length && char.IsWhiteSpace(s[pos]))
			{
				pos++;
			}
		}

		internal static void WriteString(StringBuilder sb, string s)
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

	public class JSONData : JSONNode
	{
		private string Data;

		private bool Quoted;

		public JSONData(string value) : this(value, true)
		{
		}

		public JSONData(int value) : this(value.ToString(CultureInfo.InvariantCulture), false)
		{
		}

		internal JSONData(string value, bool quoted)
		{
			Data = value;
			Quoted = quoted;
		}

		public override string Value { get { return Data; } }

		protected override void Assign(JSONData data)
		{
			Data = data.Data;
			Quoted = data.Quoted;
		}

		internal override void Write(StringBuilder sb)
		{
			if (Quoted)
			{
				WriteString(sb, Data);
			}
			else
			{
				sb.Append(Data);
			}
		}
	}

	public class JSONArray : JSONNode
	{
		private readonly List<JSONNode> List = new List<JSONNode>();

		public override JSONNode this[int index]
		{
			get { return index >= 0 && index < List.Count ? List[index] : base[index]; }
		}

		public override int Count { get { return List.Count; } }

		public override IEnumerable<JSONNode> Childs { get { return List; } }

		public override void Add(string key, JSONNode item)
		{
			List.Add(item);
		}

		internal override void Write(StringBuilder sb)
		{
			sb.Append('[');
			for (int i = 0; i < List.Count; i++)
			{
				if (i > 0)
				{
					sb.Append(',');
				}
				List[i].Write(sb);
			}
			sb.Append(']');
		}
	}

	public class JSONClass : JSONNode
	{
		private readonly Dictionary<string, JSONNode> Dict = new Dictionary<string, JSONNode>();

		public override JSONNode this[string key]
		{
			get
			{
				JSONNode node;
				return Dict.TryGetValue(key, out node) ? node : base[key];
			}
			set { Dict[key] = value; }
		}

		public override int Count { get { return Dict.Count; } }

		public override void Add(string key, JSONNode item)
		{
			Dict[key ?? Guid.NewGuid().ToString()] = item;
		}

		internal override void Write(StringBuilder sb)
		{
			sb.Append('{');
			bool first = true;
			foreach (KeyValuePair<string, JSONNode> entry in Dict)
			{
				if (!first)
				{
					sb.Append(',');
				}
				first = false;
				WriteString(sb, entry.Key);
				sb.Append(':');
				entry.Value.Write(sb);
			}
			sb.Append('}');
		}
	}

	/// <summary>
	/// What a missing key or index reads as: equals null, reads as "", and joins its parent
	/// once a value is assigned to it.
	/// </summary>
	internal class JSONLazyCreator : JSONNode
	{
		private readonly JSONNode Parent;

		private readonly string Key;

		public JSONLazyCreator(JSONNode parent, string key)
		{
			Parent = parent;
			Key = key;
		}

		protected override void Assign(JSONData data)
		{
			Parent.Add(Key, data);
		}
	}
}
