/*
 * Static conversions that return a caller-supplied default instead of throwing. Each method that
 * takes a default wraps one Convert, Parse or ToString call in a try block and returns the default
 * from a catch-all; where null and DBNull are checked, a throw sends them to that same catch. Most
 * parsing uses a fresh en-US culture created without user overrides, so machine regional settings
 * do not change the result. The exact-format date parsers, the User-named methods and the string
 * money parsers use UserCultureInfo instead. Overloads without a default pass 0, an empty string,
 * false or DateTime.MinValue.
 */
using System;
using System.Globalization;


namespace kl_export_the.Utility
{
	/// <summary>
	/// This class provides methods for data type conversion.
	/// Management of prefixed UI format values ("prefix" indicates the type of conversion)
	/// </summary>
	internal class Conversion
	{
		/// <summary>
		/// Every member is static, so instances carry no state.
		/// </summary>
		public Conversion()
		{
		}




		
		//---- ToInt32 -------------------------------------------------------------------



		/// <summary>
		/// Converts an Object type to an integer with a default value if an exception is thrown.
		/// </summary>
		/// <param name="objValue">Object : Value</param>
		/// <param name="defaultValue">Int : Default value</param>
		/// <returns>Int : Value converted</returns>
		public static int ToInt32(object objValue, int defaultValue)
		{
			try
			{
				// A double 3.7 rounds to 4 and 2.5 rounds to 2 (to even); the text "4.2", an
				// overflow or an unconvertible type all return the default.
				if (objValue==null || objValue==DBNull.Value)
					throw new Exception();

				int retValue = Convert.ToInt32(objValue, new CultureInfo("en-US", false));
				return retValue;
			}
			catch
			{
				return defaultValue;
			}
		}

		public static int ToInt32(object objValue)
		{
			return ToInt32(objValue, 0);
		}	

		public static int ToInt32(string sValue, int defaultValue)
		{
			try
			{
				if (sValue==null)
					throw new Exception();

				// String parsing allows surrounding white space and a sign but no group
				// separators: " 42 " gives 42, while "1,000" returns the default.
				int retValue = Convert.ToInt32(sValue, new CultureInfo("en-US", false));
				return retValue;
			}
			catch
			{
				return defaultValue;
			}
		}

		public static int ToInt32(string sValue)
		{
			return ToInt32(sValue, 0);
		}


		
		//---- ToInt64 -------------------------------------------------------------------



		public static long ToInt64(object objValue, long defaultValue)
		{
			try
			{
				if (objValue==null || objValue==DBNull.Value)
					throw new Exception();

				Int64 retValue = Convert.ToInt64(objValue, new CultureInfo("en-US", false));
				return retValue;
			}
			catch
			{
				return defaultValue;
			}
		}

		public static long ToInt64(object objValue)
		{
			return ToInt64(objValue, 0);
		}	

		public static long ToInt64(string sValue, long defaultValue)
		{
			try
			{
				if (sValue==null)
					throw new Exception();

				long retValue = Convert.ToInt64(sValue, new CultureInfo("en-US", false));
				return retValue;
			}
			catch
			{
				return defaultValue;
			}
		}

		public static long ToInt64(string sValue)
		{
			return ToInt64(sValue, 0);
		}


		
		//---- ToUInt64 -------------------------------------------------------------------



		public static ulong ToUInt64(object objValue, ulong defaultValue)
		{
			try
			{
				if (objValue==null || objValue==DBNull.Value)
					throw new Exception();

				ulong retValue = Convert.ToUInt64(objValue, new CultureInfo("en-US", false));
				return retValue;
			}
			catch
			{
				return defaultValue;
			}
		}

		public static ulong ToUInt64(object objValue)
		{
			return ToUInt64(objValue, 0);
		}	

		public static ulong ToUInt64(string sValue, ulong defaultValue)
		{
			try
			{
				if (sValue==null)
					throw new Exception();

				// Negative text such as "-1" overflows an unsigned value and returns the default.
				ulong retValue = Convert.ToUInt64(sValue, new CultureInfo("en-US", false));
				return retValue;
			}
			catch
			{
				return defaultValue;
			}
		}

		public static ulong ToUInt64(string sValue)
		{
			return ToUInt64(sValue, 0);
		}


		
		//---- ToDecimal -------------------------------------------------------------------



		public static decimal ToDecimal(object objValue, decimal defaultValue)
		{
			try
			{
				if (objValue==null || objValue==DBNull.Value)
					throw new Exception();

				// A string object is parsed with number style, so group separators are allowed and
				// "1,234.5" gives 1234.5.
				decimal retValue = Convert.ToDecimal(objValue, new CultureInfo("en-US", false));
				return retValue;
			}
			catch
			{
				return defaultValue;
			}
		}

		public static decimal ToDecimal(object objValue)
		{
			return ToDecimal(objValue, 0);
		}





