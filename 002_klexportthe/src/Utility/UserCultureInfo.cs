using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace kl_export_the.Utility
{
	/// <summary>
	/// Extends the CultureInfo class and provides specific 
	/// methods for parsing and formatting conversion
	/// </summary>
	public class UserCultureInfo : CultureInfo
	{

		/// <summary>
		/// Constructor
		/// </summary>
		public UserCultureInfo()
			: base("en-US")
		{
		}


		/// <summary>
		/// Returns a string combining DateTimeFormat.ShortDatePattern and DateTimeformat.ShortTimePattern
		/// </summary>
		/// <returns>String combining ShortDatePattern and ShortTimePattern</returns>
		public string GetEditFormatDatePattern(bool IsTimeForced)
		{
			// An empty short time pattern would leave only the date, so a 24-hour HH:mm is added.
			// Otherwise Trim drops the trailing space when there is no time part.
			if (IsTimeForced && DateTimeFormat.ShortTimePattern == string.Empty)
				return DateTimeFormat.ShortDatePattern + " HH:mm";
			else
				return (DateTimeFormat.ShortDatePattern + " " + DateTimeFormat.ShortTimePattern).Trim();
		}

		/// <summary>
		/// Returns the UI format for Date parsing and formatting
		/// </summary>
		/// <returns></returns>
		public string GetUserFormatDatePattern(bool IsTimeForced)
		{
			// Same rule as GetEditFormatDatePattern, applied to the long patterns.
			if (IsTimeForced && DateTimeFormat.LongTimePattern == string.Empty)
				return DateTimeFormat.LongDatePattern + " HH:mm";
			else
				return (DateTimeFormat.LongDatePattern + " " + DateTimeFormat.LongTimePattern).Trim();
		}


		/// <summary>
		/// Returns the UI format for Time parsing and formatting
		/// </summary>
		/// <returns></returns>
		public string GetEditFormatTimePattern()
		{
			// Falls back to 24-hour HH:mm when the culture defines no short time pattern.
			if (DateTimeFormat.ShortTimePattern == string.Empty)
				return "HH:mm";
			else
				return DateTimeFormat.ShortTimePattern;
		}


		/// <summary>
		/// Returns the UI format for Time parsing and formatting
		/// </summary>
		/// <returns></returns>
		public string GetUserFormatTimePattern()
		{
			if (DateTimeFormat.LongTimePattern == string.Empty)
				return "HH:mm";
			else
				return DateTimeFormat.LongTimePattern;
		}


		/// <summary>
		/// Returns the UI format for money parsing and formatting
		/// </summary>
		/// <returns></returns>
		public string GetEditFormatMoneyPattern()
		{			
			// Builds a regex of digits, optionally followed by the escaped currency separator and 1
			// to CurrencyDecimalDigits digits. With default en-US settings this gives \d+(\.\d{1,2})?
			return @"\d+(" + Regex.Escape(NumberFormat.CurrencyDecimalSeparator) + @"\d{1," 
				+ NumberFormat.CurrencyDecimalDigits + "})?";
		}


		/// <summary>
		/// Returns the UI format for numeric parsing and formatting
		/// </summary>
		/// <returns></returns>
		public string GetEditFormatNumericPattern()
		{
			// Digits only, so no sign, separator or decimal part is allowed.
			return @"\d+";
		}
	}
}
