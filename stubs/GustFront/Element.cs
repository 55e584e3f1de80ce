// Stand-in for the GustFront script library (see Core.cs): named data records, filed by tag and by
// type name, read from and written to element files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace GustFront {
	public class Element : IHasMember {
		private static readonly Dictionary<string, Element> theTags = CollectionUtil.CreateCaseInsensitiveDictionary<Element>(256);
		private static readonly Dictionary<string, List<Element>> theTypes = CollectionUtil.CreateCaseInsensitiveDictionary<List<Element>>(16);

		private readonly string myTag;
		private string myTypeName;
		private readonly List<string> myNames = new List<string>();
		private readonly Dictionary<string, object> myData = CollectionUtil.CreateCaseInsensitiveDictionary<object>(8);

		public Element(string tag) { myTag = tag; }

		public string Tag { get { return myTag; } }

		/// <summary>The value of a declared data; an undeclared name gives a null value.</summary>
		public ScriptValue GetData(string name) {
			object value;
			myData.TryGetValue(name, out value);
			return new ScriptValue(value);
		}

		public void DeclareData(string name) {
			if(!myData.ContainsKey(name)) { myNames.Add(name); myData.Add(name, null); }
		}

		public virtual Element Duplicate(string newTag) {
			Element result = (Element)Activator.CreateInstance(GetType(), newTag);
			foreach(string i in myNames) { result.DeclareData(i); result.myData[i] = myData[i]; }
			return result;
		}

		public virtual bool GetMember(string name, ScriptValue[] @params, out ScriptValue result) {
			result = GetData(name);
			return myData.ContainsKey(name);
		}

		public virtual bool SetMember(string name, ScriptValue[] @params) {
			if(!myData.ContainsKey(name)) { return false; }
			myData[name] = @params[0].Instance;
			return true;
		}

		public static Element GetElement(string tag) {
			Element result = null;
			if(tag != null) { theTags.TryGetValue(tag, out result); }
			return result;
		}

		public static Element[] GetElements(string typeName) {
			List<Element> list;
			return theTypes.TryGetValue(typeName, out list) ? list.ToArray() : new Element[0];
		}

		/// <summary>
		/// Makes one element of the given class per section, files it under the type name and its tag
		/// (replacing an earlier element of that tag) and returns them in file order.
		/// </summary>
		public static Element[] Load(StreamReader reader, string typeName, Type type) {
			List<Element> result = new List<Element>();
			Element current = null;
			int lineNumber = 0;
			for(string line = reader.ReadLine(); line != null; line = reader.ReadLine()) {
				lineNumber++;
				string text = line.Trim();
				if(text.Length == 0 || text[0] == '#') { continue; }
				if(text[0] == '[' && text[text.Length - 1] == ']') {
					current = (Element)Activator.CreateInstance(type, text.Substring(1, text.Length - 2).Trim());
					File(current, typeName);
					result.Add(current);
					continue;
				}
				int eq = text.IndexOf('=');
				if(current == null || eq <= 0) { throw new FormatException(string.Format("{0}({1}): [TAG] or Name = value expected.", typeName, lineNumber)); }
				string name = text.Substring(0, eq).Trim();
				current.DeclareData(name);
				current.myData[name] = ModuleInfo.ParseValue(text.Substring(eq + 1), typeName, lineNumber);
			}
			return result.ToArray();
		}

		private static void File(Element e, string typeName) {
			Element old;
			if(theTags.TryGetValue(e.Tag, out old) && old.myTypeName != null) { theTypes[old.myTypeName].Remove(old); }
			theTags[e.Tag] = e;
			e.myTypeName = typeName;
			List<Element> list;
			if(!theTypes.TryGetValue(typeName, out list)) { theTypes.Add(typeName, list = new List<Element>()); }
			list.Add(e);
		}

		/// <summary>Writes every element of a type name so that Load reads back the same values.</summary>
		public static void Save(StreamWriter writer, string typeName) {
			foreach(Element e in GetElements(typeName)) {
				writer.WriteLine("[{0}]", e.Tag);
				foreach(string i in e.myNames) { writer.WriteLine("{0} = {1}", i, Format(e.myData[i])); }
				writer.WriteLine();
			}
		}

		private static string Format(object value) {
			if(value == null) { return "null"; }
			if(value is bool) { return (bool)value ? "true" : "false"; }
			if(value is string) { return "\"" + ((string)value).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
			if(value is Element) { return Format(((Element)value).Tag); }
			if(value is IList) {
				StringBuilder b = new StringBuilder("{");
				foreach(object i in (IList)value) { b.Append(b.Length > 1 ? ", " : "").Append(Format(i)); }
				return b.Append("}").ToString();
			}
			if(value is float || value is double || value is decimal) {
				string d = Convert.ToDouble(value).ToString("R", CultureInfo.InvariantCulture);
				return d.IndexOfAny(new[] { '.', 'E', 'N', 'I' }) < 0 ? d + ".0" : d;
			}
			if(value is IConvertible) { return Convert.ToString(value, CultureInfo.InvariantCulture); }
			return Format(value.ToString());
		}
	}

	public class UserElement : Element {
		public UserElement(string tag) : base(tag) { }
		public object Data { get; set; }
	}
}
