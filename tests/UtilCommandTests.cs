/*
 * Runs short scripts through ScriptHost.Run, which hands back the values passed to Out as a list,
 * and checks each command's results. Failures surface as a plain Exception, and only a fragment of
 * its message is checked.
 */
using System;
using System.Collections;
using Xunit;

// 004_part's math and string commands, run from scripts as the game runs them.
public class UtilCommandTests {
	[Fact]
	public void RandomWithSeedRepeats() {
		// Reseeding with 7 makes the second GetRandom(1, 1000) equal the first, while GetRandom
		// with no arguments returns a double.
		var o = ScriptHost.Run("ResetRandom(7)\na = GetRandom(1, 1000)\nResetRandom(7)\nOut(a == GetRandom(1, 1000), GetRandom())");
		Assert.Equal(true, o[0]);
		Assert.IsType<double>(o[1]);
	}

	[Fact]
	public void BitsFollowTheWiderOperand() {
		// The second operand acts as a mask: 5 & 4 is nonzero, 5 & 2 is zero, 1 | 4 is 5 and 15 &
		// ~5 is 10. A value past the int range turns the result into a long.
		var o = ScriptHost.Run("Out(TestBit(5, 4), TestBit(5, 2), SetBit(1, 4), ResetBit(15, 5), SetBit(4294967296, 1), TestBit(4294967296, 1))");
		Assert.Equal(new object[] { true, false, 5, 10, 4294967297L, false }, o.ToArray());
		var e = Assert.Throws<Exception>(() => ScriptHost.Run("TestBit(1.5, 2.5)"));
		Assert.Contains("サポートされない数値です。", e.Message);
	}

	[Fact]
	public void DivRemWritesTheRemainderThroughAVariable() {
		// The quotient truncates toward zero, so -7 / 2 gives -3 with remainder -1 stored into r.
		var o = ScriptHost.Run("q = DivRem(-7, 2, r)\nOut(q, r)\nq = DivRem(4294967297, 2, r)\nOut(q, r)");
		Assert.Equal(new object[] { -3, -1, 2147483648L, 1L }, o.ToArray());
		Assert.Contains("整数が必要です。", Assert.Throws<Exception>(() => ScriptHost.Run("DivRem(7.5, 2)")).Message);
	}

	[Fact]
	public void MaxMinRoundSignAbsKeepTypeRules() {
		// A double operand makes Max return 3.0, and a long one makes Min return 3L. Round(2.5)
		// gives 2.0 and Round(1.25, 1) gives 1.2, ties going to even, but a true third argument
		// makes 2.5 round to 3.0.
		var o = ScriptHost.Run("Out(Max(3, 2.5), Min(3, 4294967296), Round(2.5), Round(2.5, 0, true), Round(1.25, 1), Sign(-3), Abs(-4), Abs(-1.5))");
		Assert.Equal(new object[] { 3.0, 3L, 2.0, 3.0, 1.2, -1, 4, 1.5 }, o.ToArray());
		Assert.Contains("サポートされない数値です。", Assert.Throws<Exception>(() => ScriptHost.Run("Max(\"a\", null)")).Message);
	}

	[Fact]
	public void StringLengthsAndComparisons() {
		// Len counts e plus a combining accent as one character. Compare's positions are 1-based,
		// so "Abc" from index 2 matches "abc" when case is ignored.
		var o = ScriptHost.Run("Out(Len(\"e\u0301x\"), Compare(\"a\", \"B\"), Compare(\"a\", \"A\", true), Compare(\"xAbcd\", 2, \"abcz\", 1, 3, true), StartWith(\"Abc\", \"a\"), StartWith(\"Abc\", \"a\", true), EndWith(\"abC\", \"c\"), EndWith(\"\", \"\"))");
		Assert.Equal(2, o[0]);
		Assert.True((int)o[1] < 0);
		Assert.Equal(new object[] { 0, 0, true, false, true, true }, o.GetRange(2, 6).ToArray());
		// Positions and lengths count text elements, so length 3 covers both accented letters, and
		// the shorter string sorts first.
		o = ScriptHost.Run("Out(Compare(\"e\u0301e\u0301\", 1, \"e\u0301e\u0301\", 1, 3), Compare(\"e\u0301a\", 1, \"e\u0301ab\", 1, 3))");
		Assert.Equal(0, o[0]);
		Assert.True((int)o[1] < 0);
	}

	[Fact]
	public void StringSearchAndPiecesCountFromOne() {
		// Positions are 1-based and 0 means not found, so searching from 4 finds the second c at
		// 6.
		var o = ScriptHost.Run("Out(IndexOf(\"abcabc\", \"c\"), IndexOf(\"abcabc\", \"c\", 4), IndexOf(\"abc\", \"z\"), LastIndexOf(\"abcabc\", \"a\"), IndexOf(\"aBc\", \"b\", 1, 3, true))\n"
			+ "Out(Substring(\"hello\", 2), Substring(\"hello\", 2, 3), Concat({1, \"a\", 2.5}), Concat({\"a\", \"b\", \"c\"}, \",\"), Duplicate(\"ab\", 3), ToUpper(\"aBc\"), ToLower(\"aBc\"))");
		Assert.Equal(new object[] { 3, 6, 0, 4, 2, "ello", "ell", "1a2.5", "a,b,c", "ababab", "ABC", "abc" }, o.ToArray());
	}

	[Fact]
	public void MatchGivesGroupsOrNull() {
		// Groups are indexed from 1, and no match gives null. Ignoring case still returns the
		// input's own "B".
		var o = ScriptHost.Run("m = Match(\"Key=42\", \"(\\\\w+)=(\\\\d+)\")\nOut(m[1], m[2], Match(\"x\", \"y\"), Match(\"ABC\", \"(b)\", true)[1])");
		Assert.Equal(new object[] { "Key", "42", null, "B" }, o.ToArray());
	}
}
