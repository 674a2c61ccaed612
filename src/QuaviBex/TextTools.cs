using System;
using System.Text;

namespace QuaviBex
{
	/// <summary>
	/// Text helpers, called both as TextTools.X(text) and as text.X().
	/// </summary>
	public static class TextTools
	{
		/// <summary>
		/// Upper-cases the first letter. lowerRest lower-cases the others, so pass false for paths and names.
		/// </summary>
		public static string Capitalize(this string text, bool lowerRest = true)
		{
			if (string.IsNullOrEmpty(text)) return text;
			string rest = text.Substring(1);
			return char.ToUpper(text[0]) + (lowerRest ? rest.ToLower() : rest);
		}

		/// <summary>
		/// Drops every character that is not a printable ASCII letter, digit, symbol or space.
		/// </summary>
		public static string RemoveNonAlphanumericAndSymbols(this string text)
		{
			return ReplaceNonAlphanumericAndSymbols(text, string.Empty);
		}

		/// <summary>
		/// Puts the replacement in place of every character that is not a printable ASCII letter, digit,
		/// symbol or space: "Café" with "?" gives "Caf?".
		/// </summary>
		public static string ReplaceNonAlphanumericAndSymbols(string text, string replacement)
		{
			if (text == null) return null;
			var result = new StringBuilder(text.Length);
			foreach (char c in text)
			{
				if (c >= ' ' && c <= '~') result.Append(c);
				else result.Append(replacement);
			}
			return result.ToString();
		}

		/// <summary>
		/// Percent-encodes every character but the unreserved ones, so a space becomes "%20" and "/"
		/// becomes "%2F".
		/// </summary>
		public static string UrlEncode(this string text)
		{
			return Uri.EscapeDataString(text);
		}

		/// <summary>
		/// Decodes percent-encoding; a "+" stays a "+".
		/// </summary>
		public static string UrlDecode(this string text)
		{
			return Uri.UnescapeDataString(text);
		}

		/// <summary>
		/// Replaces the start of the text when it begins with oldStart, in any case.
		/// </summary>
		public static string ReplaceStart(string text, string oldStart, string newStart)
		{
			if (!text.StartsWith(oldStart, StringComparison.OrdinalIgnoreCase)) return text;
			return newStart + text.Substring(oldStart.Length);
		}
	}
}
