/*
 * Splits command-line arguments into named values and positional ones. An argument of the form
 * -name, -name:value or -name=value is stored under its name, with surrounding quotes trimmed from
 * the value. Anything else is kept in order as an anonymous parameter, read by position or as an
 * array.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Specialized;

namespace kl_export_the.Utility
{
	internal class Arguments
	{
		// variables
		private StringDictionary prefixedParams = new StringDictionary();
		private ArrayList anonParams = new ArrayList();
		//
		// Constructor
		//
		public Arguments(string[] args)
		{			
			//
			// Regex for named parameters
			//
			string pattern = @"^([-]){1}(?<name>\w+)([:=])?(?<value>.+)?$";

			// For example, -RequestFile:'C:\req.xml' gives the name RequestFile and the value
			// C:\req.xml; a later argument with the same name overwrites the earlier one.
			Regex objRegEx = new Regex(pattern, RegexOptions.Compiled | RegexOptions.IgnoreCase);

			//
			// Delimiter
			//
			char[] trimChars = {'"', '\''};

			//
			// Analyse parameters
			//
			Match objMatch;
			foreach (string sParam in args)
			{
				// check for named params
				objMatch = objRegEx.Match(sParam);
				if (objMatch.Success)
				{
					prefixedParams[objMatch.Groups["name"].Value] = objMatch.Groups["value"].Value.Trim(trimChars);					
				}
				else
				{
					// must be anonymous param
					anonParams.Add(sParam);					
				}
			}
		}

		public string this [string param]
		{
			get
			{
				return prefixedParams[param];
			}
		}

		public string this[int i]
		{
			get
			{
				// Positions past the end yield null rather than throwing.
				if (anonParams.Count <= i)
				{
					return null;
				}

				return (string) anonParams[i];
			}
		}
		// anonymous parameters in an array of string
		public string[] AnonParams
		{
			get
			{
				return (string[]) anonParams.ToArray(typeof(string));
			}
		}
	}
}
