// Stand-in for the GustFront script library that every part is written against: only the members
// the parts call, each doing its real work (see README.md, "Stand-ins").
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace GustFront {
	public delegate ScriptValue CommandImpl(ScriptValue[] @params);

	/// <summary>Marker for what Render hands down to the actions.</summary>
	public interface IGraphicsDevice { }

	public interface IHasMember {
		bool GetMember(string name, ScriptValue[] @params, out ScriptValue result);
		bool SetMember(string name, ScriptValue[] @params);
	}

	/// <summary>A plugin giving commands; each engine makes its own instance.</summary>
	public interface IHasCommand {
		void SetTarget(ScriptEngine target);
		IDictionary<string, CommandImpl> GetCommandMap();
	}

	/// <summary>A plugin loading the element types for which IsLoadableElement is true.</summary>
	public interface IHasElement {
		bool IsLoadableElement(string typeName);
		Element[] LoadElement(StreamReader reader, string typeName);
	}

	public class ScriptValue {
		private readonly object myInstance;

		public ScriptValue(object instance) {
			myInstance = instance is ScriptValue ? ((ScriptValue)instance).Instance : instance;
		}

		public virtual object Instance { get { return myInstance; } }

		public short AsInt16() { return Convert.ToInt16(Instance, CultureInfo.InvariantCulture); }
		public int AsInt32() { return Convert.ToInt32(Instance, CultureInfo.InvariantCulture); }
		public float AsSingle() { return Convert.ToSingle(Instance, CultureInfo.InvariantCulture); }
		public double AsDouble() { return Convert.ToDouble(Instance, CultureInfo.InvariantCulture); }
		public bool AsBoolean() { return Convert.ToBoolean(Instance, CultureInfo.InvariantCulture); }
		public string AsString() { return Instance == null ? null : Convert.ToString(Instance, CultureInfo.InvariantCulture); }

		public static implicit operator ScriptValue(bool v) { return new ScriptValue(v); }
		public static implicit operator ScriptValue(byte v) { return new ScriptValue(v); }
		public static implicit operator ScriptValue(short v) { return new ScriptValue(v); }
		public static implicit operator ScriptValue(int v) { return new ScriptValue(v); }
		public static implicit operator ScriptValue(long v) { return new ScriptValue(v); }
		public static implicit operator ScriptValue(float v) { return new ScriptValue(v); }
		public static implicit operator ScriptValue(double v) { return new ScriptValue(v); }
		public static implicit operator ScriptValue(decimal v) { return new ScriptValue(v); }
		public static implicit operator ScriptValue(string v) { return new ScriptValue(v); }
	}

	/// <summary>
	/// Something that ticks and renders every frame, together with the actions registered under it.
	/// </summary>
	public class Action {
		public delegate void UnregisterActionCallback(Action obj);

		private readonly UnregisterActionCallback myUnreg;
		private readonly List<Action> myActions = new List<Action>();

		public Action(UnregisterActionCallback unreg) { myUnreg = unreg; }

		public void RegisterAction(Action a) { myActions.Add(a); }
		public void UnregisterAction(Action a) { myActions.Remove(a); }
		/// <summary>A copy, so the set may change while the caller walks it.</summary>
		public Action[] GetRegisteredActions() { return myActions.ToArray(); }

		public virtual void Tick(TimeSpan delta) {
			foreach(Action a in GetRegisteredActions()) { if(myActions.Contains(a)) { a.Tick(delta); } }
		}

		public virtual void Render(IGraphicsDevice r) {
			foreach(Action a in GetRegisteredActions()) { a.Render(r); }
		}

		public virtual void EndOfAction() {
			if(myUnreg != null) { myUnreg(this); }
		}
	}

	public static class Util {
		public static bool CaseInsensitiveEquals(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
		public static string CombinePath(params string[] parts) { return Path.Combine(parts); }
	}

	public static class CollectionUtil {
		public static IList CreateStdList() { return new List<object>(); }
		public static IList CreateStdList(int capacity) { return new List<object>(capacity); }
		public static IList CreateStdList(IEnumerable items) {
			IList list = CreateStdList();
			foreach(object i in items) { list.Add(i); }
			return list;
		}
		public static Dictionary<string, T> CreateCaseInsensitiveDictionary<T>(int capacity) {
			return new Dictionary<string, T>(capacity, StringComparer.OrdinalIgnoreCase);
		}
		public static ScriptValue[] ToArray(ScriptValue[] src, int start) { return ToArray(src, start, src.Length - start); }
		public static ScriptValue[] ToArray(ScriptValue[] src, int start, int count) {
			ScriptValue[] result = new ScriptValue[Math.Max(0, count)];
			Array.Copy(src, start, result, 0, result.Length);
			return result;
		}
	}
}
