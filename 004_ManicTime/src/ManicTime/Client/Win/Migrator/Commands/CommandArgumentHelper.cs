/*
 * Matches one command-line argument against a key, ignoring case, and passes its value to a
 * callback only when the key matches and the value passes validation.
 */
using System;

namespace ManicTime.Client.Win.Migrator.Commands
{
	public static class CommandArgumentHelper
	{
		public static bool TryParse(string arg, string value, string key, Func<string, bool> isValid)
		{
			// The no-op setter lets callers check an argument without storing its value.
			return TryParse(arg, value, key, isValid, s => { });
		}

		public static bool TryParse(string arg, string value, string key, Func<string, bool> isValid, Action<string> set)
		{
			if (!arg.Equals(key, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}

			if (!isValid(value))
			{
				return false;
			}

			set(value);
			return true;
		}
	}
}
