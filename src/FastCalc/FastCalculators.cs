/*
 * Evaluates derived market-data fields for an item, such as price ratios, yields, spreads and
 * labels, each selected by a field code. The constructor scans this class for methods tagged with
 * ServerCalculatorAttribute and stores a delegate for each under its lower-cased code. Calculate
 * looks the code up, runs the delegate and turns exceptions or null results into CoreResult
 * values. Each calculator reads raw fields from the shared static server through the GetValue,
 * GetDoubleValue, GetStringValue and GetIntValue helpers, which fold CoreError and missing data
 * into null, NaN or false. Some lookups are kept per instance: trade places until OnDaily clears
 * them, and representative items and weight fields once loaded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Lanralin.Framework;
using Lanralin.Framework.Driver;

#pragma warning disable 1591

namespace Lanralin.Core.FastCalc
{
	/// <summary>
	/// The class is itself the registry: each dictionary entry maps a lower-cased field code to its
	/// bound calculator delegate.
	/// </summary>
	public class FastCalculators : Dictionary<string, FieldValueCalculator>
	{
		/// <summary>
		/// Fields whose Source matches the weight-file pattern. InitWeightFields builds the list on
		/// the first call of f_INDEX_REF and keeps it for the life of the instance; it is null
		/// until then.
		/// </summary>
		private List<FieldInfo> weightFieldList;

		/// <summary>
		/// Tolerance used by GetSharpIndex and GetTrainerIndex. A std or beta below it gives 0, and
		/// a rate change no larger than it counts as no change.
		/// </summary>
		const double zero = 0.000001;

		/// <summary>
		/// Benchmark item whose rate fields GetSharpIndex and GetTrainerIndex subtract from the
		/// item's own return.
		/// </summary>
		Item mkmIndexItem = new Item("9999301");

		/// <summary>
		/// Static, so every instance and every static helper shares it. Each constructor call
		/// overwrites it, so the server passed to the most recent constructor is the one that all
		/// instances use.
		/// </summary>
		private static ICoreServer m_Server;
		/// <summary>
		/// These three are loaded together by InitRepresentativeItems on the first call of
		/// f_LAST_2OFFICIAL_RATE. They stay null until then, and they can stay null if the server
		/// does not know the symbols.
		/// </summary>
		private ItemInfo m_RepresentativeDollarItem;
		private ItemInfo m_RepresentativeEuroItem;
		private ItemInfo m_IsraelBankInterestItem;
		/// <summary>
		/// Trade place per item symbol, filled by GetTradePlace and emptied by OnDaily. Null
		/// results are stored too. The key is the symbol alone, not the user, so the first computed
		/// answer is served to every user.
		/// </summary>
		private ConcurrentDictionary<string, string> m_TradePlaceCache  = new ConcurrentDictionary<string,string>();

		public FastCalculators(ICoreServer server)
		{
			m_Server = server;

			// Instance methods of any visibility are scanned, so private calculators such as those
			// below register as well.
			var methods = this.GetType().GetMethods(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

			foreach (var method in methods)
			{
				// A method can carry several ServerCalculatorAttribute tags and is then registered
				// once under each code.
				var attributes = method.GetCustomAttributes(typeof(ServerCalculatorAttribute), true);
				if (attributes != null && attributes.Length > 0)
				{
					foreach (var attribute in attributes)
					{
						var a = attribute as ServerCalculatorAttribute;
						var key = a.FieldCode;
						// Binds the method to this instance. If a method's signature does not
						// match FieldValueCalculator, CreateDelegate throws ArgumentException and
						// construction fails.
						var calculator = System.Delegate.CreateDelegate(typeof(FieldValueCalculator), this, method) as FieldValueCalculator;

						// The key is lower-cased, and Calculate lower-cases the code it looks up.
						// Where two methods share a code, the one enumerated last wins silently.
						this[key.FastToLower()] = calculator;
					}
				}
			}
		}

		/// <summary>
		/// Gets non nic value or null. For saving the repeating code for checking CoreError and Nic
		/// </summary>
		/// <param name="fieldid"></param>
		/// <param name="item"></param>
		/// <returns></returns>
		private static object GetValue(string userId, string itemid, string fieldid , string attr = null)
		{
			// An empty or null field id returns null before any server call. Only CoreError is
			// filtered out; every other server result reaches the caller unchanged.
			if (string.IsNullOrEmpty(fieldid))
				return null;

			var res = m_Server.GetData(userId, itemid, fieldid ,null, attr);

			if (res is CoreError)
				return null;

			return res;
		}

		/// <summary>
		/// Gets double value or Double.NaN. For saving the repeating code for checking CoreError and Nic
		/// </summary>
		/// <param name="fieldid"></param>
		/// <param name="item"></param>
		/// <returns></returns>
		private static double GetDoubleValue(string userId, string itemid, string fieldid, string attr = null)
		{
			// Conversion order: null or CoreError give NaN, a boxed double is returned directly,
			// and anything else is formatted with ToString and parsed with the current culture. A
			// boxed int 5 becomes 5.0 and the string "12.5" becomes 12.5 under a dot-decimal
			// culture. "n/a" or an empty string become NaN. Callers therefore get a number or NaN,
			// never an exception from parsing.
			var res = m_Server.GetData(userId, itemid, fieldid, null, attr);
			if (res == null || res is CoreError)
				return Double.NaN;

			if (res is double)
				return (double)res;

			var s = res.ToString();

			if (string.IsNullOrEmpty(s))
				return Double.NaN;

			var val = 0.0;
			if (Double.TryParse(s, out val))
				return val;

			return Double.NaN;
		}

		/// <summary>
		/// Gets string value or null. For saving the repeating code for checking CoreError and Nic
		/// </summary>
		/// <param name="fieldid"></param>
		/// <param name="item"></param>
		/// <returns></returns>
		private static string GetStringValue(string userId, string itemId, string fieldId , string attr = null)
		{
			var res = m_Server.GetData(userId,itemId, fieldId, null, attr);
			// Only a value that is already a string is returned. A number or any other type
			// becomes null through the as cast; it is not converted.
			if (res == null || res is CoreError)
				return null;
			return res as string;
		}


		/// <summary>
		/// Gets Int value or false. For saving the repeating code for checking CoreError and Nic
		/// </summary>
		/// <param name="fieldid"></param>
		/// <param name="item"></param>
		/// <returns></returns>
		private static bool GetIntValue(string userId, string itemId, string fieldId, out int res, string attr = null)
		{
			// res is zeroed first so it holds a defined value on every false path. Only a boxed
			// int counts: a double 12.0 or the string "12" returns false and leaves res at 0.
			res = 0;
			var val = m_Server.GetData(userId, itemId, fieldId, null, attr);
			if (val == null || val is CoreError)
				return false;

			if (val is int)
			{
				res = (int)val;
				return true;
			}
			return false;
		}



		/// <summary>
		/// The lookup ignores case because both the keys and the requested code are lower-cased.
		/// Results map as follows. An unknown code is logged and gives CoreResult.NotFound. An
		/// exception inside the calculator is logged and gives CoreResult.CalcError. A null result
		/// gives CoreResult.NotAvailable. Any other value, including a boxed NaN, is returned
		/// unchanged.
		/// </summary>
		public object Calculate(string userId, string fieldCode, Item item)
		{
			object v = null;
			FieldValueCalculator calculator = null;

			if (!this.TryGetValue(fieldCode.FastToLower(), out calculator))
			{
				Lanralin.Logger.WriteError("No calculator defined for the field code {0}", fieldCode);
				return CoreResult.NotFound;
			}

			try
			{
				v = calculator(userId, item);
			}
			catch (Exception ex)
			{
				Lanralin.Logger.WriteException(ex, string.Format("Exception calculating item {0} field {1}", item.Symbol, fieldCode));
				return CoreResult.CalcError;
			}

			if (v == null)
				return CoreResult.NotAvailable;
			else
				return v;
		}

		/// <summary>
		/// The sum of the trust and management fees. If either field is missing, GetDoubleValue
		/// gives NaN and the sum is NaN, which Calculate returns as a value rather than
		/// NotAvailable.
		/// </summary>
		[ServerCalculator("fund_management_trust_fee")]
		private object f_FUND_MANAGEMENT_TRUST_FEE(string userId, Item item)
		{
			var trustFee = GetDoubleValue(userId, item.Symbol, "fund_trust_fee");
			var managementFee = GetDoubleValue(userId, item.Symbol, "fund_management_fee");
			return trustFee + managementFee;
		}

		[ServerCalculator("isin")]
		private object f_ISIN(string userId, Item it)
		{
			var internalIsin = GetStringValue(userId, it.Symbol, "internal_isin");
			// internal_isin is returned unless it is null, empty or matches the blank pattern
			// ^\s*$. In those cases the result is an empty string, never null, so Calculate passes
			// it through instead of reporting NotAvailable.
			return !string.IsNullOrEmpty(internalIsin) && internalIsin != (RegexPattern)@"^\s*$" ? internalIsin : string.Empty;
		}

		[ServerCalculator("arbitrage_sec_code")]
		private object f_ARBITRAGE_SEC_CODE(string userId, Item item)
		{

			// A missing or empty code, or "0", gives null. For a code that IsForeignCode accepts,
			// the three M2kMisc conversions are tried in the order written, and the first derived
			// code the server knows as an item is returned.
			var code = GetStringValue(userId, item.Symbol, "internal_arbitrage_sec_code");

			if (string.IsNullOrEmpty(code) || code == "0")
				return null;

			ItemInfo it = null;
			if (IsForeignCode(code))
			{
				var reutersRTSecCode = M2kMisc.GetReutersRTSecCode(code);
				it = m_Server.GetItemInfo(reutersRTSecCode);
				if (it != null && it != ItemInfo.Empty)
					return reutersRTSecCode;

				var comstockSecCode = M2kMisc.GetComStockSecCode(code);
				it = m_Server.GetItemInfo(comstockSecCode);
				if (it != null && it != ItemInfo.Empty)
					return comstockSecCode;

				var reutersDelaySecCode = M2kMisc.GetReutersDelaySecCode(code);
				it = m_Server.GetItemInfo(reutersDelaySecCode);
				if (it != null && it != ItemInfo.Empty)
					return reutersDelaySecCode;

			}


			// This fallback covers domestic codes and foreign codes whose derived forms are all
			// unknown. The raw code is returned only if the server has a non-empty item for it;
			// otherwise the result is null.
			it = m_Server.GetItemInfo(code);
			if (it == null || it == ItemInfo.Empty)
				return null;

			return code;
		}

		private bool IsForeignCode(string s)
		{
			long val;
			// A code that does not parse as a whole number within Int64 range is never treated as
			// foreign.
			if (!Int64.TryParse(s, out val))
				return false;

			// בקוד זר המספר גדול או שווה ל-70000000
			return val >= 70000000;
		}

		/// <summary>
		/// Prefix test against the label that GetTradePlaceInternal returns for items outside its
		/// listed sec types. A combined trade_place value that starts with that label and is
		/// followed by a comma and a partner place still passes. A null argument throws
		/// NullReferenceException.
		/// </summary>
		public static bool IsTradedInIsrael(string tradePlace)
		{
			return tradePlace.StartsWith("תל אביב") ;
		}

		/// <summary>
		/// Only symbols that parse as Int32 in the range 9995000 to 9998999 qualify; null items and
		/// non-numeric symbols do not. For example, "9995000" is accepted and "9999000" is
		/// rejected.
		/// </summary>
		public static bool IsLanralinIndex(Item item)
		{
			if (item == null)
				return false;

			int id = 0;
			return Int32.TryParse(item.Symbol, out id) && id >= 9995000 && id < 9999000;
		}

		[ServerCalculator("average_rate")]
		private object f_AVERAGE_RATE(string userId, Item item)
		{
			// Items that IsLanralinIndex accepts always get 0 before any field is read.
			if (IsLanralinIndex(item))
				return 0d;

			var tradeCount = GetDoubleValue(userId, item.Symbol, "TradesCount");
			double openVol = GetDoubleValue(userId, item.Symbol, "open_vol");
			double closeVol = GetDoubleValue(userId, item.Symbol, "close_vol");
			var secType = GetDoubleValue(userId, item.Symbol, "sec_type_code");

			double result = 0;

			// With exactly one trade, the price comes from open, close or last, chosen by which of
			// open_vol and close_vol is non-zero. A missing volume reads as NaN, which is
			// non-zero, so open is chosen in that case. Any other trade count, including NaN,
			// takes the averaging branch.
			if (tradeCount == 1)
			{
				if (openVol != 0)
				{
					result = GetDoubleValue(userId, item.Symbol, "open");
				}
				else if (closeVol != 0)
				{
					result = GetDoubleValue(userId, item.Symbol, "close");
				}
				else
				{
					result = GetDoubleValue(userId, item.Symbol, "last");
				}
			}
			else
			{
				//compute average and multiply by 100
				double value = GetDoubleValue(userId, item.Symbol, "value");
				double volume = GetDoubleValue(userId, item.Symbol, "volume");

				// value divided by volume, then multiplied by 100 unless sec_type_code is 46.
				// Example: value 5000 and volume 200 give 25, and then 2500. A zero, negative or
				// missing volume gives 0, because NaN > 0 is false.
				if (volume > 0)
				{
					result = (value / volume);
				}
				else
				{
					result = 0;
				}

				if (secType != 46) result *= 100;
			}

			return result;
		}


		[ServerCalculator("average_rate_pcg")]
		private object f_AVERAGE_RATE_PCG(string userId, Item item)
		{
			// Relative change of average_rate against base. Both must be positive, otherwise the
			// result is 0; missing values read as NaN fail the comparison and also give 0.
			// Example: 2530 over a base of 2500 gives 0.012.
			var averageRate = GetDoubleValue(userId, item.Symbol, "average_rate") ;
			var outBase = GetDoubleValue(userId, item.Symbol, "base");

			return outBase > 0 && averageRate > 0 ? averageRate / outBase - 1 : 0d;
		}

		/// <summary>
		/// פער מחירים, חישוב באחוזים, בין מחיר קנייה ומחיר מכירה
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		[ServerCalculator("buy_sell_spread_pcg")]
		private object f_BUY_SELL_SPREAD_PCG(string userId, Item item)
		{
			var bid = GetDoubleValue(userId, item.Symbol, "bid") ;
			var ask = GetDoubleValue(userId, item.Symbol, "ask") ;

			// ask over bid minus one, and 0 unless both are positive. Example: bid 100 and ask 101
			// give 0.01.
			return bid > 0 && ask > 0 ? ask / bid - 1 : 0d;
		}

		/// <summary>
		/// The ratio of buy_sell_spread_pcg inverted, with the same 0 fallback: bid 100 and ask 101
		/// give about -0.0099.
		/// </summary>
		[ServerCalculator("bid_2ask")]
		private object f_BID_2ASK(string userId, Item item)
		{
			var bid = GetDoubleValue(userId, item.Symbol, "bid") ;
			var ask = GetDoubleValue(userId, item.Symbol, "ask") ;

			return bid > 0 && ask > 0 ? bid / ask - 1 : 0d;
		}

		/// <summary>
		/// פער מחירים, חישוב באחוזים, בין מחיר מכירה בשוק והשער האחרון
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		[ServerCalculator("sell_last_spread_pcg")]
		private object f_SELL_LAST_SPREAD_PCG(string userId, Item item)
		{
			var last = GetDoubleValue(userId, item.Symbol, "last") ;
			var ask = GetDoubleValue(userId, item.Symbol, "ask") ;

			// ask relative to last: 102 against 100 gives 0.02. Non-positive or missing inputs
			// give 0.
			return last > 0 && ask > 0 ? ask / last - 1 : 0d;
		}

		/// <summary>
		/// bid relative to last: 99 against 100 gives -0.01. Non-positive or missing inputs give 0.
		/// </summary>
		[ServerCalculator("buy_last_spread_pcg")]
		private object f_BUY_LAST_SPREAD_PCG(string userId, Item item)
		{
			var last = GetDoubleValue(userId, item.Symbol, "last") ;
			var bid = GetDoubleValue(userId, item.Symbol, "bid") ;

			return last > 0 && bid > 0 ? bid / last - 1 : 0d;
		}

		/// <summary>
		/// close relative to base. The result is 0 when either value is missing or not positive.
		/// </summary>
		[ServerCalculator("close_pcg")]
		private object f_CLOSE_PCG(string userId, Item item)
		{
			var outBase = GetDoubleValue(userId, item.Symbol, "base") ;
			var close = GetDoubleValue(userId, item.Symbol, "close") ;

			return outBase > 0 && close > 0 ? close / outBase - 1 : 0d;
		}



		/// <summary>
		/// Relative change of the first ask level against base. The methods down through bid5_pcg
		/// apply the same formula and the same 0 fallback to other book levels.
		/// </summary>
		[ServerCalculator("ask_pcg")]
		private object f_ASK_PCG(string userId, Item item)
		{
			var ask = GetDoubleValue(userId, item.Symbol, "ask") ;
			var outBase = GetDoubleValue(userId, item.Symbol, "base") ;

			return outBase > 0 && ask > 0 ? ask / outBase - 1 : 0d;
		}

/// <summary>
/// Ask levels 2 to 5 read their own numbered price fields but all compare against the single base
/// price.
/// </summary>
[ServerCalculator("ask2_pcg")]
private object f_ASK2_PCG(string userId, Item item)
{
  var ask = GetDoubleValue(userId, item.Symbol, "ask2") ;
  var outBase = GetDoubleValue(userId, item.Symbol, "base");

  return outBase > 0 && ask > 0 ? ask / outBase - 1 : 0d;
}

[ServerCalculator("ask3_pcg")]
private object f_ASK3_PCG(string userId, Item item)
{
  var ask = GetDoubleValue(userId, item.Symbol, "ask3") ;
  var outBase = GetDoubleValue(userId, item.Symbol, "base");

  return outBase > 0 && ask > 0 ? ask / outBase - 1 : 0d;
}

[ServerCalculator("ask4_pcg")]
private object f_ASK4_PCG(string userId, Item item)
{
  var ask = GetDoubleValue(userId, item.Symbol, "ask4") ;
  var outBase = GetDoubleValue(userId, item.Symbol, "base");

  return outBase > 0 && ask > 0 ? ask / outBase - 1 : 0d;
}

[ServerCalculator("ask5_pcg")]
private object f_ASK5_PCG(string userId, Item item)
{
  var ask = GetDoubleValue(userId, item.Symbol, "ask5") ;
  var outBase = GetDoubleValue(userId, item.Symbol, "base");

  return outBase > 0 && ask > 0 ? ask / outBase - 1 : 0d;
}



		/// <summary>
		/// The bid counterpart of ask_pcg: bid 98 on a base of 100 gives -0.02.
		/// </summary>
		[ServerCalculator("bid_pcg")]
		private object f_BID_PCG(string userId, Item item)
		{
			var bid = GetDoubleValue(userId, item.Symbol, "bid") ;
			var outBase = GetDoubleValue(userId, item.Symbol, "base") ;

			return outBase > 0 && bid > 0 ? bid / outBase - 1 : 0d;
		}

[ServerCalculator("bid2_pcg")]
private object f_BID2_PCG(string userId, Item item)
{
  var bid = GetDoubleValue(userId, item.Symbol, "bid2") ;
  var outBase = GetDoubleValue(userId, item.Symbol, "base") ;

  return outBase > 0 && bid > 0 ? bid / outBase - 1 : 0d;
}

[ServerCalculator("bid3_pcg")]
private object f_BID3_PCG(string userId, Item item)
{
  var bid = GetDoubleValue(userId, item.Symbol, "bid3");
  var outBase = GetDoubleValue(userId, item.Symbol, "base");

  return outBase > 0 && bid > 0 ? bid / outBase - 1 : 0d;
}

[ServerCalculator("bid4_pcg")]
private object f_BID4_PCG(string userId, Item item)
{
  var bid = GetDoubleValue(userId, item.Symbol, "bid4") ;
  var outBase = GetDoubleValue(userId, item.Symbol, "base");

  return outBase > 0 && bid > 0 ? bid / outBase - 1 : 0d;
}

[ServerCalculator("bid5_pcg")]
private object f_BID5_PCG(string userId, Item item)
{
  var bid = GetDoubleValue(userId, item.Symbol, "bid5") ;
  var outBase = GetDoubleValue(userId, item.Symbol, "base");

  return outBase > 0 && bid > 0 ? bid / outBase - 1 : 0d;
}


		/// <summary>
		/// Monetary size of the first ask level. Price times quantity gives the amount, which is 0
		/// unless both are positive, and the amount is divided by 100 unless sec_type_code is 46.
		/// Example: ask 250 and askq 400 give 100000, and then 1000. A missing sec_type_code reads
		/// as NaN, which differs from 46, so the division is applied.
		/// </summary>
		[ServerCalculator("askq_nis")]
		private object f_ASKQ_NIS(string userId, Item item)
		{
			var ask = GetDoubleValue(userId, item.Symbol, "ask") ;
			var askq = GetDoubleValue(userId, item.Symbol, "askq") ;
			var secType = GetDoubleValue(userId, item.Symbol, "sec_type_code") ;

			double result;
			if (ask > 0 && askq > 0)
			{
				result = askq * ask;
			}
			else
			{
				result = 0;
			}

			if (secType != 46) result /= 100;

			return result;
		}

		/// <summary>
		/// The same calculation on ask level 2. Levels 3 to 5 and the whole bidq_nis family below
		/// repeat it with their own price and quantity fields.
		/// </summary>
		[ServerCalculator("askq2_nis")]
		private object f_ASKQ2_NIS(string userId, Item item)
		{
			var ask = GetDoubleValue(userId, item.Symbol, "ask2") ;
			var askq = GetDoubleValue(userId, item.Symbol, "askq2"); 
			var secType = GetDoubleValue(userId, item.Symbol, "sec_type_code") ;

			double result;
			if (ask > 0 && askq > 0)
			{
				result = askq * ask;
			}
			else
			{
				result = 0;
			}

			if (secType != 46) result /= 100;

			return result;
		}

		[ServerCalculator("askq3_nis")]
		private object f_ASKQ3_NIS(string userId, Item item)
		{
			var ask = GetDoubleValue(userId, item.Symbol, "ask3") ;
			double askq = GetDoubleValue(userId, item.Symbol, "askq3") ;
			var secType = GetDoubleValue(userId, item.Symbol, "sec_type_code") ;

			double result;
			if (ask > 0 && askq > 0)
			{
				result = askq * ask;
			}
			else
			{
				result = 0;
			}

			if (secType != 46) result /= 100;

			return result;
		}

		[ServerCalculator("askq4_nis")]
		private object f_ASKQ4_NIS(string userId, Item item)
		{
			var ask = GetDoubleValue(userId, item.Symbol, "ask4") ;
			var askq = GetDoubleValue(userId, item.Symbol, "askq4") ;
			var secType = GetDoubleValue(userId, item.Symbol, "sec_type_code") ;

			double result;
			if (ask > 0 && askq > 0)
			{
				result = askq * ask;
			}
			else
			{
				result = 0;
			}

			if (secType != 46) result /= 100;

			return result;
		}

		[ServerCalculator("askq5_nis")]
		private object f_ASKQ5_NIS(string userId, Item item)
		{
			var ask = GetDoubleValue(userId, item.Symbol, "ask5");
			var askq = GetDoubleValue(userId, item.Symbol, "askq5") ;
			var secType = GetDoubleValue(userId, item.Symbol, "sec_type_code") ;

			double result;
			if (ask > 0 && askq > 0)
			{
				result = askq * ask;
			}
			else
			{
				result = 0;
			}

			if (secType != 46) result /= 100;

			return result;
		}

		/// <summary>
		/// Bid side of askq_nis: bid 99.5 and bidq 1000 give 99500, and then 995 for any sec type
		/// other than 46.
		/// </summary>
		[ServerCalculator("bidq_nis")]
		private object f_BIDQ_NIS(string userId, Item item)
		{
			var bid = GetDoubleValue(userId, item.Symbol, "bid") ;
			var bidq = GetDoubleValue(userId, item.Symbol, "bidq") ;
			var secType = GetDoubleValue(userId, item.Symbol, "sec_type_code") ;

			double result;
			if (bid > 0 && bidq > 0)
			{
				result = bidq * bid;
			}
			else
			{
				result = 0;
			}

			if (secType != 46) result /= 100;

			return result;
		}

		[ServerCalculator("bidq2_nis")]
		private object f_BIDQ2_NIS(string userId, Item item)
		{
			var bid = GetDoubleValue(userId, item.Symbol, "bid2") ;
			var bidq = GetDoubleValue(userId, item.Symbol, "bidq2") ;
			var secType = GetDoubleValue(userId, item.Symbol, "sec_type_code") ;

			double result;
			if (bid > 0 && bidq > 0)
			{
				result = bidq * bid;
			}
			else
			{
				result = 0;
			}

			if (secType != 46) result /= 100;

			return result;
		}

		[ServerCalculator("bidq3_nis")]
		private object f_BIDQ3_NIS(string userId, Item item)
		{
			var bid = GetDoubleValue(userId, item.Symbol, "bid3");
			var bidq = GetDoubleValue(userId, item.Symbol, "bidq3");
			var secType = GetDoubleValue(userId, item.Symbol, "sec_type_code");
			double result;
			if (bid > 0 && bidq > 0)
			{
				result = bidq * bid;
			}
			else
			{
				result = 0;
			}

			if (secType != 46) result /= 100;

			return result;
		}

		[ServerCalculator("bidq4_nis")]
		private object f_BIDQ4_NIS(string userId, Item item)
		{
			var bid = GetDoubleValue(userId, item.Symbol, "bid4");
			var bidq = GetDoubleValue(userId, item.Symbol, "bidq4");
			var secType = GetDoubleValue(userId, item.Symbol, "sec_type_code");

			double result;
			if (bid > 0 && bidq > 0)
			{
				result = bidq * bid;
			}
			else
			{
				result = 0;
			}

			if (secType != 46) result /= 100;

			return result;
		}

		[ServerCalculator("bidq5_nis")]
		private object f_BIDQ5_NIS(string userId, Item item)
		{
			var bid = GetDoubleValue(userId, item.Symbol, "bid5") ;
			var bidq = GetDoubleValue(userId, item.Symbol, "bidq5") ;
			var secType = GetDoubleValue(userId, item.Symbol, "sec_type_code") ;

			double result;
			if (bid > 0 && bidq > 0)
			{
				result = bidq * bid;
			}
			else
			{
				result = 0;
			}

			if (secType != 46) result /= 100;

			return result;
		}

		[ServerCalculator("trade_place")]
		private object f_TRADE_PLACE(string userId, Item item)
		{
			// The own place is computed before the partner check, so it is cached even when the
			// partner branch is taken. If arbitrage_sec_code is set and the server knows that
			// code, the result is "own,partner". A null own place then leaves a leading comma.
			// Otherwise only the own place, possibly null, is returned.
			var arbitrageSecCode = GetStringValue(userId, item.Symbol, "arbitrage_sec_code");
			var thisResult = GetTradePlace(userId, item);

			if (!string.IsNullOrEmpty(arbitrageSecCode))
			{
				var ii = m_Server.GetItemInfo(arbitrageSecCode);
				if (ii != null)
					return thisResult + "," + GetTradePlace(userId, ii);
			}

			return thisResult;
		}

		private string GetTradePlace(string userId, Item item)
		{
			string result;
			// Cache read by symbol; a miss computes the value and stores it. Two concurrent misses
			// can both compute, and the later write stays.
			if (m_TradePlaceCache.TryGetValue(item.Symbol, out result))
				return result;

			result = GetTradePlaceInternal(userId, item);

			m_TradePlaceCache[item.Symbol] = result;

			return result;
		}

		private static string GetTradePlaceInternal(string userId, Item item)
		{
			var secType = GetDoubleValue(userId, item.Symbol, "sec_type_code") ;
			var officialSymbol = GetStringValue(userId, item.Symbol, "official_symbol") ;

			// Null when sec_type_code or official_symbol is missing.
			if (double.IsNaN( secType) || officialSymbol == null)
				return null;

			if (secType == 23
				|| secType == 24
				|| secType == 49
				|| secType == 50
				|| secType == 51
				|| secType == 52
				|| secType == 53
				|| secType == 55
			)
			{
				// For the listed sec types, the official symbol's suffix picks the label. The
				// patterns are checked in order: a trailing ".", ".o" or ".ob", then ".li", then
				// ".de". Any other suffix gets a generic label. Every sec type outside the list
				// gets the label that IsTradedInIsrael tests for.
				if (officialSymbol == (RegexPattern)(CaseInsensitivePattern)@"\.(ob?)?$")
					return "ניו-יורק";

				if (officialSymbol == (RegexPattern)(CaseInsensitivePattern)@"\.li$")
					return "לונדון";

				if (officialSymbol == (RegexPattern)(CaseInsensitivePattern)@"\.de$")
					return "גרמניה";

				return "חול";
			}

			return "תל אביב";

		}

		/// <summary>
		/// Empties only the trade-place cache. The weight-field list and the representative items
		/// are not reset here.
		/// </summary>
		internal void OnDaily()
		{
			m_TradePlaceCache.Clear();
		}

		/// <summary>
		/// Gets the description of the sec type.
		/// </summary>
		/// <param name="item">The item.</param>
		/// <returns></returns>
		[ServerCalculator("sec_type_eng")]
		private object f_SEC_TYPE_ENG(string userId, Item item)
		{
			// Maps sec_type_code to an English label: NaN gives null and unknown codes give an
			// empty string. Convert.ToInt32 rounds to the nearest integer with ties to even, so
			// both 46.0 and 45.5 select the 46 case.
			var secType = GetDoubleValue(userId, item.Symbol, "sec_type_code");
			if (double.IsNaN(secType))
				return null;

			switch (Convert.ToInt32(secType))
			{
				case 35:
				case 43:
				case 57:
					return "stock"; //מנייה
				case 59:
					return "portfolio";//תיק  
				case 45:
					return "makam";//מק"מ  
				case 42:
					return "convbond";
				case 47:
					return "forward";// חוזה עתידי  
				case 41:
					return "opt ct";
				case 46:
					// IsCall is tested first, on the item's name, so an item whose name reads as a
					// call is a call whatever its exercise price. Otherwise an exercise price of
					// exactly 0 gives forward, and anything else, including a missing price read
					// as NaN, gives put.
					var exercisePriceNominal = GetDoubleValue(userId, item.Symbol, "exercise_price_nominal");
					var isCall = IsCall(userId, item);
					if (isCall)
						return "opt call";
					if (exercisePriceNominal == 0)
						return "forward";// חוזה עתידי 
					return "opt put";// אופציה מעו"ף
				case 44:
					return "bond";//אג"ח
				case 20: 
					return "currency";//מט"ח
				case 26:
					return "bank currency";//מט"ח בין בנקאים
				case 55:
					return "intl currency";
				case 56:
					return "fund";//קרן נאמנות  
				case 15:
					return "index";//מדד  
				case 23:
				case 49:
				case 52:
				case 53:
					return "stock intl";
				case 51:
					return "opt intl";
				case 24:
				case 50:
					return "intl commodity";
				default:
					return string.Empty;
			}
		}



		[ServerCalculator("face_value")]
		private object f_FACE_VALUE(string userId, Item item)
		{
			// internal_capital_fortune is scaled by 1000 when issuer_num is 891 or lies in 900 to
			// 999; for example, issuer 950 turns 2.5 into 2500. If issuer_num is missing or is not
			// stored as a boxed int, the value is returned unscaled.
			var internalCapitalFortune = GetDoubleValue(userId, item.Symbol, "internal_capital_fortune");
			int issuerNum = 0;
			if (GetIntValue(userId, item.Symbol, "issuer_num", out issuerNum))
			{
				if (issuerNum == 891 || (issuerNum >= 900 && issuerNum < 1000))
				{
					return internalCapitalFortune * 1000;
				}
			}
			return internalCapitalFortune;
		}

		/// <summary>
		/// Gets the last2official rate.
		/// </summary>
		/// <param name="it">The item.</param>
		/// <returns></returns>
		[ServerCalculator("last_2official_rate")]
		private object f_LAST_2OFFICIAL_RATE(string userId, Item it)
		{
			// Only items that the server reports as ItemType.SecurityIndex with sec_type_code 26
			// get a value. Every rejected case here and below returns NaN rather than null, and
			// Calculate passes it on as a value.
			var item = m_Server.GetItemInfo(it.Symbol);
			if (item == null)
				return Double.NaN;

			if (item.ItemType != ItemType.SecurityIndex)
				return Double.NaN;

			var secType = GetDoubleValue(userId, item.Symbol, "sec_type_code");
			if (secType != 26)
				return Double.NaN;

			InitRepresentativeItems();

			ItemInfo representativeItem = null;

			// The representative is chosen first by the name prefix "$", then by one fixed symbol,
			// then by a Hebrew name prefix. The first match wins, and no match gives NaN.
			if (item.Name.StartsWith("$"))
			{
				representativeItem = m_RepresentativeDollarItem;
			}
			else if (item.Symbol == @"70030986")
			{
				representativeItem = m_RepresentativeEuroItem;
			}
			else if (item.Name.StartsWith(@"ריבית"))
			{
				representativeItem = m_IsraelBankInterestItem;
			}

			if (representativeItem == null)
				return Double.NaN;

			// Relative gap between the item and its representative: last_known 3.65 against 3.60
			// gives about 0.0139. A zero representative value gives NaN; a missing one reads as
			// NaN, and so does the result.
			var last = GetDoubleValue(userId, item.Symbol, "last_known");
			var repLast = GetDoubleValue(userId, representativeItem.Symbol, "last_known");
			if (repLast == 0)
				return Double.NaN;
			return last / repLast - 1;
		}

		[ServerCalculator("chained_fund_name")]
		private object f_CHAINED_FUND_NAME(string userId, Item it)
		{
			// Uses the Item/Field overload of GetData and returns its result, including a
			// CoreError, straight to Calculate without helper filtering.
			return m_Server.GetData(userId, it, new Field("name"), null);
		}

		/// <summary>
		/// Gets the fund maximum stock exposure.
		/// </summary>
		/// <param name="item">The item.</param>
		/// <returns></returns>
		[ServerCalculator("fund_max_stock_exposure")]
		object f_FUND_MAX_STOCK_EXPOSURE(string userId, Item item)
		{
			// Exposure codes "1" to "6" map to fixed ceilings boxed as int. Any other code, or a
			// missing one, gives a double NaN, so callers can receive either type.
			var stockExposureCode = GetStringValue(userId, item.Symbol, "fund_stock_exposure_code");

			switch (stockExposureCode)
			{
				case "1":
					return 10;
				case "2":
					return 30;
				case "3":
					return 50;
				case "4":
					return 120;
				case "5":
					return 200;
				case "6":
					return 999;
				default:
					return Double.NaN;
			}
		}

		void InitRepresentativeItems()
		{
			// Runs under a lock on this instance. Only the dollar item is tested, so all three are
			// fetched together once. If the dollar lookup yields null, the fetch repeats on the
			// next call.
			lock (this)
			{
				if (m_RepresentativeDollarItem == null)
				{
					m_RepresentativeDollarItem = m_Server.GetItemInfo(@"9999806");
					m_RepresentativeEuroItem = m_Server.GetItemInfo(@"9999889");
					m_IsraelBankInterestItem = m_Server.GetItemInfo(@"9999764");
				}
			}
		}

		[ServerCalculator("convert_next_date")]
		private object f_CONVERT_NEXT_DATE(string userId, Item item)
		{
			// Null when the raw field is missing, is an error or has an empty id. Otherwise the
			// raw value goes to DateTimeParser.ToDateTime.
			var result = GetValue(userId, item.Symbol, "internal_convert_next_date");
			if (result == null || result is CoreError)
				return null;
			return DateTimeParser.ToDateTime(result);
		}

		[ServerCalculator("underlying_mult")]
		private object f_UNDERLYING_MULT(string userId, Item it)
		{
			var item = m_Server.GetItemInfo(it.Symbol);

			// SecurityOption and RestrictedSecurity read the multiplier from one internal field
			// name. Every other type, including an item the server does not know (taken as
			// ItemType.None), reads from the other. Both names are used exactly as written.
			ItemType secType = item == null ? ItemType.None : item.ItemType;
			if (secType == ItemType.SecurityOption || secType == ItemType.RestrictedSecurity)
			{
				return GetDoubleValue(userId, it.Symbol, "internal_underlyine_mult");
			}
			else
			{
				return GetDoubleValue(userId, it.Symbol, "internal_underlying_mult");
			}
		}

		/// <summary>
		/// השער הנומינאלי של אופציה
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		[ServerCalculator("exercise_price_nominal")]
		private object f_EXERCISE_PRICE_NOMINAL(string userId, Item item)
		{
			// sec_type_code 46 reads internal_exercise_price. Any other code, or a missing one,
			// reads internal_exercise_price_nominal. f_SEC_TYPE_ENG and f_SEC_TYPE also request
			// exercise_price_nominal to decide their code-46 labels.
			var secType = GetDoubleValue(userId, item.Symbol, "sec_type_code");
			if (secType == 46)
			{
				return GetDoubleValue(userId, item.Symbol, "internal_exercise_price");
			}

			return GetDoubleValue(userId, item.Symbol, "internal_exercise_price_nominal");
		}

		/// <summary>
		/// יחס שוטף
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		[ServerCalculator("current_ratio")]
		private object f_CURRENT_RATIO(string userId, Item item)
		{
			// current_assets over currentliabilities: 500 over 250 gives 2. The result is null if
			// either is missing or liabilities are 0.
			var ca = GetDoubleValue(userId, item.Symbol, "current_assets") ;
			var cl = GetDoubleValue(userId, item.Symbol, "currentliabilities") ;

			if (double.IsNaN(ca) || double.IsNaN(cl) || cl == 0)
			{
				return null;
			}

			return ca / cl;
		}

		/// <summary>
		/// יחס מהיר
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		[ServerCalculator("quick_ratio")]
		private object f_QUICK_RATIO(string userId, Item item)
		{
			// Like current_ratio, but inventory is subtracted first and must also be present: (500
			// - 100) / 250 gives 1.6.
			var ca = GetDoubleValue(userId, item.Symbol, "current_assets") ;
			var cl = GetDoubleValue(userId, item.Symbol, "currentliabilities") ;
			var inv = GetDoubleValue(userId, item.Symbol, "inventory") ;
			if (double.IsNaN(ca) || double.IsNaN(cl) || double.IsNaN(inv) || cl == 0)
			{
				return null;
			}

			return (ca - inv)/cl;
		}

		/// <summary>
		/// InitWeightFields
		/// </summary>
		private void InitWeightFields()
		{
			// Runs once per instance under a lock on this; later calls return at the null check.
			// The mask is a regular expression anchored at the start, so any Source beginning with
			// the weight file name matches, and its unescaped dot matches any character.
			lock (this)
			{
				if (weightFieldList != null)
				{
					return;
				}
				String mask = "^" + "m2kweigh.csv";
				FieldInfoList allFields = m_Server.GetCoreFields();

				FieldInfoList usefulFields = new FieldInfoList();
				HashSet<string> usedNames = new HashSet<string>();
				foreach (FieldInfo field in allFields)
				{
					// An exception while testing one field skips only that field; the remaining
					// fields are still examined.
					try
					{
						if (String.IsNullOrEmpty(field.Source))
							continue;

						// Deduplicated by FullSymbol: the first field with a given FullSymbol is
						// kept and later ones are skipped.
						if (usedNames.Contains(field.FullSymbol))
							continue;

						if (field.Source == (RegexPattern)(CaseInsensitivePattern)mask)
						{
							// Each kept field is copied through the FieldInfo copy constructor
							// before it is stored.
							usefulFields.Add(new FieldInfo(field));
							usedNames.Add(field.FullSymbol);
						}
					}
					catch
					{
					}
				}

				// Assigned last, so the non-null check at the top passes only once the list is
				// complete.
				weightFieldList = new List<FieldInfo>(usefulFields);
			}
		}

		[ServerCalculator("index_ref")]
		private object f_INDEX_REF(string userId, Item item)
		{
			// Lists the weight fields on which the item has a positive weight, using each field's
			// Name with a fixed Hebrew phrase removed, joined by ", ". Example: weights 0.3, 0 and
			// 1.2 on fields A, B and C give "A, C". With no positive weight the result is null,
			// which Calculate reports as NotAvailable.
			InitWeightFields();
			string ret = null;
			foreach (FieldInfo f in weightFieldList)
			{
				var weight = GetDoubleValue(userId, item.Symbol, f.Symbol) ;
				if (weight > 0)
				{
					if (ret != null)
						ret += @", ";
					// On the first match ret is null, and string concatenation treats null as
					// empty, so the list starts without a separator.
					ret += f.Name.Replace("משקל במדד", "");
				}
			}

			return ret;
		}

		/// <summary>
		/// מהווה את שיעור הרווח והפסד ביחס למחיר בסשן הקודם
		/// </summary>
		/// <param name="item"></param>
		[ServerCalculator("prev_trade_chg")]
		private object f_PREV_TRADE_CHG(string userId, Item item)
		{
			// Absolute change from prev_trade_base to prev_trade_lastrate: 102 against 100 gives
			// 2. The result is null when the base is 0 or either value is missing.
			var val = GetDoubleValue(userId, item.Symbol, "prev_trade_lastrate") ;
			var outBase = GetDoubleValue(userId, item.Symbol, "prev_trade_base") ;

			if (outBase == 0 || double.IsNaN(outBase) || double.IsNaN(val))
				return null;

			return val - outBase;
		}

		/// <summary>
		/// prev_trade_chg שיעור שינוי יחסי ביחס ל
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		[ServerCalculator("prev_trade_pcg")]
		private object f_PREV_TRADE_PCG(string userId, Item item)
		{
			// The relative form of prev_trade_chg: 102 over 100, minus one, gives 0.02. The null
			// cases are the same.
			var val = GetDoubleValue(userId, item.Symbol, "prev_trade_lastrate") ;
			var outBase = GetDoubleValue(userId, item.Symbol, "prev_trade_base") ;

			if (outBase == 0 || double.IsNaN(outBase) || double.IsNaN(val))
				return null;

			return val / outBase - 1;
		}


		/// <summary>
		/// Return since the weekly reference rate: last_known 110 over rate_week 100 gives 0.1.
		/// Only a zero reference gives null; a missing value reads as NaN and the NaN result is
		/// returned. The yield_ methods through yield_18m follow this pattern with their own
		/// reference fields.
		/// </summary>
		[ServerCalculator("yield_week")]
		private object f_YIELD_WEEK(string userId, Item item)
		{
			var lastKnown = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var rateWeek = GetDoubleValue(userId, item.Symbol, "rate_week") ;
			if (rateWeek == 0) return null;

			return lastKnown / rateWeek - 1;
		}


		[ServerCalculator("yield_mtd")]
		private object f_YIELD_MTD(string userId, Item item)
		{
			var lastKnown = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var rateMtd = GetDoubleValue(userId, item.Symbol, "rate_mtd") ;
			if (rateMtd == 0) return null;

			return lastKnown / rateMtd - 1;
		}


		[ServerCalculator("yield_30")]
		private object f_YIELD_30(string userId, Item item)
		{
			var lastKnown = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var rate30 = GetDoubleValue(userId, item.Symbol, "rate_30") ;
			if (rate30 == 0) return null;

			return lastKnown / rate30 - 1;
		}


		[ServerCalculator("yield_90")]
		private object f_YIELD_90(string userId, Item item)
		{
			var lastKnown = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var rate90 = GetDoubleValue(userId, item.Symbol, "rate_90") ;
			if (rate90 == 0) return null;

			return lastKnown / rate90 - 1;
		}


		[ServerCalculator("yield_ytd")]
		private object f_YIELD_YTD(string userId, Item item)
		{
			var lastKnown = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var rateYear = GetDoubleValue(userId, item.Symbol, "rate_year") ;
			if ( rateYear == 0) return null;

			return lastKnown / rateYear - 1;
		}


		[ServerCalculator("yield_365")]
		private object f_YIELD_365(string userId, Item item)
		{
			var lastKnown = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var rate365 = GetDoubleValue(userId, item.Symbol, "rate_365") ;
			if (rate365 == 0) return null;

			return lastKnown / rate365 - 1;
		}


		[ServerCalculator("yield_3y")]
		private object f_YIELD_3Y(string userId, Item item)
		{
			var lastKnown = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var rate3 = GetDoubleValue(userId, item.Symbol, "rate_3y") ;
			if (rate3 == 0) return null;

			return lastKnown / rate3 - 1;
		}


		[ServerCalculator("yield_5y")]
		private object f_YIELD_5Y(string userId, Item item)
		{
			var lastKnown = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var rate5 = GetDoubleValue(userId, item.Symbol, "rate_5y") ;
			if (rate5 == 0) return null;

			return lastKnown / rate5 - 1;
		}


		[ServerCalculator("yield_qtd")]
		private object f_YIELD_QTD(string userId, Item item)
		{
			// A missing or non-positive rate_qtr switches to the precomputed yield_qtd_internal
			// field, which is returned as read, NaN included. Otherwise the usual last_known over
			// rate, minus one, applies.
			var rateQtd = GetDoubleValue(userId, item.Symbol, "rate_qtr");
			if (Double.IsNaN(rateQtd) || rateQtd <= 0)
			{
				return GetDoubleValue(userId, item.Symbol, "yield_qtd_internal");
			}

			var lastKnown = GetDoubleValue(userId, item.Symbol, "last_known") ;
			if (rateQtd == 0)
				return null;

			return lastKnown / rateQtd - 1;
		}


		[ServerCalculator("yield_2y")]
		private object f_YIELD_2Y(string userId, Item item)
		{
			var lastKnown = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var rate2 = GetDoubleValue(userId, item.Symbol, "rate_2y") ;
			if (rate2 == 0) return null;

			return lastKnown / rate2 - 1;
		}


		[ServerCalculator("yield_6m")]
		private object f_YIELD_6M(string userId, Item item)
		{
			var lastKnown = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var rate6 = GetDoubleValue(userId, item.Symbol, "rate_6m") ;
			if (rate6 == 0) return null;

			return lastKnown / rate6 - 1;
		}


		[ServerCalculator("yield_9m")]
		private object f_YIELD_9M(string userId, Item item)
		{
			var lastKnown = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var rate9 = GetDoubleValue(userId, item.Symbol, "rate_9m") ;
			if (rate9 == 0) return null;

			return lastKnown / rate9 - 1;
		}


		[ServerCalculator("yield_18m")]
		private object f_YIELD_18M(string userId, Item item)
		{
			var lastKnown = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var rate18 = GetDoubleValue(userId, item.Symbol, "rate_18m") ;
			if (rate18 == 0) return null;

			return lastKnown / rate18 - 1;
		}



		/// <summary>
		/// Distance of last_known above the weekly low: 95 against a low of 80 gives 0.1875. A zero
		/// low gives null, and a missing one gives NaN. The last_2low and last_2high pairs below
		/// use the same formula over other windows.
		/// </summary>
		[ServerCalculator("last_2low_week")]
		private object f_LAST_2LOW_WEEK(string userId, Item item)
		{
			var last = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var low = GetDoubleValue(userId, item.Symbol, "low_week") ;
			if (low == 0) return null;

			return last / low - 1;
		}

		/// <summary>
		/// Against the weekly high the result is normally zero or negative: 95 against a high of
		/// 100 gives -0.05.
		/// </summary>
		[ServerCalculator("last_2high_week")]
		private object f_LAST_2HIGH_WEEK(string userId, Item item)
		{
			var last = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var high = GetDoubleValue(userId, item.Symbol, "high_week") ;
			if (high == 0) return null;

			return last / high - 1;
		}


		[ServerCalculator("last_2low_mtd")]
		private object f_LAST_2LOW_MTD(string userId, Item item)
		{
			var last = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var low = GetDoubleValue(userId, item.Symbol, "low_mtd") ;
			if (low == 0) return null;

			return last / low - 1;
		}

		[ServerCalculator("last_2high_mtd")]
		private object f_LAST_2HIGH_MTD(string userId, Item item)
		{
			var last = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var high = GetDoubleValue(userId, item.Symbol, "high_mtd") ;
			if (high == 0) return null;

			return last / high - 1;
		}


		[ServerCalculator("last_2low_30")]
		private object f_LAST_2LOW_30(string userId, Item item)
		{
			var last = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var low = GetDoubleValue(userId, item.Symbol, "low_30") ;
			if (low == 0) return null;

			return last / low - 1;
		}

		[ServerCalculator("last_2high_30")]
		private object f_LAST_2HIGH_30(string userId, Item item)
		{
			var last = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var high = GetDoubleValue(userId, item.Symbol, "high_30") ;
			if (high == 0) return null;

			return last / high - 1;
		}


		[ServerCalculator("last_2low_90")]
		private object f_LAST_2LOW_90(string userId, Item item)
		{
			var last = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var low = GetDoubleValue(userId, item.Symbol, "low_90") ;
			if (low == 0) return null;

			return last / low - 1;
		}

		[ServerCalculator("last_2high_90")]
		private object f_LAST_2HIGH_90(string userId, Item item)
		{
			var last = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var high = GetDoubleValue(userId, item.Symbol, "high_90") ;
			if (high == 0) return null;

			return last / high - 1;
		}


		[ServerCalculator("last_2low_ytd")]
		private object f_LAST_2LOW_YTD(string userId, Item item)
		{
			var last = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var low = GetDoubleValue(userId, item.Symbol, "low_ytd") ;
			if (low == 0) return null;

			return last / low - 1;
		}

		[ServerCalculator("last_2high_ytd")]
		private object f_LAST_2HIGH_YTD(string userId, Item item)
		{
			var last = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var high = GetDoubleValue(userId, item.Symbol, "high_ytd") ;
			if (high == 0) return null;

			return last / high - 1;
		}


		[ServerCalculator("last_2low_365")]
		private object f_LAST_2LOW_365(string userId, Item item)
		{
			var last = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var low = GetDoubleValue(userId, item.Symbol, "low_365") ;
			if (low == 0) return null;

			return last / low - 1;
		}

		[ServerCalculator("last_2high_365")]
		private object f_LAST_2HIGH_365(string userId, Item item)
		{
			var last = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var high = GetDoubleValue(userId, item.Symbol, "high_365") ;
			if (high == 0) return null;

			return last / high - 1;
		}


		[ServerCalculator("last_2low_3y")]
		private object f_LAST_2LOW_3Y(string userId, Item item)
		{
			var last = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var low = GetDoubleValue(userId, item.Symbol, "low_3y") ;
			if (low == 0) return null;

			return last / low - 1;
		}

		[ServerCalculator("last_2high_3y")]
		private object f_LAST_2HIGH_3Y(string userId, Item item)
		{
			var last = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var high = GetDoubleValue(userId, item.Symbol, "high_3y") ;
			if (high == 0) return null;

			return last / high - 1;
		}


		[ServerCalculator("last_2low_2y")]
		private object f_LAST_2LOW_2Y(string userId, Item item)
		{
			var last = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var low = GetDoubleValue(userId, item.Symbol, "low_2y") ;
			if (low == 0) return null;

			return last / low - 1;
		}

		[ServerCalculator("last_2high_2y")]
		private object f_LAST_2HIGH_2Y(string userId, Item item)
		{
			var last = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var high = GetDoubleValue(userId, item.Symbol, "high_2y") ;
			if (high == 0) return null;

			return last / high - 1;
		}

		[ServerCalculator("last_2low_6m")]
		private object f_LAST_2LOW_6M(string userId, Item item)
		{
			var last = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var low = GetDoubleValue(userId, item.Symbol, "low_6m") ;
			if (low == 0) return null;

			return last / low - 1;
		}

		[ServerCalculator("last_2high_6m")]
		private object f_LAST_2HIGH_6M(string userId, Item item)
		{
			var last = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var high = GetDoubleValue(userId, item.Symbol, "high_6m") ;
			if (high == 0) return null;

			return last / high - 1;
		}


		[ServerCalculator("last_2low_9m")]
		private object f_LAST_2LOW_9M(string userId, Item item)
		{
			var last = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var low = GetDoubleValue(userId, item.Symbol, "low_9m") ;
			if (low == 0) return null;

			return last / low - 1;
		}

		[ServerCalculator("last_2high_9m")]
		private object f_LAST_2HIGH_9M(string userId, Item item)
		{
			var last = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var high = GetDoubleValue(userId, item.Symbol, "high_9m") ;
			if (high == 0) return null;

			return last / high - 1;
		}


		[ServerCalculator("last_2low_18m")]
		private object f_LAST_2LOW_18M(string userId, Item item)
		{
			var last = GetDoubleValue(userId, item.Symbol, "last_known");
			var low = GetDoubleValue(userId, item.Symbol, "low_18m");
			if (low == 0) return null;

			return last / low - 1;
		}

		[ServerCalculator("last_2high_18m")]
		private object f_LAST_2HIGH_18M(string userId, Item item)
		{
			var last = GetDoubleValue(userId, item.Symbol, "last_known") ;
			var high = GetDoubleValue(userId, item.Symbol, "high_18m") ;
			if (high == 0) return null;

			return last / high - 1;
		}



		/// <summary>
		/// Return over the one-year span that ends at rate_year: 110 over 100 gives 0.1. The result
		/// is null when the earlier rate is 0 or either value is missing. The next four methods
		/// chain the same formula one year further back each time.
		/// </summary>
		[ServerCalculator("yield_1year_ago")]
		private object f_YIELD_1YEAR_AGO(string userId, Item item)
		{
			var yearRate = GetDoubleValue(userId, item.Symbol, "rate_year") ;
			var rate1YAgo = GetDoubleValue(userId, item.Symbol, "rate_1year_ago") ;

			if (rate1YAgo == 0 || double.IsNaN(rate1YAgo) || double.IsNaN(yearRate))
				return null;

			return yearRate / rate1YAgo - 1;
		}


		[ServerCalculator("yield_2year_ago")]
		private object f_YIELD_2YEAR_AGO(string userId, Item item)
		{
			var rate1YAgo = GetDoubleValue(userId, item.Symbol, "rate_1year_ago") ;
			var rate2YAgo = GetDoubleValue(userId, item.Symbol, "rate_2year_ago") ;

			if (rate2YAgo == 0 || double.IsNaN(rate2YAgo) || double.IsNaN(rate1YAgo))
				return null;

			return rate1YAgo / rate2YAgo - 1;
		}

		[ServerCalculator("yield_3year_ago")]
		private object f_YIELD_3YEAR_AGO(string userId, Item item)
		{
			var rate2YAgo = GetDoubleValue(userId, item.Symbol, "rate_2year_ago") ;
			var rate3YAgo = GetDoubleValue(userId, item.Symbol, "rate_3year_ago") ;

			if (rate3YAgo == 0 || double.IsNaN(rate3YAgo) || double.IsNaN(rate2YAgo))
				return null;

			return rate2YAgo / rate3YAgo - 1;
		}

		[ServerCalculator("yield_4year_ago")]
		private object f_YIELD_4YEAR_AGO(string userId, Item item)
		{
			var rate3YAgo = GetDoubleValue(userId, item.Symbol, "rate_3year_ago") ;
			var rate4YAgo = GetDoubleValue(userId, item.Symbol, "rate_4year_ago") ;

			if (rate4YAgo == 0 || double.IsNaN(rate4YAgo) || double.IsNaN(rate3YAgo))
				return null;

			return rate3YAgo / rate4YAgo - 1;
		}

		[ServerCalculator("yield_5year_ago")]
		private object f_YIELD_5YEAR_AGO(string userId, Item item)
		{
			var rate4YAgo = GetDoubleValue(userId, item.Symbol, "rate_4year_ago") ;
			var rate5YAgo = GetDoubleValue(userId, item.Symbol, "rate_5year_ago") ;

			if (rate5YAgo == 0 || double.IsNaN(rate5YAgo) || double.IsNaN(rate4YAgo))
				return null;

			return rate4YAgo / rate5YAgo - 1;
		}


		/// <summary>
		/// Annualised over five years as a geometric mean. rate_year 161.05 against rate_5year_ago
		/// 100 gives a ratio of 1.6105, whose fifth root is 1.1, so the result is 0.1.
		/// </summary>
		[ServerCalculator("yield_average_5year")]
		private object f_YIELD_AVERAGE_5YEAR(string userId, Item item)
		{
			var rateY = GetDoubleValue(userId, item.Symbol, "rate_year") ;
			var rate5Y = GetDoubleValue(userId, item.Symbol, "rate_5year_ago") ;

			if (rate5Y == 0 || double.IsNaN(rate5Y) || double.IsNaN(rateY))
				return null;

			return Math.Pow(rateY/rate5Y, 1/5d) - 1;
		}




		/// <summary>
		/// Each sharp_ method passes GetSharpIndex the fund's start and end NAV fields, the
		/// matching std field, and the benchmark's start and end rate fields for the same window.
		/// Current windows end at fund_nav_rate and last_known.
		/// </summary>
		[ServerCalculator("sharp_week")]
		private object f_SHARP_WEEK(string userId, Item item)
		{
			return GetSharpIndex(userId, item, "nav_rate_week", "fund_nav_rate", "std_week", "rate_week", "last_known");
		}


		[ServerCalculator("sharp_30")]
		private object f_SHARP_30(string userId, Item item)
		{
			return GetSharpIndex(userId, item, "nav_rate_30", "fund_nav_rate", "std_30", "rate_30", "last_known");
		}


		[ServerCalculator("sharp_mtd")]
		private object f_SHARP_MTD(string userId, Item item)
		{
			return GetSharpIndex(userId, item, "nav_rate_mtd", "fund_nav_rate", "std_mtd", "rate_mtd", "last_known");
		}


		[ServerCalculator("sharp_90")]
		private object f_SHARP_90(string userId, Item item)
		{
			return GetSharpIndex(userId, item, "nav_rate_90", "fund_nav_rate", "std_90", "rate_90", "last_known");
		}


		[ServerCalculator("sharp_365")]
		private object f_SHARP_365(string userId, Item item)
		{
			return GetSharpIndex(userId, item, "nav_rate_365", "fund_nav_rate", "std_365", "rate_365", "last_known");
		}


		[ServerCalculator("sharp_ytd")]
		private object f_SHARP_YTD(string userId, Item item)
		{
			return GetSharpIndex(userId, item, "nav_rate_year", "fund_nav_rate", "std_ytd", "rate_year", "last_known");
		}


		/// <summary>
		/// Past-year windows end where the newer window starts, here at nav_rate_year and
		/// rate_year, instead of at the current NAV and last_known.
		/// </summary>
		[ServerCalculator("sharp_1year_ago")]
		private object f_SHARP_1YEAR_AGO(string userId, Item item)
		{
			return GetSharpIndex(userId, item, "nav_rate_prev1y", "nav_rate_year", "std_1year_ago", "rate_1year_ago", "rate_year");
		}


		[ServerCalculator("sharp_2year_ago")]
		private object f_SHARP_2YEAR_AGO(string userId, Item item)
		{
			return GetSharpIndex(userId, item, "nav_rate_prev2y", "nav_rate_prev1y", "std_2year_ago", "rate_2year_ago", "rate_1year_ago");
		}


		[ServerCalculator("sharp_3y")]
		private object f_SHARP_3Y(string userId, Item item)
		{
			return GetSharpIndex(userId, item, "nav_rate_3y", "fund_nav_rate", "std_3y", "rate_3y", "last_known");
		}


		[ServerCalculator("sharp_3year_ago")]
		private object f_SHARP_3YEAR_AGO(string userId, Item item)
		{
			return GetSharpIndex(userId, item, "nav_rate_prev3y", "nav_rate_prev2y", "std_3year_ago", "rate_3year_ago", "rate_2year_ago");
		}


		[ServerCalculator("sharp_4year_ago")]
		private object f_SHARP_4YEAR_AGO(string userId, Item item)
		{
			return GetSharpIndex(userId, item, "nav_rate_prev4y", "nav_rate_prev3y", "std_4year_ago", "rate_4year_ago", "rate_3year_ago");
		}


		[ServerCalculator("sharp_5year_ago")]
		private object f_SHARP_5YEAR_AGO(string userId, Item item)
		{
			return GetSharpIndex(userId, item, "nav_rate_prev5y", "nav_rate_prev4y", "std_5year_ago", "rate_5year_ago", "rate_4year_ago");
		}


		[ServerCalculator("sharp_6m")]
		private object f_SHARP_6M(string userId, Item item)
		{
			return GetSharpIndex(userId, item, "nav_rate_6m", "fund_nav_rate", "std_6m", "rate_6m", "last_known");
		}


		[ServerCalculator("sharp_9m")]
		private object f_SHARP_9M(string userId, Item item)
		{
			return GetSharpIndex(userId, item, "nav_rate_9m", "fund_nav_rate", "std_9m", "rate_9m", "last_known");
		}


		[ServerCalculator("sharp_18m")]
		private object f_SHARP_18M(string userId, Item item)
		{
			return GetSharpIndex(userId, item, "nav_rate_18m", "fund_nav_rate", "std_18m", "rate_18m", "last_known");
		}


		[ServerCalculator("sharp_2y")]
		private object f_SHARP_2Y(string userId, Item item)
		{
			return GetSharpIndex(userId, item, "nav_rate_2y", "fund_nav_rate", "std_2y", "rate_2y", "last_known");
		}


		[ServerCalculator("sharp_5y")]
		private object f_SHARP_5Y(string userId, Item item)
		{
			return GetSharpIndex(userId, item, "nav_rate_5y", "fund_nav_rate", "std_5y", "rate_5y", "last_known");
		}


		/// <summary>
		/// The previous month ends where the month to date begins, at nav_rate_mtd and rate_mtd.
		/// </summary>
		[ServerCalculator("sharp_prev_month")]
		private object f_SHARP_PREV_MONTH(string userId, Item item)
		{
			return GetSharpIndex(userId, item, "nav_rate_prevm", "nav_rate_mtd", "std_prev_month", "rate_prev_month", "rate_mtd");
		}


		[ServerCalculator("sharp_qtd")]
		private object f_SHARP_QTD(string userId, Item item)
		{
			return GetSharpIndex(userId, item, "nav_rate_qtd", "fund_nav_rate", "std_qtd", "rate_qtr", "last_known");
		}

		/// <summary>
		/// Each trainer_ method passes GetTrainerIndex one pair of start and end rate fields and a
		/// beta field. The same pair is read from both the item and the benchmark.
		/// </summary>
		[ServerCalculator("trainer_week")]
		private object f_TRAINER_WEEK(string userId, Item item)
		{
			return GetTrainerIndex(userId, item, "rate_week", "last_known", "beta_week");
		}

		[ServerCalculator("trainer_30")]
		private object f_TRAINER_30(string userId, Item item)
		{
			return GetTrainerIndex(userId, item, "rate_30", "last_known", "beta_30");
		}

		[ServerCalculator("trainer_mtd")]
		private object f_TRAINER_MTD(string userId, Item item)
		{
			return GetTrainerIndex(userId, item, "rate_mtd", "last_known", "beta_mtd");
		}

		[ServerCalculator("trainer_90")]
		private object f_TRAINER_90(string userId, Item item)
		{
			return GetTrainerIndex(userId, item, "rate_90", "last_known", "beta_90");
		}

		[ServerCalculator("trainer_365")]
		private object f_TRAINER_365(string userId, Item item)
		{
			return GetTrainerIndex(userId, item, "rate_365", "last_known", "beta_365");
		}


		[ServerCalculator("trainer_ytd")]
		private object f_TRAINER_YTD(string userId, Item item)
		{
			return GetTrainerIndex(userId, item, "rate_year", "last_known", "beta_ytd");
		}


		/// <summary>
		/// Past-year windows end at the newer window's start field rather than at last_known.
		/// </summary>
		[ServerCalculator("trainer_1year_ago")]
		private object f_TRAINER_1YEAR_AGO(string userId, Item item)
		{
			return GetTrainerIndex(userId, item, "rate_1year_ago", "rate_year", "beta_1year_ago");
		}


		[ServerCalculator("trainer_2year_ago")]
		private object f_TRAINER_2YEAR_AGO(string userId, Item item)
		{
			return GetTrainerIndex(userId, item, "rate_2year_ago", "rate_1year_ago", "beta_2year_ago");
		}

		[ServerCalculator("trainer_3y")]
		private object f_TRAINER_3Y(string userId, Item item)
		{
			return GetTrainerIndex(userId, item, "rate_3y", "last_known", "beta_3y");
		}


		[ServerCalculator("trainer_3year_ago")]
		private object f_TRAINER_3YEAR_AGO(string userId, Item item)
		{
			return GetTrainerIndex(userId, item, "rate_3year_ago", "rate_2year_ago", "beta_3year_ago");
		}


		[ServerCalculator("trainer_4year_ago")]
		private object f_TRAINER_4YEAR_AGO(string userId, Item item)
		{
			return GetTrainerIndex(userId, item, "rate_4year_ago", "rate_3year_ago", "beta_4year_ago");
		}


		[ServerCalculator("trainer_5year_ago")]
		private object f_TRAINER_5YEAR_AGO(string userId, Item item)
		{
			return GetTrainerIndex(userId, item, "rate_5year_ago", "rate_4year_ago", "beta_5year_ago");
		}

		[ServerCalculator("trainer_2y")]
		private object f_TRAINER_2Y(string userId, Item item)
		{
			return GetTrainerIndex(userId, item, "rate_2y", "last_known", "beta_2y");
		}

		[ServerCalculator("trainer_6m")]
		private object f_TRAINER_6M(string userId, Item item)
		{
			return GetTrainerIndex(userId, item, "rate_6m", "last_known", "beta_6m");
		}

		[ServerCalculator("trainer_9m")]
		private object f_TRAINER_9M(string userId, Item item)
		{
			return GetTrainerIndex(userId, item, "rate_9m", "last_known", "beta_9m");
		}

		[ServerCalculator("trainer_18m")]
		private object f_TRAINER_18M(string userId, Item item)
		{
			return GetTrainerIndex(userId, item, "rate_18m", "last_known", "beta_18m");
		}

		private double GetSharpIndex(string userId, Item item, string startRateField, string endRateField, string stdPrevField,string startMkmField,string endMkmField)
		{
			// Excess return over the benchmark, divided by the std field. Example: NAV 100 to 105
			// is 0.05 and benchmark 100 to 102 is 0.02, so with std 0.015 the result is (0.05 -
			// 0.02) / 0.015 = 2.0. It returns 0 when the std is below the tolerance or any rate is
			// missing or not positive. A missing std reads as NaN, passes the tolerance test and
			// yields NaN.
			var stdPrev = GetDoubleValue(userId, item.Symbol, stdPrevField) ;
			var nav = GetDoubleValue(userId, item.Symbol, endRateField);
			var prevNav = GetDoubleValue(userId, item.Symbol, startRateField);

			var mkmEnd = GetDoubleValue(userId, mkmIndexItem.Symbol, endMkmField);
			var mkmStart = GetDoubleValue(userId, mkmIndexItem.Symbol, startMkmField) ;

			if (stdPrev < zero)
			{
				return 0;
			}

			if (mkmEnd <= 0 || mkmStart <= 0 || double.IsNaN(mkmStart) || double.IsNaN(mkmEnd))
				return 0;

			if (nav <= 0 || prevNav <= 0 || double.IsNaN(nav) || double.IsNaN(prevNav))
				return 0;

			var series = 0.0;
			var mkmSeries = 0.0;

			// Differences no larger than the tolerance give a return of exactly 0 instead of a
			// tiny ratio.
			if (Math.Abs(nav - prevNav) > zero)
			{
				series = (nav / prevNav) - 1;
			}

			if (Math.Abs(mkmEnd - mkmStart) > zero)
			{
				mkmSeries = (mkmEnd / mkmStart) - 1;
			}

			return ((series - mkmSeries) / stdPrev);
		}

		private double GetTrainerIndex(string userId, Item item, string beginningPeriodRateField, string endPeriodRateField, string betaPrevField)
		{
			// The same excess-return steps as GetSharpIndex, divided instead by the beta field,
			// with the benchmark read from the item's own two rate fields. Example: returns 0.05
			// and 0.02 with beta 1.5 give 0.02. A beta below the tolerance, including any negative
			// beta, gives 0.
			var betaPrev = GetDoubleValue(userId, item.Symbol, betaPrevField);
			var nav = GetDoubleValue(userId, item.Symbol, endPeriodRateField);
			var prevNav = GetDoubleValue(userId, item.Symbol, beginningPeriodRateField);

			var mkmEnd = GetDoubleValue(userId, mkmIndexItem.Symbol, endPeriodRateField);
			var mkmStart = GetDoubleValue(userId, mkmIndexItem.Symbol, beginningPeriodRateField);


			if (betaPrev < zero)
			{
				return 0;
			}


			if (mkmEnd <= 0 || mkmStart <= 0 || double.IsNaN(mkmStart) || double.IsNaN(mkmEnd))
				return 0;

			if (nav <= 0 || prevNav <= 0 || double.IsNaN(nav) || double.IsNaN(prevNav))
				return 0;

			var series = 0.0;
			var mkmSeries = 0.0;

			if (Math.Abs(nav - prevNav) > zero)
			{
				series = (nav / prevNav) - 1;
			}

			if (Math.Abs(mkmEnd - mkmStart) > zero)
			{
				mkmSeries = (mkmEnd / mkmStart) - 1;
			}

			return ((series - mkmSeries)/betaPrev);
		}


		[ServerCalculator("high_pcg")]
		private object f_HIGH_PCG(string userId, Item item) 
		{
			// high relative to base; null when either is 0 or missing. The next five methods apply
			// the same guards to low, open, prevtrade, prevprevtrade and last_known.
			var outBase = GetDoubleValue(userId, item.Symbol, "base") ;
			var high = GetDoubleValue(userId, item.Symbol, "high") ;
			if (outBase == 0 || high == 0 || double.IsNaN(outBase) || double.IsNaN(high))
				return null;

			return high / outBase - 1;
		}


		[ServerCalculator("low_pcg")]
		private object f_LOW_PCG(string userId, Item item)
		{
			var outBase = GetDoubleValue(userId, item.Symbol, "base") ;
			var low = GetDoubleValue(userId, item.Symbol, "low") ;
			if (outBase == 0 || low == 0 || double.IsNaN(outBase) || double.IsNaN(low))
				return null;

			return low / outBase - 1;
		}

		[ServerCalculator("open_pcg")]
		private object f_OPEN_PCG(string userId, Item item)
		{
			var outBase = GetDoubleValue(userId, item.Symbol, "base") ;
			var open = GetDoubleValue(userId, item.Symbol, "open") ;
			if (outBase == 0 || open == 0 || double.IsNaN(outBase) || double.IsNaN(open))
				return null;

			return open / outBase - 1;
		}

		[ServerCalculator("last1_pcg")]
		private object f_LAST1_PCG(string userId, Item item)
		{
			var outBase = GetDoubleValue(userId, item.Symbol, "base") ;
			var prevTrade = GetDoubleValue(userId, item.Symbol, "prevtrade") ;
			if (outBase == 0 || prevTrade == 0 || double.IsNaN(outBase) || double.IsNaN(prevTrade))
				return null;

			return prevTrade / outBase - 1;
		}

		[ServerCalculator("last2_pcg")]
		private object f_LAST2_PCG(string userId, Item item)
		{
			var outBase = GetDoubleValue(userId, item.Symbol, "base");
			var prevprevTrade = GetDoubleValue(userId, item.Symbol, "prevprevtrade") ;
			if (outBase == 0 || prevprevTrade == 0 || double.IsNaN(outBase) || double.IsNaN(prevprevTrade))
				return null;

			return prevprevTrade / outBase - 1;
		}


		[ServerCalculator("last_known_pcg")]
		private object f_LAST_KNOWN_PCG(string userId, Item item)
		{
			var outBase = GetDoubleValue(userId, item.Symbol, "base") ;
			var lastKnown = GetDoubleValue(userId, item.Symbol, "last_known") ;
			if (outBase == 0 || lastKnown == 0 || double.IsNaN(outBase) || double.IsNaN(lastKnown))
				return null;

			return lastKnown / outBase - 1;
		}

		[ServerCalculator("arrow_direction_chg")]
		private object f_ARROW_DIRECTION_CHG(string userId, Item item)
		{
			// Signed difference, last_known minus prevtrade: 101.5 after 100 gives 1.5. Either
			// value below 0.00001 (zero and negatives included) or missing gives null.
			var prevTrade = GetDoubleValue(userId, item.Symbol, "prevtrade") ;
			var lastKnown = GetDoubleValue(userId, item.Symbol, "last_known") ;

			if (double.IsNaN(prevTrade) || prevTrade < 0.00001 || double.IsNaN(lastKnown) ||
                lastKnown < 0.00001)
				return null;

			return lastKnown - prevTrade;
		}

		[ServerCalculator("last_known_chg")]
		private object f_LAST_KNOWN_CHG(string userId, Item item)
		{
			// Unlike Change, a zero base or zero last_known is not rejected: base 0 and last_known
			// 5 give 5. Only missing values give null.
			var outBase = GetDoubleValue(userId, item.Symbol, "base") ;
			var lastKnown = GetDoubleValue(userId, item.Symbol, "last_known") ;
			if ( double.IsNaN(outBase) || double.IsNaN(lastKnown))
				return null;

            return lastKnown - outBase;
		}

		/// <summary>
		/// שיעור הרווח והפסד
		/// </summary>
		/// <param name="item"></param>
		[ServerCalculator("PercentChange")]
		private object f_PERCENTCHANGE(string userId, Item item)
		{
			// A zero base or last gives null before the division. A missing value reads as NaN and
			// passes those checks, so the result is NaN. Example: last 105 and base 100 give 0.05.
			var outBase = GetDoubleValue(userId, item.Symbol, "base") ;
			if (outBase == 0)
				return null;

			var last = GetDoubleValue(userId, item.Symbol, "last") ;
			if (last == 0)
				return null;

			return (last - outBase) / outBase;
		}

		/// <summary>
		/// שיעור הרווח והפסד ביחס למחיר בסשן הקודם
		/// </summary>
		/// <param name="item"></param>
		[ServerCalculator("Change")]
		private object f_CHANGE(string userId, Item item)
		{
			// Uses last, not last_known, and rejects zero as well as missing values: 105 against
			// 100 gives 5.
			var outBase = GetDoubleValue(userId, item.Symbol, "base") ;
			if (outBase == 0 || double.IsNaN(outBase))
				return null;

			var last = GetDoubleValue(userId, item.Symbol, "last") ;
			if (last == 0 || double.IsNaN(last))
				return null;

			return last - outBase;
		}

		[ServerCalculator("last_known")]
		private object f_LAST_KNOWN(string userId, Item item)
		{
			// Falls back from last to final_internal to base, taking the first that is present and
			// non-zero. If all three are zero or missing the result is null, and so NotAvailable.
			double lastTrade = GetDoubleValue(userId, item.Symbol, "last"); 
			if (lastTrade != 0 && !double.IsNaN(lastTrade))
			{
				return lastTrade;
			}
			double finalInternal= GetDoubleValue(userId, item.Symbol, "final_internal"); 
			if (finalInternal != 0 && !double.IsNaN(finalInternal))
			{
				return finalInternal;
			}
			double outbase = GetDoubleValue(userId, item.Symbol, "base"); 
			if (outbase != 0 && !double.IsNaN(outbase))
			{
				return outbase;
			}
			return null;
		}


		/// <summary>
		/// סוג / תתי נכס
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		[ServerCalculator("sec_type")]
		private object f_SEC_TYPE(string userId, Item item)
		{
			// Hebrew counterpart of sec_type_eng with the same rounding. Codes 24 and 55 share one
			// label here while sec_type_eng separates them, and 50 falls to the empty default.
			var secType = GetDoubleValue(userId, item.Symbol, "sec_type_code") ;
			if (double.IsNaN(secType))
				return null;

			switch (Convert.ToInt32(secType))
			{
				case 15:
					return @"מדד";
				case 20:
					return @"שער יציג";
				case 24:
				case 55:
					return @"מט""ח חו""ל";
				case 26:
					return @"מט""ח בין בנקאי";
				case 35:
					return @"מנית רצף";
				case 41:
					return @"אופציה רצף";
				case 42:
					return @"אג""ח להמרה רצף";
				case 43:
					return @"מנית ת""א 35";
				case 44:
					return @"אג""ח רצף";
				case 45:
					return @"מק""מ רצף";
				case 47:
					return @"חוזה עתידי";
				case 46:
					// The same rule as sec_type_eng without the call test. An exercise price of
					// exactly 0 gives the label also used for code 47; anything else, NaN
					// included, gives the option label.
					var par = GetDoubleValue(userId, item.Symbol,"exercise_price_nominal");
					if (par == 0)
						return @"חוזה עתידי";
					return @"אופציה מעו""ף רצף";
				case 56:
					return @"קרן נאמנות";
				case 57:
					return @"מנית ת""א 125";
				case 59:
					return @"תיק";
				case 51:
					return @"אופציה חו""ל";
				case 23:
				case 49:
				case 52:
				case 53:
					return @"מניה )חו""ל(";
				default:
					return string.Empty;
			}
		}

		[ServerCalculator("Symbol")]
		private object f_SYMBOL(string userId, Item item)
		{
			// The symbol is returned as an int when it parses as Int32, and as the original string
			// otherwise. "1081124" becomes the number 1081124, "ABC" stays text, and numeric
			// symbols beyond Int32 range also stay text.
			int itemIdValue;
			if(int.TryParse(item.Symbol, out itemIdValue))
				return itemIdValue;
			return item.Symbol;
		}

		/// <summary>
		/// הפרש על תשואת הבונד בין שער האחרון לבין שער הבסיס
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		[ServerCalculator("tase_yield_chg")]
		private object f_TASE_YIELD_CHG(string userId, Item item)
		{
			//tase_yield_base (תשואה ה-base), tase_yield_last (תשואה ה-last)
			//א. אם tase_yield_last=0 ---> 0
			//ב. אם tase_yield_base=0 ---> 0
			//ג. אם שני השדות ריקים ---> ריק
			//ד. אחרת tase_yield_last - tase_yield_base
			var yieldLast = GetDoubleValue(userId, item.Symbol, "tase_yield_last");
			var yieldBase = GetDoubleValue(userId, item.Symbol, "tase_yield_base");

			// The zero test runs before the NaN test, so a single zero gives 0 even when the other
			// value is missing.
			if (yieldLast == 0 || yieldBase == 0)
				return 0d;

			if (double.IsNaN(yieldLast) || double.IsNaN(yieldBase))
				return null;
			return yieldLast - yieldBase;
		}

		[ServerCalculator("industry")]
		private object f_INDUSTRY(string userId, Item item)
		{
			// industry_interal, name as written, wins when non-empty. Otherwise sector is used
			// with commas turned into spaces. When both are empty the result is an empty string,
			// never null.
			string strIndustry = GetStringValue(userId, item.Symbol,"industry_interal");
			if (!string.IsNullOrEmpty(strIndustry))
			{
				return strIndustry;
			}
			string strSector = GetStringValue(userId, item.Symbol, "sector");
			if (!string.IsNullOrEmpty(strSector))
			{
				return strSector.Replace(",", " ");
			}
			return "";
		}

		[ServerCalculator("expiration_date")]
		private object f_EXPIRATION_DATE(string userId, Item item)
		{
			object expDate = null;

			// The warrant expiry field is preferred, and the bursa field is read only when the
			// first yields nothing usable. The chosen raw value goes to DateTimeParser.ToDateTime;
			// when neither is present the result is null.
			var expVal = GetValue(userId, item.Symbol,"internal_expiration_date_warrant");
			if (expVal != null && !CoreResult.IsCoreError(expVal) && expVal != String.Empty)
			{
				expDate = expVal;
			}
			else
			{
				expVal = GetValue(userId, item.Symbol, "internal_expiration_date_bursa");
				if (expVal != null && !CoreResult.IsCoreError(expVal) && expVal != String.Empty)
				{
					expDate = expVal;
				}
			}

			if (expDate == null)
				return null;

			return DateTimeParser.ToDateTime(expDate);
		}

		[ServerCalculator("rate_vs_book")]
		private object f_RATE_VS_BOOK(string userId, Item item)
		{
			string str = GetStringValue(userId, item.Symbol ,"trend_rate_vs_book");
			if (string.IsNullOrEmpty(str))
			{
				return "";
			}

			// Only the last character matters. 'A', 'a' or 'm' give one Hebrew label, and 'B', 'b'
			// or 'k' give the other. Any other ending, or an empty value, gives an empty string.
			var lastChar = str[str.Length - 1];

			switch (lastChar)
			{
				case 'A':
				case 'a':
				case 'm':
					return "מכירה";
				case 'B':
				case 'b':
				case 'k':
					return "קניה";
			}
			return "";
		}

		[ServerCalculator("yield_bruto")]
		private object f_YIELD_BRUTO(string userId, Item item)
		{
			// Items that IsLanralinIndex accepts return their own tase_yield_last. Other items
			// follow the underlying code from GetEtfUnderlyingCode and read yield_bruto there.
			// Missing codes or values give null, a value that CoreResult.IsNic accepts is passed
			// back as is, and any error gives null.
			if (IsLanralinIndex(item))
			{
				return GetDoubleValue(userId, item.Symbol, "tase_yield_last");
			}

			var underlyingCode = GetEtfUnderlyingCode(userId, item);

			if (underlyingCode == null)
				return null;

			if (CoreResult.IsNic(underlyingCode))
				return underlyingCode;

			if (CoreResult.IsCoreError(underlyingCode))
				return null;

			var underlyingSymbol = underlyingCode as string;
			if (underlyingSymbol == null)
				return null;

			double bruto = GetDoubleValue(userId, underlyingSymbol, "yield_bruto");

			if (Double.IsNaN(bruto))
				return null;
			return bruto;
		}

		[ServerCalculator("duration_bruto")]
		private object f_DURATION_BRUTO(string userId, Item item)
		{
			// Same route as yield_bruto: quantity_difference for those index items, and
			// duration_bruto read from the underlying otherwise.
			if (IsLanralinIndex(item))
			{
				return GetDoubleValue(userId, item.Symbol, "quantity_difference");
			}

			var underlyingCode = GetEtfUnderlyingCode(userId, item);

			if (underlyingCode == null)
				return null;

			if (CoreResult.IsNic(underlyingCode))
				return underlyingCode;

			if (CoreResult.IsCoreError(underlyingCode))
				return null;

			var underlyingSymbol = underlyingCode as string;
			if (underlyingSymbol == null)
				return null;

			var bruto = GetDoubleValue(userId, underlyingSymbol, "duration_bruto");

			if (Double.IsNaN(bruto))
				return null;

			return bruto;
		}


		/// <summary>
		/// Gets Etf underlying item code
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		private static object GetEtfUnderlyingCode(string userId, Item item)
		{
			// Unlike the other helpers, this one hands a CoreError back to its callers, which test
			// for it. Any other non-null value is converted with ToString, and empty text gives
			// null.
			var etfUnderlyingCode = m_Server.GetData(userId, item.Symbol, "etf_underlyin_code", null, null);

			if (etfUnderlyingCode == null || etfUnderlyingCode is CoreError)
				return etfUnderlyingCode;

			var codeValue = etfUnderlyingCode.ToString();
			if (string.IsNullOrEmpty(codeValue))
				return null;

			return codeValue;
		}

		public bool IsCall(string userId, Item it)
		{
			// Decided only from the server's item name, and userId is not used. The pattern
			// accepts up to two leading characters, then 'C' followed by '*' or a space. "XC 100"
			// and "C*5" match; "XYZC 1" does not. An unknown item is not a call.
			var item = m_Server.GetItemInfo(it.Symbol);
			if (item == null)
				return false;

			return item.Name == (RegexPattern)@"^.{0,2}C[\* ]";
		}

		public bool IsFuture(string userId, Item it)
		{
			// Name-based like IsCall: the pattern accepts an 'F' at position 0, 1 or 2, as in
			// "F100" or "ABF1". An unknown item gives false.
			var item = m_Server.GetItemInfo(it.Symbol);
			if (item == null)
				return false;

			return item.Name == (RegexPattern)@"^.?.?F";
		}
	}
}
