/*
 * Provides string commands to the script engine, registered by name through GetCommandMap. Most
 * handlers count in text elements (user-perceived characters, via StringInfo) rather than UTF-16
 * chars. Script positions are 1-based, and 0 means not found. Asc, Chr and Duplicate work on raw
 * chars and strings instead. The handlers are static and keep no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using GustFront;
using System.Text.RegularExpressions;
using System.Globalization;

public class StringUtil : IHasCommand
{
	#region IHasCommand メンバ

	public void SetTarget(ScriptEngine obj)
	{
	}

	// 文字列の長さを求める
	static ScriptValue cmdLen(ScriptValue[] @params)
	{
		// Counts text elements, so a letter followed by a combining mark, or a surrogate pair,
		// counts as 1, where string.Length would report 2.
		string arg = @params[0].AsString();
		return new StringInfo(arg).LengthInTextElements;
	}

	// 文字列の先頭文字のコードを求める
	public static ScriptValue cmdAsc(ScriptValue[] @params)
	{
		string arg = @params[0].AsString();
		// Returns the first UTF-16 code unit; for a surrogate pair that is only the high
		// surrogate. An empty string makes the indexer throw.
		return Convert.ToInt32(arg[0]);
	}

	// 文字コードから文字を求める
	public static ScriptValue cmdChr(ScriptValue[] @params)
	{
		int code = @params[0].AsInt32();
		// The cast yields a single UTF-16 char, so a code above 0xFFFF cannot produce a surrogate
		// pair.
		return ((char)code).ToString();
	}

	// ある文字列をＡとしてからもう一つの文字列をＢとしたとき
	// ＡがＢ以前なら負数、Ａ＝Ｂなら０、ＡがＢ以後なら正数を返す
	// パラメータ
	//   文字列A
	//   文字列B (パラメータが２つのときはこれが最後)
	//   大文字と小文字を区別しない（デフォルトはfalse）
	// もしくは
	//   文字列A
	//   文字列Aの位置
	//   文字列B
	//   文字列Bの位置
	//   比較する文字数 (パラメータが５つのときはこれが最後)
	//   大文字と小文字を区別しない（デフォルトはfalse）
	// サンプル Compare("AbcdefG", "Abcdefg")
	//      Compare("AbcdefG", 1, "Abcdefg", 1, 5, true)
	public static ScriptValue cmdCompare(ScriptValue[] @params)
	{
		// With two arguments the comparison is case-sensitive and uses the invariant culture.
		if (@params.Length == 2)
		{
			string arg1 = @params[0].AsString();
			string arg2 = @params[1].AsString();
			return String.Compare(arg1, arg2, false, CultureInfo.InvariantCulture);
		}
		else if (@params.Length == 3)
		{
			string arg1 = @params[0].AsString();
			string arg2 = @params[1].AsString();
			bool ignore = (@params[2].AsBoolean());

			return String.Compare(arg1, arg2, ignore, CultureInfo.InvariantCulture);
		}
		else
		{
			string arg1 = @params[0].AsString();
			int pos1 = @params[1].AsInt32();
			string arg2 = @params[2].AsString();
			int pos2 = @params[3].AsInt32();
			int count = @params[4].AsInt32();

			// Converts the 1-based script positions to 0-based. For example, Compare("AbcdefG", 1,
			// "Abcdefg", 1, 5, true) compares "Abcde" with "Abcde" and returns 0. A start position
			// past the end makes SubstringByTextElements throw.
			arg1 = new StringInfo(arg1).SubstringByTextElements(pos1 - 1);
			arg2 = new StringInfo(arg2).SubstringByTextElements(pos2 - 1);

			// Trims each side to count text elements; a shorter string is left as it is. The
			// trimmed strings are compared whole, as count elements may span more chars.
			if (new StringInfo(arg1).LengthInTextElements >= count)
				arg1 = new StringInfo(arg1).SubstringByTextElements(0, count);

			if (new StringInfo(arg2).LengthInTextElements >= count)
				arg2 = new StringInfo(arg2).SubstringByTextElements(0, count);

			if (@params.Length == 5)
			{
				return String.Compare(arg1, arg2, false, CultureInfo.InvariantCulture);
			}
			else
			{
				bool ignore = (@params[5].AsBoolean());

				return String.Compare(arg1, arg2, ignore, CultureInfo.InvariantCulture);
			}
		}
	}

	// ある文字列が、指定された文字列で始まっているかどうか
	public static ScriptValue cmdStartWith(ScriptValue[] @params)
	{
		// Compares only the first text element with the whole second argument: StartWith("abc",
		// "a") is true, but StartWith("abc", "ab") is false. Unlike Compare, a true third argument
		// makes the test case-sensitive; the default ignores case.
		StringInfo info = new StringInfo(@params[0].AsString());
		if (info.LengthInTextElements > 0)
		{
			string initial = info.SubstringByTextElements(0, 1);
			if (@params.Length == 3 && @params[2].AsBoolean())
			{
				return initial.Equals(@params[1].AsString(), StringComparison.InvariantCulture);
			}
			else
			{
				return initial.Equals(@params[1].AsString(), StringComparison.InvariantCultureIgnoreCase);
			}
		}
		else
		{
			// For an empty source, the result is true only when the second argument is also empty.
			return @params[1].AsString().Length == 0;
		}
	}

	// ある文字列が、指定された文字列で終わっているかどうか
	public static ScriptValue cmdEndWith(ScriptValue[] @params)
	{
		StringInfo info = new StringInfo(@params[0].AsString());
		if (info.LengthInTextElements > 0)
		{
			// Takes the last text element and uses the same case rule as StartWith.
			string initial = info.SubstringByTextElements(info.LengthInTextElements - 1, 1);
			if (@params.Length == 3 && @params[2].AsBoolean())
			{
				return initial.Equals(@params[1].AsString(), StringComparison.InvariantCulture);
			}
			else
			{
				return initial.Equals(@params[1].AsString(), StringComparison.InvariantCultureIgnoreCase);
			}
		}
		else
		{
			return @params[1].AsString().Length == 0;
		}
	}

	// 指定文字列の位置を取得する
	public static ScriptValue cmdIndexOf(ScriptValue[] @params)
	{
		// Compares each text element whole against the key, so only a one-element key can match:
		// IndexOf("hello", "l") returns 3, and "ll" is never found. The optional arguments are a
		// 1-based start, a count of elements to examine, and a fifth argument that ignores case
		// when true.
		TextElementEnumerator obj = StringInfo.GetTextElementEnumerator(@params[0].AsString());
		string key = @params[1].AsString();
		int startPos = @params.Length >= 3 ? @params[2].AsInt32() - 1 : 0;
		int count = @params.Length >= 4 ? @params[3].AsInt32() : new StringInfo(@params[0].AsString()).LengthInTextElements;
		StringComparison compareOpt = StringComparison.InvariantCulture;

		if (@params.Length == 5 && @params[4].AsBoolean())
		{
			compareOpt = StringComparison.InvariantCultureIgnoreCase;
		}

		if (count > 0)
		{
			while (obj.MoveNext())
			{
				if (obj.ElementIndex >= startPos)
				{
					if (obj.GetTextElement().Equals(key, compareOpt))
					{
						return obj.ElementIndex + 1;
					}

					// The count falls only for elements at or after the start. So
					// IndexOf("abcabc", "c", 2, 1) examines just "b" and returns 0.
					if (--count == 0) break;
				}
			}
		}
		return 0;
	}

	// 指定文字列の位置（後ろから）を取得する
	public static ScriptValue cmdLastIndexOf(ScriptValue[] @params)
	{
		TextElementEnumerator obj = StringInfo.GetTextElementEnumerator(@params[0].AsString());
		string key = @params[1].AsString();
		int startPos = @params.Length >= 3 ? @params[2].AsInt32() - 1 : 0;
		int count = @params.Length >= 4 ? @params[3].AsInt32() : new StringInfo(@params[0].AsString()).LengthInTextElements;
		StringComparison compareOpt = StringComparison.InvariantCulture;

		if (@params.Length == 5 && @params[4].AsBoolean())
		{
			compareOpt = StringComparison.InvariantCultureIgnoreCase;
		}

		// Scans forward and keeps the last match within the same start and count window as
		// IndexOf. Starting at -1 makes a miss return 0; LastIndexOf("abcabc", "c") records index
		// 5 and returns 6.
		int ret = -1;
		if (count > 0)
		{
			while (obj.MoveNext())
			{
				if (obj.ElementIndex >= startPos)
				{
					if (obj.GetTextElement().Equals(key, compareOpt))
					{
						ret = obj.ElementIndex;
					}

					if (--count == 0) break;
				}
			}
		}

		return ret + 1;
	}

	// 指定文字列の中の指定文字列を取得する
	static ScriptValue cmdSubstring(ScriptValue[] @params)
	{
		StringInfo info = new StringInfo(@params[0].AsString());
		if (@params.Length == 2)
		{
			// The start is 1-based and the optional length is in text elements, so
			// Substring("abcdef", 2, 3) is "bcd".
			return info.SubstringByTextElements(@params[1].AsInt32() - 1);
		}
		else
		{
			return info.SubstringByTextElements(@params[1].AsInt32() - 1, @params[2].AsInt32());
		}
	}

	// 文字列の結合
	static ScriptValue cmdConcat(ScriptValue[] @params)
	{
		// The first argument must hold an IList, or the cast throws. Items are converted with
		// Convert.ToString. The separator goes only between items, so ["a", "b", "c"] with ","
		// gives "a,b,c", and an empty list gives "".
		IList list = (IList)@params[0].Instance;
		if (@params.Length == 1)
		{
			StringBuilder buffer = new StringBuilder();
			for (int i = 0; i < list.Count; i++)
			{
				buffer.Append(Convert.ToString(list[i]));
			}
			return buffer.ToString();
		}
		else
		{
			string sep = @params[1].AsString();
			StringBuilder buffer = new StringBuilder();
			for (int i = 0; i < list.Count - 1; i++)
			{
				buffer.Append(Convert.ToString(list[i]));
				buffer.Append(sep);
			}
			if (list.Count > 0)
			{
				buffer.Append(Convert.ToString(list[list.Count - 1]));
			}
			return buffer.ToString();
		}
	}

	// 文字列を同じものを指定回数分繰り返して接続する
	static ScriptValue cmdDuplicate(ScriptValue[] @params)
	{
		string src = @params[0].AsString();
		int count = @params[1].AsInt32();

		// A count of zero gives "". With a non-empty source and a negative count, the capacity is
		// negative and the StringBuilder constructor throws.
		StringBuilder buffer = new StringBuilder(src.Length * count);

		for (int i = 0; i < count; i++)
		{
			buffer.Append(src);
		}

		return buffer.ToString();
	}

	// 大文字に変換する
	public static ScriptValue cmdToUpper(ScriptValue[] @params)
	{
		// Uses the invariant culture, so the result does not depend on the current culture;
		// ToLower does the same.
		return @params[0].AsString().ToUpperInvariant();
	}

	// 小文字に変換する
	public static ScriptValue cmdToLower(ScriptValue[] @params)
	{
		return @params[0].AsString().ToLowerInvariant();
	}

	// パターンにマッチし、配列で返す
	static ScriptValue cmdMatch(ScriptValue[] @params)
	{
		string src = @params[0].AsString();
		string pattern = @params[1].AsString();
		// A true third argument adds IgnoreCase. On a match the result is a list of the capture
		// groups from group 1 on, leaving out the whole match, so "12-34" with (\d+)-(\d+) gives
		// ["12", "34"]. A pattern with no groups gives an empty list, and no match returns null.
		RegexOptions options = RegexOptions.CultureInvariant;
		if (@params.Length == 3 && @params[2].AsBoolean())
		{
			options |= RegexOptions.IgnoreCase;
		}

		Match ma = Regex.Match(src, pattern, options);
		if (ma.Success)
		{
			IList ret = CollectionUtil.CreateStdList(ma.Groups.Count - 1);
			for (int i = 1; i < ma.Groups.Count; i++)
			{
				ret.Add(ma.Groups[i].Value);
			}
			return new ScriptValue(ret);
		}
		else
		{
			return (string)null;
		}
	}

	#endregion

	#region IHasCommand メンバ

	/// <summary>
	/// Builds a new dictionary on each call, mapping script names to the handlers above.
	/// </summary>
	public IDictionary<string, CommandImpl> GetCommandMap()
	{
		Dictionary<string, CommandImpl> ret = new Dictionary<string, CommandImpl>();

		ret.Add("Len", cmdLen);
		ret.Add("Asc", cmdAsc);
		ret.Add("Chr", cmdChr);
		ret.Add("Compare", cmdCompare);
		ret.Add("StartWith", cmdStartWith);
		ret.Add("EndWith", cmdEndWith);
		ret.Add("IndexOf", cmdIndexOf);
		ret.Add("LastIndexOf", cmdLastIndexOf);
		ret.Add("Substring", cmdSubstring);
		ret.Add("Concat", cmdConcat);
		ret.Add("Duplicate", cmdDuplicate);
		ret.Add("ToUpper", cmdToUpper);
		ret.Add("ToLower", cmdToLower);
		ret.Add("Match", cmdMatch);

		return ret;
	}

	#endregion
}
