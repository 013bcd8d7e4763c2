/*
 * Small helpers for checking arguments and for parsing integers with a default value.
 */
using System;
using Aras.IOM;

namespace ElraBex
{
	public static class Helper
	{
		public static void ThrowIfNull(object argumentValue, string argumentName)
		{
			if (argumentValue == null)
			{
				throw new ArgumentNullException(argumentName);
			}
		}
		/// <summary>
		/// Empty, non-numeric or out-of-range text gives defaultValue; "42" gives 42.
		/// </summary>
		public static int StringToInt32(string value, int defaultValue)
		{
			if (!int.TryParse(value, out int result))
			{
				result = defaultValue;
			}
			return result;
		}
	}
}