		//---- ToString -------------------------------------------------------------------



		public static string ToString(object objValue, string defaultValue)
		{
			try
			{				
				if (objValue==null || objValue==DBNull.Value)
					throw new Exception();

				// The result is trimmed, so " a " becomes "a", and 5 becomes "5".
				return Convert.ToString(objValue, new CultureInfo("en-US", false)).Trim();
			}
			catch
			{
				return defaultValue;
			}
		}

		public static string ToString(object objValue)
		{
			return ToString(objValue, string.Empty);
		}





		//---- ToBoolean -------------------------------------------------------------------



		public static bool ToBoolean(object objValue, bool defaultValue)
		{
			try
			{
				if (objValue==null || objValue==DBNull.Value)
					throw new Exception();

				// A nonzero number converts to true, so 1 gives true, while a string must read
				// true or false.
				bool retValue = Convert.ToBoolean(objValue, new CultureInfo("en-US", false));
				return retValue;
			}
			catch
			{
				return defaultValue;
			}
		}

		public static bool ToBoolean(object objValue)
		{
			return ToBoolean(objValue, false);
		}


		public static bool ToBoolean(string sValue, bool defaultValue)
		{
			try
			{
				if (sValue==null)
					throw new Exception();

				// Only "true" or "false", in any case, are accepted; "yes" or "1" returns the
				// default.
				bool retValue = Convert.ToBoolean(sValue, new CultureInfo("en-US", false));
				return retValue;
			}
			catch
			{
				return defaultValue;
			}
		}

		public static bool ToBoolean(string sValue)
		{
			return ToBoolean(sValue, false);
		}





		//---- ToDateTime -------------------------------------------------------------------



		public static DateTime ToDateTime(object objValue, DateTime defaultValue)
		{
			try
			{
				if (objValue==null || objValue==DBNull.Value)
					throw new Exception();

				// Strings are read in en-US order, with the month before the day.
				DateTime retValue = Convert.ToDateTime(objValue, new CultureInfo("en-US", false));
				return retValue;
			}
			catch
			{
				return defaultValue;
			}
		}

		public static DateTime ToDateTime(object objValue)
		{
			return ToDateTime(objValue, DateTime.MinValue);
		}




		public static DateTime ToDateTime(string sValue, string[] format, DateTime defaultValue)
		{
			try
			{
				if (sValue==null)
					throw new Exception();

				// The text must exactly match one of the given patterns; DateTimeStyles.None
				// allows no surrounding white space.
				return DateTime.ParseExact(sValue, format, new UserCultureInfo(), DateTimeStyles.None);
			}
			catch
			{
				return defaultValue;
			}
		}

		public static DateTime ToDateTime(string sValue, string[] format)
		{
			return ToDateTime(sValue, format, DateTime.MinValue);
		}




		public static DateTime ToDateTime(string sValue, string format, DateTime defaultValue)
		{
			try
			{
				if (sValue==null)
					throw new Exception();

				return DateTime.ParseExact(sValue, format, new UserCultureInfo());
			}
			catch
			{
				return defaultValue;
			}
		}

		public static DateTime ToDateTime(string sValue, string format)
		{
			return ToDateTime(sValue, format, DateTime.MinValue);
		}




		public static string ToUserDateTimeString(DateTime dtValue, string format, string defaultValue)
		{
			try
			{
				// An unrecognised single-letter format such as "Q" throws and returns the default.
				return dtValue.ToString(format, new UserCultureInfo());
			}
			catch
			{
				return defaultValue;
			}
		}

		public static string ToUserDateTimeString(DateTime dtValue, string format)
		{
			return ToUserDateTimeString(dtValue, format, string.Empty);
		}



		public static string ToUserDateTimeString(object objValue, string format, string defaultValue)
		{
			try
			{
				// There is no null check: Convert.ToDateTime returns DateTime.MinValue for null,
				// so a null input is formatted rather than replaced by the default.
				DateTime dtValue = Convert.ToDateTime(objValue, new CultureInfo("en-US", false));
				return ToUserDateTimeString(dtValue, format, defaultValue);
			}
			catch
			{
				return defaultValue;
			}
		}

		public static string ToUserDateTimeString(object objValue, string format)
		{
			return ToUserDateTimeString(objValue, format, string.Empty);
		}



		public static string ToUserDateTimeString(string sValue, string format, string defaultValue)
		{
			try
			{
				// Input must use the sortable "s" pattern, yyyy-MM-ddTHH:mm:ss; anything else,
				// including null, returns the default.
				DateTime dtValue = DateTime.ParseExact(sValue, "s", new CultureInfo("en-US", false));
				return ToUserDateTimeString(dtValue, format, defaultValue);
			}
			catch
			{
				return defaultValue;
			}
		}

		public static string ToUserDateTimeString(string sValue, string format)
		{
			return ToUserDateTimeString(sValue, format, string.Empty);
		}




