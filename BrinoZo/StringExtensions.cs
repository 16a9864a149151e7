namespace BrinoZo
{
	public static class StringExtensions
	{
		/// <summary>
		/// Truncates a given string and gives back a new string, which truncates the original on the right and adds "...".
		/// If the original string is smaller than the max length, the original string is returned.
		/// </summary>
		/// <param name="original">The original string.</param>
		/// <param name="maxLength">Maximum length of the result string. Must not be smaller than 0.</param>
		/// <returns>New string with max length given.</returns>
		public static string Truncate(this string original, int maxLength)
		{
			// A null string throws here.
			if (original.Length <= maxLength)
			{
				return original;
			}

			if (maxLength < 3) // If we can't even fit the dots don't add them.
			{
				// For maxLength 0 to 2 only that many dots are returned, e.g. 2 gives "..".
				return "...".Remove(maxLength);
			}

			// Keeps maxLength - 3 characters so the result is exactly maxLength, e.g. "abcdefgh"
			// with 6 gives "abc...".
			return original.Remove(maxLength - 3) + "...";
		}

		/// <summary>
		/// Truncates a given string and gives back a new string, which truncates the original on the left and adds "...".
		/// If the original string is smaller than the max length, the original string is returned.
		/// </summary>
		/// <param name="original">The original string.</param>
		/// <param name="maxLength">Maximum length of the result string. Must not be smaller than 0.</param>
		/// <returns>New string with max length given.</returns>
		public static string TruncateLeft(this string original, int maxLength)
		{
			if (original.Length <= maxLength)
			{
				return original;
			}

			if (maxLength < 3) // If we can't even fit the dots don't add them.
			{
				return "...".Remove(maxLength);
			}

			// Keeps the last maxLength - 3 characters, e.g. "abcdefgh" with 6 gives "...fgh".
			return "..." + original.Substring(original.Length - maxLength + 3);
		}
	}
}
