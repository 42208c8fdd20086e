/*
 * Fetches a video page, reads its title and the stream URLs from the embedded player config, and
 * turns each stream into a YouTubeVideo. Each video's format, resolution and audio bitrate come
 * from the static AllFormats table, matched by the URL's itag value, and streams with no table
 * entry are dropped. The static constructor also builds two ranked copies of the table,
 * VideoFormatOrder and AudioFormatOrder, for callers choosing a fallback quality. YouTubeQuality
 * equality compares all three quality fields, and YouTubeVideo inherits it, so a video equals a
 * bare quality with the same values.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;
using SmallApps.Common;
using System.Web.Script.Serialization;
using System.Collections.Specialized;
using System.Drawing;

namespace YouTubeDownloader
{
	public class YouTubeQuality
	{
		public string Format { get; set; }
		public Size Resolution { get; set; }
		public int AudioBitrate { get; set; }

		public void SetQuality(string format, Size resolution, int audioBitrate)
		{
			Format = format;
			Resolution = resolution;
			AudioBitrate = audioBitrate;
		}

		public void SetQuality(YouTubeQuality q)
		{
			SetQuality(q.Format, q.Resolution, q.AudioBitrate);
		}

		public YouTubeQuality()
		{
		}

		public YouTubeQuality(string format, Size resolution, int audioBitrate)
		{
			SetQuality(format, resolution, audioBitrate);
		}

		public override string ToString()
		{
			return string.Format("{0} {1}x{2}", Format.ToUpper(), Resolution.Width, Resolution.Height);
		}

		/// <summary>
		/// Two qualities are equal only when format, resolution and audio bitrate all match; a
		/// YouTubeVideo's URLs and title are ignored.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj is YouTubeQuality)
			{
				YouTubeQuality q = (YouTubeQuality)obj;

				// Exact match
				if (this.Format == q.Format && this.Resolution == q.Resolution && this.AudioBitrate == q.AudioBitrate)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				return false;
			}
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}

	public class YouTubeVideo : YouTubeQuality
	{
		public string VideoUrl { get; set; }
		public string VideoTitle { get; set; }
		public string DownloadUrl { get; set; }
	}

	public class YouTubeInterface
	{
		/// <summary>
		/// GetQuality looks up each key as "itag=&lt;key&gt;" inside download URLs.
		/// </summary>
		public static Dictionary<int, YouTubeQuality> AllFormats;
		public static List<YouTubeQuality> VideoFormatOrder;
		public static List<YouTubeQuality> AudioFormatOrder;

		static YouTubeInterface()
		{
			AllFormats = new Dictionary<int, YouTubeQuality>();
			VideoFormatOrder = new List<YouTubeQuality>();
			AudioFormatOrder = new List<YouTubeQuality>();

			AllFormats[5] = new YouTubeQuality("flv", new Size(400, 240), 64);
			AllFormats[6] = new YouTubeQuality("flv", new Size(480, 360), 64);
			AllFormats[18] = new YouTubeQuality("mp4", new Size(480, 360), 96);
			AllFormats[22] = new YouTubeQuality("mp4", new Size(1280, 720), 192);
			AllFormats[34] = new YouTubeQuality("flv", new Size(640, 360), 128);
			AllFormats[35] = new YouTubeQuality("flv", new Size(854, 480), 128);
			AllFormats[37] = new YouTubeQuality("mp4", new Size(1920, 1080), 192);
			AllFormats[38] = new YouTubeQuality("mp4", new Size(4096, 3072), 192);
			AllFormats[43] = new YouTubeQuality("webm", new Size(640, 360), 128);
			AllFormats[44] = new YouTubeQuality("webm", new Size(854, 480), 128);
			AllFormats[45] = new YouTubeQuality("webm", new Size(1280, 720), 192);
			AllFormats[46] = new YouTubeQuality("webm", new Size(1920, 1080), 192);

			// The resulting order groups flv, then mp4, then webm, and within a group puts the
			// larger pixel area first, e.g. mp4 4096x3072, 1920x1080, 1280x720, 480x360.
			VideoFormatOrder.AddRange(AllFormats.Values);
			VideoFormatOrder.Sort(
				delegate(YouTubeQuality a, YouTubeQuality b)
				{
					// Ascending by format first.
					if (a.Format.CompareTo(b.Format) == -1)
					{
						return -1;
					}
					else if (a.Format.CompareTo(b.Format) == 1)
					{
						return 1;
					}
					else
					{
						// This is the simplest solution since it doesn't quite correlate directly with the quality of the video that we see.
						if ((a.Resolution.Width * a.Resolution.Height) > (b.Resolution.Width * b.Resolution.Height))
						{
							return -1;
						}
						else
						{
							return 1;
						}
					}
				}
			);

			AudioFormatOrder.AddRange(AllFormats.Values);
			// Highest audio bitrate comes first: the 192 entries, then 128, 96 and 64; List.Sort
			// is not stable, so entries with equal bitrates keep no fixed order.
			AudioFormatOrder.Sort(
				delegate(YouTubeQuality a, YouTubeQuality b)
				{
					if (a.AudioBitrate > b.AudioBitrate)
					{
						return -1;
					}
					else if (a.AudioBitrate < b.AudioBitrate)
					{
						return 1;
					}
					else
					{
						return 0;
					}
				}
			);
		}

		public static List<YouTubeVideo> GetVideos(string videoUrl)
		{
			List<YouTubeVideo> videos = new List<YouTubeVideo>();

			string html = Helpers.DownloadWebPage(videoUrl);
			string title = GetTitle(html);
			List<string> downloadUrls = ExtractUrls(html);

			foreach (string url in downloadUrls)
			{
				YouTubeVideo q = new YouTubeVideo();
				q.VideoUrl = videoUrl;
				q.VideoTitle = title;
				q.DownloadUrl = url;

				// Only streams that GetQuality can map are kept, so the result may be empty.
				if (GetQuality(q))
				{
					videos.Add(q);
				}
			}

			return videos;
		}

		public static string GetVideoThumbnailUrl(string url)
		{
			// The ID is empty when the URL has no v parameter.
			return string.Format("http://img.youtube.com/vi/{0}/mqdefault.jpg", GetVideoID(url));
		}

		#region Private

		private static string GetTitle(string html)
		{
			string sTitle = Helpers.GetTextBetween(html, "'VIDEO_TITLE': '", "'", 0);

			// Each fallback marker is tried only if the previous one found nothing.
			if (sTitle == "") sTitle = Helpers.GetTextBetween(html, "\"title\" content=\"", "\"", 0);
			if (sTitle == "") sTitle = Helpers.GetTextBetween(html, "&title=", "&", 0);
			// Backslashes are removed first, so a page value It\'s becomes It's and then It&#39;s;
			// plus signs become spaces.
			sTitle = sTitle.Replace("\\", "").Replace("'", "&#39;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("+", " ");

			return sTitle;
		}

		private static List<string> ExtractUrls(string html)
		{
			// Dot does not match newlines here, so the greedy group runs to the last semicolon on
			// the same line.
			string extract = Regex.Match(html, @"yt\.playerConfig = (.+);", RegexOptions.None).Groups[1].ToString();
			if (extract.Length == 0)
			{
				extract = Regex.Match(html, @"ytplayer\.config = (.+);", RegexOptions.None).Groups[1].ToString();
			}

			JavaScriptSerializer javascriptSerializer = new JavaScriptSerializer();
			// An exception results if neither pattern matched or the JSON lacks args or the stream
			// map key; GetVideos does not catch it.
			Dictionary<string, object> json = (Dictionary<string, object>)javascriptSerializer.DeserializeObject(extract);
			Dictionary<string, object> jsonArgs = (Dictionary<string, object>)json["args"];
			string encodedUrl = (string)jsonArgs["url_encoded_fmt_stream_map"];

			// Now we got a comma seperated list of url-encoded entries

			string[] urlEncodedLines = encodedUrl.Split(new char[] { ',' });
			List<NameValueCollection> urlEncodedLinesParsed = new List<NameValueCollection>();
			foreach (string urlEncodedLine in urlEncodedLines)
			{
				urlEncodedLinesParsed.Add(HttpUtility.ParseQueryString(urlEncodedLine));
			}

			List<string> result = new List<string>();
			foreach (NameValueCollection urlEncoded in urlEncodedLinesParsed)
			{
				// A missing sig reads as null, which concatenates as empty text and leaves a
				// trailing signature= with no value.
				result.Add(urlEncoded["url"] + "&signature=" + urlEncoded["sig"]);
			}

			return result;
		}

		private static bool GetQuality(YouTubeVideo q)
		{
			foreach (KeyValuePair<int, YouTubeQuality> vf in AllFormats)
			{
				// The first table entry whose itag text occurs in the URL wins, and its values are
				// copied onto the video.
				if (q.DownloadUrl.Contains(string.Format("itag={0}", vf.Key)))
				{
					q.SetQuality(vf.Value);
					return true;
				}
			}

			return false;
		}

		private static string GetVideoID(string url)
		{
			string finalId = string.Empty;
			if (url.Contains("?"))
			{
				// Only the part after the first question mark is scanned; e.g.
				// watch?feature=x&v=abc gives abc.
				url = url.Substring(url.IndexOf("?") + 1);
				string[] keyValues = url.Split(new char[] { '&' });
				foreach (string keyValue in keyValues)
				{
					if (keyValue.StartsWith("v="))
					{
						finalId = keyValue.Substring(keyValue.IndexOf("v=") + 2);
						break;
					}
				}
			}

			return finalId;
		}

		#endregion
	}
}
