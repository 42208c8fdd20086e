using System;
using System.IO;
using System.Net;
using System.Text;

namespace SmallApps.Common
{
	/// <summary>
	/// Web and text helpers shared by the SmallApps programs.
	/// </summary>
	public static class Helpers
	{
		/// <summary>
		/// Returns the page's text; throws a WebException when the request fails.
		/// </summary>
		public static string DownloadWebPage(string url)
		{
			using (WebClient wc = new WebClient())
			{
				wc.Encoding = Encoding.UTF8;
				return wc.DownloadString(url);
			}
		}

		/// <summary>
		/// Returns the text between the first start at or after startIndex and the next end, or
		/// an empty string when either is missing.
		/// </summary>
		public static string GetTextBetween(string text, string start, string end, int startIndex)
		{
			int startPos = text.IndexOf(start, startIndex, StringComparison.Ordinal);
			if (startPos == -1)
			{
				return string.Empty;
			}

			startPos += start.Length;
			int endPos = text.IndexOf(end, startPos, StringComparison.Ordinal);
			if (endPos == -1)
			{
				return string.Empty;
			}

			return text.Substring(startPos, endPos - startPos);
		}

		/// <summary>
		/// Replaces each character that a file name can't hold with an underscore.
		/// </summary>
		public static string GetValidFileName(string name)
		{
			foreach (char c in Path.GetInvalidFileNameChars())
			{
				name = name.Replace(c, '_');
			}

			return name;
		}

		/// <summary>
		/// Accepts an absolute http or https URL.
		/// </summary>
		public static bool IsValidUrl(string url)
		{
			Uri uri;
			return Uri.TryCreate(url, UriKind.Absolute, out uri) &&
				(uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
		}
	}
}