		public static string ToDateTimeString(object objValue, string defaultValue)
		{
			try
			{
				// No provider is passed, so string input is read with the current thread culture
				// and null becomes DateTime.MinValue; successful output uses the sortable "s"
				// pattern.
				DateTime dtValue = Convert.ToDateTime(objValue);
				return dtValue.ToString("s", new CultureInfo("en-US", false));
			}
			catch
			{
				return defaultValue;
			}
		}

		public static string ToDateTimeString(object objValue)
		{
			return ToDateTimeString(objValue, string.Empty);
		}




		public static string ToDateTimeString(string sValue, string[] format, string defaultValue)
		{
			try
			{
				// Converts text in any of the given user patterns to the sortable "s" pattern.
				DateTime dtValue = DateTime.ParseExact(sValue, format, new UserCultureInfo(), DateTimeStyles.None);
				return dtValue.ToString("s", new CultureInfo("en-US", false));
			}
			catch
			{
				return defaultValue;
			}
		}

		public static string ToDateTimeString(string sValue, string[] format)
		{
			return ToDateTimeString(sValue, format, string.Empty);
		}






		//---- ToMoney -------------------------------------------------------------------



		public static decimal ToMoney(object objValue, decimal defaultValue)
		{
			try
			{
				if (objValue==null || objValue==DBNull.Value)
					throw new Exception();

				// Same conversion as ToDecimal(object).
				return Convert.ToDecimal(objValue, new CultureInfo("en-US", false));
			}
			catch
			{
				return defaultValue;
			}
		}

		public static decimal ToMoney(object objValue)
		{
			return ToMoney(objValue, 0);
		}



		public static decimal ToMoney(string sValue, decimal defaultValue)
		{
			try
			{
				if (sValue==null)
					throw new Exception();

				// Currency style allows the currency symbol, group separators and parentheses, so
				// with the default en-US symbols "$1,234.50" gives 1234.50 and "(5)" gives -5.
				return decimal.Parse(sValue, NumberStyles.Currency, new UserCultureInfo());
			}
			catch
			{
				return defaultValue;
			}
		}

		public static decimal ToMoney(string sValue)
		{
			return ToMoney(sValue, 0);
		}





		//---- ToUserMoneyString  ---------------------------------------------------------



		public static string ToUserMoneyString(decimal decValue, string format, string defaultValue)
		{
			try
			{
				return decValue.ToString(format, new UserCultureInfo());
			}
			catch
			{
				return defaultValue;
			}
		}

		public static string ToUserMoneyString(decimal decValue, string format)
		{
			return ToUserMoneyString(decValue, format, string.Empty);
		}



		public static string ToUserMoneyString(object objValue, string format, string defaultValue)
		{
			try
			{
				if (objValue==null || objValue==DBNull.Value)
					throw new Exception();

				decimal decValue = Convert.ToDecimal(objValue, new CultureInfo("en-US", false));
				return ToUserMoneyString(decValue, format, defaultValue);
			}
			catch
			{
				return defaultValue;
			}
		}

		public static string ToUserMoneyString(object objValue, string format)
		{
			return ToUserMoneyString(objValue, format, string.Empty);
		}



		public static string ToUserMoneyString(string sValue, string format, string defaultValue)
		{
			try
			{
				// There is no null check: Convert.ToDecimal returns 0 for a null string, so null
				// is formatted as zero rather than replaced by the default.
				return ToUserMoneyString(Convert.ToDecimal(sValue, new CultureInfo("en-US", false)), format, defaultValue);
			}
			catch
			{
				return defaultValue;
			}
		}

		public static string ToUserMoneyString(string sValue, string format)
		{
			return ToUserMoneyString(sValue, format, string.Empty);
		}





		//---- ToMoneyString ------------------------------------------------------------



		public static string ToMoneyString(string sValue, string defaultValue)
		{
			try
			{
				if (sValue==null)
					throw new Exception();

				// Parses user-formatted currency text and rewrites it in plain en-US form while
				// keeping the scale, so "$1,234.50" becomes "1234.50".
				decimal decValue = decimal.Parse(sValue, NumberStyles.Currency, new UserCultureInfo());
				return decValue.ToString("G", new CultureInfo("en-US", false));
			}
			catch
			{
				return defaultValue;
			}
		}

		public static string ToMoneyString(string sValue)
		{
			return ToMoneyString(sValue, string.Empty);
		}



		public static string ToMoneyString(object objValue, string defaultValue)
		{
			try
			{
				// No provider is passed, so string input uses the current thread culture; null
				// converts to 0 and gives "0".
				decimal decValue = Convert.ToDecimal(objValue);
				return decValue.ToString("G", new CultureInfo("en-US", false));
			}
			catch
			{
				return defaultValue;
			}
		}

		public static string ToMoneyString(object objValue)
		{
			return ToMoneyString(objValue, string.Empty);
		}
	}
}
