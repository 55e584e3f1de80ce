/*
 * Exposes math, random-number and bit-flag commands to the script engine. GetCommandMap builds a
 * dictionary from script names to the static handlers below. Each handler receives the raw
 * ScriptValue arguments and reads their values with AsDouble/AsInt32, or by checking the boxed
 * .NET type in Instance to choose an overload. It then returns a plain number, bool or string,
 * which becomes the ScriptValue result. The only shared state is the static Random, which
 * GetRandom reads and ResetRandom replaces.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using GustFront;

public class MathUtil : IHasCommand
{
	/// <summary>
	/// Static, so one generator serves every MathUtil instance, and a ResetRandom call reseeds the
	/// sequence for all of them.
	/// </summary>
	static Random rnd = new Random();

	#region IHasCommand メンバ

	/// <summary>
	/// Left empty because every handler is static and none of them needs the engine instance.
	/// </summary>
	public void SetTarget(ScriptEngine obj)
	{
	}


	// 次の乱数
	public static ScriptValue cmdGetRandom(ScriptValue[] @params)
	{
		// With no arguments the result is a double from 0.0 up to, but not including, 1.0.
		if (@params.Length == 0)
		{
			return rnd.NextDouble();
		}
		else if (@params.Length == 1)
		{
			// One argument is the exclusive upper bound, so GetRandom(6) yields 0 to 5.
			return rnd.Next(@params[0].AsInt32());
		}
		else
		{
			// Two-argument form: the lower bound is inclusive and the upper exclusive, so
			// GetRandom(1, 7) yields 1 to 6.
			return rnd.Next(@params[0].AsInt32(), @params[1].AsInt32());
		}
	}

	// 乱数をリセット
	public static ScriptValue cmdResetRandom(ScriptValue[] @params)
	{
		// Without an argument the new generator gets a default seed. With an argument, the same
		// seed replays the same sequence, so ResetRandom(42) followed by GetRandom calls yields
		// identical values each time.
		if (@params.Length == 0)
		{
			rnd = new Random();
		}
		else
		{
			rnd = new Random(@params[0].AsInt32());
		}
		// The cast gives the null a type, so the string conversion to ScriptValue is used as the
		// "no value" result.
		return (string)null;
	}

	// フラグが立っているか
	public static ScriptValue cmdTestBit(ScriptValue[] @params)
	{
		// Both operands are widened to the widest integer type that either of them has, in the
		// order long, int, short, byte. For example, int 5 with long 4 takes the long branch: 5 &
		// 4 = 4, which is nonzero, so the result is true. If neither operand is one of these four
		// types, the handler throws.
		object n = @params[0].Instance;
		object m = @params[1].Instance;

		if (n is long || m is long)
		{
			return (Convert.ToInt64(n) & Convert.ToInt64(m)) != 0;
		}
		else if (n is int || m is int)
		{
			return (Convert.ToInt32(n) & Convert.ToInt32(m)) != 0;
		}
		else if (n is short || m is short)
		{
			return (Convert.ToInt16(n) & Convert.ToInt16(m)) != 0;
		}
		else if (n is byte || m is byte)
		{
			return (Convert.ToByte(n) & Convert.ToByte(m)) != 0;
		}
		else
		{
			throw new Exception("サポートされない数値です。");
		}
	}

	// フラグを立てる
	public static ScriptValue cmdSetBit(ScriptValue[] @params)
	{
		// Uses the same type order as TestBit and returns n with the bits of m added, for example
		// 5 | 2 = 7.
		object n = @params[0].Instance;
		object m = @params[1].Instance;

		if (n is long || m is long)
		{
			return Convert.ToInt64(n) | Convert.ToInt64(m);
		}
		else if (n is int || m is int)
		{
			return Convert.ToInt32(n) | Convert.ToInt32(m);
		}
		else if (n is short || m is short)
		{
			// C# promotes short and byte operands of | to int, so these two branches return an int
			// rather than a short or a byte.
			return Convert.ToInt16(n) | Convert.ToInt16(m);
		}
		else if (n is byte || m is byte)
		{
			return Convert.ToByte(n) | Convert.ToByte(m);
		}
		else
		{
			throw new Exception("サポートされない数値です。");
		}
	}

	// フラグを解除する
	public static ScriptValue cmdResetBit(ScriptValue[] @params)
	{
		// Clears the bits of m from n with n & ~m; for example 15 & ~5 = 10. The ~ operator
		// promotes short and byte to int, so those branches also return an int.
		object n = @params[0].Instance;
		object m = @params[1].Instance;

		if (n is long || m is long)
		{
			return Convert.ToInt64(n) & ~Convert.ToInt64(m);
		}
		else if (n is int || m is int)
		{
			return Convert.ToInt32(n) & ~Convert.ToInt32(m);
		}
		else if (n is short || m is short)
		{
			return Convert.ToInt16(n) & ~Convert.ToInt16(m);
		}
		else if (n is byte || m is byte)
		{
			return Convert.ToByte(n) & ~Convert.ToByte(m);

		}
		else
		{
			throw new Exception("サポートされない数値です。");
		}
	}

	// 非数であるか
	public static ScriptValue cmdIsNaN(ScriptValue[] @params)
	{
		// The argument is converted to double first, so an integer argument always gives false.
		return double.IsNaN(@params[0].AsDouble());
	}

	// 正の無限大か
	public static ScriptValue cmdIsPositiveInfinity(ScriptValue[] @params)
	{
		return double.IsPositiveInfinity(@params[0].AsDouble());
	}

	// 負の無限大であるか
	public static ScriptValue cmdIsNegativeInfinity(ScriptValue[] @params)
	{
		return double.IsNegativeInfinity(@params[0].AsDouble());
	}

	// 自然対数の底e.
	static ScriptValue cmdE(ScriptValue[] @params)
	{
		// Takes no arguments; any arguments passed are ignored, as they are in PI.
		return Math.E;
	}

	// 円周率π.
	static ScriptValue cmdPI(ScriptValue[] @params)
	{
		return Math.PI;
	}

	// 絶対値
	static ScriptValue cmdAbs(ScriptValue[] @params)
	{
		// Dispatches on the exact boxed type, so the result keeps the argument's type. A byte is
		// returned unchanged because it cannot be negative. Math.Abs throws OverflowException for
		// the minimum value of short, int or long. Any other type is converted to double.
		object o = @params[0].Instance;

		if (o is byte)
			return ((byte)o);
		else if (o is short)
			return Math.Abs((short)o);
		else if (o is int)
			return Math.Abs((int)o);
		else if (o is long)
			return Math.Abs((long)o);
		else if (o is decimal)
			return Math.Abs((decimal)o);
		else if (o is float)
			return Math.Abs((float)o);
		else 
			return Math.Abs(@params[0].AsDouble());
	}

	// アークコサイン
	static ScriptValue cmdAcos(ScriptValue[] @params)
	{
		return Math.Acos(@params[0].AsDouble());
	}

	// アークサイン
	static ScriptValue cmdAsin(ScriptValue[] @params)
	{
		return Math.Asin(@params[0].AsDouble());
	}

	// アークタンジェント
	static ScriptValue cmdAtan(ScriptValue[] @params)
	{
		return Math.Atan(@params[0].AsDouble());
	}

	// ２つの座標の値からアークタンジェント
	static ScriptValue cmdAtan2(ScriptValue[] @params)
	{
		// The first argument is y and the second is x, as in Math.Atan2.
		return Math.Atan2(@params[0].AsDouble(), @params[1].AsDouble());
	}

	// 大きい数を掛ける
	static ScriptValue cmdBigMul(ScriptValue[] @params)
	{
		// Returns the full 64-bit product of two ints, so 100000 × 100000 gives 10000000000
		// instead of overflowing.
		return Math.BigMul(@params[0].AsInt32(), @params[1].AsInt32());
	}

	// 天井
	static ScriptValue cmdCeiling(ScriptValue[] @params)
	{
		object o = @params[0].Instance;

		// A decimal stays decimal; every other type goes through double. For example,
		// Ceiling(-1.5) is -1.
		if (o is decimal)
			return Math.Ceiling((decimal)o);
		else
			return Math.Ceiling(@params[0].AsDouble());
	}

	// コサイン
	static ScriptValue cmdCos(ScriptValue[] @params)
	{
		return Math.Cos(@params[0].AsDouble());
	}

	// 双曲線コサイン
	static ScriptValue cmdCosh(ScriptValue[] @params)
	{
		return Math.Cosh(@params[0].AsDouble());
	}

	// 整数で除算を行い余りを求める
	static ScriptValue cmdDivRem(ScriptValue[] @params)
	{
		object o = @params[0].Instance;
		object p = @params[1].Instance;

		// Both operands must be long, int, short or byte. The operation is done in long if either
		// operand is long, and in int otherwise. The quotient truncates toward zero: 17 ÷ 5 gives
		// 3 with remainder 2, and -17 ÷ 5 gives -3 with remainder -2. A zero divisor throws
		// DivideByZeroException.
		if ((o is long || o is int || o is short || o is byte)
			&& (p is long || p is int || p is short || p is byte))
		{
			if (o is long || p is long)
			{
				long r = 0;
				long q = Math.DivRem(Convert.ToInt64(o), Convert.ToInt64(p), out r);

				// out 引数
				if (@params.Length == 3 && ScriptEngine.IsVarRef(@params[2]))
					ScriptEngine.SetToVariable(@params[2], r);

				return q;
			}
			else
			{
				int r = 0;
				int q = Math.DivRem(Convert.ToInt32(o), Convert.ToInt32(p), out r);

				// out 引数
				if (@params.Length == 3 && ScriptEngine.IsVarRef(@params[2]))
					ScriptEngine.SetToVariable(@params[2], r);

				return q;
			}
		}
		else
		{
			throw new Exception("整数が必要です。");
		}
	}

	// e を番目の数乗した数
	static ScriptValue cmdExp(ScriptValue[] @params)
	{
		return Math.Exp(@params[0].AsDouble());
	}

	// 特定の数を下回る値で最大の整数
	static ScriptValue cmdFloor(ScriptValue[] @params)
	{
		object o = @params[0].Instance;

		if (o is decimal)
			return Math.Floor((decimal)o);
		else
			return Math.Floor(@params[0].AsDouble());
	}

	// 余りを求める
	static ScriptValue cmdIEEERemainder(ScriptValue[] @params)
	{
		// Computes x - y × round(x / y). For example, 7 and 4 give 7 - 4 × 2 = -1, where the %
		// operator would give 3.
		return Math.IEEERemainder(@params[0].AsDouble(), @params[1].AsDouble());
	}

	// 対数
	static ScriptValue cmdLog(ScriptValue[] @params)
	{
		// One argument gives the natural logarithm; a second argument is the base, so Log(8, 2) is
		// 3.
		if (@params.Length == 1)
		{
			return Math.Log(@params[0].AsDouble());
		}
		else
		{
			return Math.Log(@params[0].AsDouble(), @params[1].AsDouble());
		}
	}

	// 底が10の対数
	static ScriptValue cmdLog10(ScriptValue[] @params)
	{
		return Math.Log10(@params[0].AsDouble());
	}

	// 最大値
	static ScriptValue cmdMax(ScriptValue[] @params)
	{
		object n = @params[0].Instance;
		object m = @params[1].Instance;

		// Chooses the common type in the order double, float, decimal, long, int, short, byte. For
		// example, Max(int 3, double 2.5) returns 3.0 as a double. A float paired with a decimal
		// compares as float.
		if (n is double || m is double)
		{
			return Math.Max(Convert.ToDouble(n), Convert.ToDouble(m));
		}
		else if (n is float || m is float)
		{
			return Math.Max(Convert.ToSingle(n), Convert.ToSingle(m));
		}
		else if (n is decimal || m is decimal)
		{
			return Math.Max(Convert.ToDecimal(n), Convert.ToDecimal(m));
		}
		else if (n is long || m is long)
		{
			return Math.Max(Convert.ToInt64(n), Convert.ToInt64(m));
		}
		else if (n is int || m is int)
		{
			return Math.Max(Convert.ToInt32(n), Convert.ToInt32(m));
		}
		else if (n is short || m is short)
		{
			return Math.Max(Convert.ToInt16(n), Convert.ToInt16(m));
		}
		else if (n is byte || m is byte)
		{
			return Math.Max(Convert.ToByte(n), Convert.ToByte(m));
		}
		else
		{
			throw new Exception("サポートされない数値です。");
		}
	}

	// 最小値
	static ScriptValue cmdMin(ScriptValue[] @params)
	{
		object n = @params[0].Instance;
		object m = @params[1].Instance;

		// Uses the same type order as Max, and each branch returns its result in the type it
		// chose.
		if (n is double || m is double)
		{
			return Math.Min(Convert.ToDouble(n), Convert.ToDouble(m));
		}
		else if (n is float || m is float)
		{
			return Math.Min(Convert.ToSingle(n), Convert.ToSingle(m));
		}
		else if (n is decimal || m is decimal)
		{
			return Math.Min(Convert.ToDecimal(n), Convert.ToDecimal(m));
		}
		else if (n is long || m is long)
		{
			return (long)Math.Min(Convert.ToInt64(n), Convert.ToInt64(m));
		}
		else if (n is int || m is int)
		{
			return (int)Math.Min(Convert.ToInt32(n), Convert.ToInt32(m));
		}
		else if (n is short || m is short)
		{
			return (short)Math.Min(Convert.ToInt16(n), Convert.ToInt16(m));
		}
		else if (n is byte || m is byte)
		{
			return (byte)Math.Min(Convert.ToByte(n), Convert.ToByte(m));
		}
		else
		{
			throw new Exception("サポートされない数値です。");
		}
	}

	// 指定された数のべき乗
	static ScriptValue cmdPow(ScriptValue[] @params)
	{
		return Math.Pow(@params[0].AsDouble(), @params[1].AsDouble());
	}

	// 数値を丸める
	static ScriptValue cmdRound(ScriptValue[] @params)
	{
		object o = @params[0].Instance;

		// A decimal is rounded as decimal; anything else is rounded as double. The optional second
		// argument is the number of fractional digits, and a true third argument selects
		// AwayFromZero instead of ToEven. So Round(2.5) is 2, while Round(2.5, 0, true) is 3.
		if (o is decimal)
		{
			if (@params.Length == 1)
			{
				return Math.Round((decimal)o);
			}
			else if (@params.Length == 2)
			{
				return Math.Round((decimal)o, @params[1].AsInt32());
			}
			else
			{
				// パラメータ長は 3 のはず。
				return Math.Round(
					(decimal)o, 
					@params[1].AsInt32(), 
					@params[2].AsBoolean() ? MidpointRounding.AwayFromZero : MidpointRounding.ToEven);
			}
		}
		else
		{
			if (@params.Length == 1)
			{
				return Math.Round(@params[0].AsDouble());
			}
			else if (@params.Length == 2)
			{
				return Math.Round(@params[0].AsDouble(), @params[1].AsInt32());
			}
			else
			{
				// パラメータ長は 3 のはず。
				return Math.Round(
					@params[0].AsDouble(), 
					@params[1].AsInt32(),
					@params[2].AsBoolean() ? MidpointRounding.AwayFromZero : MidpointRounding.ToEven);
			}
		}
	}

	// 正負の符号
	static ScriptValue cmdSign(ScriptValue[] @params)
	{
		object o = @params[0].Instance;

		// A byte gives only 1 or 0. A NaN is returned as NaN itself, because Math.Sign throws
		// ArithmeticException for NaN.
		if (o is byte)
			return (byte)o > 0 ? 1 : 0;
		else if (o is short)
			return Math.Sign((short)o);
		else if (o is int)
			return Math.Sign((int)o);
		else if (o is long)
			return Math.Sign((long)o);
		else if (o is decimal)
			return Math.Sign((decimal)o);
		else if (o is float)
			return Math.Sign((float)o);
		else if (double.IsNaN(@params[0].AsDouble()))
			return @params[0].AsDouble();
		else
			return Math.Sign(@params[0].AsDouble());
	}

	// サイン
	static ScriptValue cmdSin(ScriptValue[] @params)
	{
		return Math.Sin(@params[0].AsDouble());
	}

	// 双曲線サイン
	static ScriptValue cmdSinh(ScriptValue[] @params)
	{
		return Math.Sinh(@params[0].AsDouble());
	}

	// 平方根
	static ScriptValue cmdSqrt(ScriptValue[] @params)
	{
		return Math.Sqrt(@params[0].AsDouble());
	}

	// タンジェント
	static ScriptValue cmdTan(ScriptValue[] @params)
	{
		return Math.Tan(@params[0].AsDouble());
	}

	// 双曲線タンジェント
	static ScriptValue cmdTanh(ScriptValue[] @params)
	{
		return Math.Tanh(@params[0].AsDouble());
	}

	// 数値の小数点以下切り捨て
	static ScriptValue cmdTruncate(ScriptValue[] @params)
	{
		object o = @params[0].Instance;

		// Truncates toward zero, so -2.7 becomes -2; a decimal keeps its type.
		if (o is decimal)
		{
			return Math.Truncate((decimal)o);
		}
		else
		{
			return Math.Truncate(@params[0].AsDouble());
		}
	}

	#endregion

	#region IHasCommand メンバ

	/// <summary>
	/// Builds a new dictionary on each call. Keys are the names scripts use, and a duplicate name
	/// would make Add throw.
	/// </summary>
	public IDictionary<string, CommandImpl> GetCommandMap()
	{
		Dictionary<string, CommandImpl> map = new Dictionary<string, CommandImpl>();

		map.Add("GetRandom", cmdGetRandom);
		map.Add("ResetRandom", cmdResetRandom);

		map.Add("TestBit", cmdTestBit);
		map.Add("SetBit", cmdSetBit);
		map.Add("ResetBit", cmdResetBit);

		map.Add("IsNaN", cmdIsNaN);
		map.Add("IsPositiveInfinity", cmdIsPositiveInfinity);
		map.Add("IsNegativeInfinity", cmdIsNegativeInfinity);

		map.Add("E", cmdE);
		map.Add("PI", cmdPI);

		map.Add("Abs", cmdAbs);
		map.Add("Acos", cmdAcos);
		map.Add("Asin", cmdAsin);
		map.Add("Atan", cmdAtan);
		map.Add("Atan2", cmdAtan2);
		map.Add("BigMul", cmdBigMul);
		map.Add("Ceiling", cmdCeiling);
		map.Add("Cos", cmdCos);
		map.Add("Cosh", cmdCosh);
		map.Add("DivRem", cmdDivRem);
		map.Add("Exp", cmdExp);
		map.Add("Floor", cmdFloor);
		map.Add("IEEERemainder", cmdIEEERemainder);
		map.Add("Log", cmdLog);
		map.Add("Log10", cmdLog10);
		map.Add("Max", cmdMax);
		map.Add("Min", cmdMin);
		map.Add("Pow", cmdPow);
		map.Add("Round", cmdRound);
		map.Add("Sign", cmdSign);
		map.Add("Sin", cmdSin);
		map.Add("Sinh", cmdSinh);
		map.Add("Sqrt", cmdSqrt);
		map.Add("Tan", cmdTan);
		map.Add("Tanh", cmdTanh);
		map.Add("Truncate", cmdTruncate);

		return map;
	}

	#endregion
}
